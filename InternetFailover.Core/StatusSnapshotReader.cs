/*
 * Reads and validates a monitor status JSON file, falling back to the last good copy for a few
 * seconds when reading or parsing fails. The caller owns the returned document and must dispose
 * it.
 */
using System.Text.Json;
namespace InternetFailover.Core;
public sealed class StatusSnapshotReader
{
 byte[]? _last; DateTimeOffset _lastRead;
 public bool UsingCached { get; private set; }
 public JsonDocument Read(string path,DateTimeOffset now)
 {
  UsingCached=false;
  // A failed validation disposes the document and throws InvalidDataException, which the filter
  // below does not catch, so stale or incomplete data never falls back to the cache.
  try { var bytes=AtomicJsonFile.Read(path,1048576); var doc=JsonDocument.Parse(bytes); try{Validate(doc.RootElement,now);}catch{doc.Dispose();throw;} _last=bytes; _lastRead=now; return doc; }
  catch(Exception e) when(e is IOException or UnauthorizedAccessException or JsonException)
  {
   // For example, a last good read at t=0 s followed by a failure at t=7 s rethrows.
   if(_last==null||now-_lastRead>TimeSpan.FromSeconds(6)) throw;
   var doc=JsonDocument.Parse(_last); try{Validate(doc.RootElement,now);}catch{doc.Dispose();throw;} UsingCached=true; return doc;
  }
 }
 static void Validate(JsonElement root,DateTimeOffset now)
 {
  if(root.ValueKind!=JsonValueKind.Object||!root.TryGetProperty("timestamp",out var ts)||!ts.TryGetDateTimeOffset(out var t)||now-t>TimeSpan.FromSeconds(30)||t-now>TimeSpan.FromSeconds(60)) throw new InvalidDataException("Monitor observation is missing or stale.");
  foreach(var name in new[]{"primaryHealthy","backupHealthy"}) if(!root.TryGetProperty(name,out var v)||(v.ValueKind!=JsonValueKind.True&&v.ValueKind!=JsonValueKind.False))throw new InvalidDataException("Monitor health field missing.");
  if(!root.TryGetProperty("selectedPath",out var p)||p.ValueKind!=JsonValueKind.String)throw new InvalidDataException("Monitor path field missing.");
 }
}
