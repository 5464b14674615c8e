/*
 * Draws an aircraft glyph cut from one of two embedded sprite sheets, picking the sheet by whether
 * the aircraft is local. The constructor loads both bitmaps and a JSON atlas. The atlas gives the
 * cell size, the column count, a table from shape name to cell index, and three lookup maps. Draw
 * resolves the aircraft's type code, description and category to a shape and scale, then copies
 * that cell onto the graphics, centered on its origin.
 */
using System.Reflection;
using System.Resources;
using System.Text.Json;

namespace InternetFailover.Status;

internal sealed class Tar1090GlyphAtlas : IDisposable
{
    private readonly Bitmap _received;
    private readonly Bitmap _ghost;
    private readonly int _cell;
    private readonly int _columns;
    /// <summary>
    /// Cell index of each named shape, counted row by row across the sheet; every lookup here
    /// ignores case.
    /// </summary>
    private readonly Dictionary<string, int> _shapes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each map links a key to a shape name and a size factor; Resolve tries designators, then
    /// descriptions, then categories.
    /// </summary>
    private readonly Dictionary<string, (string Shape, float Scale)> _designators = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Shape, float Scale)> _descriptions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Shape, float Scale)> _categories = new(StringComparer.OrdinalIgnoreCase);

    public Tar1090GlyphAtlas()
    {
        var assembly = Assembly.GetExecutingAssembly();
        _received = LoadBitmap(assembly, "NorleZo.tar1090.received.png");
        _ghost = LoadBitmap(assembly, "NorleZo.tar1090.ghost.png");
        using var stream = assembly.GetManifestResourceStream("NorleZo.tar1090.atlas.json")
            ?? throw new InvalidOperationException("tar1090 atlas metadata missing");
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        // A missing key makes GetProperty throw, so a malformed atlas fails construction instead
        // of failing later in Draw.
        _cell = root.GetProperty("cell").GetInt32();
        _columns = root.GetProperty("columns").GetInt32();
        foreach (var shape in root.GetProperty("shapes").EnumerateObject())
        {
            _shapes[shape.Name] = shape.Value.GetInt32();
        }
        ReadMap(root.GetProperty("designators"), _designators);
        ReadMap(root.GetProperty("descriptions"), _descriptions);
        ReadMap(root.GetProperty("categories"), _categories);
    }

    public void Draw(Graphics g, AircraftPosition aircraft)
    {
        var glyph = Resolve(aircraft.TypeCode, aircraft.TypeDescription, aircraft.Category);
        // An unmapped shape falls back to the "unknown" cell; if the atlas lacks that cell too,
        // nothing is drawn.
        if (!_shapes.TryGetValue(glyph.Shape, out var index) && !_shapes.TryGetValue("unknown", out index))
        {
            return;
        }
        // Cells run left to right, then down: index 7 with 5 columns and a 64-pixel cell gives
        // column 2, row 1, so the source square starts at (128, 64).
        var source = new Rectangle(index % _columns * _cell, index / _columns * _cell, _cell, _cell);
        // Base size 27 times the scale, held between 21 and 34: scale 1 gives 27, scale 0.5 gives
        // 13.5 raised to 21, and scale 1.5 gives 40.5 capped at 34.
        var size = Math.Clamp(27f * glyph.Scale, 21f, 34f);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        // The glyph is centered on g's origin, so position and any rotation come from the
        // transform the caller set on g.
        g.DrawImage(
            aircraft.IsLocal ? _received : _ghost,
            new RectangleF(-size / 2, -size / 2, size, size),
            source,
            GraphicsUnit.Pixel);
    }

    /// <summary>
    /// Keys are trimmed and the first hit wins; with no hit the result is the "unknown" shape at
    /// scale 1.
    /// </summary>
    private (string Shape, float Scale) Resolve(string? designator, string? description, string? category)
    {
        if (!string.IsNullOrWhiteSpace(designator) && _designators.TryGetValue(designator.Trim(), out var aircraft))
        {
            return aircraft;
        }
        if (!string.IsNullOrWhiteSpace(description))
        {
            var text = description.Trim();
            if (_descriptions.TryGetValue(text, out var exact))
            {
                return exact;
            }
            // Falls back to the description's first character alone, so for "L2J" with no exact
            // entry but an "L" entry, the "L" glyph is returned.
            if (text.Length > 0 && _descriptions.TryGetValue(text[..1], out var firstCharacter))
            {
                return firstCharacter;
            }
        }
        return !string.IsNullOrWhiteSpace(category) && _categories.TryGetValue(category.Trim(), out var categoryGlyph)
            ? categoryGlyph
            : ("unknown", 1f);
    }

    /// <summary>
    /// Each row maps a name to an array holding shape then scale. Rows with fewer than two entries
    /// are skipped and extra entries are ignored. A null shape becomes "unknown", and a repeated
    /// name keeps its last row.
    /// </summary>
    private static void ReadMap(JsonElement source, Dictionary<string, (string Shape, float Scale)> target)
    {
        foreach (var row in source.EnumerateObject())
        {
            var values = row.Value.EnumerateArray().ToArray();
            if (values.Length >= 2)
            {
                target[row.Name] = (values[0].GetString() ?? "unknown", values[1].GetSingle());
            }
        }
    }

    private static Bitmap LoadBitmap(Assembly assembly, string name)
    {
        // The stream stays open for the bitmap's lifetime, as GDI+ draws from it later.
        var stream = assembly.GetManifestResourceStream(name) ?? throw new InvalidOperationException($"{name} missing");
        return new Bitmap(stream);
    }

    public void Dispose()
    {
        _received.Dispose();
        _ghost.Dispose();
    }
}
