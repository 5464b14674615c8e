// Stand-in for the product's installer, served by the field's update server: when the status app
// hands it to the shell after verifying it, it records that it was started, from where and with
// what arguments, in <field state>/installer-runs.log.
using System;
using System.IO;

static class Installer
{
    static void Main(string[] args)
    {
        var state = Environment.GetEnvironmentVariable("FIELD_STATE") ?? "/run/ifo-field";
        File.AppendAllText(Path.Combine(state, "installer-runs.log"), $"{DateTime.UtcNow:O} {Environment.GetCommandLineArgs()[0]} {string.Join(" ", args)}\n");
    }
}
