/*
 * Checks that GeoImport turns GPX track points and KML coordinates into a TrackDefinition of local
 * metric points. Circle builds a ring of latitude and longitude strings around a fixed centre.
 * ImportsGpxAndKmlPaths writes that ring to temporary files in both formats and imports them, and
 * AssertCircle compares the points and the built track's length with the ring's radius. A path of
 * only three points must be refused.
 */
using System.Globalization;
using System.Numerics;
using TelreDex.Core.Tracks;

namespace TelreDex.Core.Tests;

public class GeoImportTests
{
    /// <summary>
    /// R is the sphere radius in metres that Circle uses to turn a 50 m offset into degrees.
    /// </summary>
    const double Lat0 = 38.7, Lon0 = -9.1, R = 6371000.0;

    /// <summary>A 50 m circle whose first point lies due north of its centre; ele rises 2 m to the east.</summary>
    static IEnumerable<(string lat, string lon, string ele)> Circle(int n)
    {
        var ci = CultureInfo.InvariantCulture;
        for (int i = 0; i < n; i++)
        {
            // At i = 0, a = 0, so the first point sits 50 m due north of the centre and on Lon0.
            double a = 2 * Math.PI * i / n;
            double lat = Lat0 + 50 * Math.Cos(a) / R * 180 / Math.PI;
            // The longitude offset is divided by cos(Lat0) because a degree of longitude spans
            // fewer metres away from the equator.
            double lon = Lon0 + 50 * Math.Sin(a) / (R * Math.Cos(Lat0 * Math.PI / 180)) * 180 / Math.PI;
            // "R" with the invariant culture gives round-trip digits and a '.' decimal point on
            // any machine. The elevation 100 + 2·sin a runs from 98 to 102 m and peaks at a = π/2,
            // the easternmost point.
            yield return (lat.ToString("R", ci), lon.ToString("R", ci), (100 + 2 * Math.Sin(a)).ToString("R", ci));
        }
    }

    static void AssertCircle(TrackDefinition def, float minR, float maxR)
    {
        // The origin is the first point, so the centre lies 50 m south of it: +Z is south.
        Assert.All(def.Points, p => Assert.InRange(Vector2.Distance(new(p.X, p.Z), new(0f, 50f)), minR, maxR));
        // The 36 straight chords are a little shorter than the true circle, so both radius bounds
        // are checked through the built track's length.
        Assert.InRange(Track.Build(def).Length, 2 * MathF.PI * minR, 2 * MathF.PI * maxR);
    }

    [Fact]
    public void ImportsGpxAndKmlPaths()
    {
        // The finally block deletes the folder and its files even when an assertion throws.
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            string gpx = Path.Combine(dir.FullName, "circuito.gpx");
            File.WriteAllText(gpx, "<gpx xmlns=\"http://www.topografix.com/GPX/1/1\"><trk><trkseg>"
                + string.Concat(Circle(36).Select(p => $"<trkpt lat=\"{p.lat}\" lon=\"{p.lon}\"><ele>{p.ele}</ele></trkpt>"))
                + "</trkseg></trk></gpx>");
            var def = GeoImport.FromFile(gpx);
            Assert.Equal("circuito", def.Name);
            // The origin is the first point, 50 m north of the centre, compared to 9 decimal
            // places.
            Assert.Equal(Lat0 + 50 / R * 180 / Math.PI, def.Geo!.OriginLat, 9);
            Assert.Equal(Lon0, def.Geo.OriginLon, 9);
            AssertCircle(def, 48.5f, 50.5f);
            // The 36 samples include a = π/2 and 3π/2, so the raw elevation span is 4 m.
            Assert.InRange(def.Points.Max(p => p.Y) - def.Points.Min(p => p.Y), 3.5f, 4.01f);
            Assert.InRange(def.Points.Min(p => p.Y), 0f, 0.05f);   // heights over the lowest point

            string kml = Path.Combine(dir.FullName, "circuito.kml");
            File.WriteAllText(kml, "<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Placemark><LineString><coordinates>"
                + string.Join(" ", Circle(36).Select(p => $"{p.lon},{p.lat},0"))
                + "</coordinates></LineString></Placemark></kml>");
            def = GeoImport.FromFile(kml);
            // The KML points carry 0 as their third value, so every height must come out exactly
            // 0.
            AssertCircle(def, 49.5f, 50.05f);
            Assert.All(def.Points, p => Assert.Equal(0f, p.Y));

            // Three points with no namespace and no elevation are written over the GPX file, and
            // the import must throw InvalidDataException.
            File.WriteAllText(gpx, "<gpx><trk><trkseg>"
                + string.Concat(Circle(3).Select(p => $"<trkpt lat=\"{p.lat}\" lon=\"{p.lon}\"/>")) + "</trkseg></trk></gpx>");
            Assert.Throws<InvalidDataException>(() => GeoImport.FromFile(gpx));
        }
        finally { dir.Delete(true); }
    }
}
