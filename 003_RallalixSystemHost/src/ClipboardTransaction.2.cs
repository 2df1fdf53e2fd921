/*
 * Runs the dedicated clipboard thread. Run creates a hidden window for a unique class, registers
 * three privacy formats and signals ready. It then pumps messages: when the Work message arrives
 * it runs every queued command in order, and it dispatches all other messages to the window
 * procedure. A setup error, a GetMessage error, or a loop that ends without closing set marks the
 * transaction failed. Dispose first lets an injected read settle and the backup be restored, then
 * sets closing, wakes the thread and joins it. Run's finally destroys the window, unregisters the
 * class and fails any commands still queued.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using static Rallalix.SystemHost.RawNative;
using static Rallalix.SystemHost.ClipboardNative;
using static Rallalix.SystemHost.WindowsNative;
namespace Rallalix.SystemHost;
internal sealed partial class ClipboardTransaction
{
 /// <summary>
 /// Set on success and again in Run's finally, so the constructor's wait also ends when setup
 /// fails.
 /// </summary>
 readonly ManualResetEventSlim ready=new();
 const uint Work=0x8003;
 readonly string className="Rallalix.Clipboard."+Guid.NewGuid().ToString("N");
 void Run()
 {
  var registered=false; var instance=GetModuleHandle(null);
  try
  {
   // PeekMessage makes the thread's message queue exist before other threads post Work to
   // threadId.
   threadId=GetCurrentThreadId(); PeekMessage(out _,0,0,0,0);
   if(Volatile.Read(ref closing)!=0)return;
   var windowClass=new WindowClass
   {
    Size=(uint)Marshal.SizeOf<WindowClass>(),
    Procedure=Marshal.GetFunctionPointerForDelegate(procedure),
    Instance=instance,
    ClassName=className
   };
   if(RegisterClassEx(ref windowClass)==0)throw new
    InvalidOperationException("CLIPBOARD_CLASS_FAILED");
   registered=true;
   window=CreateWindowEx(0,className,"",0,0,0,0,0,new(-3),0,instance,0);
   if(window==0)throw new InvalidOperationException("CLIPBOARD_WINDOW_FAILED");
   exclusion=RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing");
   history=RegisterClipboardFormat("CanIncludeInClipboardHistory");
   cloud=RegisterClipboardFormat("CanUploadToCloudClipboard");
   if(exclusion==0||history==0||cloud==0)throw new
    InvalidOperationException("CLIPBOARD_FORMAT_FAILED");
   ready.Set();
   int status;
   while((status=GetMessage(out var message,0,0,0))>0)
   {
    if(message.Id==Work)
    {
     while(commands.TryDequeue(out var command))
     {
      // Decrementing once per dequeued command keeps Invoke's 64-command cap accurate; a command
      // that throws fails only its own task.
      Interlocked.Decrement(ref pending);
      try{command.Apply();command.Completion.TrySetResult();}
      catch(Exception error){command.Completion.TrySetException(error);}
     }
    }
    else {TranslateMessage(ref message);DispatchMessage(ref message);}
   }
   if(status<0||Volatile.Read(ref closing)==0)
    Volatile.Write(ref failed,1);
  }
  catch{Volatile.Write(ref failed,1);}
  finally
  {
   if(window!=0&&!DestroyWindow(window))Volatile.Write(ref failed,1);
   window=0;
   if(registered&&!UnregisterClass(className,instance))Volatile.Write(ref failed,1);
   backup?.Dispose();backup=null;
   Drain("CLIPBOARD_CLOSED");ready.Set();GC.KeepAlive(procedure);
  }
 }
 /// <summary>
 /// Waits up to 1000 ms for an armed read, and 500 ms more after a successful one. It then restores
 /// without requiring the read, retrying CLIPBOARD_BUSY every 50 ms until 1500 ms have passed.
 /// </summary>
 async Task FinishRead()
 {
  ClipboardTicket? ticket=null;
  var wasArmed=false;
  await Invoke(()=>
  {
   if(backup==null)return;
   wasArmed=armed;
   ticket=new(generation,read?.Task??Task.FromResult(false));
  });
  if(ticket==null)return;
  if(wasArmed&&!ticket.Read.IsCompleted)await Task.WhenAny(ticket.Read,
   Task.Delay(1000));
  if(ticket.Read.IsCompletedSuccessfully)await Task.Delay(500);
  var restoration=Stopwatch.StartNew();
  while(true)
  {
   try{await Restore(ticket,false,false);break;}
   catch(InvalidOperationException error)when(
    error.Message=="CLIPBOARD_BUSY"&&restoration.ElapsedMilliseconds<1500)
   {await Task.Delay(50);}
  }
 }
 public void Dispose()
 {
  if(Interlocked.Exchange(ref disposing,1)!=0)return;
  // Skipped on the clipboard thread itself, since blocking there on FinishRead would stall the
  // very loop that must run its commands.
  if(window!=0&&!Failed&&Thread.CurrentThread!=thread)
  {
   try{FinishRead().WaitAsync(TimeSpan.FromSeconds(4)).GetAwaiter().GetResult();}
   catch{Volatile.Write(ref failed,1);}
  }
  Interlocked.Exchange(ref closing,1);
  if(threadId!=0&&thread.IsAlive)PostThreadMessage(threadId,18,0,0);
  // If the thread is still alive after two seconds, this throws and ready is left undisposed.
  if(Thread.CurrentThread!=thread&&!thread.Join(TimeSpan.FromSeconds(2)))
   throw new InvalidOperationException("CLIPBOARD_STOP_TIMEOUT");
  ready.Dispose();
 }
 sealed record Command(Action Apply,TaskCompletionSource Completion);
}
