/*
 * Runs w32tm.exe /query /status, reads its "Name: value" output lines and reports whether Windows
 * time is synchronized, with source, stratum and last sync; any exception becomes an
 * unsynchronized Result with the error text.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace InternetFailover.Monitor;
internal static class ClockStatusCollector{
  internal sealed record Result(bool Synchronized,string? Source,string? Stratum,string? LastSuccessfulSync,string? Error);
  public static async Task<Result>ReadAsync(CancellationToken token){try{var info=new ProcessStartInfo("w32tm.exe","/query /status"){UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden,RedirectStandardOutput=true,RedirectStandardError=true};using var process=Process.Start(info)?? throw new InvalidOperationException("Could not start w32tm.exe");var output=await process.StandardOutput.ReadToEndAsync(token);var error=await process.StandardError.ReadToEndAsync(token);await process.WaitForExitAsync(token);
  // Splitting at the first colon only keeps colons inside values such as times; a missing line
  // gives null.
  string?Value(string name)=>output.Split(['\r','\n'],StringSplitOptions.RemoveEmptyEntries).FirstOrDefault(x=>x.StartsWith(name+":",StringComparison.OrdinalIgnoreCase))?.Split(':',2)[1].Trim();
  // Synchronized requires exit code 0 and a source other than the local CMOS clock; errors use
  // trimmed stderr, or "exit N" when stderr is blank.
  var source=Value("Source");return new(process.ExitCode==0&&!string.Equals(source,"Local CMOS Clock",StringComparison.OrdinalIgnoreCase),source,Value("Stratum"),Value("Last Successful Sync Time"),process.ExitCode==0?null:string.IsNullOrWhiteSpace(error)?$"exit {process.ExitCode}":error.Trim());}catch(Exception exception){return new(false,null,null,null,exception.GetType().Name+": "+exception.Message);}}
}
