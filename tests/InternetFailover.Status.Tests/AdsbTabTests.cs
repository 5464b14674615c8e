/*
 * Drives the ADS-B tab of the real main window through reflection. WithTab moves the working
 * directory to the feeder folder, writes a fresh device identity once per run, shows the form,
 * selects the second tab and hands the SignalTunerControl to a test. Private fields are read with
 * Field, and metric text comes from each MetricDisplay's _value. Until polls a condition every 250
 * ms and then asserts it. Every test body runs through Ui.Run, so awaits return to the window's
 * thread and control events fire as they do in the app.
 */
using System.Collections;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using InternetFailover.Core;
using Xunit;

namespace InternetFailover.Status.Tests;

/// <summary>
/// The ADS-B tab as the main window holds it, fed by the field's decoder stand-in and comparison
/// service, started like the app from the feeder's folder (stubs/field/up lays it in its state).
/// </summary>
[Collection("window")]
public class AdsbTabTests
{
    /// <summary>
    /// Falls back to /run/ifo-field when FIELD_STATE is unset, the same root FieldFixture.State
    /// uses.
    /// </summary>
    internal static readonly string Feeder = Path.Combine(Environment.GetEnvironmentVariable("FIELD_STATE") ?? "/run/ifo-field", "feeder");

    /// <summary>
    /// Looks the field up on the runtime type, so private fields declared only on a base class are
    /// not found. A wrong name fails with a NullReferenceException rather than an assertion, and a
    /// value of another type fails the cast.
    /// </summary>
    internal static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;
    /// <summary>
    /// Reads the display's private _value rather than a label's text, so assertions compare the
    /// exact formatted string, such as "0.0".
    /// </summary>
    static string Metric(SignalTunerControl tab, string name) => Field<string>(Field<MetricDisplay>(tab, name), "_value");
    /// <summary>
    /// Depth-first: each child comes before its own descendants, and the starting control itself is
    /// not included.
    /// </summary>
    static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>Opens the window as the app starts it: from the feeder's folder, with the device identity the service makes.</summary>
    internal static async Task WithTab(Func<SignalTunerControl, Task> test)
    {
        // This is process-wide, so every later relative path in the run resolves against the
        // feeder folder, in other tests of the collection too.
        Directory.SetCurrentDirectory(Feeder);
        // Awaited first so the identity files are on disk before the form is constructed.
        await WithIdentity();
        using var form = new StatusForm(startHidden: false);
        form.Show();
        // Single fails unless the window holds exactly one tab control; index 1 is the tab these
        // tests select.
        var tabs = All(form).OfType<TabControl>().Single();
        tabs.SelectedIndex = 1;
        await test(All(form).OfType<SignalTunerControl>().Single());
    }

    /// <summary>
    /// The device id and upload token the service makes under the data root, made anew once a test
    /// run and not yet registered, so no registration an earlier run left (with a field since
    /// cleared) is relied on.
    /// </summary>
    static readonly Lazy<bool> Identity = new(() =>
    {
        // Lazy makes this run at most once per process. Deleting the registered marker leaves the
        // new id counted as not registered.
        Directory.CreateDirectory(AppPaths.Identity);
        File.WriteAllText(AppPaths.DeviceId, Guid.NewGuid().ToString("N"));
        // Two N-format GUIDs of 32 hex digits each give a 64-character token.
        File.WriteAllText(AppPaths.UploadToken, Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"));
        File.Delete(AppPaths.Registered);
        return true;
    });

    /// <summary>
    /// Wraps the one-time setup as a task for awaiting callers; the work itself runs synchronously
    /// on the first call.
    /// </summary>
    internal static Task WithIdentity() => Task.FromResult(Identity.Value);

    static async Task SetCoordinates(SignalTunerControl tab, string latitude, string longitude)
    {
        Field<TextBox>(tab, "_lat").Text = latitude;
        Field<TextBox>(tab, "_lon").Text = longitude;
        // The button is found by its caption, so renaming it breaks this lookup.
        All(tab).OfType<Button>().Single(b => b.Text == "Set receiver location").PerformClick();
        // Gives the click's handling time to update the location state label before callers read
        // it.
        await Task.Delay(100);
    }

    static async Task Until(Func<bool> condition, int seconds = 30)
    {
        // Polls four times a second, so the default of 30 gives up to 120 checks. The final Assert
        // evaluates once more, so a condition met during the last delay still passes.
        for (var i = 0; i < seconds * 4 && !condition(); i++) await Task.Delay(250);
        Assert.True(condition());
    }

    [FieldFact]
    public void Tab_lists_the_receivers_with_band_rates_and_live_reception() => Ui.Run(() => WithTab(async tab =>
    {
        var receivers = Field<ComboBox>(tab, "_receiverSelect");
        // Waits until all three receivers are listed and the live rate has moved off its initial
        // "0.0".
        await Until(() => receivers.Items.Count == 3 && Metric(tab, "_rate") != "0.0");
        Assert.Equal(["adsb", "uat", "vdl2"], receivers.Items.OfType<ReceiverOption>().Select(o => o.Role));
        Assert.StartsWith("Nooelec NESDR SMArt v5 — black, rainbow lettering · ADS-B 1090 MHz", receivers.Items.OfType<ReceiverOption>().First().Label);
        // Each band rate must show exactly two decimals, for example 12.50.
        foreach (var band in new[] { "_adsbBandRate", "_uatRate", "_vdlRate" }) Assert.Matches(@"^\d+\.\d\d$", Metric(tab, band));
        // Parsed with the invariant culture to match the period in the formatted metric.
        Assert.True(double.Parse(Metric(tab, "_rate"), System.Globalization.CultureInfo.InvariantCulture) > 0);
        Assert.True(int.Parse(Metric(tab, "_aircraft")) >= 1);
        // A receiver other than the first keeps its selection and connections across a reload.
        receivers.SelectedIndex = 1;
        // The reference is kept to show that reloading the inventory reuses the same receiver
        // object for the selection.
        var receiver = Field<object>(tab, "_receiver");
        // The method is private and synchronous; after it returns, the uat selection must still be
        // in place.
        typeof(SignalTunerControl).GetMethod("LoadReceiverInventory", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(tab, null);
        Assert.Equal("uat", ((ReceiverOption)receivers.SelectedItem).Role);
        Assert.Same(receiver, Field<object>(tab, "_receiver"));
    }));

    [FieldFact]
    public void Map_shows_aircraft_around_a_receiver_set_by_coordinates_or_by_address() => Ui.Run(() => WithTab(async tab =>
    {
        var state = Field<Label>(tab, "_locationState");
        // Latitude 91 is outside -90..90, so the save is refused with the validation message.
        await SetCoordinates(tab, "91", "-93.265");
        Assert.Equal("Enter valid decimal coordinates", state.Text);

        await SetCoordinates(tab, "44.9778", "-93.265");
        Assert.StartsWith("Saved: 44.9778, -93.265", state.Text);
        var map = Field<AircraftMapControl>(tab, "_map");
        // Needs at least one locally received aircraft on the map and a range shown in nautical
        // miles.
        await Until(() => Field<AircraftPosition[]>(map, "_aircraft").Any(a => a.IsLocal) && Metric(tab, "_range").EndsWith(" nm"));

        // Typing an address starts a lookup, and its suggestions arrive asynchronously, hence the
        // wait below.
        Field<TextBox>(tab, "_address").Text = "Tower Riverside";
        var suggestions = Field<ListBox>(tab, "_suggestions");
        await Until(() => suggestions.Items.Count > 0);
        Assert.Equal("250 Tower Road, Riverside", suggestions.Items[0].ToString());
        suggestions.SelectedIndex = 0;
        // AcceptAddressSuggestion returns a Task, so it is invoked by reflection and awaited
        // before the saved file is read.
        await (Task)tab.GetType().GetMethod("AcceptAddressSuggestion", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(tab, null)!;
        using var saved = JsonDocument.Parse(File.ReadAllText(AppPaths.ReceiverLocation));
        // The saved location carries the suggestion's address and coordinates, not the ones typed
        // earlier.
        Assert.Equal(("250 Tower Road, Riverside", 44.99, -93.25), (saved.RootElement.GetProperty("address").GetString(), saved.RootElement.GetProperty("latitude").GetDouble(), saved.RootElement.GetProperty("longitude").GetDouble()));
    }));

    [FieldFact]
    public void History_chart_fills_and_the_comparison_line_counts_matched_aircraft() => Ui.Run(() => WithTab(async tab =>
    {
        await SetCoordinates(tab, "44.9778", "-93.265");
        var comparison = Field<Control>(tab, "_comparison");
        // Group 1 is the matched count (at least 1), group 2 the total and group 3 the fresh
        // comparison aircraft.
        var matched = new System.Text.RegularExpressions.Regex(@"^Comparison network: ([1-9]\d*)/(\d+) matched within 50 nm · (\d+) fresh comparison aircraft");
        await Until(() => matched.IsMatch(comparison.Text), 40);
        var counts = matched.Match(comparison.Text).Groups;
        // Matched must be strictly below the total: 3/7 passes, 7/7 fails.
        Assert.True(int.Parse(counts[2].Value) > int.Parse(counts[1].Value) && int.Parse(counts[3].Value) > 0, comparison.Text);
        // _samples is read through the non-generic ICollection, so its element type does not
        // matter here.
        await Until(() => Field<ICollection>(Field<ReceptionHistoryChart>(tab, "_history"), "_samples").Count >= 5);
        Assert.EndsWith("%", Metric(tab, "_score"));
    }));

    [FieldFact]
    public void Vdl2_and_uat_receivers_have_their_own_views() => Ui.Run(() => WithTab(async tab =>
    {
        var receivers = Field<ComboBox>(tab, "_receiverSelect");
        // The status line shows the USB driver warning here (no Windows device manager), so the
        // views are told apart by their hardware and comparison lines.
        var hardware = Field<Control>(tab, "_hardware");
        await Until(() => receivers.Items.Count == 3);
        receivers.SelectedItem = receivers.Items.OfType<ReceiverOption>().Single(o => o.Role == "vdl2");
        // Waits on the hardware line, because it changes only once the new selection has been
        // handled.
        await Until(() => hardware.Text.StartsWith("Selected VDL2 receiver"));
        Assert.True(int.Parse(Metric(tab, "_aircraft")) >= 1, "VDL2 positions: " + Metric(tab, "_aircraft"));
        Assert.True(Field<ComboBox>(tab, "_vdlWindow").Visible);
        receivers.SelectedItem = receivers.Items.OfType<ReceiverOption>().Single(o => o.Role == "uat");
        await Until(() => hardware.Text.StartsWith("Selected 978 UAT receiver"));
        // With the UAT receiver selected, the rate metric shows a dash instead of a number.
        Assert.Equal("—", Metric(tab, "_rate"));
    }));

    [FieldFact]
    public void Tuning_summary_is_written_when_five_minutes_of_samples_are_in() => Ui.Run(() => WithTab(async tab =>
    {
        await SetCoordinates(tab, "44.9778", "-93.265");
        // Summaries go to a monthly JSONL file named by the UTC month. Counting its lines first
        // lets the test find the line it causes.
        var summaries = Path.Combine(AppPaths.Root, "tuning", $"summaries-{DateTimeOffset.UtcNow:yyyy-MM}.jsonl");
        var before = File.Exists(summaries) ? File.ReadAllLines(summaries).Length : 0;
        var tuning = Field<TuningSummaryCollector>(tab, "_tuning");
        // At least 31 samples must be collected before the window's start is moved back.
        await Until(() => Field<ICollection>(tuning, "_samples").Count >= 31, 45);
        // Five minutes are not waited out: the window's start is moved back instead.
        tuning.GetType().GetField("_started", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(tuning, DateTimeOffset.UtcNow.AddMinutes(-5));
        await Until(() => File.Exists(summaries) && File.ReadAllLines(summaries).Length > before, 5);
        using var summary = JsonDocument.Parse(File.ReadAllLines(summaries).Last());
        // The summary names the field's receiver id, counts the samples taken and lists all three
        // receivers.
        Assert.Equal("a1b2c3d4-0001", summary.RootElement.GetProperty("receiverId").GetString());
        Assert.True(summary.RootElement.GetProperty("samples").GetInt32() >= 31);
        Assert.Equal("default", summary.RootElement.GetProperty("receiverLocation").GetProperty("heightSource").GetString());
        Assert.Equal(3, summary.RootElement.GetProperty("receivers").GetArrayLength());
    }), 90);
}
