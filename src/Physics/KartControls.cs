using System.Numerics;
using TelreDex.Core.Tracks;

namespace TelreDex.Core.Physics;

/// <summary>Entrées pilote : braquage en degrés au sol, gaz, frein, 0..1.</summary>
public struct KartControls
{
    public float SteerDeg;
    public float Throttle;
    public float Brake;
}

/// <summary>État instantané d'une roue (locale kart + monde).</summary>
public struct WheelState
{
    /// <summary>
    /// Each wheel is described in two frames: body-local (the Body fields) and world.
    /// </summary>
    public bool IsFront, IsLeft;
    public float Radius;
    public Vector3 StaticCenterBody;
    public Vector3 CenterBody;      // centre de roue
    public Vector3 ForwardBody;   // vers l'avant du kart (unité)
    public Vector3 KingpinPointBody;
    public Vector3 KingpinAxisBody;
    public float SteerAngle;        // rad
    public float Omega;             // vitesse angulaire (rad/s)
    public float SpinAngle;         // angle cumulé (rendu)
    public bool InContact;
    public float Compression;       // m
    public float Load;              // N
    /// <summary>
    /// Vx and Vy are the contact-patch velocities used to compute slip.
    /// </summary>
    public float Vx, Vy;            // vitesses de glissement longitudinale/latérale (m/s)
    public float SlipRatio;         // fraction
    public float SlipAngle;         // deg
    /// <summary>
    /// The relaxed lateral slip lags behind SlipAngle, and it is stored as a tangent rather than in
    /// degrees.
    /// </summary>
    public float TanAlphaRelaxed;   // glissement latéral retardé, tan(rad)
    public float CombinedSlip;      // 0..1
    /// <summary>
    /// Fx and Fy are expressed in the wheel's ground frame.
    /// </summary>
    public float Fx, Fy;            // forces tyre dans le sol (N), utilisées pour la dynamique
    public Vector3 CenterWorld, ContactWorld, NormalWorld, ForwardWorld, LeftWorld;
    public SurfaceType Surface;
    public float Grip;              // multiplicatif sol
    public float ExtraRr;           // résistance additionnelle
    public float SurfaceS, SurfaceD;
    public SurfaceHint Hint;
    public float KingpinTorque;
}
