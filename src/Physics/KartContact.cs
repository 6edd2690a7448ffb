using System.Numerics;

namespace TelreDex.Core.Physics;

/// <summary>Another kart as the caller sees it this step (world frame), for kart-to-kart contact.</summary>
public struct OtherKart
{
    public int Id;
    public Vector3 Position;
    public Vector3 Forward;
    public Vector3 Velocity;
    public float YawRate;       // rad/s
    public float HalfLength;    // m
    public float HalfWidth;     // m
}

/// <summary>
/// Kart body against kart body in the ground plane (X/Z): two rectangles tested on their four
/// edge axes, and the penalty spring and damper that push them apart.
/// </summary>
public static class KartContact
{
    const float Stiffness = 250000f;     // N/m of overlap
    const float Damping = 3000f;         // N·s/m once the damper is fully in
    const float DampingRampM = 0.02f;    // the damper fades in over the first 2 cm, so a touch does not stick

    public static float SpringForce(float depth) => Stiffness * depth;

    public static float DampingAt(float depth) => Damping * MathX.Clamp01(depth / DampingRampM);

    /// <summary>
    /// Do rectangles A and B overlap? <paramref name="normal"/> is the unit direction that pushes
    /// A out of B, <paramref name="depth"/> the overlap along it and <paramref name="contactPoint"/>
    /// the middle of the two touching features.
    /// </summary>
    public static bool Overlap(Vector2 centreA, Vector2 forwardA, float halfLengthA, float halfWidthA,
        Vector2 centreB, Vector2 forwardB, float halfLengthB, float halfWidthB,
        out Vector2 normal, out float depth, out Vector2 contactPoint)
    {
        normal = Vector2.Zero;
        depth = 0f;
        contactPoint = Vector2.Zero;
        if (forwardA.LengthSquared() < 1e-12f || forwardB.LengthSquared() < 1e-12f) return false;
        var fa = Vector2.Normalize(forwardA);
        var fb = Vector2.Normalize(forwardB);
        var sa = new Vector2(fa.Y, -fa.X);
        var sb = new Vector2(fb.Y, -fb.X);
        var d = centreA - centreB;
        depth = float.MaxValue;
        Span<Vector2> axes = stackalloc Vector2[] { fa, sa, fb, sb };
        foreach (var axis in axes)
        {
            float ra = halfLengthA * MathF.Abs(Vector2.Dot(fa, axis)) + halfWidthA * MathF.Abs(Vector2.Dot(sa, axis));
            float rb = halfLengthB * MathF.Abs(Vector2.Dot(fb, axis)) + halfWidthB * MathF.Abs(Vector2.Dot(sb, axis));
            float dist = Vector2.Dot(d, axis);
            float overlap = ra + rb - MathF.Abs(dist);
            // One separating axis is enough: the rectangles are apart.
            if (overlap <= 0f) { depth = 0f; normal = Vector2.Zero; return false; }
            // The axis of least overlap is the shortest way out, pointing from B towards A.
            if (overlap < depth)
            {
                depth = overlap;
                normal = dist >= 0f ? axis : -axis;
            }
        }
        // A's feature deepest into B and B's feature deepest into A; an edge counts by its middle.
        contactPoint = 0.5f * (Support(centreA, fa, sa, halfLengthA, halfWidthA, -normal)
                             + Support(centreB, fb, sb, halfLengthB, halfWidthB, normal));
        return true;
    }

    static Vector2 Support(Vector2 c, Vector2 f, Vector2 s, float hl, float hw, Vector2 dir)
    {
        // Along each body axis take the side facing dir, or the middle when the axis is
        // (nearly) square to dir.
        float pf = Vector2.Dot(f, dir), ps = Vector2.Dot(s, dir);
        float kf = MathF.Abs(pf) < 0.05f ? 0f : MathF.Sign(pf);
        float ks = MathF.Abs(ps) < 0.05f ? 0f : MathF.Sign(ps);
        return c + f * (hl * kf) + s * (hw * ks);
    }
}
