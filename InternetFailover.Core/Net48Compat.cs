// Compiled for net48 only: what the .NET Framework lacks and the Polyfill package does not supply.
using System.Text.RegularExpressions;

namespace InternetFailover.Core;

static class Net48Compat
{
    public static string Replace(this string value, string oldValue, string? newValue, StringComparison comparison) =>
        Regex.Replace(value, Regex.Escape(oldValue), (newValue ?? "").Replace("$", "$$"),
            comparison is StringComparison.OrdinalIgnoreCase or StringComparison.CurrentCultureIgnoreCase or StringComparison.InvariantCultureIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
}
