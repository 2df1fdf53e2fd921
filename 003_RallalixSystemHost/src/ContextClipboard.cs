/*
 * Reads at most 8192 characters of clipboard text without an owner window, cuts it at the first
 * null, and never returns a string ending in a lone high surrogate.
 */
using System.Runtime.InteropServices;
using static Rallalix.SystemHost.ClipboardNative;
namespace Rallalix.SystemHost;
static class ContextClipboard
{
 public static string Bound(string text,int maximum=8192)
 {
  var prefix=text[..Math.Min(text.Length,maximum)];
  // Example: "a😀" with maximum 2 keeps "a" plus a high surrogate, which is dropped to give "a".
  return prefix.Length>0&&char.IsHighSurrogate(prefix[^1])?
   prefix[..^1]:prefix;
 }
 public static string? Read()
 {
  // Marks the read as this process's own, so Serves never treats it as the armed target.
  if(!OpenClipboard(0))return null; BeginOwnWindowlessRead();
  try
  {
   var handle=GetClipboardData(13);if(handle==0)return null;
   var size=GlobalSize(handle)/(nuint)sizeof(char);
   var count=(int)(size>8192?8192:size);if(count==0)return null;
   var pointer=GlobalLock(handle);if(pointer==0)return null;
   try
   {
    var text=Marshal.PtrToStringUni(pointer,count)??"";
    var end=text.IndexOf('\0');
    return Bound(end>=0?text[..end]:text);
   }
   finally{GlobalUnlock(handle);}
  }
  finally
  {
   EndOwnWindowlessRead();
   CloseClipboard();
  }
 }
}
