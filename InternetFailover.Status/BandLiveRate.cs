using System.Text.Json;
namespace InternetFailover.Status;

/// <summary>Local, defensive reader and formatter for decoder message-rate sidecars.</summary>
static class BandLiveRate {
 /// <summary>Sums one receiver per known ADSBIq role; empty input means no receiver.</summary>
 internal static string Format(IEnumerable<double?> values) {
  var rates=values.ToArray();
  if(rates.Length==0)return"No receiver";
  // A single missing, negative or non-finite rate makes the whole total Unavailable rather than a
  // partial sum. Rates of 12.5 and 3.25 give "15.75".
  if(rates.Any(r=>r is not {} value||!double.IsFinite(value)||value<0))return"Unavailable";
  double total=rates.Sum(r=>r!.Value);
  return double.IsFinite(total)?total.ToString("0.00",System.Globalization.CultureInfo.InvariantCulture):"Unavailable";
 }

 /// <summary>Reads only a fresh live sidecar for the caller's matching Band receiver.</summary>
 /// <remarks>Reads at most 8 KiB from the local data-directory file.</remarks>
 internal static double? Read(string role,string id,DateTimeOffset now){
  // Role and ID are checked before they form the file name, so the ID part contains only hex
  // digits and hyphens.
  if(!(role is "adsb" or "uat")||id.Length is<1 or>64||id.Any(c=>!char.IsAsciiHexDigit(c)&&c!='-'))return null;
  try{string path=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"ADSBiq",role+"-live-"+id+".json");var file=new System.IO.FileInfo(path);if(!file.Exists||file.Length>8192)return null;return Parse(File.ReadAllText(path),role,id,now);}catch{return null;}
 }

 /// <summary>Parses and validates role, active state, receiver ID, freshness and rate.</summary>
 internal static double? Parse(string json,string role,string id,DateTimeOffset now){
  try{
   using var document=JsonDocument.Parse(json);var root=document.RootElement;
   if(root.GetProperty("role").GetString()!=role||root.GetProperty("receiverId").GetString()!=id||!root.GetProperty("active").GetBoolean())return null;
   // Rejects timestamps more than 5 seconds before or after now. A missing or wrongly typed
   // property throws, and the method returns null.
   double age=(now-root.GetProperty("updatedAt").GetDateTimeOffset()).TotalSeconds;if(age>5||age<-5)return null;
   double rate=root.GetProperty("messagesPerSecond").GetDouble();return double.IsFinite(rate)&&rate>=0?rate:null;
  }catch{return null;}
 }
}
