/*
 * Drives one clipboard transaction on the clipboard thread, with every public method going through
 * Invoke. Prepare saves the user's clipboard into a snapshot and publishes the text in
 * delayed-render form. Arm names the expected reader process and starts a fallback restore. The
 * window procedure renders on request, and when the expected process reads, it completes the read
 * task and schedules Restore. Each generation increment makes older tickets inert.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using static Rallalix.SystemHost.RawNative;
using static Rallalix.SystemHost.ClipboardNative;
using static Rallalix.SystemHost.TargetNative;
namespace Rallalix.SystemHost;
internal sealed partial class ClipboardTransaction
{
 void Open()
 {
  // Twenty attempts 10 ms apart, about 200 ms in all, before CLIPBOARD_BUSY, which the restore
  // loops retry.
  for(var attempt=0;attempt<20;attempt++)
  {if(OpenClipboard(window))return;Thread.Sleep(10);}
  throw new InvalidOperationException("CLIPBOARD_BUSY");
 }
 void Close(){if(!CloseClipboard()){Volatile.Write(ref failed,1);throw new
   InvalidOperationException("CLIPBOARD_CLOSE_FAILED");}}
 /// <summary>
 /// Any outside write moves the sequence number away from revision, so ownership ends even while
 /// the owner window still matches.
 /// </summary>
 bool Owned=>restorable&&GetClipboardOwner()==window&&GetClipboardSequenceNumber()==revision;
 void Privacy()
 {
  Set(exclusion,[0]);
  Set(history,[0,0,0,0]);
  Set(cloud,[0,0,0,0]);
 }
 public async Task<ClipboardTicket?> Prepare(string value)
 {
  ClipboardTicket? ticket=null;
  await Invoke(()=>
  {
   Open();ClipboardSnapshot? saved=null;
   try
   {
    // While a previous transaction still owns the clipboard, its backup is kept, so the injected
    // text is never saved as the user's content.
    saved=Owned&&backup!=null?backup:ClipboardSnapshot.Capture();
    // Set before EmptyClipboard so WindowMessage does not drop state in response to this class's
    // own emptying.
    changing=true;
    if(!EmptyClipboard())throw new
     InvalidOperationException("CLIPBOARD_EMPTY_FAILED");
    text=value;armed=false;rendered=false;
    read=new(TaskCreationOptions.RunContinuationsAsynchronously);
    generation++;
    Privacy();
    // The return value of the null-handle call is not used; success is judged by the last error,
    // cleared just before, staying 0.
    SetLastError(0);
    SetClipboardData(13,0);
    if(Marshal.GetLastWin32Error()!=0)throw new
     InvalidOperationException("CLIPBOARD_DELAYED_FAILED");
    if(!ReferenceEquals(backup,saved))backup?.Dispose();
    backup=saved;
    saved=null;
    ticket=new(generation,read.Task);
   }
   catch
   {
    // Once the clipboard has been emptied, the snapshot is written straight back; if emptying
    // again fails, it stays as backup for a later Restore.
    if(changing&&saved!=null)
    {
     if(!ReferenceEquals(backup,saved))backup?.Dispose();
     backup=saved;
     saved=null;
     text=null;
     armed=false;
     rendered=false;
     if(EmptyClipboard())
     {backup.Write();backup.Dispose();backup=null;}
    }
    throw;
   }
   finally
   {
    var wasChanging=changing;
    changing=false;
    saved?.Dispose();
    Close();
    if(wasChanging)
    {
     revision=GetClipboardSequenceNumber();
     restorable=backup!=null&&revision!=0&&
      GetClipboardOwner()==window;
    }
   }
  });
  return ticket;
 }
 public Task Arm(ClipboardTicket ticket,int targetPid=0,double restoreDelay=1)=>Invoke(()=>
 {
  if(ticket.Generation!=generation||!Owned)return;
  // An earlier render replaced the delayed format with real data, so the clipboard is emptied and
  // published as delayed again, letting the armed reader's request reach Render.
  if(rendered)
  {
   Open();
   try
   {
    if(!Owned)return;
    changing=true;
    if(!EmptyClipboard())throw new
     InvalidOperationException("CLIPBOARD_EMPTY_FAILED");
    Privacy();
    SetLastError(0);
    SetClipboardData(13,0);
    if(Marshal.GetLastWin32Error()!=0)throw new
     InvalidOperationException("CLIPBOARD_DELAYED_FAILED");
    rendered=false;
   }
   finally
   {
    var wasChanging=changing;
    changing=false;
    Close();
    if(wasChanging)
    {
     revision=GetClipboardSequenceNumber();
     restorable=backup!=null&&revision!=0&&
      GetClipboardOwner()==window;
    }
   }
  }
  readerPid=targetPid;armed=true;
  _=RestoreUnconfirmedLater(ticket,restoreDelay);
 });
 public async Task<bool> Prepared(ClipboardTicket ticket)
 {
  var prepared=false;
  await Invoke(()=>prepared=
   ticket.Generation==generation&&Owned&&armed&&!rendered);
  return prepared;
 }
 public async Task<bool> Restore(ClipboardTicket ticket,
  bool requireRead=true,bool skipDuringShutdown=false)
 {
  var restored=false;
  await Invoke(()=>
  {
   if(skipDuringShutdown&&Volatile.Read(ref disposing)!=0)return;
   if(ticket.Generation!=generation||backup==null||(requireRead&&
    read?.Task.IsCompletedSuccessfully!=true))return;
   Open();
   try
   {
    if(!Owned)return;
    changing=true;
    if(!EmptyClipboard())throw new
     InvalidOperationException("CLIPBOARD_EMPTY_FAILED");
    text=null;armed=false;rendered=false;
    backup.Write();
    restored=true;
    backup.Dispose();backup=null;text=null;restorable=false;armed=false;
   }
   finally
   {
    var wasChanging=changing;
    changing=false;
    Close();
    // Only a failed restore that keeps its backup refreshes revision; a successful one leaves
    // restorable false.
    if(wasChanging&&!restored&&backup!=null)
    {
     revision=GetClipboardSequenceNumber();
     restorable=revision!=0&&GetClipboardOwner()==window;
    }
   }
  });
  return restored;
 }
 public Task Cancel(ClipboardTicket ticket,bool injected)=>injected?
  Task.CompletedTask:Restore(ticket,false,false);
 // An explicit copy replaces the whole app-owned snapshot. Unlike a paste,
 // the new user action has no original clipboard lineage or ticket and is
 // never matched to an earlier injected delayed render.
 public Task Copy(string value)=>Invoke(()=>
 {
  // Refuses to overwrite while an owned transaction still holds the user's snapshot.
  if(backup!=null&&Owned) throw new InvalidOperationException(
   "CLIPBOARD_TRANSACTION_ACTIVE");
  Open();
  try
  {
   changing=true;
   if(!EmptyClipboard())throw new
    InvalidOperationException("CLIPBOARD_EMPTY_FAILED");
   backup?.Dispose();backup=null;text=null;restorable=false;
   armed=false;generation++;
   Set(13,Encoding.Unicode.GetBytes(value+"\0"));Privacy();
  }
  finally{changing=false;Close();}
 });
 void Render(bool requested)
 {
  if(text==null||GetClipboardOwner()!=window)return;
  // requester is the process owning the window that opened the clipboard, or 0 when it was opened
  // without a window.
  GetWindowThreadProcessId(GetOpenClipboardWindow(),out uint requester);
  var arrived=Serves(readerPid,requester,OwnWindowlessRead,
   foregroundProcess);
  // Example: with readerPid 4200, requester 0, a read that is not this process's own, and
  // foreground process 4200, arrived is true. With requester 5100, an armed request returns
  // without rendering.
  if(requested&&armed&&!arrived)return;
  if(GetClipboardSequenceNumber()!=revision)restorable=false;
  Set(13,Encoding.Unicode.GetBytes(text+"\0"));
  revision=GetClipboardSequenceNumber();rendered=true;
  if(requested&&armed&&read!=null&&arrived)
  {
   read.TrySetResult(true);
   var restored=new ClipboardTicket(generation,read.Task);
   _=RestoreLater(restored);
  }
 }
 /// <summary>
 /// Polls every 100 ms until the ticket is stale, unowned or read. Once the deadline reports due,
 /// it restores without a read, and a busy clipboard is retried until restoreDelay plus 10 seconds,
 /// which is 11 s for the default of 1.
 /// </summary>
 async Task RestoreUnconfirmedLater(ClipboardTicket ticket,
  double restoreDelay)
 {
  var startedAt=(double)Stopwatch.GetTimestamp()/Stopwatch.Frequency;
  var deadline=new ClipboardRestoreDeadline(startedAt,restoreDelay);
  try
  {
   while(Volatile.Read(ref closing)==0)
   {
    await Task.Delay(100);
    var finished=false;var due=false;
    await Invoke(()=>
    {
     finished=ticket.Generation!=generation||!Owned||
      ticket.Read.IsCompletedSuccessfully;
     if(!finished)due=deadline.Advance(
      (double)Stopwatch.GetTimestamp()/Stopwatch.Frequency);
    });
    if(finished)return;
    if(!due)continue;
    try{await Restore(ticket,false,true);return;}
    catch(InvalidOperationException error) when(
     error.Message=="CLIPBOARD_BUSY"&&!Failed)
    {
     var elapsed=(double)Stopwatch.GetTimestamp()/Stopwatch.Frequency-
      startedAt;
     if(elapsed>=restoreDelay+10)
     {
      Console.Error.WriteLine("CLIPBOARD_RESTORE_BUSY");
      return;
     }
    }
   }
  }
  catch(Exception) when(Volatile.Read(ref closing)!=0||Failed){}
 }
 /// <summary>
 /// Waits 500 ms, then requires the read. A busy clipboard is retried every 100 ms for 10 s and any
 /// other error once; a second such error marks the transaction failed unless it is closing.
 /// </summary>
 async Task RestoreLater(ClipboardTicket ticket)
 {
  try
  {
   await Task.Delay(500);
   var startedAt=Stopwatch.GetTimestamp();var retried=false;
   while(Volatile.Read(ref closing)==0&&!Failed)
   {
    try{await Restore(ticket,requireRead:true,skipDuringShutdown:true);return;}
    catch(InvalidOperationException error)when(error.Message=="CLIPBOARD_BUSY")
    {
     if(Stopwatch.GetElapsedTime(startedAt).TotalSeconds>=10)
     {
      Console.Error.WriteLine("CLIPBOARD_RESTORE_BUSY");
      return;
     }
     await Task.Delay(100);
    }
    catch(Exception) when(!retried&&Volatile.Read(ref closing)==0&&!Failed)
    {
     retried=true;
     await Task.Delay(100);
    }
   }
  }
  catch(Exception) when(Volatile.Read(ref closing)!=0){}
  catch(Exception)
  {Volatile.Write(ref failed,1);}
 }
 nint WindowMessage(nint handle,uint message,nuint wParam,nint lParam)
 {
  try
  {
   if(message==0x0305&&wParam==13){Render(true);return 0;}
   if(message==0x0306)
   {
    // This unrequested render skips the armed-reader check and leaves the read task pending.
    Open();try{if(GetClipboardOwner()==window)Render(false);}
    finally{Close();}
    return 0;
   }
   // Ignored while changing; otherwise the snapshot, text and armed state are discarded.
   if(message==0x0307&&!changing)
   {
    text=null;restorable=false;armed=false;backup?.Dispose();backup=null;return 0;
   }
  }
  catch
  {
   Volatile.Write(ref failed,1);
   return 0;
  }
  return DefWindowProc(handle,message,wParam,lParam);
 }
}
