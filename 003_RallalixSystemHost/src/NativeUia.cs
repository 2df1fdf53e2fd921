using System.Runtime.InteropServices;

namespace Rallalix.SystemHost;

static class NativeUia
{
    public static IUIAutomation Create() => (IUIAutomation)Activator.CreateInstance(Type.GetTypeFromCLSID(Client, true)!)!;
    // A value of another type yields the default.
    public static T? Property<T>(IUIAutomationElement element, int property) =>
        element.GetCurrentPropertyValue(property) is T value ? value : default;
    // A pattern of another type yields null.
    public static T? Pattern<T>(IUIAutomationElement element, int pattern)
        where T : class => element.GetCurrentPattern(pattern) as T;
    public const int ProcessId = 30002, ControlType = 30003, Name = 30005, IsPassword = 30019, IsOffscreen = 30022,
        ValuePattern = 10002, TextPattern = 10014, EndpointStart = 0, EndpointEnd = 1, UnitCharacter = 0,
        ControlTypeEdit = 50004, ControlTypeDocument = 50030;
    private static readonly Guid Client = new("ff48dba4-60ef-4201-aa87-54103eef594e");
}
