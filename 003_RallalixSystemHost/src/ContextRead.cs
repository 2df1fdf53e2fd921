/*
 * Tells whether an exception is one of the listed types a failed context read may throw, including
 * an automation element that is no longer available.
 */
namespace Rallalix.SystemHost;
static class ContextRead
{
 internal static bool Failed(Exception error)=>error is
  System.Windows.Automation.ElementNotAvailableException or
  UnauthorizedAccessException or System.Runtime.InteropServices.COMException
  or InvalidOperationException or ArgumentException or NotSupportedException or
  NotImplementedException or TimeoutException;
}
