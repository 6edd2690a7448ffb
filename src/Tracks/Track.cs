/*
 * Turns a closed loop of control points into track arrays sampled at even arc-length steps, then
 * answers position, height and wall queries against them for the simulator. Build runs a fixed
 * sequence: spline the points into a dense polyline, resample it every Ds metres, then derive
 * tangents, normals, curvature and bounds, then the spatial grid, kerbs, smoothed kerb weights,
 * walls and sector starts. Each step reads arrays that earlier steps filled. At query time Locate
 * maps a world X/Z to a segment, fraction U, arc position S and signed lateral offset D, searching
 * near a caller-held SurfaceHint first and through the grid otherwise. Sample and Barrier build on
 * Locate, and every per-sample array is indexed cyclically so sample Count wraps to 0.
 */
using System.Numerics;
using TelreDex.Core.Physics;

namespace TelreDex.Core.Tracks;

/// <summary>
/// Pista ciclica processada: centerline de Catmull-Rom, laterais amostradas por arco,
/// bancagem, kerbs e grade espacial para busca fuzzy de posicao.
/// Implementa <see cref="ISurface"/> para o simulador.
/// </summary>
public sealed class Track : ISurface
{
    // Amostras por arco a cada Ds metros.
    public float Length { get; private set; }
    /// <summary>
    /// Actual sample spacing, Length / Count, which can differ slightly from the requested ds so
    /// the loop closes exactly on a whole number of samples.
    /// </summary>
    public float Ds { get; private set; }
    /// <summary>
    /// Number of resampled points, never below 16; every per-sample array has this length.
    /// </summary>
    public int Count { get; private set; }
    public Vector3[] Center = Array.Empty<Vector3>();
    public Vector3[] Tangent = Array.Empty<Vector3>();
    /// <summary>
    /// Also rebuilt from the interpolated tangent in Frame and Sample, so all three places must
    /// keep the same (t.Z, 0, -t.X) rotation.
    /// </summary>
    public Vector3[] Normal = Array.Empty<Vector3>();      // lateral plana: +D aponta para o lado esquerdo (tangente rotacionada -90 em Y)
    /// <summary>
    /// Half of the interpolated width, and the width is floored at 2 m first, so this is at least 1
    /// m.
    /// </summary>
    public float[] HalfWidth = Array.Empty<float>();
    public float[] Bank = Array.Empty<float>();            // rad, +D sobe quando a bancagem positiva (curva para a direita)
    public float[] Curvature = Array.Empty<float>();       // 1/m (+ = esquerda)
    /// <summary>
    /// After BuildWalls these are distances from the centre line, each at least HalfWidth + 0.6 m.
    /// </summary>
    public float[] WallLeft = Array.Empty<float>();        // abertura +D ate a barreira
    public float[] WallRight = Array.Empty<float>();       // abertura -D ate a barreira
    public bool[] KerbLeft = Array.Empty<bool>();
    public bool[] KerbRight = Array.Empty<bool>();
    /// <summary>
    /// Moving average of the 0/1 kerb flags over 7 samples (radius 3), so kerb ends ramp in
    /// sevenths instead of stepping.
    /// </summary>
    public float[] KerbLeftF = Array.Empty<float>();       // suavizado 0..1 (altura dos kerbs)
    public float[] KerbRightF = Array.Empty<float>();
    /// <summary>
    /// Always starts with 0; fractions at or below 0.02 or at or above 0.98 are dropped and the
    /// rest sorted, so with Length 900 and the default thirds this is {0, 300, 600}.
    /// </summary>
    public float[] SectorStarts = Array.Empty<float>();    // s de inicio de cada setor (define via porcentagem da volta)
    /// <summary>
    /// Measured on the dense polyline before resampling; ControlS[0] is always 0.
    /// </summary>
    public float[] ControlS = Array.Empty<float>();        // s de cada ponto de controle (preview)
    /// <summary>
    /// Holds at most 8 entries from the tight-curve check.
    /// </summary>
    public List<string> Warnings { get; } = new();

    /// <summary>
    /// Kept after building and read again at query time (grip, kerb width and height, grid offset),
    /// so editing it later changes queries but not the sampled geometry.
    /// </summary>
    public TrackDefinition Def { get; }

    /// <summary>Quanto o kerb avanca para dentro da borda do asfalto (metros).</summary>
    public const float KerbInsetM = 0.25f;

    /// <summary>
    /// Private so a Track only exists fully built through Build.
    /// </summary>
    private Track(TrackDefinition def)
    {
        Def = def;
    }

    /// <summary>
    /// Throws InvalidOperationException when the definition has fewer than 4 control points.
    /// </summary>
    public static Track Build(TrackDefinition def, float ds = 0.5f)
    {
        var track = new Track(def);
        track.BuildInternal(ds);
        return track;
    }

    private void BuildInternal(float dsTarget)
    {
        var points = Def.Points;
        // Each spline segment reads four neighbouring points (i-1 to i+2), hence the minimum of 4.
        if (points.Count < 4)
        {
            throw new InvalidOperationException("A pista precisa de pelo menos 4 pontos de controle.");
        }

        var n = points.Count;

        // Centerline: Catmull-Rom em X/Z (parametrizacao centripetal evita auto-interseccao)
        // e Y e largura com Catmull-Rom uniforme sobre os mesmos pontos de controle.
        const int res = 40; // amostras por segmento para a polilinha de transicao
        // Dense polyline of n * 40 points, for example 400 points for 10 control points.
        var xz = new List<Vector2>(n * res);
        var y = new List<float>(n * res);
        var wH = new List<float>(n * res);
        var bank = new List<float>(n * res);
        for (int i = 0; i < n; i++)
        {
            // Indices wrap, so segment 0 uses the last point as p0 and the final segment ends at
            // points[0], closing the loop.
            var p0 = points[(i - 1 + n) % n];
            var p1 = points[i];
            var p2 = points[(i + 1) % n];
            var p3 = points[(i + 2) % n];
            var a0 = new Vector2(p0.X, p0.Z);
            var a1 = new Vector2(p1.X, p1.Z);
            var a2 = new Vector2(p2.X, p2.Z);
            var a3 = new Vector2(p3.X, p3.Z);
            for (int k = 0; k < res; k++)
            {
                // u runs from 0 to 39/40 and never reaches 1, so a segment's end point is not
                // duplicated; it is the next segment's first sample.
                float u = k / (float)res;
                xz.Add(CatmullRomCentripetal(a0, a1, a2, a3, u));
                y.Add(CatmullRomUniform(p0.Y, p1.Y, p2.Y, p3.Y, u));
                wH.Add(MathF.Max(2f, CatmullRomUniform(W(p0), W(p1), W(p2), W(p3), u)));
                // Stored in radians with the sign flipped relative to BankDeg.
                bank.Add(CatmullRomUniform(p0.BankDeg, p1.BankDeg, p2.BankDeg, p3.BankDeg, u) * -MathX.Deg2Rad);   // BankDeg + baixa a esquerda
            }
        }

        int m = xz.Count;
        // Comprimento da polilinha
        var cumul = new float[m + 1];
        for (int i = 0; i < m; i++)
        {
            // The last edge runs from xz[m-1] back to xz[0], so Length includes the closing edge.
            cumul[i + 1] = cumul[i] + Vector2.Distance(xz[i], xz[(i + 1) % m]);
        }
        Length = cumul[m];

        // s de cada ponto de controle
        ControlS = new float[n];
        for (int i = 0; i < n; i++)
        {
            // Index i*res is the u = 0 sample of segment i, which both spline forms place exactly
            // on points[i].
            ControlS[i] = cumul[i * res];
        }

        // Reamostragem uniforme por arco a cada ~Ds.
        Count = Math.Max(16, (int)MathF.Round(Length / dsTarget));
        Ds = Length / Count;
        Center = new Vector3[Count];
        HalfWidth = new float[Count];
        Bank = new float[Count];
        int j = 0;
        for (int i = 0; i < Count; i++)
        {
            float s = i * Ds;
            // s only grows, so j only moves forward and the whole resampling is one linear pass; j
            // stops at m-1, whose span wraps to xz[0] through k1.
            while (j < m - 1 && cumul[j + 1] < s)
            {
                j++;
            }
            float seg = cumul[j + 1] - cumul[j];
            // Coincident polyline points give a zero-length span, which takes u = 0 instead of
            // dividing by zero.
            float u = seg > 1e-6f ? (s - cumul[j]) / seg : 0f;
            int k1 = (j + 1) % m;
            var xzPt = Vector2.Lerp(xz[j], xz[k1], u);
            Center[i] = new Vector3(xzPt.X, MathX.Lerp(y[j], y[k1], u), xzPt.Y);
            HalfWidth[i] = 0.5f * MathX.Lerp(wH[j], wH[k1], u);
            Bank[i] = MathX.Lerp(bank[j], bank[k1], u);
        }

        // Tangentes centrais (escolha suave de lado na juncao).
        Tangent = new Vector3[Count];
        Normal = new Vector3[Count];
        var head = new float[Count];
        for (int i = 0; i < Count; i++)
        {
            // Central difference over the two neighbours; Y is zeroed so the tangent stays
            // horizontal on slopes, with UnitZ as the fallback when both neighbours coincide.
            var d = Center[(i + 1) % Count] - Center[(i - 1 + Count) % Count];
            d.Y = 0f;
            var t = MathX.SafeNormalize(d, Vector3.UnitZ);
            Tangent[i] = t;
            // Esquerda = rotaciona a tangente -90 graus em torno de Y: N = (t.z, 0, -t.x). +D é o lado esquerdo.
            Normal[i] = new Vector3(t.Z, 0f, -t.X);
            head[i] = MathX.Heading(t);
        }

        // Curvatura 1/m por diferenca central de heading, suavizada.
        var kappa = new float[Count];
        for (int i = 0; i < Count; i++)
        {
            // Neighbours are two samples apart, hence 2 * Ds: a heading change of 0.02 rad with Ds
            // = 0.5 gives 0.02 1/m, a 50 m radius.
            kappa[i] = MathX.WrapAngle(head[(i + 1) % Count] - head[(i - 1 + Count) % Count]) / (2f * Ds);
        }
        // Radius 4, a 9-sample moving average.
        Curvature = SmoothCyclic(kappa, 4);

        // Bounds, alturas e sanity geometry.
        BoundsMin = new Vector2(float.MaxValue);
        BoundsMax = new Vector2(float.MinValue);
        MinY = float.MaxValue;
        MaxY = float.MinValue;
        for (int i = 0; i < Count; i++)
        {
            var c = Center[i];
            BoundsMin = Vector2.Min(BoundsMin, new Vector2(c.X, c.Z));
            BoundsMax = Vector2.Max(BoundsMax, new Vector2(c.X, c.Z));
            MinY = MathF.Min(MinY, c.Y);
            MaxY = MathF.Max(MaxY, c.Y);
            // Curvatures at or below 1e-4 (radius of 10 km or more) are skipped. Otherwise,
            // curvature 0.2 means radius 5, which warns when HalfWidth exceeds about 4.76 m.
            if (MathF.Abs(Curvature[i]) > 1e-4f &&
                1f / MathF.Abs(Curvature[i]) < HalfWidth[i] * 1.05f &&
                Warnings.Count < 8)
            {
                Warnings.Add($"Raio de curva menor que a meia-largura em s={i * Ds:F0} m (a pista se dobra).");
            }
        }

        // Order matters: BuildGrid needs the bounds, BuildKerbs needs Curvature, and BuildWalls
        // queries the grid.
        BuildGrid();
        BuildKerbs();

        var kerbLeftF = new float[Count];
        var kerbRightF = new float[Count];
        for (int i = 0; i < Count; i++)
        {
            kerbLeftF[i] = KerbLeft[i] ? 1f : 0f;
            kerbRightF[i] = KerbRight[i] ? 1f : 0f;
        }
        KerbLeftF = SmoothCyclic(kerbLeftF, 3);
        KerbRightF = SmoothCyclic(kerbRightF, 3);

        BuildWalls();

        // Setores: s de cada fracao da volta (o setor atual muda ao cruzar uma fracao).
        var fr = Def.SectorFractions ?? Array.Empty<float>();
        SectorStarts = new[] { 0f }
            .Concat(fr.Where(f => f > 0.02f && f < 0.98f).OrderBy(f => f).Select(f => f * Length))
            .ToArray();
    }

    /// <summary>
    /// Full width in metres; halving happens during resampling.
    /// </summary>
    private float W(ControlPoint p) => p.Width ?? Def.DefaultWidthM;

    // Centripetal Catmull-Rom (alpha=0.5), knot = (d^2)^0.25: evita loops e
    // auto-interseccao perto de pontos de controle proximos.
    private static Vector2 CatmullRomCentripetal(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float u)
    {
        // The exponent 0.25 applies to squared distance. That is distance^0.5, the centripetal
        // alpha. The 1e-3 floor keeps coincident control points from producing zero knot spans
        // and division by zero.
        static float Knot(Vector2 a, Vector2 b) => MathF.Max(1e-3f, MathF.Pow(Vector2.DistanceSquared(a, b), 0.25f));
        // Knots accumulate the centripetal spacings, and t is then placed between t1 and t2, so u
        // = 0 returns p1 and u = 1 returns p2.
        float t0 = 0f;
        float t1 = t0 + Knot(p0, p1);
        float t2 = t1 + Knot(p1, p2);
        float t3 = t2 + Knot(p2, p3);
        float t = MathX.Lerp(t1, t2, u);
        // Three nested rounds of knot-weighted linear blends (three, then two, then one point)
        // evaluate the curve at t.
        var a1 = (t1 - t) / (t1 - t0) * p0 + (t - t0) / (t1 - t0) * p1;
        var a2 = (t2 - t) / (t2 - t1) * p1 + (t - t1) / (t2 - t1) * p2;
        var a3 = (t3 - t) / (t3 - t2) * p2 + (t - t2) / (t3 - t2) * p3;
        var b1 = (t2 - t) / (t2 - t0) * a1 + (t - t0) / (t2 - t0) * a2;
        var b2 = (t3 - t) / (t3 - t1) * a2 + (t - t1) / (t3 - t1) * a3;
        return (t2 - t) / (t2 - t1) * b1 + (t - t1) / (t2 - t1) * b2;
    }

    /// <summary>
    /// Uniform Catmull-Rom for scalars: returns p1 at t = 0 and p2 at t = 1, and can overshoot
    /// between them when neighbouring values differ sharply.
    /// </summary>
    private static float CatmullRomUniform(float p0, float p1, float p2, float p3, float t)
    {
        float t2 = t * t;
        float t3 = t2 * t;
        return 0.5f * (2f * p1 + (-p0 + p2) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
    }

    /// <summary>Media movel ciclica de raio N.</summary>
    public static float[] SmoothCyclic(float[] src, int radius)
    {
        // Indices wrap both ways, so the ends average with each other. For example {0,0,1,0,0}
        // with radius 1 gives 1/3 at indices 1, 2 and 3.
        int n = src.Length;
        var dst = new float[n];
        for (int i = 0; i < n; i++)
        {
            float sum = 0f;
            for (int k = -radius; k <= radius; k++)
            {
                sum += src[((i + k) % n + n) % n];
            }
            dst[i] = sum / (2 * radius + 1);
        }
        return dst;
    }

    // Grade espacial para busca de segmentos proximos.
    private float _cell;
    private int _gw, _gh;
    private Vector2 _gOrigin;
    /// <summary>
    /// Per cell, the sample indices i whose segment i to i+1, widened by its reach, overlaps that
    /// cell; empty cells hold empty arrays, never null.
    /// </summary>
    private int[][] _grid = Array.Empty<int[]>();

    public Vector2 BoundsMin, BoundsMax;
    public float MinY, MaxY;

    private void BuildGrid()
    {
        float maxHalf = 0f;
        for (int i = 0; i < Count; i++)
        {
            maxHalf = MathF.Max(maxHalf, HalfWidth[i]);
        }
        // The grid extends past the centre-line bounds by the widest half width plus runoff plus 6
        // m, plus one extra cell, so off-track points near the asphalt still land inside it.
        float margin = maxHalf + Def.RunoffM + 6f;
        _cell = 8f;
        // Vector2.Y holds the Z coordinate here and in CellZ.
        _gOrigin = BoundsMin - new Vector2(margin + _cell);
        var size = (BoundsMax - BoundsMin) + new Vector2(2f * (margin + _cell));
        // For example a 200 m by 120 m extent gives 25 by 15 cells.
        _gw = Math.Max(1, (int)MathF.Ceiling(size.X / _cell));
        _gh = Math.Max(1, (int)MathF.Ceiling(size.Y / _cell));
        var builders = new List<int>[_gw * _gh];
        for (int i = 0; i < Count; i++)
        {
            var a = Center[i];
            var b = Center[(i + 1) % Count];
            // Uses the local half width, so each segment is registered in every cell within its
            // own asphalt, runoff and 6 m margin.
            float reach = HalfWidth[i] + Def.RunoffM + 6f;
            int cx0 = CellX(MathF.Min(a.X, b.X) - reach), cx1 = CellX(MathF.Max(a.X, b.X) + reach);
            int cz0 = CellZ(MathF.Min(a.Z, b.Z) - reach), cz1 = CellZ(MathF.Max(a.Z, b.Z) + reach);
            for (int cz = cz0; cz <= cz1; cz++)
            {
                for (int cx = cx0; cx <= cx1; cx++)
                {
                    (builders[cz * _gw + cx] ??= new List<int>()).Add(i);
                }
            }
        }
        // Converts the lists so later lookups never see a null cell.
        _grid = builders.Select(CellToArray).ToArray();
    }

    private static int[] CellToArray(List<int>? l) => l?.ToArray() ?? Array.Empty<int>();

    /// <summary>
    /// Clamped, so any point outside the grid maps to an edge cell; Locate checks bounds separately
    /// for that reason.
    /// </summary>
    private int CellX(float x) => Math.Clamp((int)((x - _gOrigin.X) / _cell), 0, _gw - 1);
    private int CellZ(float z) => Math.Clamp((int)((z - _gOrigin.Y) / _cell), 0, _gh - 1);

    // ---------------- Kerbs ----------------------------------------------------------
    private void BuildKerbs()
    {
        KerbLeft = new bool[Count];
        KerbRight = new bool[Count];
        // Case-insensitive, with null treated as auto; any value other than none or manual also
        // falls through to the auto rules.
        string mode = (Def.KerbMode ?? "auto").ToLowerInvariant();
        if (mode == "none")
        {
            return;
        }
        if (mode == "manual")
        {
            foreach (var k in Def.Kerbs)
            {
                var arr = k.Side.Equals("right", StringComparison.OrdinalIgnoreCase) ? KerbRight : KerbLeft;
                // An end before the start means the range crosses s = 0: Start 990 and End 20 on a
                // 1000 m loop give len 30, and Index wraps each position.
                float len = k.EndM >= k.StartM ? k.EndM - k.StartM : k.EndM + Length - k.StartM;
                for (float s = 0f; s <= len; s += Ds)
                {
                    arr[Index(k.StartM + s)] = true;
                }
            }
            return;
        }
        // auto: curvas apertadas ganham kerb na borda interna e, em curva forte,
        // tambem na borda externa.
        float thrL = 1f / MathF.Max(5f, Def.AutoKerbMaxRadiusM);
        float thrR = 1f / MathF.Max(4f, Def.AutoKerbMaxRadiusM * 0.6f);
        for (int i = 0; i < Count; i++)
        {
            float kap = Curvature[i];
            // Positive curvature is a left turn, so the left edge is the inside; a negative value
            // marks the right edge.
            if (kap > thrL)
            {
                KerbLeft[i] = true;   // borda interna (curva a esquerda)
            }
            else if (kap < -thrL)
            {
                KerbRight[i] = true;
            }
            // Only the tighter threshold adds the outer edge, on the side opposite the inner kerb.
            if (kap > thrR)
            {
                KerbRight[i] = true;  // borda externa so em curva forte
            }
            else if (kap < -thrR)
            {
                KerbLeft[i] = true;
            }
        }
        // pad is 4 m in samples, rounded up (8 at Ds = 0.5), so each flagged run grows about 4 m
        // at both ends before runs shorter than 6 m are dropped.
        int pad = (int)MathF.Ceiling(4f / Ds);
        KerbLeft = CleanupKerb(Dilate(KerbLeft, pad), (int)(6f / Ds));
        KerbRight = CleanupKerb(Dilate(KerbRight, pad), (int)(6f / Ds));
    }

    /// <summary>
    /// Each true sample sets r samples on both sides to true, wrapping around the loop.
    /// </summary>
    private static bool[] Dilate(bool[] src, int r)
    {
        int n = src.Length;
        var dst = new bool[n];
        for (int i = 0; i < n; i++)
        {
            if (!src[i])
            {
                continue;
            }
            for (int k = -r; k <= r; k++)
            {
                dst[((i + k) % n + n) % n] = true;
            }
        }
        return dst;
    }

    private static bool[] CleanupKerb(bool[] src, int minLen)
    {
        int n = src.Length;
        var dst = (bool[])src.Clone();
        // Returns an unchanged copy when every sample is the same, since such a loop has no run
        // boundaries.
        if (dst.All(b => b) || dst.All(b => !b))
        {
            return dst;
        }
        // Scanning starts from a false sample so a run that crosses index 0 is found at its real
        // start and measured whole.
        int start = Array.IndexOf(dst, false);
        int i = 0;
        while (i < n)
        {
            int idx = (start + i) % n;
            if (!dst[idx])
            {
                i++;
                continue;
            }
            int len = 0;
            // len is capped at n so the count cannot loop forever.
            while (len < n && dst[(idx + len) % n])
            {
                len++;
            }
            // For example with minLen 12, a run of 5 samples is cleared and a run of 12 is kept.
            if (len < minLen)
            {
                for (int k = 0; k < len; k++)
                {
                    dst[(idx + k) % n] = false;
                }
            }
            i += len;
        }
        return dst;
    }

    // ---------------- Barreiras (distancia livre ate outro trecho da pista) ----------
    private void BuildWalls()
    {
        // For each sample and side, probes step outward 0.5 m at a time from the asphalt edge. The
        // wall stops half a step before the first probe that is closer to another stretch's
        // asphalt than to its own; otherwise it sits at the edge plus runoff.
        WallLeft = new float[Count];
        WallRight = new float[Count];
        // Runoff is floored at 1.5 m. The window is at least 25 m, or 42 m with the 6 m default
        // runoff, and it stops a stretch from detecting its own neighbouring samples.
        float runoff = MathF.Max(1.5f, Def.RunoffM);
        float window = MathF.Max(25f, 3f * (runoff + 8f));
        var cellBuf = new List<int>(256); // buffer reutilizado por sonda.
        for (int i = 0; i < Count; i++)
        {
            for (int side = -1; side <= 1; side += 2)
            {
                float half = HalfWidth[i];
                float best = half + runoff;
                for (float d = half + 0.5f; d <= half + runoff + 0.01f; d += 0.5f)
                {
                    var p = Center[i] + Normal[i] * (side * d);
                    float nearest = float.MaxValue;
                    cellBuf.Clear();
                    foreach (var c in _grid[CellZ(p.Z) * _gw + CellX(p.X)])
                    {
                        cellBuf.Add(c);
                    }
                    foreach (var j in cellBuf)
                    {
                        // Loop distance by index difference, taking the shorter way round: with
                        // Count 2000 and Ds 0.5, samples 5 and 1995 are 5 m apart, so they are
                        // skipped.
                        float dsArc = MathF.Abs(j - i) * Ds;
                        dsArc = MathF.Min(dsArc, Length - dsArc);
                        if (dsArc < window)
                        {
                            continue;
                        }
                        float dx = p.X - Center[j].X, dz = p.Z - Center[j].Z;
                        // Distance from the probe to the other stretch's asphalt edge; it is
                        // negative when the probe lies over that asphalt.
                        float g = MathF.Sqrt(dx * dx + dz * dz) - HalfWidth[j];
                        if (g < nearest)
                        {
                            nearest = g;
                        }
                    }
                    // For example half 4 and d = 7 put the probe 3 m past its own edge. If another
                    // stretch's edge is 2 m away, the wall becomes max(4.6, 6.5) = 6.5.
                    if (nearest < d - half)
                    {
                        best = MathF.Max(half + 0.6f, d - 0.5f);
                        break;
                    }
                }
                // side +1 probes along +Normal, the +D side, which Barrier compares against
                // WallLeft.
                if (side > 0)
                {
                    WallLeft[i] = best;
                }
                else
                {
                    WallRight[i] = best;
                }
            }
        }
        // Suaviza o traçado das barreiras (a abertura nao pode  oscilar em serrilhado).
        WallLeft = SmoothMin(WallLeft, 6);
        WallRight = SmoothMin(WallRight, 6);
        for (int i = 0; i < Count; i++)
        {
            // Averaging can mix in narrower neighbours, so this restores at least 0.6 m beyond the
            // local asphalt.
            WallLeft[i] = MathF.Max(WallLeft[i], HalfWidth[i] + 0.6f);
            WallRight[i] = MathF.Max(WallRight[i], HalfWidth[i] + 0.6f);
        }
    }

    /// <summary>Minimo ciclico por janela, seguido de media movel.</summary>
    private static float[] SmoothMin(float[] src, int r)
    {
        int n = src.Length;
        var dst = new float[n];
        for (int i = 0; i < n; i++)
        {
            float mn = float.MaxValue;
            for (int k = -r; k <= r; k++)
            {
                mn = MathF.Min(mn, src[((i + k) % n + n) % n]);
            }
            dst[i] = mn;
        }
        // Media movel para alisar.
        return SmoothCyclic(dst, r);
    }

    // ---------------- API do Track ----------------------------------------------------
    public int Index(float s)
    {
        // For example Length 1000 and Ds 0.5 map s = -1 to 999 and index 1998; the clamp covers s
        // / Ds rounding up to Count.
        s %= Length;
        if (s < 0)
        {
            s += Length;
        }
        return Math.Clamp((int)(s / Ds), 0, Count - 1);
    }

    public float WrapS(float s)
    {
        // The % operator keeps the dividend's sign, so negatives are shifted up: -15 on a 1000 m
        // loop becomes 985.
        s %= Length;
        if (s < 0)
        {
            s += Length;
        }
        return s;
    }

    /// <summary>Delta de s ciclico em (-L/2, L/2].</summary>
    public float DeltaS(float a, float b)
    {
        // With Length 1000, a = 990 and b = 10 give +20, while a = 10 and b = 990 give 980, which
        // becomes -20.
        float d = WrapS(b - a);
        return d > Length * 0.5f ? d - Length : d;
    }

    /// <summary>Referencial da pista em s (centro, tangente, normal-lateral, meia-largura), interpolado.</summary>
    public void Frame(float s, out Vector3 center, out Vector3 tangent, out Vector3 normal, out float halfWidth)
    {
        // u is the fraction between sample i and i + 1, and the last sample interpolates toward
        // sample 0; the normal is rebuilt from the interpolated tangent.
        s = WrapS(s);
        float f = s / Ds;
        int i = Math.Clamp((int)f, 0, Count - 1);
        int j = (i + 1) % Count;
        float u = f - i;
        center = Vector3.Lerp(Center[i], Center[j], u);
        tangent = MathX.SafeNormalize(Vector3.Lerp(Tangent[i], Tangent[j], u), Tangent[i]);
        normal = new Vector3(tangent.Z, 0f, -tangent.X);
        halfWidth = MathX.Lerp(HalfWidth[i], HalfWidth[j], u);
    }

    public float CurvatureAt(float s)
    {
        // Linear between neighbouring smoothed samples, using the same wrap and index as Frame.
        s = WrapS(s);
        float f = s / Ds;
        int i = Math.Clamp((int)f, 0, Count - 1);
        return MathX.Lerp(Curvature[i], Curvature[(i + 1) % Count], f - i);
    }

    public float BankAt(float s)
    {
        s = WrapS(s);
        float f = s / Ds;
        int i = Math.Clamp((int)f, 0, Count - 1);
        return MathX.Lerp(Bank[i], Bank[(i + 1) % Count], f - i);
    }

    public float HeadingAt(float s)
    {
        Frame(s, out _, out var t, out _, out _);
        return MathX.Heading(t);
    }

    /// <summary>Alinha um ponto (s, D) a superficie da pista (centerline + desnivel transversal).</summary>
    public Vector3 SurfacePoint(float s, float d)
    {
        // Moves horizontally along the frame normal; the height comes from HeightAt, so it
        // includes banking, kerb ripple and grass undulation.
        Frame(s, out var c, out _, out var n, out float _);
        float f = WrapS(s) / Ds;
        int i = Math.Clamp((int)f, 0, Count - 1);
        float y = HeightAt(i, f - i, WrapS(s), d, out _);
        return new Vector3(c.X + n.X * d, y, c.Z + n.Z * d);
    }

    // ---------------- Localizacao fuzzy -------------------------------------------------
    public bool Locate(float x, float z, ref SurfaceHint hint, out TrackPos pos)
    {
        // Strategy: scan 24 samples on each side of the hint, otherwise scan the grid cell,
        // otherwise scan every segment. Returns false only when no segment compares lower, for
        // example with NaN coordinates.
        pos = default;
        int best = -1;
        float bestDist2 = float.MaxValue;
        float bestU = 0f;
        // A negative or out-of-range hint skips straight to the grid search.
        if (hint.Index >= 0 && hint.Index < Count)
        {
            int bestDelta = 0;
            for (int k = -24; k <= 24; k++)
            {
                int idx = ((hint.Index + k) % Count + Count) % Count;
                float d = SegDist2(idx, x, z, out float u);
                if (d < bestDist2)
                {
                    bestDist2 = d;
                    best = idx;
                    bestU = u;
                    bestDelta = k;
                }
            }
            // Se o melhor ficou na borda da janela do hint ou longe demais,
            // descarta o hint e busca pela grade.
            if (Math.Abs(bestDelta) >= 23 || bestDist2 > 20 * 20)
            {
                best = -1;
            }
        }
        if (best < 0)
        {
            bestDist2 = float.MaxValue;
            // Busca na celula da grade; fora da grade ou em celula vazia, varre todos.
            int cellIdx = CellZ(z) * _gw + CellX(x);
            var sample = _grid[cellIdx];
            // Needed because CellX and CellZ clamp, which would otherwise search an edge cell for
            // far-away points.
            bool outOfBounds = x < _gOrigin.X || z < _gOrigin.Y
                || x > _gOrigin.X + _gw * _cell || z > _gOrigin.Y + _gh * _cell;
            if (!outOfBounds && sample.Length > 0)
            {
                foreach (int c in sample)
                {
                    float d = SegDist2(c, x, z, out float u);
                    if (d < bestDist2)
                    {
                        bestDist2 = d;
                        best = c;
                        bestU = u;
                    }
                }
            }
            else
            {
                for (int i = 0; i < Count; i++)
                {
                    float d = SegDist2(i, x, z, out float u);
                    if (d < bestDist2)
                    {
                        bestDist2 = d;
                        best = i;
                        bestU = u;
                    }
                }
            }
        }
        if (best < 0)
        {
            return false;
        }
        // Written back so the next call starts near this segment.
        hint.Index = best;
        int j = (best + 1) % Count;
        var a = Center[best];
        var b = Center[j];
        float px = a.X + (b.X - a.X) * bestU;
        float pz = a.Z + (b.Z - a.Z) * bestU;
        var n = MathX.SafeNormalize(Vector3.Lerp(Normal[best], Normal[j], bestU), Normal[best]);
        pos.Seg = best;
        pos.U = bestU;
        // S is (segment + U) * Ds, wrapped into the loop.
        pos.S = WrapS(best * Ds + bestU * Ds);
        // Signed projection on the interpolated normal, positive on the left (+D) side.
        pos.D = (x - px) * n.X + (z - pz) * n.Z;
        // Squared horizontal distance to the centre segment, not to the asphalt edge.
        pos.Dist2 = bestDist2;
        return true;
    }

    private float SegDist2(int i, float x, float z, out float t)
    {
        var a = Center[i];
        var b = Center[(i + 1) % Count];
        float dx = b.X - a.X, dz = b.Z - a.Z;
        float len2 = dx * dx + dz * dz;
        // Projects onto the segment and clamps to its ends; a degenerate segment uses t = 0.
        t = len2 > 1e-9f ? MathX.Clamp01(((x - a.X) * dx + (z - a.Z) * dz) / len2) : 0f;
        float ex = x - (a.X + dx * t), ez = z - (a.Z + dz * t);
        return ex * ex + ez * ez;
    }

    // ---------------- Superficie / alturas -----------------------------------------------
    /// <summary>
    /// Altura da pista em (segmento, fracao u, s, D), com kerb/grama e ondulacao na grama perto do kerb.
    /// = centro(s) + bancagem(s): +D sobe quando bank positivo (curva a direita).
    /// </summary>
    public float HeightAt(int i, float u, float s, float d, out SurfaceType type, bool includeKerbs = true)
    {
        int j = (i + 1) % Count;
        float y = MathX.Lerp(Center[i].Y, Center[j].Y, u);
        float half = MathX.Lerp(HalfWidth[i], HalfWidth[j], u);
        float bank = MathX.Lerp(Bank[i], Bank[j], u);
        float absD = MathF.Abs(d);
        // Desnivel: talude na direcao do lado do D.
        float clampedD = MathX.Clamp(d, -half, half);
        y += clampedD * MathF.Tan(bank);
        float excess = absD - half;
        // Kerb weight for the side d lies on; d of 0 counts as left.
        float kv = d >= 0 ? MathX.Lerp(KerbLeftF[i], KerbLeftF[j], u) : MathX.Lerp(KerbRightF[i], KerbRightF[j], u);
        // O kerb comeca KerbInsetM para dentro da borda do asfalto; onde ha kerb,
        // a grama so comeca depois dele.
        float kerbStart = half - KerbInsetM;
        // With the default 1 m kerb width, the kerb spans from half - 0.25 to half + 0.75.
        float kerbEnd = half - KerbInsetM + Def.KerbWidthM;
        // Grass starts at the asphalt edge when kv = 0 and at kerbEnd when kv = 1: half 4 gives
        // 4.0 and 4.75 respectively.
        float grassExcess = absD - (half + kv * (kerbEnd - half));
        if (grassExcess > 0)
        {
            // The 3 cm drop and the undulation, at most 1.5 cm, both blend in over the first 0.75
            // m of grass.
            float fade = MathX.SmoothStep(0f, 0.75f, grassExcess);
            y -= 0.03f * fade;
            // Ondulacao/irregularidade da grama.
            float wx = Center[i].X + Normal[i].X * d;
            float wz = Center[i].Z + Normal[i].Z * d;
            y += fade * 0.01f * (MathF.Sin(wx * 1.7f + 0.3f) * MathF.Sin(wz * 1.3f + 1.1f) + 0.5f * MathF.Sin(wx * 4.1f + wz * 3.7f));
        }
        // Kerbs na borda: ondulacao em s com periodo de 0,6 m.
        if (kv > 0.01f && absD > kerbStart && absD < kerbEnd)
        {
            // e runs 0 to 1 across the kerb; the profile is full from e = 0.55 to 0.8 and falls to
            // zero at both ends.
            float e = (absD - kerbStart) / (kerbEnd - kerbStart);
            float fade = MathX.SmoothStep(0f, 0.55f, e) * (1f - MathX.SmoothStep(0.8f, 1f, e));
            float tone = 0.5f + 0.5f * MathF.Sin(MathF.Tau * s / 0.6f);
            // With includeKerbs false the surface type is still reported but the bump is left out.
            if (includeKerbs)
            {
                y += Def.KerbHeightM * kv * fade * (0.85f + 0.15f * tone);
            }
            // Only a kerb weight above 0.5 reports Kerb, so smoothed kerb ends report grass or
            // asphalt.
            type = kv > 0.5f ? SurfaceType.Kerb : (excess > 0 ? SurfaceType.Grass : SurfaceType.Asphalt);
            return y;
        }
        type = excess > 0 ? SurfaceType.Grass : SurfaceType.Asphalt;
        return y;
    }

    public bool Sample(float x, float z, ref SurfaceHint hint, out SurfaceSample sample)
    {
        sample = default;
        if (!Locate(x, z, ref hint, out var pos))
        {
            return false;
        }
        float h = HeightAt(pos.Seg, pos.U, pos.S, pos.D, out var type);
        // Normal por gradientes: longitudinal (ciclico em s) e lateral (em D).
        float e = 0.05f / Ds;
        float hp = HeightAt(pos.Seg, MathX.Clamp01(pos.U + e), pos.S + 0.05f, pos.D, out _);
        float hm = HeightAt(pos.Seg, MathX.Clamp01(pos.U - e), pos.S - 0.05f, pos.D, out _);
        float hD1 = HeightAt(pos.Seg, pos.U, pos.S, pos.D + 0.05f, out _);
        float hD0 = HeightAt(pos.Seg, pos.U, pos.S, pos.D - 0.05f, out _);
        // Clamping U to the segment makes the difference one-sided near segment ends, so the slope
        // divides by the actual span dU * Ds.
        float dU = MathX.Clamp01(pos.U + e) - MathX.Clamp01(pos.U - e);
        float dhds = dU > 1e-6f ? (hp - hm) / (dU * Ds) : 0f;
        float dhdD = (hD1 - hD0) / 0.1f;
        int j = (pos.Seg + 1) % Count;
        var t = MathX.SafeNormalize(Vector3.Lerp(Tangent[pos.Seg], Tangent[j], pos.U), Tangent[pos.Seg]);
        var right = new Vector3(t.Z, 0f, -t.X); // lateral no plano (sentido de +D)
        // Height-field normal: each slope tilts the vertical against its direction, for example a
        // 0.1 rise per metre along s leans it 0.1 backward before normalising.
        var normal = Vector3.Normalize(Vector3.UnitY - t * dhds - right * dhdD);
        var grip = Def.Grip;
        sample.Height = h;
        sample.Normal = normal;
        sample.Type = type;
        sample.S = pos.S;
        sample.D = pos.D;
        switch (type)
        {
            case SurfaceType.Kerb:
                sample.Grip = grip.Kerb;
                // Kerbs add a fixed 0.004 rolling resistance; grass uses the configurable value.
                sample.ExtraRollingResistance = 0.004f;
                break;
            case SurfaceType.Grass:
                sample.Grip = grip.Grass;
                sample.ExtraRollingResistance = grip.GrassRollingResistance;
                break;
            default:
                sample.Grip = grip.Asphalt;
                sample.ExtraRollingResistance = 0f;
                break;
        }
        return true;
    }

    public bool Barrier(Vector3 point, ref SurfaceHint hint, out Vector3 pushNormal, out float penetration)
    {
        pushNormal = Vector3.Zero;
        penetration = 0f;
        // Returns false both when the point cannot be located and when it lies between the walls.
        if (!Locate(point.X, point.Z, ref hint, out var pos))
        {
            return false;
        }
        int j = (pos.Seg + 1) % Count;
        float left = MathX.Lerp(WallLeft[pos.Seg], WallLeft[j], pos.U);
        float right = MathX.Lerp(WallRight[pos.Seg], WallRight[j], pos.U);
        var n = MathX.SafeNormalize(Vector3.Lerp(Normal[pos.Seg], Normal[j], pos.U), Normal[pos.Seg]);
        if (pos.D > left)
        {
            penetration = pos.D - left;
            // Push normals point back toward the centre line on either side, with penetration
            // measured in metres past the wall.
            pushNormal = -n; // empurra de volta para dentro (lado -D)
            return true;
        }
        if (pos.D < -right)
        {
            penetration = -right - pos.D;
            pushNormal = n;
            return true;
        }
        return false;
    }

    /// <summary>Posicao de largada: GridOffsetM atras da linha de largada, com deslocamento lateral opcional.</summary>
    public (Vector3 position, float heading) GridPosition(float lateral = 0f)
    {
        // The offset is floored at 2 m and wrapped, so a 15 m offset on a 1000 m loop starts at s
        // = 985; positive lateral is the left side.
        float s = WrapS(-MathF.Max(2f, Def.GridOffsetM));
        return (SurfacePoint(s, lateral), HeadingAt(s));
    }
}
