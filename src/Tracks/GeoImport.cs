/*
 * Turns a GPX or KML path into a TrackDefinition of evenly spaced control points. FromFile parses
 * by extension, treating anything other than .gpx as KML, and produces lat/lon/alt tuples.
 * FromLatLon projects them to metres around the first point, drops near duplicates, smooths GPX
 * input, and resamples the closed loop by arc length. Altitude is kept only when its spread looks
 * plausible.
 */
using System.Globalization;
using System.Numerics;
using System.Xml.Linq;

namespace TelreDex.Core.Tracks;

/// <summary>Importa caminhos de Google Earth (.kml) ou GPS (.gpx) e converte coordenadas geográficas em mundo local em metros (origem no primeiro ponto).</summary>
public static class GeoImport
{
    /// <summary>
    /// Mean Earth radius in metres, used by the flat equirectangular projection.
    /// </summary>
    const double EarthRadius = 6371000.0;

    public static TrackDefinition FromFile(string path, float widthM = 8f, float spacingM = 8f)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        var doc = XDocument.Load(path);
        List<(double lat, double lon, double alt)> pts = ext == ".gpx" ? ParseGpx(doc) : ParseKml(doc);
        if (pts.Count < 4) throw new InvalidDataException("Não encontrei um caminho com pelo menos 4 pontos no arquivo.");
        bool isGpx = ext == ".gpx";
        return FromLatLon(pts, Path.GetFileNameWithoutExtension(path), widthM, spacingM, smooth: isGpx);
    }

    static List<(double, double, double)> ParseKml(XDocument doc)
    {
        // pega o <coordinates> mais longo
        string? best = doc.Descendants().Where(e => e.Name.LocalName == "coordinates").Select(e => e.Value).OrderByDescending(v => v.Length).FirstOrDefault();
        best ??= "";
        var list = new List<(double, double, double)>();
        foreach (string tok in best.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            // KML tuples are lon,lat[,alt]. A token without two numeric fields is skipped, and a
            // missing or bad altitude becomes 0.
            string[] f = tok.Split(',');
            if (f.Length < 2) continue;
            if (!double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon)) continue;
            if (!double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)) continue;
            double alt = f.Length > 2 && double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double a) ? a : 0;
            list.Add((lat, lon, alt));
        }
        return list;
    }

    static List<(double, double, double)> ParseGpx(XDocument doc)
    {
        var list = new List<(double, double, double)>();
        // Track and route points are read together in document order. Points with unparsable lat
        // or lon are skipped, and a missing ele gives altitude 0.
        foreach (var trkpt in doc.Descendants().Where(e => e.Name.LocalName is "trkpt" or "rtept"))
        {
            if (!double.TryParse((string?)trkpt.Attribute("lat"), NumberStyles.Float, CultureInfo.InvariantCulture, out double lat)) continue;
            if (!double.TryParse((string?)trkpt.Attribute("lon"), NumberStyles.Float, CultureInfo.InvariantCulture, out double lon)) continue;
            var ele = trkpt.Elements().FirstOrDefault(x => x.Name.LocalName == "ele");
            double alt = ele != null && double.TryParse(ele.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double a) ? a : 0;
            list.Add((lat, lon, alt));
        }
        return list;
    }

    public static TrackDefinition FromLatLon(List<(double lat, double lon, double alt)> pts, string name, float widthM, float spacingM, bool smooth)
    {
        double lat0 = pts[0].lat, lon0 = pts[0].lon;
        // One cosine taken at the origin scales every east offset. At 60° latitude, 0.001° of
        // longitude becomes about 55.6 m.
        double cosLat = Math.Cos(lat0 * Math.PI / 180.0);
        // mundo local: +X leste, +Z = -(norte)
        var world = pts.Select(p => new Vector3(
            (float)((p.lon - lon0) * Math.PI / 180.0 * EarthRadius * cosLat),
            (float)p.alt,
            (float)(-(p.lat - lat0) * Math.PI / 180.0 * EarthRadius))).ToList();

        // remove duplicados próximos
        var clean = new List<Vector3>();
        // A point within 0.3 m horizontally of the last kept point is dropped.
        foreach (Vector3 p in world)
            if (clean.Count == 0 || Vector2.Distance(new Vector2(p.X, p.Z), new Vector2(clean[^1].X, clean[^1].Z)) > 0.3f) clean.Add(p);
        // The loop closes back to the first point, so a last point within 0.75·spacingM of the
        // start is removed.
        if (clean.Count > 2 && Vector2.Distance(new Vector2(clean[0].X, clean[0].Z), new Vector2(clean[^1].X, clean[^1].Z)) < spacingM * 0.75f) clean.RemoveAt(clean.Count - 1);

        // suaviza o traçado (média móvel) para pistas que vêm de GPS com serrilhado
        if (smooth && clean.Count > 8)
        {
            var sm = new List<Vector3>(clean.Count);
            for (int i = 0; i < clean.Count; i++)
            {
                Vector3 a = clean[(i - 1 + clean.Count) % clean.Count], b = clean[i], c = clean[(i + 1) % clean.Count];
                sm.Add((a + 2f * b + c) / 4f);
            }
            clean = sm;
        }

        // reamostra uniformemente por comprimento de arco
        int n = clean.Count;
        var cum = new float[n + 1];
        // cum[i] is the arc length up to point i, and cum[n] includes the closing segment from the
        // last point back to the first.
        for (int i = 0; i < n; i++) cum[i + 1] = cum[i] + Vector2.Distance(new Vector2(clean[i].X, clean[i].Z), new Vector2(clean[(i + 1) % n].X, clean[(i + 1) % n].Z));
        float total = cum[n];
        // For example, 1000 m at 8 m spacing gives 125 samples. Spacing is at least 2 m, and there
        // are never fewer than 8 samples.
        int target = Math.Max(8, (int)(total / MathF.Max(2f, spacingM)));

        float minA = clean.Min(p => p.Y), maxA = clean.Max(p => p.Y);
        // Heights are used only when the altitude range is between 0.5 and 200 m, exclusive.
        // Otherwise every height is 0.
        bool hasAlt = maxA - minA > 0.5f && maxA - minA < 200f;

        var td = new TrackDefinition { Name = name, DefaultWidthM = widthM, Description = "Importada de coordenadas geográficas", Geo = new GeoReference { OriginLat = lat0, OriginLon = lon0 } };
        int seg = 0;
        for (int k = 0; k < target; k++)
        {
            float d = k * total / target;
            while (seg < n - 1 && cum[seg + 1] < d) seg++;
            // The floored denominator keeps a zero-length segment from dividing by zero.
            float t = (d - cum[seg]) / MathF.Max(1e-4f, cum[seg + 1] - cum[seg]);
            Vector3 p = Vector3.Lerp(clean[seg], clean[(seg + 1) % n], t);
            td.Points.Add(new ControlPoint(p.X, p.Z, null, hasAlt ? p.Y - minA : 0f, 0f));
        }
        return td;
    }
}
