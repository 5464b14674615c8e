/*
 * A tuning dashboard for a local radio receiver: a half-second timer drives RefreshMetrics, which
 * reads the selected receiver's live snapshot, fills the metric tiles, map and history chart, and
 * scores local reception against a comparison network. The comparison network is polled in the
 * background, and that poll feeds the score shown on the next ticks. The receiver list comes from
 * a JSON inventory file that is reloaded periodically. Choosing an ADS-B entry disposes and
 * recreates the SBS and Beast readers on that entry's ports. A location block takes typed
 * coordinates or a debounced address search, saves them to a JSON file, and resets comparison data
 * so the next tick polls around the new position.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using Forms = System.Windows.Forms;

namespace InternetFailover.Status;

sealed class SignalTunerControl : Forms.UserControl
{
    /// <summary>
    /// Per-band tiles. Each sums the live rates of every inventory receiver with that role, and
    /// shows "Unknown" when the inventory or the driver state is unusable.
    /// </summary>
    readonly MetricDisplay _vdlRate = Metric("--", "136.975 VDL2 - msgs/sec");
    readonly MetricDisplay _adsbBandRate = Metric("--", "1090 ES - msgs/sec");
    readonly MetricDisplay _uatRate = Metric("--", "978 UAT - converted msgs/sec");
    /// <summary>
    /// Tiles for the selected receiver. For the VDL2 and UAT roles these show placeholders, and the
    /// aircraft tile counts distinct VDL2 airframes.
    /// </summary>
    readonly MetricDisplay _rate = Metric("0.0", "selected receiver msgs/sec");
    readonly MetricDisplay _aircraft = Metric("0", "aircraft seen (60 sec)");
    readonly MetricDisplay _range = Metric("—", "maximum range");
    readonly MetricDisplay _score = Metric("—", "reception opportunity (within 50 nm)");
    readonly Forms.Label _state = new BufferedLabel { Dock = Forms.DockStyle.Bottom, Height = 30, ForeColor = Color.DimGray, Padding = new(12, 6, 4, 2) };
    readonly Forms.Label _hardware = new BufferedLabel { Dock = Forms.DockStyle.Bottom, Height = 74, ForeColor = Color.FromArgb(45, 55, 65), BackColor = Color.FromArgb(244, 247, 249), Padding = new(12, 7, 4, 2) };
    readonly AircraftMapControl _map = new() { Dock = Forms.DockStyle.Fill };
    readonly ReceptionHistoryChart _history = new() { Dock = Forms.DockStyle.Fill };
    /// <summary>
    /// Not readonly, because SelectReceiver swaps both readers for new ones on the chosen entry's
    /// ports. The constructor's location load writes into the first _receiver instance.
    /// </summary>
    AdsbSbsReceiver _receiver = new(30003);
    BeastActivityMonitor _beast = new(30005);
    readonly Forms.ComboBox _receiverSelect = new() { DropDownStyle = Forms.ComboBoxStyle.DropDownList, Width = 330 };
    readonly ToggleSwitch _smoothing = new() { Text = "Smoothing", Checked = true, AutoSize = true, Margin = new(14, 3, 0, 0) };
    /// <summary>
    /// Start as "default"/"adsb" so the fallback option added when the inventory cannot be read
    /// matches them, and SelectReceiver then skips a reconnect.
    /// </summary>
    string _selectedReceiver = "default";
    string _selectedRole = "adsb";
    /// <summary>
    /// Set true only after the inventory file parses, and reset on every reload, so a failed read
    /// shows the band tiles as "Unknown".
    /// </summary>
    bool _inventoryAvailable;
    /// <summary>
    /// Set while the combo box is rebound, so the SelectedIndexChanged events raised by the
    /// rebinding reach SelectReceiver but are ignored.
    /// </summary>
    bool _rebinding;
    /// <summary>
    /// Non-null text here overrides the status line in red after every refresh path (see
    /// ApplyDriverWarning).
    /// </summary>
    string? _driverWarning;
    readonly Forms.ComboBox _vdlWindow = new() { DropDownStyle = Forms.ComboBoxStyle.DropDownList, Width = 105, Visible = false };
    readonly Vdl2HistoryReader _vdlHistory = new();
    readonly NearbyAircraftClient _nearby = new();
    readonly LocationSearchClient _locations = new();
    readonly TuningSummaryCollector _tuning = new();
    NearbyAircraftSnapshot _global = NearbyAircraftSnapshot.Empty();
    /// <summary>
    /// Merges aircraft across polls by hex, case-insensitively, so an aircraft missing from one
    /// response stays on the map until it is 120 s old.
    /// </summary>
    readonly Dictionary<string, AircraftPosition> _globalAircraft = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Next time a comparison poll may start. ApplyLocation sets it to MinValue so the next tick
    /// polls at once.
    /// </summary>
    DateTime _nextGlobalPollUtc;
    /// <summary>
    /// Stops a second PollGlobal from starting while one is still awaiting its response.
    /// </summary>
    bool _globalPolling;
    /// <summary>
    /// ReceivedAt of the last comparison snapshot already counted, so each poll adds to the score
    /// history once, not once per timer tick.
    /// </summary>
    DateTimeOffset _lastScoredSnapshot;
    /// <summary>
    /// Up to 30 per-poll scores. With polls every 10–12 s this covers about five to six minutes,
    /// which the "5-min" label reports.
    /// </summary>
    readonly Queue<double> _recentScores = new();
    /// <summary>
    /// Session totals count aircraft, not polls. A poll with 20 eligible aircraft therefore weighs
    /// twice as much as one with 10.
    /// </summary>
    long _sessionEligible;
    long _sessionMatched;
    readonly BufferedTextDisplay _comparison = new() { Dock = Forms.DockStyle.Bottom, Height = 28, ForeColor = Color.DimGray, Padding = new(12, 5, 4, 2) };
    readonly Forms.Timer _timer = new() { Interval = 500 };
    readonly Forms.TextBox _lat = new() { Width = 90, PlaceholderText = "latitude" };
    readonly Forms.TextBox _lon = new() { Width = 90, PlaceholderText = "longitude" };
    readonly Forms.NumericUpDown _height = new() { Width = 72, Minimum = 0, Maximum = 2000, DecimalPlaces = 0, Value = 6 };
    readonly Forms.TextBox _address = new() { Width = 470, PlaceholderText = "Or type a street address" };
    readonly Forms.ListBox _suggestions = new() { Dock = Forms.DockStyle.Fill, IntegralHeight = false };
    readonly Forms.Timer _addressDelay = new() { Interval = 350 };
    CancellationTokenSource? _addressRequest;
    /// <summary>
    /// Shared by the suggest and resolve calls for one address search, and replaced after each
    /// resolved address.
    /// </summary>
    string _locationSession = Guid.NewGuid().ToString();
    /// <summary>
    /// Set while the code writes _address.Text itself, so TextChanged does not start a suggestion
    /// lookup.
    /// </summary>
    bool _settingAddress;
    readonly Forms.Label _locationState = new() { AutoSize = true, Padding = new(8, 7, 2, 0), ForeColor = Color.DimGray };
    readonly string _locationPath = InternetFailover.Core.AppPaths.ReceiverLocation;
    /// <summary>
    /// Tick counter behind the periodic work in RefreshMetrics: inventory reload every 20th call,
    /// hardware text every 10th.
    /// </summary>
    int _refreshCount;
    DateTime _lastHistorySampleUtc;
    string? _lastDiagnosticState;

    public SignalTunerControl()
    {
        DoubleBuffered = true;
        SetStyle(Forms.ControlStyles.OptimizedDoubleBuffer | Forms.ControlStyles.AllPaintingInWmPaint | Forms.ControlStyles.UserPaint, true);
        var metrics = new BufferedTableLayoutPanel
        {
            Dock = Forms.DockStyle.Top,
            Height = 90,
            ColumnCount = 4,
            Padding = new(12)
        };
        // Four equal 25% columns hold the selected receiver's rate, aircraft, range and score
        // tiles.
        for (var i = 0; i < 4; i++) metrics.ColumnStyles.Add(new(Forms.SizeType.Percent, 25));
        metrics.Controls.Add(_rate, 0, 0);
        metrics.Controls.Add(_aircraft, 1, 0);
        metrics.Controls.Add(_range, 2, 0);
        metrics.Controls.Add(_score, 3, 0);

        var bands = new BufferedTableLayoutPanel
        {
            Dock = Forms.DockStyle.Top,
            Height = 115,
            ColumnCount = 3,
            RowCount = 2,
            Padding = new(12, 0, 12, 0)
        };
        // Three equal columns for the band tiles above a fixed 30-pixel row, where the note spans
        // all three columns.
        for (var i = 0; i < 3; i++) bands.ColumnStyles.Add(new(Forms.SizeType.Percent, 100f / 3f));
        bands.RowStyles.Add(new(Forms.SizeType.Percent, 100));
        bands.RowStyles.Add(new(Forms.SizeType.Absolute, 30));
        bands.Controls.Add(_adsbBandRate, 0, 0); bands.Controls.Add(_uatRate, 1, 0); bands.Controls.Add(_vdlRate, 2, 0);
        var simultaneous = new Forms.Label { Dock = Forms.DockStyle.Fill, ForeColor = Color.DimGray, Text = "10-second totals. Each simultaneous band needs its own USB receiver and suitable antenna; multiple receivers per band are supported." };
        bands.Controls.Add(simultaneous, 0, 1);
        bands.SetColumnSpan(simultaneous, 3);

        var selector = new Forms.FlowLayoutPanel { Dock = Forms.DockStyle.Top, Height = 42, Padding = new(12, 6, 8, 2), WrapContents = false };
        selector.Controls.Add(new Forms.Label { AutoSize = true, Padding = new(0, 5, 8, 0), Text = "Receiver:", Font = new("Segoe UI", 10, FontStyle.Bold) });
        selector.Controls.Add(_receiverSelect);
        // Index 0, 1 and 2 map to 1, 12 and 24 hours in RefreshVdl2. The box is shown only while a
        // VDL2 receiver is selected.
        _vdlWindow.Items.AddRange(["Last 60 min", "Last 12 hours", "Last 24 hours"]);
        _vdlWindow.SelectedIndex = 0;
        selector.Controls.Add(_vdlWindow);
        selector.Controls.Add(new Forms.Label { AutoSize = true, Padding = new(8, 5, 0, 0), Text = "Live reception", ForeColor = Color.DimGray });
        _receiverSelect.SelectedIndexChanged += (_, _) => SelectReceiver();
        selector.Controls.Add(_smoothing);
        selector.Controls.Add(new Forms.Label { AutoSize = true, Padding = new(8, 5, 0, 0), Text = "Off = fast antenna aiming", ForeColor = Color.DimGray });
        // Smoothing off halves the tick to 250 ms and shortens the snapshot window from 10 s to 1
        // s, so antenna moves show up quickly. The immediate refresh applies the new window at
        // once.
        _smoothing.CheckedChanged += (_, _) => { _timer.Interval = _smoothing.Checked ? 500 : 250; RefreshMetrics(); UiDiagnosticLog.Write("adsb-tuner-smoothing-changed", new { enabled = _smoothing.Checked }); };
        var locationPanel = new Forms.Panel { Dock = Forms.DockStyle.Bottom, Height = 158, Padding = new(8, 2, 8, 3), BackColor = Color.FromArgb(248, 249, 250) };
        var location = new Forms.FlowLayoutPanel { Dock = Forms.DockStyle.Top, Height = 38, Padding = new(0, 4, 4, 2) };
        var set = new Forms.Button { Text = "Set receiver location", AutoSize = true }; set.Click += (_, _) => SetLocation();
        var restart = new Forms.Button { Text = "Restart receiver", AutoSize = true }; restart.Click += (_, _) => RestartReceiver();
        var hardware = new Forms.Button { Text = "Hardware to get", AutoSize = true };
        hardware.Click += (_, _) => Process.Start(new ProcessStartInfo("https://receiver-hardware.example/hardware") { UseShellExecute = true });
        location.Controls.AddRange([new Forms.Label { Text = "Receiver:", AutoSize = true, Padding = new(2, 6, 2, 0) }, _lat, _lon,
            new Forms.Label { Text = "Antenna height:", AutoSize = true, Padding = new(7, 6, 2, 0) }, _height,
            new Forms.Label { Text = "ft above ground", AutoSize = true, Padding = new(0, 6, 4, 0) }, set, restart, hardware, _locationState]);
        var addressLine = new Forms.FlowLayoutPanel { Dock = Forms.DockStyle.Top, Height = 36, Padding = new(0, 3, 4, 1) };
        addressLine.Controls.AddRange([new Forms.Label { Text = "Address:", AutoSize = true, Padding = new(2, 6, 2, 0) },
            _address, new Forms.Label { Text = "Google Maps", AutoSize = true, ForeColor = Color.DimGray, Padding = new(6, 6, 2, 0) }]);
        // The docked panels go top-first in reverse order of adding. The location row therefore
        // ends up on top, the address row below it, and the suggestion list fills the remaining
        // height.
        locationPanel.Controls.Add(_suggestions);
        locationPanel.Controls.Add(addressLine);
        locationPanel.Controls.Add(location);
        // Debounce: each keystroke restarts the 350 ms timer. Fewer than three non-blank
        // characters clear the list instead, so nothing is queried.
        _address.TextChanged += (_, _) => {
            if (_settingAddress) return;
            _addressDelay.Stop();
            if (_address.Text.Trim().Length >= 3) _addressDelay.Start();
            else _suggestions.DataSource = null;
        };
        // The timer is stopped first so one pause in typing sends one lookup, not one every 350
        // ms.
        _addressDelay.Tick += async (_, _) => { _addressDelay.Stop(); await RefreshAddressSuggestions(); };
        _suggestions.MouseClick += async (_, _) => await AcceptAddressSuggestion();
        _suggestions.KeyDown += async (_, e) => { if (e.KeyCode == Forms.Keys.Enter) { e.Handled = true; await AcceptAddressSuggestion(); } };

        var centre = new Forms.TableLayoutPanel { Dock = Forms.DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new(10, 0, 10, 0) };
        centre.ColumnStyles.Add(new(Forms.SizeType.Percent, 100));
        centre.RowStyles.Add(new(Forms.SizeType.Percent, 68));
        centre.RowStyles.Add(new(Forms.SizeType.Percent, 32));
        centre.Controls.Add(_map, 0, 0);
        centre.Controls.Add(_history, 0, 1);

        // The Fill panel is added first so it is docked last and takes whatever space the top and
        // bottom panels leave.
        Controls.Add(centre);
        Controls.Add(locationPanel);
        Controls.Add(_hardware); Controls.Add(_comparison); Controls.Add(_state); Controls.Add(metrics); Controls.Add(bands); Controls.Add(selector);
        // The location loads before the receivers start. The inventory loads before the timer, so
        // the first tick already has a selection, and SelectReceiver may replace the readers
        // before they are started here.
        LoadLocation(); LoadReceiverInventory();
        _timer.Tick += (_, _) => RefreshMetrics(); _timer.Start(); _receiver.Start();
        _beast.Start();
        UiDiagnosticLog.Write("adsb-tuner-started");
    }

    /// <summary>
    /// Shared factory for the metric tiles, all docked to fill their cell with the same font.
    /// </summary>
    static MetricDisplay Metric(string value, string caption) => new(value, caption) { Dock = Forms.DockStyle.Fill, Font = new("Segoe UI", 10) };

    void RefreshMetrics()
    {
        // Reloads the inventory every 20th call. That is about every 10 s with smoothing on and
        // every 5 s with it off, so hot-plugged receivers appear without a restart.
        if (_refreshCount % 20 == 0) LoadReceiverInventory();
        var selectedReceivers = _receiverSelect.Items.OfType<ReceiverOption>().ToArray();
        var now = DateTimeOffset.UtcNow;
        foreach (var band in new[]{("adsb",_adsbBandRate),("uat",_uatRate),("vdl2",_vdlRate)}) {
            // Receivers are de-duplicated by Id, so an entry listed twice is counted once in its
            // band total.
            var receivers = selectedReceivers.Where(o => o.Role == band.Item1).GroupBy(o=>o.Id).Select(g=>g.First()).ToArray();
            var rates = receivers.Select(o => o.Role == "vdl2"
                ? Vdl2LiveRate.Read(o.Vdl2Port, now)
                : BandLiveRate.Read(o.Role, o.Id, now));
            // The band total shows only when the inventory was read and, if there is a driver
            // warning, at least one receiver of that role exists. Otherwise the tile reads
            // "Unknown".
            SetMetric(band.Item2, _inventoryAvailable && (_driverWarning is null || receivers.Length != 0) ? BandLiveRate.Format(rates) : "Unknown");
        }
        // The "none" role comes from ClearReceiverSelection. The tiles, map and texts are blanked,
        // and each early return still bumps the counter so periodic reloads keep running.
        if (_selectedRole == "none")
        {
            SetMetric(_rate, "0.0"); SetMetric(_aircraft, "0"); SetMetric(_range, "?"); SetMetric(_score, "?");
            _map.SetData(_receiver.ReceiverLatitude, _receiver.ReceiverLongitude, [], new double[36]);
            SetTextIfChanged(_state, _inventoryAvailable ? "No receivers configured. Plug in a supported USB receiver to begin." : "Receiver inventory unavailable; hardware presence is unknown.");
            _state.ForeColor = Color.DimGray; SetTextIfChanged(_hardware, "No receiver selected"); SetTextIfChanged(_comparison, "");
            ApplyDriverWarning();
            _refreshCount++;
            return;
        }
        if (_selectedRole == "vdl2") { RefreshVdl2(); ApplyDriverWarning(); _refreshCount++; return; }
        if (_selectedRole == "uat") { RefreshUat(); ApplyDriverWarning(); _refreshCount++; return; }
        // The snapshot window follows the smoothing switch: 10 s averaged or 1 s instantaneous.
        var snapshot = _receiver.Snapshot(_smoothing.Checked ? TimeSpan.FromSeconds(10) : TimeSpan.FromSeconds(1));
        SetMetric(_rate, snapshot.MessagesPerSecond.ToString("0.0"));
        SetMetric(_aircraft, snapshot.AircraftCount.ToString());
        SetMetric(_range, snapshot.MaxRangeNm is { } nm ? $"{nm:0} nm" : "—");
        SetTextIfChanged(_state, snapshot.Connected
            ? snapshot.MessagesPerSecond > 0 ? "Receiving live ADS-B messages from FlightPatch" : "Receiver service connected, but no ADS-B frames are arriving yet"
            : "Waiting for FlightPatch ADS-B receiver on localhost:30003");
        _state.ForeColor = snapshot.Connected ? Color.DarkGreen : Color.DarkOrange;

        // Local hex codes are upper-cased before matching against the comparison network's
        // aircraft.
        var localHex = snapshot.Aircraft.Select(x => x.Hex.ToUpperInvariant()).ToHashSet();
        // Only comparison aircraft seen within the last 120 s count toward the map and the score.
        var nearby = _global.Aircraft.Where(x => DateTime.UtcNow - x.AtUtc <= TimeSpan.FromSeconds(120)).ToArray();
        // Comparison aircraft heard locally are flagged local and merged with the local list.
        // Grouping by hex and sorting local first keeps one entry per airframe, preferring the
        // local one.
        var mapAircraft = nearby.Select(x => localHex.Contains(x.Hex) ? x with { IsLocal = true } : x)
            .Concat(snapshot.Aircraft.Select(x => x with { IsLocal = true }))
            .GroupBy(x => x.Hex, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderByDescending(x => x.IsLocal).First())
            .ToArray();
        _map.SetData(_receiver.ReceiverLatitude, _receiver.ReceiverLongitude, mapAircraft, snapshot.RangeByBearingNm);
        // Eligible means within 50 nm and above 500 ft. A missing distance defaults to 999 and a
        // missing altitude to 0, so such aircraft are never eligible.
        var eligible = nearby.Where(x => x.DistanceNm.GetValueOrDefault(999) <= 50 && x.AltitudeFeet.GetValueOrDefault() > 500).ToArray();
        var matched = eligible.Count(x => localHex.Contains(x.Hex));
        // Example: 8 eligible, 6 heard locally gives 100*6/8 = 75%. With no eligible aircraft the
        // score is null and shows "—" rather than 0%.
        double? scorePercent = eligible.Length == 0 ? null : 100d * matched / eligible.Length;
        SetMetric(_score, scorePercent is { } p ? $"{p:0}%" : "—");
        // Only a newer comparison snapshot adds to history, because ticks run far more often than
        // the 10–12 s polls.
        if (scorePercent is { } instant && _global.ReceivedAt > _lastScoredSnapshot)
        {
            _lastScoredSnapshot = _global.ReceivedAt;
            _recentScores.Enqueue(instant);
            while (_recentScores.Count > 30) _recentScores.Dequeue();
            _sessionEligible += eligible.Length;
            _sessionMatched += matched;
        }
        var confidence = _recentScores.Count == 0 ? "building score history"
            : $"5-min {_recentScores.Average():0}% · session {(_sessionEligible > 0 ? 100d*_sessionMatched/_sessionEligible : 0):0}%";
        // Comparison aircraft beyond 50 nm, including those with unknown distance (defaulting to
        // 999), are counted for the status text only.
        var comparisonCount = nearby.Count(x => x.DistanceNm.GetValueOrDefault(999) > 50);
        // Before any poll has stored data, ReceivedAt is MinValue and the text shows the stored
        // error or "waiting". Afterwards it shows seconds since the last data.
        var age = _global.ReceivedAt == DateTimeOffset.MinValue ? _global.Error ?? "waiting" : $"updated {(DateTimeOffset.Now - _global.ReceivedAt).TotalSeconds:0}s ago";
        SetTextIfChanged(_comparison, $"Comparison network: {matched}/{eligible.Length} matched within 50 nm · {comparisonCount} fresh comparison aircraft at 50–150 nm · {confidence} · {age}");
        // A poll starts only once a location is set, the poll interval has passed and no poll is
        // in flight. It is fire-and-forget, and its result is read on later ticks.
        if (_receiver.ReceiverLatitude is { } rx && _receiver.ReceiverLongitude is { } ry && DateTime.UtcNow >= _nextGlobalPollUtc && !_globalPolling)
            _ = PollGlobal(rx, ry);
        // History and tuning samples are taken at most once a second, whatever the timer interval,
        // so the chart's time scale does not change with smoothing.
        if (DateTime.UtcNow - _lastHistorySampleUtc >= TimeSpan.FromSeconds(1))
        {
            _lastHistorySampleUtc = DateTime.UtcNow;
            var beastSnapshot = _beast.Snapshot();
            _history.AddSample(
                snapshot.MessagesPerSecond,
                snapshot.AircraftCount,
                beastSnapshot.SignalPercent,
                scorePercent);
            _tuning.Add(
                snapshot,
                beastSnapshot,
                eligible.Length,
                matched,
                scorePercent,
                _receiver.ReceiverLatitude,
                _receiver.ReceiverLongitude,
                _selectedReceiver);
        }
        // Post-increment: the hardware text and state log run when the counter was a multiple of
        // 10, about every 5 s at 500 ms.
        if (_refreshCount++ % 10 == 0)
        {
            var beast = _beast.Snapshot();
            SetTextIfChanged(
                _hardware,
                AdsbHardwareDiagnostics.Describe(snapshot, beast) +
                Environment.NewLine +
                UsbReceiverHealthMonitor.Shared.Describe());
            // A compact key of the three connection flags. The log entry is written only when the
            // key differs from the last one.
            var state = $"{snapshot.Connected}|{snapshot.MessagesPerSecond > 0}|{beast.Connected}";
            if (state != _lastDiagnosticState)
            {
                _lastDiagnosticState = state;
                UiDiagnosticLog.Write("adsb-state-changed", new
                {
                    sbsConnected = snapshot.Connected,
                    sbsReceiving = snapshot.MessagesPerSecond > 0,
                    beastConnected = beast.Connected
                });
            }
        }
        // Runs last so a driver warning replaces whatever status text this refresh set.
        ApplyDriverWarning();
    }
    void RefreshVdl2()
    {
        // The window selector's index picks the history span. Anything other than 1 or 2 falls
        // back to one hour.
        var hours = _vdlWindow.SelectedIndex switch { 1 => 12d, 2 => 24d, _ => 1d };
        // Map data comes only from locally stored VDL2 history. A zeroed 36-entry range array is
        // passed, and the metric tiles show placeholders.
        var aircraft = _vdlHistory.Snapshot(TimeSpan.FromHours(hours));
        _map.SetData(_receiver.ReceiverLatitude, _receiver.ReceiverLongitude, aircraft, new double[36]);
        SetMetric(_rate, "—");
        // The aircraft tile counts distinct hex codes, while the status line counts every position
        // report in the window.
        SetMetric(_aircraft, aircraft.Select(x => x.Hex).Distinct().Count().ToString());
        SetMetric(_range, "—");
        SetMetric(_score, "—");
        SetTextIfChanged(_state, $"VDL2 136.975 MHz · {aircraft.Length} position reports in the selected window");
        SetTextIfChanged(_comparison, "VDL2 positions accumulate locally for up to 24 hours; messages without coordinates are still forwarded to ADSBiq.");
        SetTextIfChanged(_hardware, "Selected VDL2 receiver · low message cadence is normal · map shows position-bearing ACARS/VDL2 reports only");
    }
    void RefreshUat()
    {
        // The map is cleared and shows only the receiver position, with a zeroed range array.
        _map.SetData(_receiver.ReceiverLatitude, _receiver.ReceiverLongitude, [], new double[36]);
        SetMetric(_rate, "—");
        SetMetric(_aircraft, "—");
        SetMetric(_range, "—");
        SetMetric(_score, "—");
        SetTextIfChanged(_state, "978 UAT receiver · FlightPatch converts UAT to the existing ADSBiq Beast feed");
        SetTextIfChanged(_comparison, "Direct UAT and FAA rebroadcast traffic are identified downstream; local charting will appear after local UAT tracking is available.");
        SetTextIfChanged(_hardware, "Selected 978 UAT receiver · dedicated 978 MHz antenna recommended" + Environment.NewLine + UsbReceiverHealthMonitor.Shared.Describe());
    }

    async Task PollGlobal(double lat, double lon)
    {
        // Cleared in finally, so any failure, including the 6 s timeout, releases the guard and
        // lets the next poll run.
        _globalPolling = true;
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
            var snapshot = await _nearby.FetchAsync(lat, lon, cts.Token);
            if (snapshot.Error is null)
            {
                // New reports overwrite older ones with the same hex. Entries whose AtUtc is older
                // than 120 s are then removed before the merged list replaces Aircraft.
                foreach (var aircraft in snapshot.Aircraft) _globalAircraft[aircraft.Hex] = aircraft;
                var cutoff = DateTime.UtcNow - TimeSpan.FromSeconds(120);
                foreach (var expired in _globalAircraft.Where(x => x.Value.AtUtc < cutoff).Select(x => x.Key).ToArray())
                    _globalAircraft.Remove(expired);
                _global = snapshot with { Aircraft = _globalAircraft.Values.ToArray() };
            }
            else if (_global.ReceivedAt == DateTimeOffset.MinValue) _global = snapshot;
        }
        catch { /* A flaky comparison network must not disrupt local receiver status. */ }
        finally { _nextGlobalPollUtc = DateTime.UtcNow.AddSeconds(10 + Random.Shared.NextDouble() * 2); _globalPolling = false; }
    }
    void ApplyDriverWarning()
    {
        // With no warning this leaves the text and colour each refresh path set.
        if (_driverWarning is null) return;
        SetTextIfChanged(_state, _driverWarning);
        _state.ForeColor = Color.DarkRed;
    }

    void LoadReceiverInventory()
    {
        // Starts pessimistic. Only a successfully parsed inventory sets this true, so a failed
        // read leaves the band tiles "Unknown".
        _inventoryAvailable = false;
        try
        {
            _driverWarning = InternetFailover.Core.ReceiverDriverPolicy.ReadinessWarning(ReceiverDriverRepair.ReadDevices());
        }
        catch { _driverWarning = "USB driver diagnostics unavailable; receiver presence is unknown."; }
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(
                @"C:\ProgramData\ADSBiq\receivers.json"));
            var receivers = new List<ReceiverOption>();
            _inventoryAvailable = true;
            if (ReceiverInventoryState.IsEmpty(document.RootElement))
            {
                // An inventory reported empty by ReceiverInventoryState switches the view to the
                // "none" role.
                ClearReceiverSelection();
                return;
            }
            foreach (var item in document.RootElement.GetProperty("receivers").EnumerateArray())
            {
                // A missing property throws and lands in the catch below. Optional fields default
                // to 0 ports or "USB receiver".
                var role = item.GetProperty("role").GetString() ?? "unknown";
                var itemId = item.GetProperty("receiverId").GetString() ?? "";
                var product = item.TryGetProperty("product", out var productValue) ? productValue.GetString() ?? "USB receiver" : "USB receiver";
                var sbsPort = item.TryGetProperty("sbsPort", out var sbs) ? sbs.GetInt32() : 0;
                var beastPort = item.TryGetProperty("beastPort", out var beast) ? beast.GetInt32() : 0;
                var vdl2Port = item.TryGetProperty("vdl2Port", out var vdl2) ? vdl2.GetInt32() : 0;
                // Short id is the first eight characters. For example "a1b2c3d4e5" gives
                // "a1b2c3d4", and shorter ids are used whole.
                var shortId = itemId[..Math.Min(8, itemId.Length)];
                // Any role other than "vdl2" or "uat", including "unknown", is labelled as ADS-B
                // 1090 MHz.
                var roleLabel = role == "vdl2" ? "VDL2 136.975 MHz" : role == "uat" ? "UAT 978 MHz" : "ADS-B 1090 MHz";
                var simpleProduct = FriendlyReceiverProduct(product);
                receivers.Add(new(itemId, role, sbsPort, beastPort, vdl2Port, $"{simpleProduct} · {roleLabel} · {shortId}"));
            }
            if (receivers.Count == 0) { ClearReceiverSelection(); return; }
            // Prefer the currently selected id, otherwise the last applied one, so a periodic
            // reload keeps the user's choice.
            var keep = (_receiverSelect.SelectedItem as ReceiverOption)?.Id ?? _selectedReceiver;
            // The selection events the rebinding raises are ignored; the kept or first receiver is
            // selected once afterwards.
            _rebinding = true;
            _receiverSelect.DataSource = null; _receiverSelect.DataSource = receivers; _receiverSelect.DisplayMember = nameof(ReceiverOption.Label);
            _receiverSelect.SelectedItem = receivers.FirstOrDefault(x => x.Id == keep) ?? receivers[0];
            _rebinding = false;
            // One explicit call applies the final selection. SelectReceiver returns early if id
            // and role are unchanged.
            SelectReceiver();
        }
        catch {
            _inventoryAvailable = false;
            // On a failed read the fallback entry is added only if the list is empty, so an
            // earlier good list stays selectable. Its default id and role match the initial
            // fields, so no reconnect happens.
            if (_receiverSelect.Items.Count == 0) { _receiverSelect.Items.Add(new ReceiverOption("default", "adsb", 30003, 30005, 0, "Receiver inventory unavailable")); _receiverSelect.SelectedIndex = 0; }
        }
    }

    void ClearReceiverSelection()
    {
        // Id and role are set to "none" before the item is selected, so the SelectedIndexChanged
        // this raises finds them unchanged and returns.
        _selectedReceiver = "none";
        _selectedRole = "none";
        _vdlWindow.Visible = false;
        _receiverSelect.DataSource = null;
        _receiverSelect.Items.Clear();
        _receiverSelect.Items.Add(new ReceiverOption("none", "none", 0, 0, 0,
            "No receivers connected"));
        _receiverSelect.SelectedIndex = 0;
    }

    void SelectReceiver()
    {
        // Returning while the list is rebound or when id and role are unchanged avoids tearing down
        // and reconnecting the receivers on every reload.
        if (_rebinding || _receiverSelect.SelectedItem is not ReceiverOption option || (option.Id == _selectedReceiver && option.Role == _selectedRole)) return;
        // Pending tuning samples are flushed under the outgoing receiver before the selection
        // changes.
        _tuning.Flush(_receiver.ReceiverLatitude, _receiver.ReceiverLongitude);
        _selectedReceiver = option.Id;
        _selectedRole = option.Role;
        _vdlWindow.Visible = option.Role == "vdl2";
        // VDL2 and UAT views read other sources, so the ADS-B readers are left running and only
        // the status text changes until the next refresh.
        if (option.Role != "adsb") { SetTextIfChanged(_state, option.Role == "uat" ? "978 UAT receiver view is initializing" : "VDL2 history view is initializing for this receiver"); return; }
        // The location is carried over because it lives on the SBS reader, which is about to be
        // replaced.
        var rx = _receiver.ReceiverLatitude; var ry = _receiver.ReceiverLongitude;
        _receiver.Dispose(); _beast.Dispose();
        _receiver = new(option.SbsPort) { ReceiverLatitude = rx, ReceiverLongitude = ry };
        _beast = new(option.BeastPort);
        // Comparison snapshot and score history are reset so scores from the previous receiver do
        // not mix with the new one's.
        _receiver.Start(); _beast.Start(); _global = NearbyAircraftSnapshot.Empty(); _recentScores.Clear(); _sessionEligible = _sessionMatched = 0;
            UiDiagnosticLog.Write("receiver-selected", new { option.Id, option.Role, option.SbsPort, option.BeastPort });
    }

    /// <summary>
    /// Known product strings get a descriptive label. Any other product string is returned as is.
    /// </summary>
    static string FriendlyReceiverProduct(string product)
    {
        if (product.Contains("NESDR SMArt v5", StringComparison.OrdinalIgnoreCase)) return "Nooelec NESDR SMArt v5 — black, rainbow lettering";
        if (product.Contains("ADSB_1090", StringComparison.OrdinalIgnoreCase) || product.Contains("AirNav", StringComparison.OrdinalIgnoreCase)) return "AirNav ADS-B 1090 filtered receiver — bright green";
        return product;
    }

    static void SetMetric(MetricDisplay display, string value) => display.SetValue(value);

    /// <summary>
    /// Assigns only when the text differs by ordinal comparison, avoiding repaints on every tick
    /// when nothing changed.
    /// </summary>
    static void SetTextIfChanged(Forms.Control control, string value) { if (!string.Equals(control.Text, value, StringComparison.Ordinal)) control.Text = value; }

    async Task RefreshAddressSuggestions()
    {
        var query = _address.Text.Trim();
        if (query.Length < 3) return;
        // Cancelling the previous lookup makes a slow older response end in the ignored
        // OperationCanceledException instead of overwriting newer suggestions.
        _addressRequest?.Cancel();
        _addressRequest?.Dispose();
        _addressRequest = new CancellationTokenSource(TimeSpan.FromSeconds(7));
        try
        {
            var suggestions = await _locations.SuggestAsync(query, _locationSession, _addressRequest.Token);
            // The control may have been disposed while awaiting, so nothing is bound then.
            if (IsDisposed) return;
            _suggestions.DataSource = suggestions;
            _suggestions.ClearSelected();
        }
        catch (OperationCanceledException) { }
        catch
        {
            _suggestions.DataSource = null;
            _locationState.Text = "Address suggestions are temporarily unavailable";
            _locationState.ForeColor = Color.DarkOrange;
        }
    }

    async Task AcceptAddressSuggestion()
    {
        if (_suggestions.SelectedItem is not LocationSuggestion suggestion) return;
        // The list is disabled while resolving so a second click or Enter cannot start a parallel
        // resolve. It is re-enabled in finally.
        _suggestions.Enabled = false;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(7));
            var resolved = await _locations.ResolveAsync(suggestion, _locationSession, timeout.Token);
            ApplyLocation(resolved.Latitude, resolved.Longitude, resolved.Address);
            // The flag around the text write keeps TextChanged from starting a new lookup for the
            // resolved address.
            _settingAddress = true; _address.Text = resolved.Address; _settingAddress = false;
            _suggestions.DataSource = null;
            // A fresh session token starts the next search, since this one ended with a resolve.
            _locationSession = Guid.NewGuid().ToString();
        }
        catch
        {
            _locationState.Text = "Could not resolve that address; please try again";
            _locationState.ForeColor = Color.DarkRed;
        }
        finally { _suggestions.Enabled = true; }
    }

    void SetLocation()
    {
        var style = System.Globalization.NumberStyles.Float;
        var invariant = System.Globalization.CultureInfo.InvariantCulture;
        // Parsing uses the invariant culture, so "51.5" is accepted and "51,5" is rejected.
        // Latitude must lie in [-90, 90] and longitude in [-180, 180].
        if (double.TryParse(_lat.Text, style, invariant, out var lat) && lat is >= -90 and <= 90 &&
            double.TryParse(_lon.Text, style, invariant, out var lon) && lon is >= -180 and <= 180)
        {
            ApplyLocation(lat, lon);
            return;
        }
        _locationState.Text = "Enter valid decimal coordinates";
        _locationState.ForeColor = Color.DarkRed;
    }

    void ApplyLocation(double lat, double lon, string? address = null)
    {
        // The location lives on the current SBS reader. SelectReceiver copies it when it replaces
        // the reader.
        _receiver.ReceiverLatitude = lat;
        _receiver.ReceiverLongitude = lon;
        _lat.Text = lat.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        _lon.Text = lon.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        var height = _height.Value;
        // A height equal to the default of 6 ft is recorded as "default", any other value as
        // "user".
        var source = height == 6 ? "default" : "user";
        // The folder is created first so the first save on a fresh machine does not fail on a
        // missing directory.
        Directory.CreateDirectory(Path.GetDirectoryName(_locationPath)!);
        File.WriteAllText(_locationPath, System.Text.Json.JsonSerializer.Serialize(
            new { latitude = lat, longitude = lon, address, antennaHeightAglFeet = height, antennaHeightSource = source }));
        _locationState.Text = $"Saved: {lat:0.####}, {lon:0.####} · antenna {height:0} ft AGL";
        _locationState.ForeColor = Color.DarkGreen;
        _map.CenterOnReceiver(lat, lon);
        // Comparison data from the old position is dropped, and the poll time is set to MinValue
        // so the next tick fetches around the new one.
        _global = NearbyAircraftSnapshot.Empty();
        _globalAircraft.Clear();
        _nextGlobalPollUtc = DateTime.MinValue;
        UiDiagnosticLog.Write("receiver-location-saved", new { latitude = lat, longitude = lon, antennaHeightAglFeet = height, antennaHeightSource = source, source = address is null ? "coordinates" : "address" });
    }

    void LoadLocation()
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllText(_locationPath));
            var lat = document.RootElement.GetProperty("latitude").GetDouble();
            var lon = document.RootElement.GetProperty("longitude").GetDouble();
            _receiver.ReceiverLatitude = lat;
            _receiver.ReceiverLongitude = lon;
            _lat.Text = lat.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
            _lon.Text = lon.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
            // A stored height is clamped into the control's range of 0–2000, for example 2500
            // becomes 2000. A missing or non-decimal height falls back to 6.
            if (document.RootElement.TryGetProperty("antennaHeightAglFeet", out var heightValue) &&
                heightValue.TryGetDecimal(out var height))
                _height.Value = Math.Clamp(height, _height.Minimum, _height.Maximum);
            else _height.Value = 6;
            if (document.RootElement.TryGetProperty("address", out var addressValue) &&
                addressValue.ValueKind == System.Text.Json.JsonValueKind.String)
            {
                // The address is restored under _settingAddress so loading does not trigger a
                // suggestion lookup.
                _settingAddress = true; _address.Text = addressValue.GetString() ?? ""; _settingAddress = false;
            }
            _locationState.Text = $"Saved location loaded · antenna {_height.Value:0} ft AGL";
        }
        catch { _locationState.Text = "Location needed only for range and bearing"; }
    }

    void RestartReceiver()
    {
        try
        {
            // The "runas" verb asks for elevation to restart the agent service. Declining the
            // prompt or any start failure goes to the catch.
            Process.Start(new ProcessStartInfo("powershell.exe", "-NoProfile -WindowStyle Hidden -Command \"Restart-Service -Name adsbiq-agent -Force\"")
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden });
            _locationState.Text = "Receiver restart requested";
                UiDiagnosticLog.Write("receiver-restart-requested");
        }
        catch { _locationState.Text = "Receiver restart cancelled"; }
    }

    protected override void Dispose(bool disposing)
    {
            if (disposing)
            {
                // Pending tuning samples are written before the readers are disposed, since the
                // flush reads the receiver's location.
                _tuning.Flush(_receiver.ReceiverLatitude, _receiver.ReceiverLongitude);
                // A pending address lookup is cancelled so its continuation ends in the ignored
                // cancellation path.
                _addressRequest?.Cancel();
                _addressRequest?.Dispose();
                _addressDelay.Dispose();
                _timer.Dispose();
                _receiver.Dispose();
                _beast.Dispose();
                _nearby.Dispose();
                _locations.Dispose();
            }
        base.Dispose(disposing);
    }
}
