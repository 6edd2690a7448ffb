using System.Numerics;

namespace TelreDex.Core.Physics;

/// <summary>
/// What the road is under a wheel. A wheel does not know whether it's on tarmac or grass — it asks
/// <see cref="ISurface"/>. <see cref="FlatSurface"/> is the flat test implementation.
/// </summary>
public struct SurfaceHint
{
    /// <summary>Last segment we were on (temporal coherence). −1 = unknown.</summary>
    public int Index;
    /// <summary>
    /// Callers with no previous segment start from this value; -1 means no earlier position is
    /// known.
    /// </summary>
    public static SurfaceHint None => new() { Index = -1 };
}

/// <summary>
/// Every point is asphalt at height zero with an upward normal, so a hint is never read or updated
/// here.
/// </summary>
public sealed class FlatSurface : ISurface
{
    /// <summary>Flat plane at y=0, uniform grip.</summary>
    public float Grip { get; set; } = 1f;

    public bool Sample(float x, float z, ref SurfaceHint hint, out SurfaceSample sample)
    {
        sample = new SurfaceSample
        {
            Height = 0f,
            Normal = Vector3.UnitY,
            Type = SurfaceType.Asphalt,
            Grip = Grip,
            ExtraRollingResistance = 0f,
            S = z,   // arc-length along the heading default
            D = x,
        };
        return true;
    }

    public bool Barrier(Vector3 point, ref SurfaceHint hint, out Vector3 pushNormal, out float penetration)
    {
        pushNormal = Vector3.Zero;
        penetration = 0f;
        // The plane has no barriers, so contact is never reported.
        return false;
    }
}
