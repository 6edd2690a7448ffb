/*
 * Static float helpers for unit conversion, clamping, interpolation, easing, angle wrapping,
 * low-pass filter coefficients and vector rotation. Each method is independent, and no state is
 * shared between calls.
 */
using System.Numerics;

namespace TelreDex.Core;

public static class MathX
{
    public const float Deg2Rad = MathF.PI / 180f;
    public const float Rad2Deg = 180f / MathF.PI;
    public const float Gravity = 9.81f;
    public const float RadSToRpm = 60f / (2f * MathF.PI);
    public const float RpmToRadS = 2f * MathF.PI / 60f;

    public static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * t;

    public static float SmoothStep(float e0, float e1, float x)
    {
        // An empty or reversed range would divide by zero, so it becomes a hard step that returns
        // 1 once x reaches e1 and 0 before that.
        if (e1 <= e0) return x >= e1 ? 1f : 0f;
        float t = Clamp01((x - e0) / (e1 - e0));
        return t * t * (3 - 2 * t);
    }

    /// <summary>
    /// Whole turns are added or subtracted until the angle lies in [-π, π]. The number of loop
    /// passes grows with |a|.
    /// </summary>
    public static float WrapAngle(float a)
    {
        while (a > MathF.PI) a -= 2 * MathF.PI;
        while (a < -MathF.PI) a += 2 * MathF.PI;
        return a;
    }

    public static float MoveTowards(float current, float target, float maxDelta)
    {
        float d = target - current;
        // Snaps to the target when it is within reach, so the value never overshoots. For example,
        // current 0, target 0.3 and maxDelta 0.5 give 0.3.
        if (MathF.Abs(d) <= maxDelta) return target;
        return current + MathF.Sign(d) * maxDelta;
    }

    /// <summary>Interpolação linear em uma curva tabulada (xs crescente, ys correspondentes).</summary>
    public static float Interp(float[] xs, float[] ys, float x)
    {
        // Only the first min(length) pairs are used, and x beyond either end clamps to the
        // matching end y.
        int n = Math.Min(xs.Length, ys.Length);
        if (n == 0) return 0;
        if (x <= xs[0]) return ys[0];
        if (x >= xs[n - 1]) return ys[n - 1];
        int i = 0, j = n - 1;
        // The bisection keeps xs[i] <= x < xs[j]. For example, xs {0,10,20}, ys {0,5,15} and x 14
        // end at i=1, j=2 and t=0.4, which gives 9.
        while (j - i > 1)
        {
            int m = (i + j) >> 1;
            if (xs[m] <= x) i = m; else j = m;
        }
        float t = (x - xs[i]) / (xs[j] - xs[i]);
        return ys[i] + (ys[j] - ys[i]) * t;
    }

    /// <summary>Alpha de um filtro passa-baixa de 1ª ordem com corte em Hz.</summary>
    public static float LowPassAlpha(float cutoffHz, float dt)
    {
        // A non-positive cutoff gives alpha 1, so the filtered value follows the input with no
        // smoothing.
        if (cutoffHz <= 0f) return 1f;
        return 1f - MathF.Exp(-2f * MathF.PI * cutoffHz * dt);
    }

    public static Vector3 RotateAxis(Vector3 v, Vector3 k, float a)
    {
        // Rodrigues
        float cos = MathF.Cos(a), sin = MathF.Sin(a);
        // Rodrigues' formula only yields a pure rotation when k is unit length.
        return v * cos + Vector3.Cross(k, v) * sin + k * (Vector3.Dot(k, v) * (1 - cos));
    }

    public static Vector3 SafeNormalize(Vector3 v, Vector3 fallback)
    {
        float l = v.Length();
        // Near-zero vectors return the fallback instead of dividing by a tiny length.
        return l > 1e-8f ? v / l : fallback;
    }

    /// <summary>Heading (yaw) de um vetor, em radianos, com Y para cima (0 ao longo de +Z).</summary>
    public static float Heading(Vector3 v) => MathF.Atan2(v.X, v.Z);
}
