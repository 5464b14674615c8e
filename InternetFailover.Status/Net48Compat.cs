// Compiled for net48 only: the members of later .NET the status app calls that the .NET Framework
// and the Polyfill package do not supply.
using System.Runtime.CompilerServices;
// They stand in the global namespace so every file, ApplicationConfiguration among them, sees them.
using System.Windows.Forms;

internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class Net48Compat
{
    static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(Application)
    {
        /// <summary>The .NET Framework takes DPI awareness from the application manifest.</summary>
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }

    extension(TextBox box)
    {
        /// <summary>Kept for the caller; the .NET Framework TextBox has no placeholder to show.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set { Placeholders.Remove(box); Placeholders.Add(box, value); }
        }
    }
}
