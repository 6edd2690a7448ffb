namespace TelreDex.Core.Physics;

/// <summary>
/// The rack + coupling-rod mechanism, solved once per parameter set and cached: the arm angle
/// follows the Ackermann percentage, steering ratio and chassis geometry.
/// </summary>
public static class SteeringGeometry
{
    public const float RefWheelDeg = 15f;   // reference mean wheel angle for the Ackermann figure

    /// <summary>Mechanism (steering) angle → (left, right) wheel angles, radians; a positive
    /// angle turns left, so the left wheel is then the inner one.</summary>
    public static (float Left, float Right) WheelAngles(float swRad, float ratio, float beta)
    {
        // The ratio is floored at 0.5 so a zero or tiny ratio cannot divide to infinity; only the
        // magnitude of the steering angle drives the rack travel.
        float r = MathF.Cos(beta) / MathF.Max(0.5f, ratio) * MathF.Abs(swRad);
        float b = MathF.Sin(beta);
        // Both asin arguments are clamped to [-1, 1], so past the mechanism's travel the wheel
        // angle saturates instead of going NaN.
        float a1 = MathF.Asin(MathX.Clamp(b + r, -1f, 1f)) - beta;
        float a2 = beta - MathF.Asin(MathX.Clamp(b - r, -1f, 1f));
        return swRad >= 0f ? (a1, a2) : (-a2, -a1);   // which side is inner is given by rotation direction
    }

    /// <summary>
    /// Ackermann % at the mean wheel angle <paramref name="meanDeg"/>: the inner/outer wheel angle
    /// difference as a percentage of the ideal geometric difference.
    /// </summary>
    public static float AckermannAt(float beta, float ratio, float wheelbase, float track, float meanDeg)
    {
        float mean = meanDeg * MathX.Deg2Rad;
        float lo = 0f, hi = 2f * MathF.PI * MathF.Max(0.5f, ratio);
        // Forty halvings of a bracket that spans at most a few tens of radians leave an error far
        // below float resolution.
        for (int i = 0; i < 40; i++)                                       // bisection for the steering angle giving the mean wheel angle
        {
            float mid = 0.5f * (lo + hi);
            var (wi, wo) = WheelAngles(mid, ratio, beta);
            if (0.5f * (wi + wo) < mean) lo = mid; else hi = mid;
        }
        var (inner, outer) = WheelAngles(0.5f * (lo + hi), ratio, beta);
        float rg = wheelbase / MathF.Tan(mean);                            // turn radius at the axle centre
        // Clamped at 0.05 so a turn radius smaller than half the track cannot flip the sign or
        // divide by zero.
        float idealInner = MathF.Atan(wheelbase / MathF.Max(0.05f, rg - track * 0.5f));
        float idealOuter = MathF.Atan(wheelbase / (rg + track * 0.5f));
        // The ideal difference is floored at 1e-5 so a near-zero mean angle doesn't blow the
        // percentage up.
        return (inner - outer) / MathF.Max(1e-5f, idealInner - idealOuter) * 100f;
    }

    private static readonly Dictionary<(float, float, float, float), float> Cache = new();

    /// <summary>Mechanism angle β* giving <paramref name="ackPercent"/> at the reference wheel angle.</summary>
    public static float ArmAngle(float ackPercent, float ratio, float wheelbase, float track)
    {
        // The search is bracketed between -45° and +60°; a target percentage outside what this
        // range can reach returns the nearer edge.
        float lo = -0.25f * MathF.PI, hi = MathF.PI / 3f;
        for (int i = 0; i < 40; i++)
        {
            float mid = 0.5f * (lo + hi);
            // This assumes the Ackermann figure rises with the arm angle; if it does not, the
            // bisection converges to an arbitrary point.
            if (AckermannAt(mid, ratio, wheelbase, track, RefWheelDeg) < ackPercent) lo = mid; else hi = mid;
        }
        return 0.5f * (lo + hi);
    }

    /// <summary>
    /// Cached per parameter set: retune Ackermann / ratio / geometry and the arm angle follows
    /// automatically. Cache capped (clear on overflow) so a setup sweep doesn't grow without bound.
    /// </summary>
    public static float ArmAngle(KartParams p)
    {
        // The key is the exact float values, so a setting that differs only in the last bit gets
        // its own entry and a fresh solve.
        var key = (p.Steering.AckermannPercent, p.Steering.Ratio, p.Chassis.WheelbaseM, p.Chassis.FrontTrackM);
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var a)) return a;
            a = ArmAngle(key.Item1, key.Item2, key.Item3, key.Item4);
            // The whole cache is dropped once it passes 256 entries; the value just solved is
            // stored again right after the clear.
            if (Cache.Count > 256) Cache.Clear();
            return Cache[key] = a;
        }
    }
}
