using System.Numerics;
using TelreDex.Core.Tracks;

namespace TelreDex.Core.Physics;

/// <summary>
/// None uses 255 so that it stays apart from the real surface values.
/// </summary>
public enum SurfaceType : byte { Asphalt = 0, Kerb = 1, Grass = 2, Gravel = 3, None = 255 }

public struct SurfaceSample
{
    public float Height;                 // m (monde, y absolu)
    public Vector3 Normal;               // normal unitaire
    public SurfaceType Type;
    /// <summary>
    /// Grip multiplies the tyre friction, so 1 leaves the tyre unchanged.
    /// </summary>
    public float Grip;                   // multiplicatif sur le coefficient du pneu
    public float ExtraRollingResistance; // additionnel, "autre roulement" (-)
    /// <summary>
    /// S and D are measured on the centre line, not on the racing line.
    /// </summary>
    public float S;                      // curviligne tracé central
    public float D;                      // déport latéral
}

public interface ISurface
{
    /// <summary>
    /// The hint is passed by ref so the lookup can start near the previous result, and the bool
    /// reports whether a surface was found.
    /// </summary>
    bool Sample(float x, float z, ref SurfaceHint hint, out SurfaceSample sample);

    /// <summary>
    /// Barrière latérale : vecteur de poussée et pénétration au point donné.
    /// </summary>
    bool Barrier(Vector3 point, ref SurfaceHint hint,
                 out Vector3 pushNormal, out float penetration);
}
