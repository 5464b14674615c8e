/*
 * Draws a pannable, zoomable map built from 256-pixel web-mercator tiles, with the receiver, range
 * rings, a coverage outline and animated aircraft glyphs on top. A caller pushes snapshots through
 * SetData, which refreshes per-aircraft motion state so each glyph glides from where it was last
 * drawn toward a dead-reckoned position. A timer repaints about 60 times a second while the
 * control is visible. OnPaint turns every latitude and longitude into screen pixels through world
 * coordinates at the current zoom, starts downloads for missing tiles into a shared cache, and
 * rebuilds the hit list that the hover tooltip reads. Nothing but a prompt is drawn until SetData
 * or CenterOnReceiver sets a center.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Net.Http;
using System.Windows.Forms;

namespace InternetFailover.Status;

internal sealed class AircraftMapControl : Control
{
    /// <summary>
    /// A single client serves every instance; the short timeout ends a stalled tile request instead
    /// of leaving it pending.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();
    /// <summary>
    /// Decoded tiles keyed "layer/zoom/x/y"; async loads write them and painting reads them, so the
    /// dictionary is concurrent.
    /// </summary>
    private readonly ConcurrentDictionary<string, Image> _tiles = new();
    /// <summary>
    /// Used as a set of keys being fetched, so repeated paints do not start duplicate downloads of
    /// the same tile.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _loading = new();
    private AircraftPosition[] _aircraft = [];
    private readonly ToolTip _tip = new() { InitialDelay = 180, ReshowDelay = 100, AutoPopDelay = 8000 };
    /// <summary>
    /// Screen rectangles of the aircraft drawn in the last paint, in draw order; the hover handler
    /// takes the last match, which is the glyph drawn on top.
    /// </summary>
    private readonly List<(RectangleF Hit, AircraftPosition Aircraft)> _hits = [];
    private double? _receiverLat, _receiverLon;
    /// <summary>
    /// Distance per bearing step in nautical miles; entry i is drawn at bearing i*10 degrees by
    /// DrawPolarOverlay.
    /// </summary>
    private double[] _ranges = new double[36];
    private double _centerLat, _centerLon;
    private bool _centerInitialized;
    private int _zoom = 8;
    private bool _hybrid = true;
    private Point? _dragStart;
    /// <summary>
    /// Center captured when the drag starts, so each move offsets from that fixed origin instead of
    /// adding up per-event deltas.
    /// </summary>
    private double _dragLat, _dragLon;
    /// <summary>
    /// Case-insensitive so it matches the presence set built in SetData.
    /// </summary>
    private readonly Dictionary<string, MotionState> _motion = new(StringComparer.OrdinalIgnoreCase);
    private readonly Tar1090GlyphAtlas _glyphs = new();
    private readonly System.Windows.Forms.Timer _animation = new() { Interval = 16 };

    public AircraftMapControl()
    {
        DoubleBuffered = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint, true);
        // Each wheel event moves zoom by exactly one level whatever the delta size, kept within
        // 3..13.
        MouseWheel += (_, e) => { _zoom = Math.Clamp(_zoom + Math.Sign(e.Delta), 3, 13); Invalidate(); };
        MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) { _dragStart = e.Location; _dragLat = _centerLat; _dragLon = _centerLon; } };
        MouseUp += (_, _) => _dragStart = null;
        MouseMove += (_, e) =>
        {
            if (_dragStart is { } start)
            {
                var world = LatLonToWorld(_dragLat, _dragLon, _zoom);
                // Moving the cursor 10 px right moves the center 10 world pixels left, so the map
                // follows the pointer.
                WorldToLatLon(world.X - (e.X - start.X), world.Y - (e.Y - start.Y), _zoom, out _centerLat, out _centerLon);
                Invalidate();
            }
        };
        MouseClick += (_, e) =>
        {
            // This area matches the layer label OnPaint draws at top right; a click there switches
            // between hybrid and street tiles and drops every cached tile.
            if (e.X > Width - 104 && e.Y < 34)
            {
                _hybrid = !_hybrid;
                ClearTiles();
                Invalidate();
            }
        };
        // Tooltip updates are skipped while a drag is in progress.
        MouseMove += (_, e) =>
        {
            if (_dragStart is not null)
                return;

            var hit = _hits.LastOrDefault(x => x.Hit.Contains(e.Location));
            // With no match LastOrDefault returns a default tuple whose Hex is null, which marks a
            // miss.
            if (hit.Aircraft.Hex is not null)
            {
                var a = hit.Aircraft;
                // Floored at zero in case the observation time is ahead of the local clock.
                var observedAge = $"{Math.Max(0, (DateTime.UtcNow - a.AtUtc).TotalSeconds):0}s";
                _tip.SetToolTip(this,
                    $"{(string.IsNullOrWhiteSpace(a.Flight) ? a.Hex : a.Flight)}\n" +
                    $"ICAO hex: {a.Hex}\n" +
                    $"Type: {(string.IsNullOrWhiteSpace(a.TypeCode) ? "unknown" : a.TypeCode)}\n" +
                    $"{(a.IsLocal ? "Received by your antenna" : "Seen by comparison network")}\n" +
                    $"Distance: {(a.DistanceNm is { } d ? $"{d:0.0} nm" : "unknown")}\n" +
                    $"Altitude: {(a.AltitudeFeet is { } altitude ? $"{altitude:N0} ft" : "unknown")}\n" +
                    $"Observation age: {observedAge}");
            }
            else _tip.SetToolTip(this, null);
        };
        _animation.Tick += OnAnimationTick;
        // Ties the repaint timer to visibility so a hidden control stops ticking.
        VisibleChanged += (_, _) => _animation.Enabled = Visible;
        _animation.Start();
    }

    private void OnAnimationTick(object? sender, EventArgs e)
    {
        // The pattern also holds when the control has no form, so repaints skip only a minimized
        // window.
        if (Visible && FindForm() is not { WindowState: FormWindowState.Minimized })
            Invalidate();
    }

    /// <summary>
    /// Holds one aircraft's latest fix plus the point it was drawn at when that fix arrived, so a
    /// new fix blends in rather than jumping.
    /// </summary>
    private sealed class MotionState
    {
        public required double ObservedLat, ObservedLon;
        public required DateTime ObservationAt, UpdatedAt;
        public double? Speed, Track;
        public required double StartLat, StartLon;
        public static MotionState Create(AircraftPosition a, DateTime now, (double Lat, double Lon)? start = null) =>
            new()
            {
                ObservedLat = a.Latitude, ObservedLon = a.Longitude, ObservationAt = a.AtUtc, UpdatedAt = now,
                Speed = a.GroundSpeedKnots, Track = a.TrackDegrees,
                StartLat = start?.Lat ?? a.Latitude, StartLon = start?.Lon ?? a.Longitude
            };

        public (double Lat, double Lon) Position(DateTime now)
        {
            var target = Project(ObservedLat, ObservedLon, ObservationAt, Speed, Track, now);
            // Blends over 1.2 s with smoothstep easing: at 0.3 s raw t is 0.25 and eased t is
            // 0.15625; at 0.6 s both are 0.5.
            var t = Math.Clamp((now - UpdatedAt).TotalSeconds / 1.2, 0, 1);
            t = t * t * (3 - 2 * t);
            return (StartLat + (target.Lat - StartLat) * t, StartLon + (target.Lon - StartLon) * t);
        }

        private static (double Lat, double Lon) Project(double lat, double lon, DateTime at, double? speed, double? track, DateTime now)
        {
            // No extrapolation without both speed and track, or below 1 knot.
            if (speed is not { } knots || track is not { } degrees || knots < 1)
                return (lat, lon);
            // Dead reckoning is capped at 15 s; 480 kt for 15 s gives 2 nm, which heading north is
            // 2/60 of a degree of latitude.
            var seconds = Math.Clamp((now - at).TotalSeconds, 0, 15);
            var nm = knots * seconds / 3600;
            var heading = degrees * Math.PI / 180;
            // A degree of longitude shrinks with cos(latitude); the 0.15 floor keeps the divisor
            // away from zero near the poles.
            return (lat + Math.Cos(heading) * nm / 60, lon + Math.Sin(heading) * nm / (60 * Math.Max(.15, Math.Cos(lat * Math.PI / 180))));
        }
    }
    public void SetData(double? receiverLat, double? receiverLon, AircraftPosition[] aircraft, double[] ranges)
    {
        _receiverLat = receiverLat; _receiverLon = receiverLon; _aircraft = aircraft; _ranges = ranges;
        var now = DateTime.UtcNow;
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in aircraft)
        {
            present.Add(item.Hex);
            // A new aircraft starts at its reported point; a changed fix restarts the blend from
            // where the glyph is currently drawn, so it does not snap.
            if (!_motion.TryGetValue(item.Hex, out var state))
                _motion[item.Hex] = MotionState.Create(item, now);
            else if (state.ObservationAt != item.AtUtc || state.ObservedLat != item.Latitude || state.ObservedLon != item.Longitude)
            {
                var rendered = state.Position(now);
                _motion[item.Hex] = MotionState.Create(item, now, rendered);
            }
        }
        // State outlives an aircraft's absence until 30 s after its last update, so a brief
        // dropout resumes smoothly; ToArray lets entries be removed after the query has run.
        foreach (var hex in _motion.Where(x => !present.Contains(x.Key) && now - x.Value.UpdatedAt > TimeSpan.FromSeconds(30)).Select(x => x.Key).ToArray())
            _motion.Remove(hex);
        // Only the first known receiver position centers the map; later snapshots leave the user's
        // pan alone.
        if (!_centerInitialized && receiverLat is { } lat && receiverLon is { } lon)
        {
            _centerLat = lat; _centerLon = lon; _centerInitialized = true;
        }
        Invalidate();
    }

    public void CenterOnReceiver(double lat, double lon)
    {
        _centerLat = lat; _centerLon = lon; _centerInitialized = true; Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        e.Graphics.Clear(Color.FromArgb(226, 232, 235));
        if (!_centerInitialized)
        {
            DrawCentered(e.Graphics, "Set receiver location to open the live aircraft map");
            return;
        }
        DrawTiles(e.Graphics);
        // Without a receiver position, tiles are drawn but no overlays or aircraft.
        if (_receiverLat is not { } rlat || _receiverLon is not { } rlon) return;
        var receiver = ToScreen(rlat, rlon);
        DrawRangeRings(e.Graphics, receiver, rlat, rlon);
        DrawPolarOverlay(e.Graphics, receiver, rlat, rlon);
        using var marker = new SolidBrush(Color.FromArgb(17, 91, 164));
        e.Graphics.FillEllipse(marker, receiver.X - 5, receiver.Y - 5, 10, 10);
        // Cleared here and refilled by DrawAircraft, so hit testing always reflects the latest
        // paint.
        _hits.Clear();
        foreach (var aircraft in _aircraft) DrawAircraft(e.Graphics, aircraft);
        using var count = new SolidBrush(Color.FromArgb(225, 255, 255, 255));
        e.Graphics.FillRectangle(count, 8, 8, 190, 25);
        var localCount = _aircraft.Count(x => x.IsLocal);
        e.Graphics.DrawString($"{localCount} received · {_aircraft.Length - localCount} opportunities", Font, Brushes.Black, 14, 13);
        using var layer = new SolidBrush(Color.FromArgb(225, 255, 255, 255));
        e.Graphics.FillRectangle(layer, Width - 104, 8, 96, 25);
        e.Graphics.DrawString(_hybrid ? "Hybrid map" : "Street map", Font, Brushes.Black, Width - 96, 13);
        var attribution = _hybrid ? "Imagery © Esri · labels © Esri" : "© OpenStreetMap contributors";
        var size = e.Graphics.MeasureString(attribution, Font);
        using var back = new SolidBrush(Color.FromArgb(205, 255, 255, 255));
        e.Graphics.FillRectangle(back, Width - size.Width - 9, Height - 20, size.Width + 8, 18);
        e.Graphics.DrawString(attribution, Font, Brushes.DimGray, Width - size.Width - 5, Height - 18);
    }

    private void DrawTiles(Graphics g)
    {
        var center = LatLonToWorld(_centerLat, _centerLon, _zoom);
        // Tile indices covering the viewport; a world center x of 1000 in a 600 px wide control
        // spans 700..1300, tiles 2..5.
        var minX = (int)Math.Floor((center.X - Width / 2) / 256f);
        var maxX = (int)Math.Floor((center.X + Width / 2) / 256f);
        var minY = (int)Math.Floor((center.Y - Height / 2) / 256f);
        var maxY = (int)Math.Floor((center.Y + Height / 2) / 256f);
        var n = 1 << _zoom;
        for (var y = minY; y <= maxY; y++)
        {
            for (var x = minX; x <= maxX; x++)
            {
                // Rows above or below the world are skipped; columns wrap horizontally instead.
                if (y < 0 || y >= n) continue;
                // Double modulo wraps negative columns: at zoom 3, x = -1 becomes 7.
                var wrappedX = ((x % n) + n) % n;
                var px = x * 256 - center.X + Width / 2;
                var py = y * 256 - center.Y + Height / 2;
                var layer = _hybrid ? "sat" : "street";
                var key = $"{layer}/{_zoom}/{wrappedX}/{y}";
                if (_tiles.TryGetValue(key, out var tile)) g.DrawImage(tile, px, py, 256, 256);
                else
                {
                    // A checkerboard placeholder fills the gap until the tile arrives.
                    using var b = new SolidBrush((x + y) % 2 == 0 ? Color.FromArgb(225, 230, 232) : Color.FromArgb(217, 223, 226));
                    g.FillRectangle(b, px, py, 256, 256);
                    LoadTile(key, _zoom, wrappedX, y);
                }
            }
        }
    }

    private async void LoadTile(string key, int z, int x, int y)
    {
        // Returns at once if the key is already being fetched.
        if (!_loading.TryAdd(key, 0)) return;
        try
        {
            var source = _hybrid
                ? $"https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}"
                : $"https://tile.openstreetmap.org/{z}/{x}/{y}.png";
            var bytes = await Http.GetByteArrayAsync(source);
            using var stream = new MemoryStream(bytes);
            using var image = Image.FromStream(stream);
            _tiles[key] = new Bitmap(image);
            // BeginInvoke queues the repaint on the control's thread.
            if (!IsDisposed) BeginInvoke((Action)Invalidate);
        }
        catch { }
        finally { _loading.TryRemove(key, out _); }
    }

    private void DrawRangeRings(Graphics g, PointF c, double lat, double lon)
    {
        using var pen = new Pen(Color.FromArgb(125, 255, 255, 255), 1);
        // Rings at 25, 50, 75 and 100 nm; each radius is the screen distance to a point nm/60
        // degrees north of the receiver.
        for (var nm = 25; nm <= 100; nm += 25)
        {
            var edge = ToScreen(lat + nm / 60.0, lon);
            var radius = Math.Abs(c.Y - edge.Y);
            g.DrawEllipse(pen, c.X - radius, c.Y - radius, radius * 2, radius * 2);
            g.DrawString($"{nm} nm", Font, Brushes.White, c.X + 4, c.Y - radius + 2);
        }
    }

    private void DrawPolarOverlay(Graphics g, PointF c, double lat, double lon)
    {
        // Nothing is drawn when the array is empty or no entry is positive.
        if (_ranges.Length == 0 || _ranges.Max() <= 0) return;
        var points = _ranges.Select((r, i) =>
        {
            // Same latitude and longitude offset math as MotionState.Project, with bearing in
            // place of track.
            var bearing = i * 10 * Math.PI / 180;
            var dLat = Math.Cos(bearing) * r / 60;
            var dLon = Math.Sin(bearing) * r / (60 * Math.Max(.15, Math.Cos(lat * Math.PI / 180)));
            return ToScreen(lat + dLat, lon + dLon);
        }).ToArray();
        using var fill = new SolidBrush(Color.FromArgb(52, 24, 119, 242));
        using var edge = new Pen(Color.FromArgb(175, 24, 119, 242), 2);
        g.FillPolygon(fill, points);
        g.DrawPolygon(edge, points);
    }

    private void DrawAircraft(Graphics g, AircraftPosition a)
    {
        var rendered = _motion.TryGetValue(a.Hex, out var state)
            ? state.Position(DateTime.UtcNow)
            : (Lat: a.Latitude, Lon: a.Longitude);
        var p = ToScreen(rendered.Lat, rendered.Lon);
        // Glyphs more than 30 px outside the control are culled and get no hit box.
        if (p.X < -30 || p.Y < -30 || p.X > Width + 30 || p.Y > Height + 30)
            return;
        // A 28 px square centered on the glyph serves as the hover target.
        _hits.Add((new RectangleF(p.X - 14, p.Y - 14, 28, 28), a));
        var saved = g.Save();
        g.TranslateTransform(p.X, p.Y);
        // Unknown track uses rotation 0.
        g.RotateTransform((float)(a.TrackDegrees ?? 0));
        _glyphs.Draw(g, a);
        // Restoring here keeps the label unrotated and untranslated.
        g.Restore(saved);
        if (a.IsLocal)
        {
            // Only locally received aircraft get a text label.
            var label = string.IsNullOrWhiteSpace(a.Flight) ? a.Hex : a.Flight!;
            using var bg = new SolidBrush(Color.FromArgb(190, 255, 255, 255));
            var size = g.MeasureString(label, Font);
            g.FillRectangle(bg, p.X + 8, p.Y - 9, size.Width, size.Height);
            g.DrawString(label, Font, Brushes.Black, p.X + 8, p.Y - 9);
        }
    }

    private PointF ToScreen(double lat, double lon)
    {
        var p = LatLonToWorld(lat, lon, _zoom);
        var c = LatLonToWorld(_centerLat, _centerLon, _zoom);
        // Screen position is the world offset from the center plus half the control size.
        return new((float)(p.X - c.X + Width / 2), (float)(p.Y - c.Y + Height / 2));
    }

    private static PointF LatLonToWorld(double lat, double lon, int z)
    {
        // The world is 256*2^z pixels square; at zoom 8 that is 65536, and longitude 0 maps to x
        // 32768.
        var size = 256.0 * (1 << z);
        var x = (lon + 180) / 360 * size;
        // Latitude is clamped to about 85.05 degrees, where the mercator world becomes square, so
        // the log stays finite.
        var sin = Math.Sin(Math.Clamp(lat, -85.0511, 85.0511) * Math.PI / 180);
        var y = (0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * size;
        return new((float)x, (float)y);
    }

    private static void WorldToLatLon(double x, double y, int z, out double lat, out double lon)
    {
        var size = 256.0 * (1 << z);
        lon = x / size * 360 - 180;
        // Inverse of LatLonToWorld, used to turn a dragged world point back into a center.
        var n = Math.PI - 2 * Math.PI * y / size;
        lat = 180 / Math.PI * Math.Atan(Math.Sinh(n));
    }

    private void DrawCentered(Graphics g, string text)
    {
        var s = g.MeasureString(text, Font);
        g.DrawString(text, Font, Brushes.DimGray, (Width - s.Width) / 2, (Height - s.Height) / 2);
    }

    /// <summary>
    /// Disposes every cached bitmap before emptying the cache.
    /// </summary>
    private void ClearTiles() { foreach (var tile in _tiles.Values) tile.Dispose(); _tiles.Clear(); }
    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("MapViewer/0.2.23 (maps.example)");
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is stopped first so no tick repaints while resources are being released.
        if (disposing) { _animation.Stop(); _animation.Dispose(); _glyphs.Dispose(); ClearTiles(); _tip.Dispose(); }
        base.Dispose(disposing);
    }
}
