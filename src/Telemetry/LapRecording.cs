using System.Globalization;
using System.Text;

namespace TelreDex.Core.Telemetry;

/// <summary>
/// Volta gravada num telemetry CSV v1 (cabeçalho com metadados #).
/// </summary>
public sealed partial class LapRecording
{
    public string Driver { get; set; } = "Piloto";
    public string Track { get; set; } = "";
    public string Kart { get; set; } = "";
    public int LapNumber { get; set; }
    public double LapTime { get; set; }
    public bool Valid { get; set; } = true;
    public double[] Sectors { get; set; } = Array.Empty<double>();
    public DateTime Date { get; set; } = DateTime.Now;
    public List<TelemetrySample> Samples { get; } = new();

    public string? SourceFile { get; set; }

    public string Label => $"{Driver} · V{LapNumber} · {FormatTime(LapTime)}{(Valid ? "" : " (inválida)")}";

    public static string FormatTime(double t)
    {
        if (double.IsNaN(t) || t <= 0) return "--:--.---";
        int m = (int)(t / 60);
        double s = t - m * 60;
        // 83.5 s gives "1:23.500"; below a minute only the seconds are shown, as "9.870".
        return m > 0 ? $"{m}:{s.ToString("00.000", CultureInfo.InvariantCulture)}" : s.ToString("0.000", CultureInfo.InvariantCulture);
    }

    // ---------------------------------------------------------------- CSV v1

    public void SaveCsv(string path)
    {
        // GetFullPath makes sure a bare file name still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, ToCsv());
        SourceFile = path;
    }

    public string ToCsv()
    {
        var ci = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.AppendLine("# TelreDex telemetry v1");
        sb.AppendLine($"# driver: {Driver}");
        sb.AppendLine($"# track: {Track}");
        sb.AppendLine($"# kart: {Kart}");
        sb.AppendLine($"# lap: {LapNumber}");
        sb.AppendLine($"# lap_time: {LapTime.ToString("0.0000", ci)}");
        sb.AppendLine($"# valid: {(Valid ? 1 : 0)}");
        sb.AppendLine($"# sectors: {string.Join(";", Sectors.Select(s => s.ToString("0.0000", ci)))}");
        // Invariant culture, as the parser reads it: the time separator stays a colon.
        sb.AppendLine($"# date: {Date.ToString("yyyy-MM-dd HH:mm:ss", ci)}");
        sb.AppendLine(string.Join(",", TelemetrySample.Columns));
        Span<float> buf = stackalloc float[TelemetrySample.Columns.Length];
        foreach (var s in Samples)
        {
            s.WriteValues(buf);
            for (int i = 0; i < buf.Length; i++)
            {
                if (i > 0) sb.Append(',');
                // Invariant culture keeps the decimal point a dot, since commas separate the
                // fields; up to four decimals are kept.
                sb.Append(buf[i].ToString("0.####", ci));
            }
            sb.AppendLine();
        }
        return sb.ToString();
    }

    public static LapRecording LoadCsv(string path)
    {
        var rec = ParseCsv(File.ReadLines(path));
        rec.SourceFile = path;
        return rec;
    }

    /// <summary>
    /// Parse do CSV v1: comentários <c>#</c> são cabeçalho de metadados; a primeira linha
    /// não-comentário é o cabeçalho das colunas (ordem livre); campos em falta ficam 0, não rebenta.
    /// </summary>
    public static LapRecording ParseCsv(IEnumerable<string> lines)
    {
        var ci = CultureInfo.InvariantCulture;
        var rec = new LapRecording();
        int[]? map = null;
        var values = new float[TelemetrySample.Columns.Length];
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0) continue;
            // Metadata lines are "# key: value"; lines without a colon, such as the format title,
            // are skipped.
            if (line.StartsWith('#'))
            {
                int colon = line.IndexOf(':');
                if (colon < 0) continue;
                string key = line[1..colon].Trim(), val = line[(colon + 1)..].Trim();
                switch (key)
                {
                    case "driver": rec.Driver = val; break;
                    case "track": rec.Track = val; break;
                    case "kart": rec.Kart = val; break;
                    case "lap" when int.TryParse(val, out int l): rec.LapNumber = l; break;
                    case "lap_time" when double.TryParse(val, NumberStyles.Float, ci, out double lt): rec.LapTime = lt; break;
                    // Anything other than exactly "1" reads as invalid.
                    case "valid": rec.Valid = val == "1"; break;
                    case "sectors": rec.Sectors = val.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(x => double.TryParse(x, NumberStyles.Float, ci, out double d) ? d : 0).ToArray(); break;
                    case "date" when DateTime.TryParse(val, ci, DateTimeStyles.None, out var dt): rec.Date = dt; break;
                }
                continue;
            }
            var cells = line.Split(',');
            if (map is null)
            {
                map = new int[TelemetrySample.Columns.Length];
                // Maps each known column to its position in the file; a column that is absent
                // stays -1 and reads as 0, and columns the reader does not know are ignored.
                for (int c = 0; c < map.Length; c++) map[c] = Array.IndexOf(cells, TelemetrySample.Columns[c]);
                continue;
            }
            for (int c = 0; c < values.Length; c++)
            {
                int idx = map[c];
                // Short rows or unparsable cells give 0 rather than throwing.
                values[c] = idx >= 0 && idx < cells.Length && float.TryParse(cells[idx], NumberStyles.Float, ci, out float v) ? v : 0f;
            }
            rec.Samples.Add(TelemetrySample.FromValues(values));
        }
        return rec;
    }

    /// <summary>Tempo interpolado na amostra em que se chegou à distância dada (para comparar na mesma distância).</summary>
    public float TimeAtDistance(float dist)
    {
        var s = Samples;
        if (s.Count == 0) return float.NaN;
        float frac = Bracket(x => x.Dist, dist, out int lo, out int hi);
        return s[lo].T + (s[hi].T - s[lo].T) * frac;
    }

    /// <summary>Amostra no tempo dado, com todas as colunas interpoladas entre as duas amostras à volta.</summary>
    public TelemetrySample SampleAtTime(float t)
    {
        if (Samples.Count == 0) return default;
        float frac = Bracket(x => x.T, t, out int lo, out int hi);
        Span<float> a = stackalloc float[TelemetrySample.Columns.Length];
        Span<float> b = stackalloc float[TelemetrySample.Columns.Length];
        Samples[lo].WriteValues(a);
        Samples[hi].WriteValues(b);
        for (int i = 0; i < a.Length; i++) a[i] += (b[i] - a[i]) * frac;
        return TelemetrySample.FromValues(a);
    }

    /// <summary>
    /// The two samples around <paramref name="x"/> on a key that never decreases across the
    /// samples, and the fraction of the way from lo to hi. Needs at least one sample.
    /// </summary>
    private float Bracket(Func<TelemetrySample, float> key, float x, out int lo, out int hi)
    {
        var s = Samples;
        lo = 0;
        hi = s.Count - 1;
        // Values outside the recorded range clamp to the first or last sample.
        if (x <= key(s[0])) { hi = 0; return 0f; }
        if (x >= key(s[^1])) { lo = hi; return 0f; }
        // Binary search for the pair of samples around x.
        while (hi - lo > 1) { int mid = (lo + hi) >> 1; if (key(s[mid]) <= x) lo = mid; else hi = mid; }
        float span = key(s[hi]) - key(s[lo]);
        // Samples at the same key would divide by zero, so the lower sample is used.
        return span > 1e-5f ? (x - key(s[lo])) / span : 0f;
    }

    /// <summary>Amostra interpolada para a distância.</summary>
    public TelemetrySample SampleAtDistance(float dist) => SampleAtTime(TimeAtDistance(dist));
}
