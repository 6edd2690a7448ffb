namespace TelreDex.Core.Tracks;

/// <summary>
/// Operações de edição de traçado (larguras, bankings, cotas). Pura sobre Track/TrackDefinition:
/// recebe a intenção (troço em metros, lado, suavidade) e aplica o resultado aos pontos de controlo.
/// </summary>
public static class TrackEdit
{
    public enum BankSide { Outside, Inside, Left, Right }

    /// <summary>Distância estacionária a normalizar. Requer comprimento já positivo.</summary>
    public static float Wrap(float s, float length)
    {
        // The modulo keeps the sign of s, so a negative input lands in (-length, 0) and is shifted
        // up once; e.g. s=-5, length=100 gives 95. A zero length yields NaN.
        s %= length;
        if (s < 0) s += length;
        return s;
    }

    /// <summary>Comprimento positivo de s0 até s1, respeitando o fecho.</summary>
    public static float Span(float s0, float s1, float length) => Wrap(s1 - s0, length);

    /// <summary>Pertença de s a um troço com fecho.</summary>
    public static bool InRange(float s, float s0, float s1, float length)
        => Wrap(s - s0, length) <= Span(s0, s1, length);

    /// <summary>
    /// Peso 0..1 de cada ponto de controlo para a seleção: 1 dentro do troço, cosseno raised ao
    /// longo da "transição" de cada lado. Previne saltos na fronteira da seleção.
    /// </summary>
    public static float[] Weights(Track t, float s0, float s1, float transM)
    {
        var w = new float[t.ControlS.Length];
        float L = t.Length, span = Span(s0, s1, L);
        for (int i = 0; i < w.Length; i++)
        {
            // d is the distance forward from s0; anything beyond span is outside, and the gap to
            // the nearer end is taken both after s1 (d-span) and before s0 (L-d).
            float d = Wrap(t.ControlS[i] - s0, L);
            if (d <= span) { w[i] = 1; continue; }
            float gap = MathF.Min(d - span, L - d);
            // A raised cosine gives 1 at the section edge and 0 at transM, with zero slope at both
            // ends; a transition below 0.01 m is treated as none, so the edge is hard.
            w[i] = transM > 0.01f && gap < transM
                ? 0.5f * (1f + MathF.Cos(MathF.PI * gap / transM)) : 0f;
        }
        return w;
    }

    /// <summary>
    /// Peso em cosseno à volta do ponto <paramref name="center"/>: 1 no próprio ponto, 0 além de
    /// <paramref name="radiusM"/>. É a máscara do pincel — por distância ao ponto, em vez do
    /// troço de <see cref="Weights(Track, float, float, float)"/>.
    /// </summary>
    public static float[] Falloff(Track t, int center, float radiusM)
    {
        var w = new float[t.ControlS.Length];
        for (int i = 0; i < w.Length; i++)
        {
            // Uses the track's signed distance between the two points, so the brush reaches across
            // the start/finish line; the centre point always gets full weight even with a zero
            // radius.
            float d = MathF.Abs(t.DeltaS(t.ControlS[center], t.ControlS[i]));
            w[i] = i == center ? 1f
                : (radiusM > 0.01f && d < radiusM ? 0.5f * (1f + MathF.Cos(MathF.PI * d / radiusM)) : 0f);
        }
        return w;
    }

    /// <summary>
    /// Sinal da viragem dominante no troço (curvatura assinada × distância), 0 se recta. Só
    /// decide o lado a que o banking do utilizador é aplicado (interior/exterior).
    /// </summary>
    public static int TurnSign(Track t, float s0, float s1)
    {
        float span = Span(s0, s1, t.Length), sum = 0;
        // Integrates curvature over the section in steps of Ds; wrapping of s0+s beyond the length
        // is left to CurvatureAt.
        for (float s = 0; s <= span; s += t.Ds) sum += t.CurvatureAt(s0 + s) * t.Ds;
        // A total heading change below 0.15 counts as straight, so a gentle kink does not flip the
        // banking side.
        return MathF.Abs(sum) < 0.15f ? 0 : MathF.Sign(sum);
    }

    /// <summary>Sinal do banking dado o lado ("Interior"/"Exterior" relativo à viragem dominante).</summary>
    public static float BankSign(Track t, float s0, float s1, BankSide side)
    {
        int turn = TurnSign(t, s0, s1);
        return side switch
        {
            BankSide.Left => 1,
            BankSide.Right => -1,
            BankSide.Outside => turn == 0 ? 1 : -turn,
            _ => turn == 0 ? -1 : turn,
        };
    }

    /// <summary>
    /// Estado inicial de uma sessão de edição: Y, banking e largura de cada ponto. As edições
    /// aplicam-se sobre estes valores — aplicar sobre o valor actual reempilharia o efeito.
    /// </summary>
    public static (float Y, float Bank, float? Width)[] Capture(TrackDefinition def)
        => def.Points.Select(p => (p.Y, p.BankDeg, p.Width)).ToArray();

    /// <summary>
    /// Banking (graus, magnitude) no sinal da viragem sob o lado dado: Interior inclina
    /// para dentro; Esquerda/Direita fixam o lado absoluto — independente da viragem.
    /// </summary>
    public static void SetBank(TrackDefinition def, Track t, float s0, float s1,
        float deg, BankSide side, float transM,
        (float Y, float Bank, float? Width)[]? baseValues = null)
    {
        float target = deg * BankSign(t, s0, s1, side);
        var w = Weights(t, s0, s1, transM);
        // The loop bound guards against the definition and the built track having different point
        // counts.
        for (int i = 0; i < Math.Min(def.Points.Count, w.Length); i++)
        {
            // Blending from the captured values keeps repeated edits in one session from
            // compounding; without them, each call starts from the current banking.
            float fromBank = baseValues is not null ? baseValues[i].Bank : def.Points[i].BankDeg;
            def.Points[i].BankDeg = MathF.Round(MathX.Lerp(fromBank, target, w[i]), 2);
        }
    }

    /// <summary>
    /// Desnível do troço: <paramref name="hStart"/> no início, <paramref name="hEnd"/> no fim,
    /// com transição em cosseno ao longo do troço. Na transição fora do troço vale a cota da
    /// ponta mais próxima.
    /// </summary>
    public static void SetHeight(TrackDefinition def, Track t, float s0, float s1,
        float hStart, float hEnd, float transM,
        (float Y, float Bank, float? Width)[]? baseValues = null)
    {
        // A floor of 0.01 m avoids dividing by zero when s0 equals s1.
        float L = t.Length, span = MathF.Max(0.01f, Span(s0, s1, L));
        var w = Weights(t, s0, s1, transM);
        for (int i = 0; i < Math.Min(def.Points.Count, w.Length); i++)
        {
            if (w[i] <= 0) continue;                      // Os fora da selecção e da transição ficam.
            float along = Wrap(t.ControlS[i] - s0, L);    // Progresso do ponto dentro do troço.
            // Inside the section the eased curve runs from hStart at along=0 to hEnd at
            // along=span; at half the span it gives the mean of the two.
            float target = along <= span
                ? MathX.Lerp(hStart, hEnd, 0.5f - 0.5f * MathF.Cos(MathF.PI * along / span))
                : (along - span < L - along ? hEnd : hStart); // Fora do troço: cota da ponta mais próxima.
            float fromY = baseValues is not null ? baseValues[i].Y : def.Points[i].Y;
            def.Points[i].Y = MathF.Round(MathX.Lerp(fromY, target, w[i]), 3);
        }
    }

    /// <summary>
    /// Largura do troço. "Valor fixo" (<paramref name="width"/> com valor) reescreve a largura
    /// de cada ponto; "Valor Default" (null) usa a largura por omissão. Quando o resultado
    /// coincide com a largura por omissão, <see cref="ControlPoint.Width"/> fica limpo.
    /// </summary>
    public static void SetWidth(TrackDefinition def, Track t, float s0, float s1,
        float? width, float transM, (float Y, float Bank, float? Width)[]? baseValues = null)
    {
        float target = width ?? def.DefaultWidthM;
        var w = Weights(t, s0, s1, transM);
        for (int i = 0; i < Math.Min(def.Points.Count, w.Length); i++)
        {
            if (w[i] <= 0) continue;
            float? fromW = baseValues is not null ? baseValues[i].Width : def.Points[i].Width;
            float v = MathF.Round(MathX.Lerp(fromW ?? def.DefaultWidthM, target, w[i]), 2);
            // A width within 0.01 of the default is stored as null, so the point keeps following
            // later changes to DefaultWidthM.
            def.Points[i].Width = MathF.Abs(v - def.DefaultWidthM) < 0.01f ? null : v;
        }
    }

    /// <summary>
    /// Escala o traçado inteiro em X/Z à volta do primeiro ponto. Y, banking, largura, kerbs e
    /// elementos são em metros absolutos — só o comprimento da pista varia (decisão do
    /// utilizador). Centrar no ponto inicial evita o traçado "andar" ao esticar.
    /// </summary>
    public static void ScaleXZ(TrackDefinition def, float factor)
    {
        // A zero or negative factor would collapse or mirror the layout, so it is ignored.
        if (def.Points.Count == 0 || factor <= 0f) return;
        float ox = def.Points[0].X, oz = def.Points[0].Z;
        foreach (var p in def.Points)
        {
            p.X = MathF.Round(ox + (p.X - ox) * factor, 3);
            p.Z = MathF.Round(oz + (p.Z - oz) * factor, 3);
        }
    }

    /// <summary>
    /// Inverte o sentido de percurso: o primeiro ponto fica, os restantes passam a ordem inversa,
    /// os bankings trocam de sinal e os kerbs são reflectidos (s → L−s) e trocam de lado.
    /// Y dos pontos não é alterado.
    /// </summary>
    public static void Reverse(TrackDefinition def, float length)
    {
        if (def.Points.Count < 2) return;
        var first = def.Points[0];
        // Keeping point 0 first leaves the start/finish position in place while the direction of
        // travel flips.
        var tail = def.Points.Skip(1).Reverse().ToList();
        def.Points.Clear();
        def.Points.Add(first);
        def.Points.AddRange(tail);
        // Left and right swap when direction reverses, so the banking sign must flip to keep each
        // surface tilted the same way in the world.
        foreach (var p in def.Points) p.BankDeg = -p.BankDeg;
        foreach (var k in def.Kerbs)
        {
            (k.StartM, k.EndM) = (TrackEdit.Wrap(length - k.EndM, length), TrackEdit.Wrap(length - k.StartM, length));
            // Any side value other than "left" becomes "left".
            k.Side = k.Side.Equals("left", StringComparison.OrdinalIgnoreCase) ? "right" : "left";
        }
    }
}
