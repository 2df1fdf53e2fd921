/*
 * Finds person, organization and location names in texts using a Catalyst tagger and entity
 * recognizer for German, English, French or Spanish. The models are loaded from the ner folder and
 * kept until another language code arrives. Returns at most 256 distinct full names and their
 * whitespace-separated parts, sorted ordinally, or null for an unknown language or once
 * cancelled() reports true.
 */
using System.Runtime.CompilerServices;
using Catalyst;using Catalyst.Models;using Mosaik.Core;
namespace Rallalix.SystemHost;
sealed class ContextNames
{
 readonly string directory=Path.Combine(
  AppContext.BaseDirectory,"ner");
 Pipeline? pipeline;string? loadedLanguage;
 public async Task<string[]?> Extract(IReadOnlyList<string>texts,string code,
  Func<bool>cancelled)
 {
  var language=code switch
   {"de"=>Language.German,"en"=>Language.English,"fr"=>Language.French,
    "es"=>Language.Spanish,_=>Language.Unknown};
  if(language==Language.Unknown||cancelled())return null;
  if(pipeline==null||loadedLanguage!=code)
  {
   // Cleared first so a failed or cancelled load leaves no pipeline for the wrong language; the
   // next call reloads.
   pipeline=null;loadedLanguage=null;
   var next=Pipeline.TokenizerFor(language);
   var tagger=new AveragePerceptronTagger(language,0);
   using(var stream=File.OpenRead(Path.Combine(
    directory,code+"-tagger.bin")))
    await tagger.LoadAsync(stream);
   if(cancelled())return null;
   var recognizer=new AveragePerceptronEntityRecognizer(language,
    0,"WikiNER",["Person","Organization","Location"]);
   using(var stream=File.OpenRead(Path.Combine(
    directory,code+"-wikiner.bin")))
    await recognizer.LoadAsync(stream);
   if(cancelled())return null;
   next.Add(tagger);next.Add(recognizer);
   pipeline=next;loadedLanguage=code;
  }
  var names=new HashSet<string>(StringComparer.Ordinal);
  foreach(var text in texts)
  {
   if(cancelled())return null;
   var document=new Document(text,language);
   pipeline.ProcessSingle(document);
   if(cancelled())return null;
   foreach(var token in document.SelectMany(span=>span.GetEntities()))
   {
    var fullName=token.Value.Trim();
    // Names and parts need 2 to 256 characters, and reaching 256 entries stops both loops.
    if(fullName.Length>1&&fullName.Length<=256)names.Add(fullName);
    foreach(var part in fullName.Split((char[]?)null,
     StringSplitOptions.RemoveEmptyEntries))
     if(names.Count>=256)break;
     else if(part.Length>1&&part.Length<=256)names.Add(part);
    if(names.Count>=256)break;
   }
   if(names.Count>=256)break;
  }
  return cancelled()?null:names.Order(StringComparer.Ordinal).ToArray();
 }
}
