using System.Drawing;
using System.IO.Pipes;
using System.Net;
using System.Text.Json;
using System.Windows.Forms;
using InternetFailover.Core;

namespace InternetFailover.Status;

/// <summary>
/// The main window: the live health report from the monitoring service's status.json, updates,
/// hardware knowledge and the ADS-B tab, with a tray icon that keeps it running when closed.
/// </summary>
internal sealed class StatusForm : Form
{
    /// <summary>One window per user: a later launch asks it through this pipe to show itself.</summary>
    static string PipeName => "InternetHealthIQ.Status." + Environment.UserName;
    static string StatusPath => Path.Combine(AppPaths.Root, "status.json");

    readonly StatusSnapshotReader _reader = new();
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 3000 };
    readonly TextBox _report = new() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = new Font(FontFamily.GenericMonospace, 9), BackColor = SystemColors.Window };
    readonly Label _state = new() { AutoSize = true, Padding = new(4, 8, 4, 0), Font = new Font("Segoe UI", 10, FontStyle.Bold) };
    readonly Label _updateState = new() { AutoSize = true, MaximumSize = new(760, 0), Padding = new(4, 8, 4, 8) };
    readonly Label _knowledgeState = new() { AutoSize = true, MaximumSize = new(760, 0), Padding = new(4, 8, 4, 8) };
    readonly Button _checkUpdates = new() { Text = "Check for updates", AutoSize = true };
    readonly Button _checkKnowledge = new() { Text = "Check hardware knowledge", AutoSize = true };
    readonly NotifyIcon _tray = new() { Text = "Internet Health IQ", Icon = SystemIcons.Information };
    string? _lastStatus;
    bool _startHidden, _exiting;

    /// <summary>Asks the user; a test answers instead of a message box.</summary>
    internal Func<string, string, bool> Confirm;

    public StatusForm(bool startHidden)
    {
        _startHidden = startHidden;
        Confirm = (text, caption) => MessageBox.Show(this, text, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        Text = "Internet Health IQ";
        Icon = SystemIcons.Information;
        ClientSize = new(1270, 960);
        StartPosition = FormStartPosition.CenterScreen;

        var copy = new Button { Text = "Copy report", AutoSize = true };
        copy.Click += (_, _) => CopyReport();
        var header = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new(6, 4, 6, 0), WrapContents = false };
        header.Controls.AddRange([copy, _state]);
        var connection = new TabPage("Connection");
        connection.Controls.Add(_report);
        connection.Controls.Add(header);

        var maintenance = new TabPage("Updates and hardware knowledge") { Padding = new(12) };
        var column = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        column.Controls.AddRange([_checkUpdates, _updateState, _checkKnowledge, _knowledgeState]);
        maintenance.Controls.Add(column);
        _checkUpdates.Click += async (_, _) => await CheckForUpdatesAsync();
        _checkKnowledge.Click += async (_, _) => await CheckKnowledgeAsync();

        var adsb = new TabPage("ADS-B");
        adsb.Controls.Add(new SignalTunerControl { Dock = DockStyle.Fill });
        var tabs = new TabControl { Dock = DockStyle.Fill };
        tabs.TabPages.AddRange([connection, adsb, maintenance]);
        Controls.Add(tabs);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowWindow());
        menu.Items.Add("Exit", null, (_, _) => ExitApplication());
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowWindow();
        _tray.Visible = true;

        _knowledgeState.Text = Describe(DefinitionUpdater.ReadStatus());
        _updateState.Text = $"Installed version {UpdateChecker.InstalledVersion(Application.ProductVersion)}.";
        _timer.Tick += (_, _) => RefreshStatus();
        _timer.Start();
        RefreshStatus();
        new Thread(ListenForLaunches) { IsBackground = true, Name = "status-window-pipe" }.Start();
    }

    /// <summary>Shows the running window of this user; false when no window answered.</summary>
    public static bool ShowExistingInstance() => Signal(1);

    /// <summary>True when a window of this user is already running (it is not asked to show).</summary>
    internal static bool InstanceRunning() => Signal(0, 300);

    static bool Signal(byte request, int timeoutMs = 2000)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            pipe.Connect(timeoutMs);
            pipe.WriteByte(request);
            pipe.Flush();
            return true;
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// The next instance of the pipe is made before the answered one is closed, so a launch that
    /// connects right after another (Program asks InstanceRunning, then ShowExistingInstance) waits
    /// for it instead of being dropped with the closed one.
    /// </summary>
    void ListenForLaunches()
    {
        NamedPipeServerStream? next = null;
        while (!IsDisposed)
        {
            try
            {
                using var pipe = next ?? new NamedPipeServerStream(PipeName, PipeDirection.In, 2);
                next = null;
                pipe.WaitForConnection();
                next = new NamedPipeServerStream(PipeName, PipeDirection.In, 2);
                if (pipe.ReadByte() == 1 && IsHandleCreated) BeginInvoke((Action)ShowWindow);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
            {
                UiDiagnosticLog.Write("instance-pipe-error", new { e.GetType().Name });
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>Reads status.json and shows the report; a file that did not change is not redrawn.</summary>
    internal void RefreshStatus()
    {
        try
        {
            using var status = _reader.Read(StatusPath, DateTimeOffset.Now);
            var raw = status.RootElement.GetRawText();
            // A short gap bridged by the reader's cached copy keeps the report as it is.
            _state.Text = _reader.UsingCached ? _state.Text : $"Monitor reporting · updated {DateTime.Now:T}";
            _state.ForeColor = Color.DarkGreen;
            if (raw == _lastStatus) return;
            _lastStatus = raw;
            _report.Text = HealthReportFormatter.Format(status.RootElement);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            if (_lastStatus is not null || _report.TextLength == 0) UiDiagnosticLog.Write("status-read-failed", new { e.GetType().Name, e.Message });
            _lastStatus = null;
            _state.Text = "The monitor is not reporting";
            _state.ForeColor = Color.DarkRed;
            _report.Text = "The monitoring service is not reporting. It may be stopped or still starting; this window updates by itself when it reports again." + Environment.NewLine + Environment.NewLine + e.Message;
        }
    }

    internal void CopyReport()
    {
        try { Clipboard.SetText(_report.Text); }
        catch (Exception e) { UiDiagnosticLog.WriteRemoteIssue("report-copy-failed", e, "status-ui"); }
    }

    /// <summary>
    /// The signed channel first; when it is not published, the manual channel. An offer is shown
    /// with its notes and installed only when the user agrees, an unsigned one only after a second,
    /// explicit approval.
    /// </summary>
    internal async Task CheckForUpdatesAsync()
    {
        _checkUpdates.Enabled = false;
        _updateState.Text = "Checking for updates…";
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            UpdateOffer? offer;
            try { offer = await UpdateChecker.CheckAsync(timeout.Token); }
            catch (UpdateChannelUnavailableException) { offer = await UpdateChecker.CheckAsync(timeout.Token, manual: true); }
            if (offer is null)
            {
                _updateState.Text = "Internet Health IQ is up to date.";
                return;
            }
            _updateState.Text = $"Version {offer.Version} is available.{Environment.NewLine}{offer.Notes}";
            if (!Confirm($"Version {offer.Version} is available.{Environment.NewLine}{Environment.NewLine}{offer.Notes}{Environment.NewLine}{Environment.NewLine}Download and install it now?", "Update available"))
                return;
            bool unsignedApproved = offer.Unsigned && Confirm("This installer is not signed. Windows will show an Unknown publisher warning, and only its size and SHA-256 checksum can be verified." + Environment.NewLine + Environment.NewLine + "Install the unsigned version anyway?", "Unsigned update");
            if (offer.Unsigned && !unsignedApproved)
            {
                _updateState.Text = $"Version {offer.Version} was not installed: the unsigned installer was not approved.";
                return;
            }
            _updateState.Text = $"Downloading version {offer.Version}…";
            await UpdateChecker.DownloadAndRunAsync(offer, timeout.Token, unsignedApproved);
            _updateState.Text = $"Version {offer.Version} was downloaded, verified and started.";
        }
        catch (Exception e)
        {
            UiDiagnosticLog.WriteRemoteIssue("update-check-failed", e, "updates");
            _updateState.Text = "The update could not be completed: " + e.Message;
        }
        finally { _checkUpdates.Enabled = true; }
    }

    internal async Task CheckKnowledgeAsync()
    {
        _checkKnowledge.Enabled = false;
        _knowledgeState.Text = "Asking the monitoring service to check hardware knowledge…";
        try { _knowledgeState.Text = Describe(await DefinitionUpdater.RequestCheckAsync(CancellationToken.None)); }
        catch (Exception e)
        {
            UiDiagnosticLog.WriteRemoteIssue("knowledge-check-failed", e, "definitions");
            _knowledgeState.Text = "The hardware knowledge check could not be requested: " + e.Message;
        }
        finally { _checkKnowledge.Enabled = true; }
    }

    static string Describe(DefinitionUpdateStatus status) =>
        $"Hardware knowledge: {status.State}, version {status.Version}; last checked {(status.LastCheckedUtc is { } at ? at.LocalDateTime.ToString("g") : "never")}.{Environment.NewLine}{status.Message}";

    void ShowWindow()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    void ExitApplication()
    {
        _exiting = true;
        _tray.Visible = false;
        Application.Exit();
    }

    /// <summary>With --tray the first show is kept hidden; the handle is made so the window can be opened later.</summary>
    protected override void SetVisibleCore(bool value)
    {
        if (_startHidden)
        {
            _startHidden = false;
            if (!IsHandleCreated) CreateHandle();
            value = false;
        }
        base.SetVisibleCore(value);
    }

    /// <summary>Closing the window keeps the app in the tray; Exit in the tray menu ends it.</summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!_exiting && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
            _tray.Dispose();
        }
        base.Dispose(disposing);
    }
}

/// <summary>A short note on a path-trace hop address, from its address scope; empty when there is nothing to add.</summary>
internal static class HopEnrichmentCache
{
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> Cache = new();

    public static string Describe(string address) => Cache.GetOrAdd(address, text => !IPAddress.TryParse(text, out var ip) ? "" : AddressScopeClassifier.Classify(ip) switch
    {
        NetworkAddressScope.Private => "private network",
        NetworkAddressScope.CarrierGradeNat => "carrier-grade NAT, shared ISP address",
        NetworkAddressScope.LinkLocal => "link-local",
        NetworkAddressScope.Loopback => "this computer",
        NetworkAddressScope.Multicast or NetworkAddressScope.Reserved or NetworkAddressScope.Unspecified => "reserved address",
        _ => ""
    });
}
