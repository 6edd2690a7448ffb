namespace TelreDex.Core.Physics;

/// <summary>
/// Nondimensional "Magic Formula" tire model — μ = sin(C·arctan(B·s − E·[B·s − arctan(B·s)]))
/// evaluated on the combined normalized slip s, where the lateral slip is tan(α) relative to the
/// tangent of the peak slip angle and the longitudinal slip is κ relative to the peak slip ratio.
/// B is solved once in the constructor so the curve peaks at normalized slip 1.
/// Stateless math + per-instance constants → safe to call the same instance from several threads.
/// </summary>
public sealed class TireModel
{
    public TireParams P { get; }
    private readonly float _b;                   // pure-slip magic-formula stiffness coefficient (solved)
    private readonly float _tanPeakAlpha;        // tan(peak slip angle)

    public TireModel(TireParams p)
    {
        P = p;
        // The peak angle is clamped to 0.5..30° so the tangent stays finite and nonzero when it
        // divides slip later.
        _tanPeakAlpha = MathF.Tan(MathX.Clamp(p.PeakSlipAngleDeg, 0.5f, 30f) * MathX.Deg2Rad);
        // C and E use the same clamps as Shape, so the solved B matches the curve that gets
        // evaluated.
        _b = SolveB(MathX.Clamp(p.ShapeC, 1.05f, 1.95f), MathX.Clamp(p.ShapeE, -1.0f, 0.95f));
    }

    private static float SolveB(float c, float e)
    {
        // The curve peaks where C·arctan(...) = π/2, so the argument's arctan must equal π / (2C).
        double k = Math.PI / (2.0 * c);
        // Solve arctan(B - E(B - arctan B)) = k for B — monotone in B: bracket + bisect.
        double lo = 1e-3, hi = 100.0;
        // Eighty halvings of [0.001, 100] go past double precision; if the root lies above 100, B
        // ends at that upper bound.
        for (int i = 0; i < 80; i++)
        {
            double mid = 0.5 * (lo + hi);
            double v = Math.Atan(mid - e * (mid - Math.Atan(mid)));
            if (v < k) lo = mid; else hi = mid;
        }
        return (float)(0.5 * (lo + hi));
    }

    /// <summary>Normalized magic-formula shape, same curve for both axes: −1..1 in normalized slip.</summary>
    public float Shape(float s)
    {
        // The clamps are repeated here so Shape agrees with the B solved in the constructor even
        // if the parameters change later.
        float c = MathX.Clamp(P.ShapeC, 1.05f, 1.95f);
        float e = MathX.Clamp(P.ShapeE, -1.0f, 0.95f);
        float bs = _b * s;
        return MathF.Sin(c * MathF.Atan(bs - e * (bs - MathF.Atan(bs))));
    }

    /// <summary>Load derating: normalized friction falls as load rises.</summary>
    public float LoadFactor(float fz)
    {
        float norm = MathF.Max(1f, P.NominalLoadN);
        // The result is kept within 0.5..1.3; for example a sensitivity of 0.2 at twice the
        // nominal load gives 1 - 0.2 = 0.8.
        return MathX.Clamp(1f - P.LoadSensitivity * (fz - norm) / norm, 0.5f, 1.3f);
    }

    /// <summary>
    /// Combined-slip forces in Newtons: the magnitude from the shape curve, split between the axes
    /// by the direction of the normalized slip vector.
    /// </summary>
    public void Forces(float kappa, float tanAlpha, float fz, float grip,
                       out float fx, out float fy, out float sOut)
    {
        fx = 0f;
        fy = 0f;
        sOut = 0f;
        if (fz <= 0f)
            return;   // airborne: no force
        // Each axis is scaled so 1 means its own peak, which puts both peaks on the unit circle of
        // the combined slip.
        float cp = tanAlpha / _tanPeakAlpha;
        float cs = kappa / MathF.Max(0.001f, P.PeakSlipRatio);
        float mag = MathF.Sqrt(cs * cs + cp * cp);
        sOut = mag;
        // With zero slip the direction (cs/mag, cp/mag) has no meaning, so the forces stay at
        // zero.
        if (mag < 1e-7f)
            return;
        float force = fz * Shape(mag) * LoadFactor(fz) * grip;
        fx = P.MuLongitudinal * force * (cs / mag);
        fy = -P.MuLateral * force * (cp / mag);   // lateral force opposes the slip
    }

    /// <summary>Lateral slip normalized to the peak slip angle (±1 at the peak).</summary>
    public float NormalizedLateral(float tanAlpha) => tanAlpha / _tanPeakAlpha;
}
