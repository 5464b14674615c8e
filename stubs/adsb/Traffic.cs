// Stand-in sky shared by the ADS-B decoder stand-in (stubs/adsb/Decoder) and the comparison
// service stand-in (stubs/field/FieldServer): a few aircraft circling the field's receiver site,
// each position a function of time, so both see the same traffic. The decoder hears only what is
// within its range; the service reports everything near the asked point.
using System;

static class Traffic
{
    public const double SiteLatitude = 44.9778, SiteLongitude = -93.2650, DecoderRangeNm = 40;

    public sealed record Aircraft(string Hex, string Flight, double RadiusNm, double SpeedKnots, double AltitudeFeet, double PhaseDegrees, string Type, string Description, string Category);

    public static readonly Aircraft[] Fleet =
    [
        new("A1B2C3", "FLD101", 8, 140, 4500, 0, "C172", "L1P", "A1"),
        new("A2C3D4", "FLD202", 15, 250, 11000, 60, "B738", "L2J", "A3"),
        new("A3D4E5", "FLD303", 22, 280, 17000, 120, "A320", "L2J", "A3"),
        new("A4E5F6", "FLD404", 30, 300, 24000, 200, "E75L", "L2J", "A3"),
        new("A5F607", "FLD505", 36, 320, 31000, 280, "B77W", "L2J", "A5"),
        new("A60718", "FLD606", 46, 330, 35000, 20, "A21N", "L2J", "A3"),
        new("A71829", "FLD707", 80, 420, 37000, 150, "B789", "L2J", "A5"),
        new("A8293A", "FLD808", 120, 430, 39000, 250, "B744", "L4J", "A5"),
    ];

    /// <summary>Position and track at a time: each aircraft circles the site at its radius and speed.</summary>
    public static (double Latitude, double Longitude, double Track) Position(Aircraft aircraft, DateTime at)
    {
        var hours = (at - DateTime.UnixEpoch).TotalHours;
        var angle = (aircraft.PhaseDegrees + aircraft.SpeedKnots * hours / (2 * Math.PI * aircraft.RadiusNm) * 360) % 360;
        var radians = angle * Math.PI / 180;
        var latitude = SiteLatitude + aircraft.RadiusNm / 60 * Math.Cos(radians);
        var longitude = SiteLongitude + aircraft.RadiusNm / 60 * Math.Sin(radians) / Math.Cos(SiteLatitude * Math.PI / 180);
        return (latitude, longitude, (angle + 90) % 360);
    }

    public static double DistanceNm(double latitude1, double longitude1, double latitude2, double longitude2)
    {
        double f1 = latitude1 * Math.PI / 180, f2 = latitude2 * Math.PI / 180, df = f2 - f1, dl = (longitude2 - longitude1) * Math.PI / 180;
        var a = Math.Sin(df / 2) * Math.Sin(df / 2) + Math.Cos(f1) * Math.Cos(f2) * Math.Sin(dl / 2) * Math.Sin(dl / 2);
        return 3440.065 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }
}
