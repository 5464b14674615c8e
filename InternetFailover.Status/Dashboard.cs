/*
 * Reads aircraft positions from a local VDL2 history file and provides self-painting WinForms
 * controls for the status display. Vdl2HistoryReader reloads the whole JSON-lines file once its
 * cached copy is over ten seconds old. It walks every payload tree for objects carrying
 * coordinates and keeps the last 5000 hits as AircraftPosition values, which Snapshot then filters
 * by age. The controls turn on double buffering and user painting, draw their own text, metric or
 * switch graphics in OnPaint, and invalidate when their content changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using InternetFailover.Core;

namespace InternetFailover.Status;

internal sealed record ReceiverOption(
    string Id,
    string Role,
    int SbsPort,
    int BeastPort,
    int Vdl2Port,
    string Label)
{
    /// <summary>
    /// Returning Label means a list control that shows items through ToString displays the label
    /// instead of the record's member dump.
    /// </summary>
    public override string ToString() => Label;
}

internal sealed class Vdl2HistoryReader
{
    /// <summary>
    /// Starts at DateTime.MinValue, so the first Snapshot always triggers a Load.
    /// </summary>
    private DateTime _loadedUtc;
    private AircraftPosition[] _points = [];
    /// <summary>
    /// Keeps positions no older than window; for example, a 5-minute window at 12:00 keeps 11:55
    /// onward. Calls within ten seconds of the last load filter the same cached array without
    /// rereading the file.
    /// </summary>
    public AircraftPosition[] Snapshot(TimeSpan window)
    {
        if (DateTime.UtcNow - _loadedUtc > TimeSpan.FromSeconds(10)) Load();
        var cutoff = DateTime.UtcNow - window;
        return _points.Where(x => x.AtUtc >= cutoff).ToArray();
    }
    private void Load()
    {
        // Set before reading, so a missing file or a failed read still counts as a load and is not
        // retried for ten seconds.
        _loadedUtc = DateTime.UtcNow;
        var rows = new List<AircraftPosition>();
        try
        {
            var path = "C:\\ProgramData\\WelmeRen\\vdl2-history.jsonl";
            // This return skips the assignment at the end, so a missing file leaves the previous
            // _points in place instead of clearing them.
            if (!File.Exists(path)) return;
            // FileShare.ReadWrite allows opening the file while another process still holds it
            // open for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                // Each line is parsed on its own; a malformed line, or one without a payload
                // property, is skipped and reading continues.
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    // A missing or unparsable receivedAt falls back to the read time, which puts
                    // that line inside any window on the next snapshot. A time with a numeric
                    // offset parses as local time and is turned back to UTC.
                    var at = doc.RootElement.TryGetProperty("receivedAt", out var a) && a.TryGetDateTime(out var d)
                        ? d.Kind == DateTimeKind.Local ? d.ToUniversalTime() : d : DateTime.UtcNow;
                    FindPositions(doc.RootElement.GetProperty("payload"), at, rows);
                }
                catch { }
            }
        }
        catch { }
        // An I/O error partway through keeps the rows gathered so far, and only the last 5000
        // found are kept.
        _points = rows.TakeLast(5000).ToArray();
    }
    /// <summary>
    /// Searches every object and array recursively. An object that yields a point is still searched
    /// inside, so nested objects can add more points from the same line.
    /// </summary>
    private static void FindPositions(JsonElement e, DateTime at, List<AircraftPosition> rows)
    {
        if (e.ValueKind == JsonValueKind.Object)
        {
            var lat = Number(e, "lat") ?? Number(e, "latitude");
            var lon = Number(e, "lon") ?? Number(e, "longitude");
            // A null coordinate fails the pattern, so both are required; a lat of 91 or a missing
            // lon adds nothing.
            if (lat is >= -90 and <= 90 && lon is >= -180 and <= 180)
                rows.Add(new AircraftPosition(Text(e, "icao") ?? Text(e, "hex") ?? Text(e, "registration") ?? Guid.NewGuid().ToString("N")[..6],
                    Text(e, "flight") ?? Text(e, "callsign"), lat.Value, lon.Value,
                    Number(e, "altitude"), Number(e, "track"),
                    DateTime.SpecifyKind(at, DateTimeKind.Utc), IsLocal: true, Source: "local VDL2"));
            foreach (var p in e.EnumerateObject()) FindPositions(p.Value, at, rows);
        }
        else if (e.ValueKind == JsonValueKind.Array)
            foreach (var x in e.EnumerateArray()) FindPositions(x, at, rows);
    }
    /// <summary>
    /// Accepts a JSON number or a numeric string parsed with the invariant culture, such as
    /// "51.47"; a missing property, another kind or unparsable text gives null.
    /// </summary>
    private static double? Number(JsonElement e, string name)
        => !e.TryGetProperty(name, out var x) ? null
         : x.ValueKind == JsonValueKind.Number && x.TryGetDouble(out var d) ? d
         : x.ValueKind == JsonValueKind.String && double.TryParse(x.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : null;
    /// <summary>
    /// Only string values count; a number or null here gives null, so the caller's fallback chain
    /// moves on.
    /// </summary>
    private static string? Text(JsonElement e, string name)
        => e.TryGetProperty(name, out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() : null;
}

// ------------------------------------------------------------
//  Drawing helpers
// ------------------------------------------------------------

/// <summary>
/// Label with double-buffering enabled.
/// </summary>
internal sealed class BufferedLabel : Label
{
    public BufferedLabel()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        UpdateStyles();
    }
}

/// <summary>
/// TableLayoutPanel with double-buffering enabled.
/// </summary>
internal sealed class BufferedTableLayoutPanel : TableLayoutPanel
{
    public BufferedTableLayoutPanel()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
    }
}

/// <summary>
/// A self-painting metric display: value number above a caption.
/// </summary>
internal sealed class MetricDisplay : Control
{
    private string _value;
    private readonly string _caption;

    public MetricDisplay(string value, string caption)
    {
        _value = value;
        _caption = caption;
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>
    /// An unchanged value returns early, so refreshing with the same text causes no repaint.
    /// </summary>
    public void SetValue(string value)
    {
        if (_value == value) return;
        _value = value;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        // The value font is five points larger than the control's font; fonts and brush are
        // created and disposed on every paint.
        using var valueFont = new Font(Font.FontFamily, Font.Size + 5, FontStyle.Bold);
        using var captionFont = new Font(Font.FontFamily, Font.Size, FontStyle.Regular);
        using var brush = new SolidBrush(ForeColor);
        // value, centered.
        var valueSize = e.Graphics.MeasureString(_value, valueFont);
        // The caption is wrapped to the width minus 4 px per side (at least 20 px), so a long
        // caption's full wrapped height counts toward centering.
        var captionSize = e.Graphics.MeasureString(_caption, captionFont, Math.Max(20, Width - 8));
        float totalHeight = valueSize.Height + captionSize.Height;
        // Centers the value-plus-caption block vertically, clamped at the top; with Height 60 and
        // a 40 px block, topY is 10.
        float topY = Math.Max(0, (Height - totalHeight) / 2f);
        e.Graphics.DrawString(_value, valueFont, brush,
            (Width - valueSize.Width) / 2f, topY);
        // caption under it.
        var captionRect = new RectangleF(4, topY + valueSize.Height, Math.Max(1, Width - 8), captionSize.Height + 4);
        using var format = new StringFormat { Alignment = StringAlignment.Center };
        e.Graphics.DrawString(_caption, captionFont, brush, captionRect, format);
    }
}

/// <summary>
/// A label-style control that paints its text directly via
/// GDI+ inside its padding, double-buffered and redrawn on resize.
/// </summary>
internal sealed class BufferedTextDisplay : Control
{
    public BufferedTextDisplay()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    /// <summary>
    /// The width and height are kept at least 1, so a control smaller than its padding still gets a
    /// valid rectangle.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        using var brush = new SolidBrush(ForeColor);
        e.Graphics.DrawString(
            Text,
            Font,
            brush,
            new RectangleF(Padding.Left, Padding.Top,
                Math.Max(1, Width - Padding.Horizontal),
                Math.Max(1, Height - Padding.Vertical)));
    }
}

/// <summary>
/// Rounded toggle switch.
/// Checked = current feature is ON. The track goes green when checked,
/// gray when off, with a white circle knob.
/// </summary>
internal sealed class ToggleSwitch : CheckBox
{
    public ToggleSwitch()
    {
        Cursor = Cursors.Hand;
        Height = 27;
        // The 42-pixel left padding leaves room for the 34-pixel-wide track, and OnPaint draws the
        // label at x 42.
        Padding = new Padding(42, 4, 0, 0);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Clearing with the parent's color blends the corners around the rounded track; with no
        // parent, the system control color is used.
        e.Graphics.Clear(Parent?.BackColor ?? SystemColors.Control);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        // Track
        using (var trackBrush = new SolidBrush(Checked ? Color.FromArgb(35, 125, 75) : Color.FromArgb(160, 165, 170)))
        {
            // A rectangle from x 9 to 25 joins 18-pixel circles at x 0 and x 16, forming a pill 34
            // wide and 18 high.
            e.Graphics.FillRectangle(trackBrush, 9, 4, 16, 18);
            e.Graphics.FillEllipse(trackBrush, 0, 4, 18, 18);
            e.Graphics.FillEllipse(trackBrush, 16, 4, 18, 18);
        }

        // Knob
        int knobX = Checked ? 18 : 2;
        using (var knobBrush = new SolidBrush(Color.White))
            e.Graphics.FillEllipse(knobBrush, knobX, 6, 14, 14);

        // Label
        TextRenderer.DrawText(e.Graphics, Text, Font,
            new Point(42, 4), ForeColor,
            TextFormatFlags.NoPadding | TextFormatFlags.Left);
    }

    protected override void OnCheckedChanged(EventArgs e)
    {
        base.OnCheckedChanged(e);
        // Repaints so the track color and knob position follow Checked, whether it changes by
        // click or from code.
        Invalidate();
    }
}

/// <summary>
/// AtUtc is the time Snapshot filters on. For VDL2 points, Hex may hold a registration or a random
/// six-character id.
/// </summary>
internal readonly record struct AircraftPosition(string Hex, string? Flight, double Latitude, double Longitude, double? AltitudeFeet, double? TrackDegrees, DateTime AtUtc, string? TypeCode = null, bool IsLocal = true, string? Source = null, double? DistanceNm = null, DateTime? GlobalTimestampUtc = null, double? GroundSpeedKnots = null, string? TypeDescription = null, string? Category = null);
