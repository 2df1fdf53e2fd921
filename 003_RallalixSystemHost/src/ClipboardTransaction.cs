/*
 * Holds the shared transaction state and starts its thread: the constructor waits up to two
 * seconds for Run to signal ready, and disposes and throws on timeout or failed setup. Other
 * threads reach the state only through Invoke, which queues a command, caps outstanding commands
 * at 64 and posts Work to wake the thread. Drain fails whatever is still queued.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using static Rallalix.SystemHost.RawNative;
using static Rallalix.SystemHost.ClipboardNative;
using static Rallalix.SystemHost.TargetNative;
using static Rallalix.SystemHost.WindowsNative;
namespace Rallalix.SystemHost;
internal sealed partial class ClipboardTransaction : IDisposable
{
 readonly Thread thread;
 readonly RawNative.WindowProcedure procedure;
 readonly Func<uint> foregroundProcess;
 readonly ConcurrentQueue<Command> commands=new();
 /// <summary>
 /// revision is the clipboard sequence number recorded after the last own write; Owned compares it
 /// with the current one.
 /// </summary>
 nint window;uint threadId;uint revision;int readerPid;
 uint exclusion;uint history;uint cloud;
 ClipboardSnapshot? backup;string? text;TaskCompletionSource<bool>? read;
 long generation;
 bool changing;bool restorable;bool armed;bool rendered;
 /// <summary>
 /// Flags shared across threads, read and written through Volatile and Interlocked.
 /// </summary>
 int closing;int disposing;int failed;int pending;
 public bool Failed => Volatile.Read(ref failed) != 0;
 public ClipboardTransaction(Func<uint>? foregroundProcess=null)
 {
  this.foregroundProcess=foregroundProcess??new Func<uint>(ForegroundProcess);
  // Kept in a field so the delegate behind the window-procedure pointer stays alive.
  procedure=WindowMessage;
  thread=new Thread(Run){IsBackground=true,Name="Rallalix.Clipboard"};
  thread.Start();
  if(!ready.Wait(TimeSpan.FromSeconds(2)))
  {Dispose();throw new InvalidOperationException("CLIPBOARD_START_TIMEOUT");}
  if(Failed||window==0)
  {Dispose();throw new InvalidOperationException("CLIPBOARD_START_FAILED");}
 }
 Task Invoke(Action action)
 {
  if(Volatile.Read(ref closing)!=0||Failed)throw new
   InvalidOperationException("CLIPBOARD_CLOSED");
  if(Interlocked.Increment(ref pending)>64)
  {
   Interlocked.Decrement(ref pending);
   throw new InvalidOperationException("CLIPBOARD_QUEUE_FULL");
  }
  var completion=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
  commands.Enqueue(new Command(action,completion));
  // A failed post fails this command, along with any others still queued, through Drain.
  if(!PostThreadMessage(threadId,Work,0,0))
  {Volatile.Write(ref failed,1);Drain("CLIPBOARD_POST_FAILED");}
  return completion.Task;
 }
 void Drain(string code)
 {
  while(commands.TryDequeue(out var command))
  {
   Interlocked.Decrement(ref pending);
   command.Completion.TrySetException(new InvalidOperationException(code));
  }
 }
 /// <summary>
 /// Accepts any reader when readerPid is 0. Otherwise it needs the exact requester, or a windowless
 /// request while the target is in the foreground and the read is not this process's own.
 /// </summary>
 internal static bool Serves(int readerPid, uint requester, bool ownWindowlessRead,
  Func<uint> foregroundProcess)
  => readerPid == 0 || requester == readerPid || requester == 0 && !
   ownWindowlessRead && foregroundProcess() == readerPid;
 static uint ForegroundProcess(){GetWindowThreadProcessId(GetForegroundWindow(),
  out uint process); return process;}
 [DllImport("user32.dll")]static extern nint GetForegroundWindow();
}
