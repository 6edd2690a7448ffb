/*
 * Simulates a kart as one rigid body carrying four wheel contacts, a front frame-twist mode, rear
 * axle flex, and an engine, clutch and solid rear axle drivetrain. SetParams turns KartParams into
 * derived mass, inertia, wheel geometry and collision points, and the constructor calls it, so a
 * kart is ready once built. Each Step reads the controls, updates reverse and brake state, poses
 * the front wheels, and finds every wheel's contact and load. It then advances wheel and axle
 * spin, sums tire, twist, drag, barrier and kart-to-kart forces, and integrates velocity, position
 * and orientation. The wheel array is the shared state: ComputeContact fills it before
 * UpdateWheelSpin and the force loop read it, so that order must hold.
 */
using System;
using System.Linq;
using System.Numerics;

namespace TelreDex.Core.Physics;

/// <summary>
/// Rigid-body kart with four sprung wheels, relaxed slip angles, optional frame twist
/// and rear axle flex, an engine with centrifugal clutch and a solid rear axle.
/// </summary>
public sealed class KartPhysics
{
    public const float VMin = 1f;
    public const float RelaxMinSpeed = 1f;
    public const float BumpStop = 0.035f;
    /// <summary>
    /// Barrier penalty model: normal stiffness in N per metre of penetration, normal damping in
    /// N·s/m, a Coulomb friction coefficient, and a tangential damping that caps friction at low
    /// sliding speed.
    /// </summary>
    const float KWall = 300000f;
    const float CWall = 4000f;
    const float MuWall = 0.5f;
    const float CWallTangent = 2500f;

    /// <summary>
    /// Rebuilt from the tire parameters whenever SetParams runs.
    /// </summary>
    TireModel _front;
    TireModel _rear;

    // ---------------------------------------------------------------- parameters
    public KartParams P { get; private set; }
    public void SetParams(KartParams p)
    {
        // Everything below is derived from p, so a later SetParams call replaces all of it except
        // the live motion state.
        P = p;
        _front = new TireModel(p.FrontTires);
        _rear = new TireModel(p.RearTires);

        var c = p.Chassis;
        // Mass is floored at 20 kg and each inertia at 1 kg·m², so the divisions in Step and the
        // inverse inertia never blow up.
        _mass = MathF.Max(20f, c.MassKg);
        // Components follow the body axes: X (left) is pitch, Y (up) is yaw, Z (forward) is roll.
        _inertia = new Vector3(MathF.Max(1f, c.InertiaPitchKgM2), MathF.Max(1f, c.InertiaYawKgM2), MathF.Max(1f, c.InertiaRollKgM2));
        _invInertia = new Vector3(1 / _inertia.X, 1 / _inertia.Y, 1 / _inertia.Z);

        // The front share is clamped to 20–80 %. The CG sits lf ahead of the rear axle's distance
        // lr, for example 42 % front on a 1.05 m wheelbase gives lf = 0.609 m and lr = 0.441 m.
        float front = MathX.Clamp(c.FrontWeightPercent / 100f, 0.2f, 0.8f);
        float lf = c.WheelbaseM * (1f - front);
        float lr = c.WheelbaseM * front;
        float zcg = c.CgHeightM;

        // Static spring deflection per corner is the corner's share of the weight over its
        // stiffness. For example 160 kg, 42 % front and 30000 N/m give 160·9.81·0.42·0.5/30000 ≈
        // 0.011 m.
        float defFront = _mass * MathX.Gravity * front * 0.5f / MathF.Max(1000f, c.FrontCornerStiffness);
        float defRear = _mass * MathX.Gravity * (1f - front) * 0.5f / MathF.Max(1000f, c.RearCornerStiffness);
        float rF = p.FrontTires.RadiusM, rR = p.RearTires.RadiusM;

        // Frame torsion stiffness, N·m/deg -> N·m/rad.
        _kTwist = MathF.Max(0f, c.FrameTorsionNmPerDeg) * MathX.Rad2Deg;
        // Mass of the front half that swings with the twist mode, capped at 60 % of the total.
        _frontHalfMass = _mass * MathX.Clamp(c.FrameFrontMassPercent / 100f, 0f, 0.6f);

        _armBeta = SteeringGeometry.ArmAngle(p);
        // Roll stiffness of the front corner springs about the chassis length axis.
        float kRollFront = 2f * MathF.Max(1000f, c.FrontCornerStiffness) * 0.25f * c.FrontTrackM * c.FrontTrackM;
        // Lever arm from a rear bearing to the wheel, never less than TwistAxisHeight.
        float rArmR = MathF.Max(TwistAxisHeight, c.RearTrackM * 0.5f - RearBearingHalfSpan);

        // Rear axle flex grows with the square of the bearing-to-wheel arm relative to the reference track.
        float rArmRef = MathF.Max(TwistAxisHeight, (c.RearAxleRefTrackM > 0f ? c.RearAxleRefTrackM : c.RearTrackM) * 0.5f - RearBearingHalfSpan);
        // Converts mm/kN into metres of lift per newton (1e-6) and scales by the squared arm
        // ratio. At 0.5 mm/kN and ratio 1, a 2000 N load on the other side lifts a wheel 1 mm.
        _axleLift = MathF.Max(0f, c.RearAxleFlexMmPerKn) * 1e-6f * (rArmR / rArmRef) * (rArmR / rArmRef);
        // Damping is a fraction TwistDampingRatio of critical damping, 2·ζ·√(k·I), where k counts
        // both the frame and the front springs.
        _twistDamping = 2f * TwistDampingRatio * MathF.Sqrt((_kTwist + kRollFront) * TwistInertia);
        // Clears any twist left from earlier params once the twist mode is turned off.
        if (_kTwist <= 0f) { FrameTwist = 0f; FrameTwistRate = 0f; }

        // Scrub radius is corrected by half the difference between the actual and reference front
        // track. A track 0.1 m wider than the reference adds 0.05 m.
        float scrub = p.Steering.ScrubRadiusM
            + (p.Steering.ScrubRefTrackM > 0f ? (c.FrontTrackM - p.Steering.ScrubRefTrackM) * 0.5f : 0f);
        // Wheel order is 0 front-left, 1 front-right, 2 rear-left, 3 rear-right. Left is +X and
        // forward is +Z, with the body origin at the CG.
        for (int i = 0; i < 4; i++)
        {
            ref var w = ref Wheels[i];
            w.IsFront = i < 2;
            w.IsLeft = (i % 2) == 0;
            float sgn = w.IsLeft ? 1f : -1f;
            w.Radius = w.IsFront ? rF : rR;
            // Wheel centres sit at radius minus static deflection above the ground, expressed
            // relative to the CG height.
            w.StaticCenterBody = w.IsFront
                ? new Vector3(sgn * c.FrontTrackM * 0.5f, rF - defFront - zcg, lf)
                : new Vector3(sgn * c.RearTrackM * 0.5f, rR - defRear - zcg, -lr);
            w.CenterBody = w.StaticCenterBody;
            w.ForwardBody = Vector3.UnitZ;
            // Kingpin pivot sits at the front hub; caster carries the hub trail forward.
            if (w.IsFront)
            {
                var st = p.Steering;
                Vector3 hub = w.StaticCenterBody - new Vector3(0, w.Radius, 0);
                w.KingpinPointBody = hub + new Vector3(-sgn * scrub, 0f, st.CasterTrailM);
                float th = st.KingpinInclinationDeg * MathX.Deg2Rad, tc = st.CasterDeg * MathX.Deg2Rad;
                // The kingpin axis leans toward the kart centre at the top by the inclination
                // angle and backward by the caster angle.
                w.KingpinAxisBody = Vector3.Normalize(new Vector3(-sgn * MathF.Tan(th), 1f, -MathF.Tan(tc)));
            }
            if (w.Hint.Index == 0 && w.Load == 0f)
                w.Hint = SurfaceHint.None;
        }

        float hl = c.BodyLengthM * 0.5f, hw = c.BodyWidthM * 0.5f;
        // Collision points sit 0.16 m above the ground plane of a level kart, expressed relative
        // to the CG.
        float yCol = 0.16f - zcg;
        _collisionPoints = new[]
        {
            new Vector3(0.3f, yCol, hl), new Vector3(-0.3f, yCol, hl),
            new Vector3(hw * 0.92f, yCol, lf), new Vector3(-hw * 0.92f, yCol, lf),
            new Vector3(hw, yCol, 0f), new Vector3(-hw, yCol, 0f),
            new Vector3(hw, yCol, -lr), new Vector3(-hw, yCol, -lr),
            new Vector3(hw * 0.85f, yCol, -hl), new Vector3(-hw * 0.85f, yCol, -hl),
        };
        // One surface hint per collision point, carried between steps for the barrier queries.
        _collisionHints = Enumerable.Repeat(SurfaceHint.None, _collisionPoints.Length).ToArray();
    }

    /// <summary>Place the kart level at the given point and heading, at rest with the engine idling.</summary>
    public void Place(Vector3 groundPoint, float heading)
    {
        // Heading is a rotation about world up, so heading 0 faces world +Z.
        Orientation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, heading);
        // The CG is lifted 1 cm above its static height so the wheels start barely touching rather
        // than penetrating.
        Position = groundPoint + new Vector3(0f, P.Chassis.CgHeightM + 0.01f, 0f);
        Velocity = Vector3.Zero;
        AngularVelocity = Vector3.Zero;
        RearAxleOmega = 0f;
        FrameTwist = 0f;
        FrameTwistRate = 0f;
        _rearLoadL = _rearLoadR = 0f;
        // The engine starts at idle while the rear axle is stopped, so the clutch begins from its
        // slipping state.
        EngineOmega = P.Engine.IdleRpm * MathX.RpmToRadS;
        LimiterActive = false;
        Reverse = false;
        _reverseHold = 0f;
        BrakeForce = 0f;
        for (int i = 0; i < 4; i++)
        {
            ref var w = ref Wheels[i];
            w.Omega = 0f;
            w.TanAlphaRelaxed = 0f;
            w.SlipAngle = 0f;
            w.SlipRatio = 0f;
            w.Load = 0f;
            w.Fx = 0f;
            w.Fy = 0f;
            w.Hint = SurfaceHint.None;
        }
        // Clears the barrier hints so stale surface lookups from the old position are not reused.
        for (int i = 0; i < _collisionHints.Length; i++)
            _collisionHints[i] = SurfaceHint.None;
    }

    /// <summary>Place the kart on the surface, pitching and rolling the body to match the
    /// surface heights sampled under the four wheels.</summary>
    public void Place(Vector3 groundPoint, float heading, ISurface surface)
    {
        // Resets all motion state first. If any of the four surface samples fails, the kart is
        // left at this level placement.
        Place(groundPoint, heading);
        Span<float> h = stackalloc float[4];
        for (int i = 0; i < 4; i++)
        {
            var b = Wheels[i].StaticCenterBody;
            // Samples the ground under each static wheel position, rotated by heading only.
            var ww = groundPoint + Vector3.Transform(new Vector3(b.X, 0f, b.Z), Orientation);
            var hint = SurfaceHint.None;
            if (!surface.Sample(ww.X, ww.Z, ref hint, out var samp)) return;
            h[i] = samp.Height;
        }
        var ch = P.Chassis;
        // Front-to-rear wheel spacing, the wheelbase, floored at 0.3 m to avoid dividing by a tiny
        // length.
        float len = MathF.Max(0.3f, Wheels[0].StaticCenterBody.Z - Wheels[2].StaticCenterBody.Z);
        float frontHeight = 0.5f * (h[0] + h[1]);
        float rearHeight = 0.5f * (h[2] + h[3]);
        // Pitch and roll are small-angle slopes, rise over wheelbase and rise over track, with
        // roll averaged over both axles.
        float pitch = (frontHeight - rearHeight) / len;
        float roll = 0.5f * ((h[0] - h[1]) / MathF.Max(0.3f, ch.FrontTrackM)
                           + (h[2] - h[3]) / MathF.Max(0.3f, ch.RearTrackM));
        Vector3 fwd = Vector3.Normalize(Forward + Vector3.UnitY * pitch);
        Vector3 left = Vector3.Normalize(Left + Vector3.UnitY * roll);
        // Gram-Schmidt: rebuild an orthonormal left/up/forward frame from the tilted forward and
        // left vectors.
        Vector3 up = Vector3.Normalize(Vector3.Cross(fwd, left));
        left = Vector3.Normalize(Vector3.Cross(up, fwd));
        fwd = Vector3.Cross(left, up);
        // Rows are the body X, Y and Z axes in world space, which matches how System.Numerics
        // builds a rotation from a row-vector matrix.
        var m = new Matrix4x4(left.X, left.Y, left.Z, 0, up.X, up.Y, up.Z, 0, fwd.X, fwd.Y, fwd.Z, 0, 0, 0, 0, 1);
        Orientation = Quaternion.Normalize(Quaternion.CreateFromRotationMatrix(m));
        // Ground height under the CG is interpolated from rear to front by lr/wheelbase, because
        // -rear Z equals lr.
        float groundAtCg = rearHeight + (frontHeight - rearHeight) * (-Wheels[2].StaticCenterBody.Z) / len;
        // The CG is placed along the tilted up vector, 2 mm above static height.
        Position = new Vector3(groundPoint.X, groundAtCg, groundPoint.Z) + up * (ch.CgHeightM + 0.002f);
    }

    // ---------------------------------------------------------------- chassis state
    public Vector3 Position;
    public Vector3 Velocity;
    public Quaternion Orientation = Quaternion.Identity;
    /// <summary>
    /// Stored in body axes. Step converts it to world axes for point velocities.
    /// </summary>
    public Vector3 AngularVelocity; // body frame
    public readonly WheelState[] Wheels = new WheelState[4];
    public float RearAxleOmega;
    public float EngineOmega;
    public float SteeringWheelAngle; // rad
    /// <summary>
    /// BrakeForce is the smoothed 0–1 brake actuation, built from Brake by UpdateBrakeForce.
    /// </summary>
    public float Throttle, Brake, BrakeForce;
    public bool AntiLock;
    public float SteerColumnTorque;
    public float DragScale = 1f;
    public Vector3 LocalAccel;
    public float EngineTorque, ClutchTorque;
    public bool LimiterActive;
    public bool Reverse;
    /// <summary>Top speed of the pedal-driven reverse.</summary>
    public const float ReverseMaxSpeed = 2.2f; // m/s
    float _reverseHold;
    float _reversePedal;
    /// <summary>
    /// Number of collision points that pushed back during the last Step.
    /// </summary>
    public int BarrierContacts;
    /// <summary>
    /// Step only ever raises this, to the largest inward normal speed seen at a barrier.
    /// </summary>
    public float LastImpactSpeed;

    public float Mass => _mass;

    public Vector3 Forward => Vector3.Transform(Vector3.UnitZ, Orientation);
    public Vector3 Left => Vector3.Transform(Vector3.UnitX, Orientation);
    public Vector3 Up => Vector3.Transform(Vector3.UnitY, Orientation);
    public float Speed => Velocity.Length();
    public float ForwardSpeed => Vector3.Dot(Velocity, Forward);
    public float EngineRpm => EngineOmega * 60f / (2f * MathF.PI);
    public float Heading => MathX.Heading(Forward);
    public float YawRate => AngularVelocity.Y;
    /// <summary>
    /// LocalAccel excludes gravity, so these read like an accelerometer in g.
    /// </summary>
    public float GLat => LocalAccel.X / MathX.Gravity;
    public float GLong => LocalAccel.Z / MathX.Gravity;
    public TireModel FrontTireModel => _front;
    public TireModel RearTireModel => _rear;

    Vector3[] _collisionPoints = Array.Empty<Vector3>();
    SurfaceHint[] _collisionHints = Array.Empty<SurfaceHint>();
    float _mass;
    Vector3 _inertia;
    Vector3 _invInertia;
    float _kTwist;
    /// <summary>
    /// These three set the twist mode's rotational inertia, the height of its pivot line above the
    /// ground, and its damping fraction.
    /// </summary>
    const float TwistInertia = 1.2f;        // kg·m² of the mode about the chassis length axis
    const float TwistAxisHeight = 0.05f;    // twist axis height above the ground
    const float TwistDampingRatio = 0.35f;
    float _frontHalfMass, _armBeta, _twistDamping;
    float _axleLift;
    /// <summary>
    /// Lagged rear wheel loads that drive the opposite wheel's axle-flex lift.
    /// </summary>
    float _rearLoadL, _rearLoadR;
    /// <summary>Lateral distance of each rear axle bearing from the kart centreline.</summary>
    public const float RearBearingHalfSpan = 0.31f;
    public float FrameTwist, FrameTwistRate;

    /// <summary>Nearby karts to collide with; the first <see cref="OtherCount"/> entries are used.</summary>
    public OtherKart[] Others = Array.Empty<OtherKart>();
    /// <summary>
    /// Ids of karts touched last step, carried into the next step to tell a fresh contact from an
    /// ongoing one.
    /// </summary>
    readonly HashSet<int> _touching = new();
    /// <summary>
    /// Ids touched during the current ContactOthers pass. At the end of the pass they become
    /// _touching.
    /// </summary>
    readonly HashSet<int> _touchingNow = new();
    /// <summary>
    /// Ids met already deeply overlapping. These are passed through until they stop overlapping.
    /// </summary>
    readonly HashSet<int> _ghost = new();
    public int OtherCount;
    public int KartContacts;
    public float LastKartImpact;

    // ------------------------------------------------------------------ init

    public KartPhysics(KartParams p)
    {
        P = p;
        _front = new TireModel(p.FrontTires);
        _rear = new TireModel(p.RearTires);
        // SetParams builds the tire models and all derived state. The assignments above repeat
        // part of it.
        SetParams(p);
    }

    /// <summary>
    /// Deterministic single step.
    /// </summary>
    public void Step(float dt, in KartControls controls, ISurface surface)
    {
        // Steering input is negated so positive SteerDeg turns toward -X (right), then clamped to
        // ±LockDeg at the steering wheel.
        float maxSteerRad = P.Steering.LockDeg * MathX.Deg2Rad;
        SteeringWheelAngle = MathX.Clamp(-controls.SteerDeg * MathX.Deg2Rad, -maxSteerRad, maxSteerRad);
        Throttle = MathX.Clamp01(controls.Throttle);
        Brake = MathX.Clamp01(controls.Brake);
        // UpdateReverse may rewrite Brake, so it must run before UpdateBrakeForce reads the pedal.
        UpdateReverse(dt);
        UpdateBrakeForce(dt);

        UpdateSteeringGeometry();

        var q = Orientation;
        var qInv = Quaternion.Conjugate(q);
        // World-frame angular velocity, used for the velocity of each contact point.
        var omegaW = Vector3.Transform(AngularVelocity, q);

        // F starts with gravity, and weight keeps a copy so LocalAccel can subtract it later.
        var F = new Vector3(0f, -_mass * MathX.Gravity, 0f);
        var weight = F;
        var Tau = Vector3.Zero;

        if (_axleLift > 0f)
        {
            // First-order lag with a 3 ms time constant. At dt = 1 ms each step moves a third of
            // the way to the new load.
            float k = MathF.Min(1f, dt / 0.003f);
            _rearLoadL += (Wheels[2].Load - _rearLoadL) * k;
            _rearLoadR += (Wheels[3].Load - _rearLoadR) * k;
        }
        // Contacts are computed first because TireFx and the force loop both need Vx, Load and
        // Grip from this step.
        for (int i = 0; i < 4; i++)
            ComputeContact(ref Wheels[i], surface, dt, q, omegaW);
        // Spin is updated before forces, so the slip ratio below uses the new wheel speeds.
        UpdateWheelSpin(dt);

        float kpMoment = 0f;
        bool twist = _kTwist > 0f;
        float twistMoment = 0f;
        var axisW = Vector3.Transform(Vector3.UnitZ, q);
        for (int i = 0; i < 4; i++)
        {
            ref var w = ref Wheels[i];
            if (!w.InContact) { w.Fx = 0f; w.Fy = 0f; w.CombinedSlip = 0f; w.KingpinTorque = 0f; w.SlipRatio = 0f; continue; }

            var tm = w.IsFront ? _front : _rear;
            float vxs = MathF.Max(MathF.Abs(w.Vx), 1f);
            // Slip ratio has its denominator floored at 1 m/s. At 10 m/s with surface speed 11 m/s
            // it is 0.1. At 0.2 m/s with surface speed 0.5 m/s it is 0.3, not 1.5.
            w.SlipRatio = (w.Omega * w.Radius - w.Vx) / vxs;

            tm.Forces(w.SlipRatio, w.TanAlphaRelaxed, w.Load, w.Grip, out w.Fx, out w.Fy, out w.CombinedSlip);
            // The suspension load acts along the ground normal, and Fx acts along the projected
            // wheel heading.
            var tireForceW = w.ForwardWorld * w.Fx + w.NormalWorld * w.Load;
            var latForceW = w.LeftWorld * w.Fy;
            var totalW = tireForceW + latForceW;
            F += totalW;
            if (twist && w.IsFront)
            {
                // Front wheel forces act through the frame's twist axis; their moment about
                // that axis drives the twist mode instead of the body.
                var fulcrumBody = new Vector3(0f, TwistAxisHeight - P.Chassis.CgHeightM, w.CenterBody.Z);
                var fulcrumW = Position + Vector3.Transform(fulcrumBody, q);
                var r = w.ContactWorld - fulcrumW;
                var m = Vector3.Cross(r, totalW);
                float momentAboutTwist = Vector3.Dot(m, axisW);
                twistMoment += momentAboutTwist;
                // The full moment about the CG is cross(fulcrum − CG, F) + cross(contact −
                // fulcrum, F). Only the part along the chassis length axis is taken out and sent
                // to the twist mode.
                Tau += Vector3.Cross(fulcrumW - Position, totalW) + m - axisW * momentAboutTwist;
            }
            else
            {
                Tau += Vector3.Cross(w.ContactWorld - Position, totalW);
            }

            // SAT: the lateral force acts a pneumatic trail behind the contact patch.
            if (w.IsFront)
            {
                var pr = Vector3.Transform(w.ContactWorld - Position, qInv) - w.KingpinPointBody;
                // TrailFactor shrinks trail as combined slip grows. At slip 0 it is 1, at 0.5 it
                // is 0.5, at 1 it is 0, at 1.5 it is −0.075, and from 2 upward it stays at −0.15,
                // which reverses the aligning moment.
                float trail = P.FrontTires.PneumaticTrailM * TrailFactor(w.CombinedSlip);
                var pc = pr - w.ForwardBody * trail;
                var fLat = Vector3.Transform(latForceW, qInv);
                var fLong = Vector3.Transform(tireForceW, qInv);
                // Both terms are moments about the kingpin axis. Longitudinal and normal forces
                // act at the contact patch, and the lateral force acts at the trailed point.
                float tq = Vector3.Dot(Vector3.Cross(pr, fLong), w.KingpinAxisBody)
                         + Vector3.Dot(Vector3.Cross(pc, fLat), w.KingpinAxisBody);
                w.KingpinTorque = tq;
                kpMoment += tq;
            }
        }

        // Kingpin moment is reflected to the steering column through the steering ratio, floored
        // at 0.5.
        SteerColumnTorque = -kpMoment / MathF.Max(0.5f, P.Steering.Ratio);

        // Frame twist is 1-DOF: the collected twist moment, the lateral load of the front
        // half and the frame's own spring and damper change its rate.
        if (twist)
        {
            // The front half's lateral acceleration acting at CG height above the twist axis loads
            // the twist mode.
            float liftAccel = _frontHalfMass * LocalAccel.X * MathF.Max(0f, P.Chassis.CgHeightM - TwistAxisHeight);
            float c = _kTwist * FrameTwist + _twistDamping * FrameTwistRate;
            FrameTwistRate += (twistMoment + liftAccel - c) / TwistInertia * dt;
            // Explicit update of the 1-DOF mode, with the angle held to ±0.2 rad.
            FrameTwist = MathX.Clamp(FrameTwist + FrameTwistRate * dt, -0.2f, 0.2f);
            // The body receives the reaction of the twist spring and damper, less the inertial
            // lift load.
            Tau += axisW * (c - liftAccel);
        }

        float speed = Velocity.Length();
        // Quadratic drag, −½·ρ·CdA·|v|·v, always opposes the velocity.
        F += -0.5f * P.Aero.AirDensity * P.Aero.CdA * DragScale * speed * Velocity;

        int contacts = 0;
        for (int i = 0; i < _collisionPoints.Length; i++)
        {
            var worldPt = Position + Vector3.Transform(_collisionPoints[i], q);
            if (!surface.Barrier(worldPt, ref _collisionHints[i], out var normal, out float depth) || depth <= 0f) continue;
            var velW = Velocity + Vector3.Cross(omegaW, worldPt - Position);
            float velN = Vector3.Dot(velW, normal);
            // Penalty force with damping. At 1 cm depth closing at 1 m/s it is 3000 + 4000 = 7000
            // N. A negative result means the barrier would pull, so that point is skipped.
            float f = KWall * depth - CWall * velN;
            if (f <= 0f) continue;
            contacts++;
            if (-velN > LastImpactSpeed) LastImpactSpeed = -velN;
            var vt = velW - normal * velN;
            float vtm = vt.Length();
            // Friction is the smaller of μ·N and a viscous term. At 7000 N sliding 0.5 m/s that is
            // min(3500, 1250) = 1250 N.
            var fric = vtm > 0.001f
                ? -vt / vtm * MathF.Min(MuWall * f, CWallTangent * vtm)
                : Vector3.Zero;
            var fBar = normal * f + fric;
            F += fBar;
            Tau += Vector3.Cross(worldPt - Position, fBar);
        }
        BarrierContacts = contacts;

        KartContacts = 0;
        if (OtherCount > 0)
        {
            // Adds kart-to-kart forces and torques to F and Tau.
            ContactOthers(q, omegaW, ref F, ref Tau);
        }
        else if (_touching.Count > 0 || _ghost.Count > 0)
        {
            // With no other karts listed, contact memory is dropped so a later meeting counts as
            // fresh.
            _touching.Clear();
            _ghost.Clear();
        }

        // Expressed in body axes with gravity removed, and then read as GLat and GLong.
        LocalAccel = Vector3.Transform((F - weight) / _mass, qInv);
        // Semi-implicit Euler: velocity is updated first, and the new velocity moves the position.
        Velocity += F / _mass * dt;
        Position += Velocity * dt;

        Vector3 torqueBody = Vector3.Transform(Tau, qInv);
        var Iw = _inertia * AngularVelocity;
        // Euler's rotation equations in body axes with a diagonal inertia: ω̇ = I⁻¹(τ − ω × Iω).
        var omegaDot = (torqueBody - Vector3.Cross(AngularVelocity, Iw)) * _invInertia;
        AngularVelocity += omegaDot * dt;

        var qDot = new Quaternion(AngularVelocity.X, AngularVelocity.Y, AngularVelocity.Z, 0f);
        // q̇ = ½·q·ω with ω in body axes, then renormalised to stay a unit quaternion.
        Orientation = Quaternion.Normalize(q + q * qDot * (0.5f * dt));

        // A non-finite state resets the kart to the origin, at rest, instead of letting NaN
        // spread.
        if (!float.IsFinite(Position.X) || !float.IsFinite(Velocity.X) || !float.IsFinite(Orientation.W))
            Place(Vector3.Zero, 0f);
    }

    /// <summary>
    /// Box-against-box contact with the other karts in the horizontal plane. A kart first
    /// met already deeply overlapping is passed through until the two separate.
    /// </summary>
    void ContactOthers(Quaternion q, Vector3 omegaW, ref Vector3 force, ref Vector3 torque)
    {
        // Only the heading projected onto the ground plane is used. A kart pointing straight up
        // gets no contact.
        var fw = Vector3.Transform(Vector3.UnitZ, q);
        var fw2 = new Vector2(fw.X, fw.Z);
        if (fw2.LengthSquared() < 1e-6f) return;
        fw2 = Vector2.Normalize(fw2);
        float hl = P.Chassis.BodyLengthM * 0.5f, hw = P.Chassis.BodyWidthM * 0.5f;
        var c2 = new Vector2(Position.X, Position.Z);
        float y = Position.Y;
        _touchingNow.Clear();
        // Bounded by both OtherCount and the array length.
        for (int b = 0; b < OtherCount && b < Others.Length; b++)
        {
            ref var other = ref Others[b];
            var c1 = new Vector2(other.Position.X, other.Position.Z);
            var fw1 = other.Forward;
            var fw1b = new Vector2(fw1.X, fw1.Z);
            // Cheap rejects come first: more than 0.8 m of height gap, or more than 3 m apart (9
            // m² squared). A rejected kart also stops being a ghost.
            if (MathF.Abs(other.Position.Y - Position.Y) > 0.8f || Vector2.DistanceSquared(c2, c1) > 9f
                || !KartContact.Overlap(c2, fw2, hl, hw, c1, fw1b, other.HalfLength, other.HalfWidth, out var normal, out float depth, out var cp))
            { _ghost.Remove(other.Id); continue; }
            _touchingNow.Add(other.Id);
            // A kart first met already deeply overlapping is ignored until the two separate.
            if (!_touching.Contains(other.Id) && depth > 0.3f) _ghost.Add(other.Id);
            if (_ghost.Contains(other.Id)) continue;
            var contactW = new Vector3(cp.X, y, cp.Y);
            var normalW = new Vector3(normal.X, 0f, normal.Y);
            var velW = Velocity + Vector3.Cross(omegaW, contactW - Position);
            // Only the other kart's yaw rate enters its point velocity.
            var velO = other.Velocity + Vector3.Cross(new Vector3(0f, other.YawRate, 0f), contactW - other.Position);
            var vr = velW - velO;
            // Contact is planar, so vertical relative motion is ignored.
            vr.Y = 0f;
            float vn = Vector3.Dot(vr, normalW);
            // Spring and damping both depend on depth through KartContact. As at barriers, a net
            // pull is skipped.
            float f = KartContact.SpringForce(depth) - KartContact.DampingAt(depth) * vn;
            if (f <= 0f) continue;
            // Normal force is capped at 25 kN. Friction is min(0.35·N, 1500·slide speed).
            f = MathF.Min(f, 25000f);
            KartContacts++;
            if (-vn > LastKartImpact) LastKartImpact = -vn;
            var vt = vr - normalW * vn;
            float vtm = vt.Length();
            var fric = vtm > 0.001f ? -vt / vtm * MathF.Min(0.35f * f, 1500f * vtm) : Vector3.Zero;
            var fBar = normalW * f + fric;
            force += fBar;
            torque += Vector3.Cross(contactW - Position, fBar);
        }
        _touching.Clear();
        // This step's contacts become the memory for the next one.
        _touching.UnionWith(_touchingNow);
    }

    // ---------------------------------------------------------------- reverse gear
    //
    // Holding the brake at a near standstill without throttle engages reverse; throttle
    // or forward speed drops out of it. In reverse the brake pedal drives the kart backwards.
    void UpdateReverse(float dt)
    {
        // Reverse engages after 0.6 s of firm brake (> 0.5) with under 8 % throttle at less than
        // 0.35 m/s. It drops out at over 12 % throttle or above 0.6 m/s forward.
        float v = ForwardSpeed;
        if (Reverse)
        {
            if (Throttle > 0.12f || v > 0.6f) Reverse = false;
        }
        else
        {
            bool stopping = MathF.Abs(v) < 0.35f && Brake > 0.5f && Throttle < 0.08f;
            _reverseHold = stopping ? _reverseHold + dt : 0f;
            if (_reverseHold > 0.6f) { Reverse = true; _reverseHold = 0f; }
        }
        // In reverse the brake pedal becomes the reverse drive pedal.
        _reversePedal = Reverse ? Brake : 0f;
        // While reversing, a released pedal (< 0.05) holds the kart with 0.6 brake, and a pressed
        // pedal frees the brakes.
        if (Reverse) { Brake = Brake < 0.05f ? 0.6f : 0f; }
    }

    void UpdateBrakeForce(float dt)
    {
        BrakeParams bp = P.Brakes;
        // Deadzone capped at 0.5, then remapped and shaped by gamma. With 0.1 deadzone and gamma
        // 2, pedal 0.55 gives request 0.5 and target 0.25.
        float dz = MathX.Clamp(bp.PedalDeadzone, 0f, 0.5f);
        float request = MathX.Clamp01((Brake - dz) / (1f - dz));
        float target = request > 0f ? MathF.Pow(request, MathX.Clamp(bp.PedalGamma, 0.3f, 4f)) : 0f;
        // Build-up and release use separate first-order time constants. A constant near zero makes
        // the force jump straight to the target.
        float tau = target > BrakeForce ? bp.BuildUpTimeS : bp.ReleaseTimeS;
        BrakeForce = tau > 1e-4f ? BrakeForce + (target - BrakeForce) * MathF.Min(1f, dt / tau) : target;
    }

    // ------------------------------------------------------------------ aux

    static float TrailFactor(float s) => s <= 1f ? 1f - s : -0.15f * MathF.Min(1f, s - 1f);

    void UpdateSteeringGeometry()
    {
        // Left and right wheel angles differ through the steering arm geometry computed in
        // SetParams.
        var (angLeft, angRight) = SteeringGeometry.WheelAngles(SteeringWheelAngle, P.Steering.Ratio, _armBeta);
        float[] angles = { angLeft, angRight };
        for (int i = 0; i < 2; i++)
        {
            ref var w = ref Wheels[i];
            w.SteerAngle = angles[i];
            // The hub orbits the (static) kingpin point around the kingpin axis.
            var axis = w.KingpinAxisBody;
            // Rotating the hub about an inclined, offset axis moves the wheel centre as it steers,
            // which raises or lowers that corner.
            w.CenterBody = w.KingpinPointBody + MathX.RotateAxis(w.StaticCenterBody - w.KingpinPointBody, axis, w.SteerAngle);
            w.ForwardBody = Vector3.Normalize(MathX.RotateAxis(Vector3.UnitZ, axis, w.SteerAngle));
        }
        for (int i = 2; i < 4; i++)
        {
            ref var w = ref Wheels[i];
            // Rear wheels never steer and return to their static pose every step.
            w.SteerAngle = 0f;
            w.CenterBody = w.StaticCenterBody;
            w.ForwardBody = Vector3.UnitZ;
        }
    }

    /// <summary>
    /// Locate the wheel's contact patch on the surface, compute its suspension load and
    /// contact axes and advance the slip-angle relaxation. Forces are computed afterwards,
    /// once all four patches exist.
    /// </summary>
    void ComputeContact(ref WheelState w, ISurface surface, float dt, Quaternion q, Vector3 omegaW)
    {
        // Frame twist lifts the front wheels; rear axle flex lifts each rear wheel by the other side's load.
        Vector3 jackLift = w.IsFront && _kTwist > 0f
            ? new Vector3(0f, w.CenterBody.X * FrameTwist, 0f) : Vector3.Zero;
        // Each rear wheel's lift is proportional to the opposite wheel's lagged load.
        if (!w.IsFront && _axleLift > 0f) jackLift.Y += _axleLift * (w.IsLeft ? _rearLoadR : _rearLoadL);
        w.CenterWorld = Position + Vector3.Transform(w.CenterBody + jackLift, q);

        var fwdB = w.ForwardBody;
        var fwdW = Vector3.Transform(fwdB, q);

        // No surface under the wheel means no contact, and up is taken as the normal.
        if (!surface.Sample(w.CenterWorld.X, w.CenterWorld.Z, ref w.Hint, out var samp))
        {
            NoContact(ref w, fwdW, Vector3.UnitY, dt);
            return;
        }
        w.Surface = samp.Type;
        w.Grip = samp.Grip;
        w.ExtraRr = samp.ExtraRollingResistance;
        w.SurfaceS = samp.S;
        w.SurfaceD = samp.D;
        var n = samp.Normal;
        var ground = new Vector3(w.CenterWorld.X, samp.Height, w.CenterWorld.Z);
        float signedH = Vector3.Dot(w.CenterWorld - ground, n);
        // Compression is the radius minus the centre's height along the normal. Zero or less means
        // the wheel is in the air.
        float comp = w.Radius - signedH;

        if (comp <= 0f)
        {
            NoContact(ref w, fwdW, n, dt);
            return;
        }
        w.InContact = true;
        w.Compression = comp;
        // The contact point is the centre projected onto the ground plane along the normal.
        w.ContactWorld = w.CenterWorld - n * signedH;
        w.NormalWorld = n;

        var vp = Velocity + Vector3.Cross(omegaW, w.ContactWorld - Position);
        var vpSpin = Velocity + Vector3.Cross(omegaW, w.CenterWorld - Position);
        // Twist motion adds vertical speed at the front hubs, which enters the damper rate.
        if (w.IsFront && _kTwist > 0f) vpSpin += Vector3.Transform(new Vector3(0f, w.CenterBody.X * FrameTwistRate, 0f), q);
        // Damper velocity of the wheel centre along the contact normal.
        float travelRate = -Vector3.Dot(vpSpin, n);

        var cp = P.Chassis;
        float kW = w.IsFront ? cp.FrontCornerStiffness : cp.RearCornerStiffness;
        float cW = w.IsFront ? cp.FrontCornerDamping : cp.RearCornerDamping;
        // Past BumpStop the corner stiffens sharply.
        float spring = kW * comp + cW * travelRate;
        // Past 35 mm of compression the bump stop adds 8 times the spring rate. With k = 20000 N/m
        // at 40 mm the spring gives 800 + 800 = 1600 N before damping.
        if (comp > BumpStop) spring += kW * 8f * (comp - BumpStop);
        // Clamped to 0–25 kN, so the suspension never pulls the wheel down.
        w.Load = MathX.Clamp(spring, 0f, 25000f);

        // Wheel heading projected onto the ground plane. World Z is the fallback if the projection
        // vanishes.
        var longDir = MathX.SafeNormalize(fwdW - n * Vector3.Dot(fwdW, n), Vector3.UnitZ);
        var latDir = Vector3.Cross(n, longDir);
        w.ForwardWorld = longDir;
        w.LeftWorld = latDir;

        w.Vx = Vector3.Dot(vp, longDir);
        w.Vy = Vector3.Dot(vp, latDir);

        float vxs = MathF.Max(MathF.Abs(w.Vx), 1f);
        // Observed slip tangent, with the speed floored at 1 m/s and clamped to ±3.
        float tanSeenW = MathX.Clamp(w.Vy / vxs, -3f, 3f);
        var tp = w.IsFront ? P.FrontTires : P.RearTires;
        // Relaxation rate is speed over relaxation length. At 10 m/s and 0.2 m it is 50/s, so a 2
        // ms step closes 10 % of the gap.
        float rate = MathF.Max(MathF.Abs(w.Vx), 1f) / MathF.Max(0.01f, tp.RelaxationLengthM);
        w.TanAlphaRelaxed += (tanSeenW - w.TanAlphaRelaxed) * MathF.Min(1f, rate * dt);
        w.SlipAngle = MathF.Atan(w.TanAlphaRelaxed);
    }

    /// <summary>
    /// A lifted wheel carries no load. Its relaxed slip decays at 5/s, and the contact frame still
    /// follows the wheel so later code has valid axes.
    /// </summary>
    static void NoContact(ref WheelState w, Vector3 fwdW, Vector3 n, float dt)
    {
        w.InContact = false;
        w.Load = 0f;
        w.Compression = 0f;
        w.ContactWorld = w.CenterWorld - n * w.Radius;
        w.NormalWorld = n;
        w.ForwardWorld = fwdW;
        w.LeftWorld = Vector3.Cross(n, fwdW);
        w.TanAlphaRelaxed *= MathF.Max(0f, 1f - 5f * dt);
        w.Vx = 0f;
        w.Vy = 0f;
    }

    /// <summary>Longitudinal tire force and dFx/dω under the current slip angle and load.</summary>
    static void TireFx(ref WheelState w, TireModel tm, float omega, out float fx, out float dFxdOmega)
    {
        // Central difference of Fx over κ ± 0.002. dFx/dω = dFx/dκ·r/vxs, and negative slopes are
        // clamped to 0 so the implicit inertia never shrinks.
        if (!w.InContact) { fx = 0f; dFxdOmega = 0f; return; }
        float vxs = MathF.Max(MathF.Abs(w.Vx), 1f);
        float kappa = (omega * w.Radius - w.Vx) / vxs;
        tm.Forces(kappa, w.TanAlphaRelaxed, w.Load, w.Grip, out fx, out _, out _);
        tm.Forces(kappa + 0.002f, w.TanAlphaRelaxed, w.Load, w.Grip, out float fp, out _, out _);
        tm.Forces(kappa - 0.002f, w.TanAlphaRelaxed, w.Load, w.Grip, out float fm, out _, out _);
        float d = (fp - fm) / 0.004f;
        dFxdOmega = MathF.Max(0f, d) * w.Radius / vxs;
    }

    float ImplicitIfOvershoot(in WheelState w, TireModel tm, TireParams tp, float inertia, float dt, float omega, float guess)
    {
        // Wheel speed at which the tire rolls freely. An explicit step that jumps across it would
        // flip the tire force.
        float wheelSpin = w.Vx / w.Radius;
        // No sign change about free rolling means the explicit guess is kept.
        if ((omega - wheelSpin) * (guess - wheelSpin) >= 0f) return guess;
        float lo = omega, hi = guess;
        float residual0 = guess - omega;
        // Bisects [omega, guess] for the implicit-Euler balance of inertia against tire and
        // rolling torque. Sixteen halvings narrow it by 65536.
        for (int it = 0; it < 16; it++)
        {
            float mid = 0.5f * (lo + hi);
            float mismatch = inertia * (mid - omega) / dt - (-w.Radius * FxAt(in w, tm, mid) + RollingTorque(in w, tp, mid));
            if (mismatch * residual0 > 0f) hi = mid; else lo = mid;
        }
        return 0.5f * (lo + hi);
    }

    float AxleImplicitIfOvershoot(in WheelState rl, in WheelState rr, float ia, float dt, float omega, float guess, float t0, float kt, float kc)
    {
        // Total rear tire torque at the guessed speed. If it keeps the sign of the starting torque
        // t0, no overshoot happened.
        float c = AxleTyreTorque(in rl, in rr, guess);
        if (t0 * c >= 0f) return guess;
        float step = guess - omega;
        // k1 is the rest of the torque that the explicit step implied beyond the linearised tire
        // term. kc lets that drive torque vary with the axle speed away from the guess.
        float k1 = ia * step / dt - (t0 - kt * step);
        float lo = omega, hi = guess;
        for (int it = 0; it < 16; it++)
        {
            float mid = 0.5f * (lo + hi);
            // Bisection between the start and guessed axle speed, with the sign test oriented by
            // the step direction.
            if ((ia * (mid - omega) / dt - (k1 - kc * (mid - guess)) - AxleTyreTorque(in rl, in rr, mid)) * step > 0f) hi = mid;
            else lo = mid;
        }
        return 0.5f * (lo + hi);
    }

    /// <summary>
    /// Both rear wheels share one axle speed, so their tire and rolling torques simply add.
    /// </summary>
    float AxleTyreTorque(in WheelState rl, in WheelState rr, float omega)
        => -rl.Radius * FxAt(in rl, _rear, omega) - rr.Radius * FxAt(in rr, _rear, omega)
           + RollingTorque(in rl, P.RearTires, omega) + RollingTorque(in rr, P.RearTires, omega);

    static float FxAt(in WheelState w, TireModel tm, float omega)
    {
        if (!w.InContact) return 0f;
        float vxs = MathF.Max(MathF.Abs(w.Vx), 1f);
        float kappa = (omega * w.Radius - w.Vx) / vxs;
        tm.Forces(kappa, w.TanAlphaRelaxed, w.Load, w.Grip, out float fx, out _, out _);
        return fx;
    }

    static float ApplyBrake(float omega, float maxDelta)
    {
        // Brake torque only drains speed toward zero and never reverses it. With omega 5 and
        // maxDelta 2 the result is 3; with omega 1.5 it is 0.
        if (maxDelta <= 0f) return omega;
        if (MathF.Abs(omega) <= maxDelta) return 0f;
        return omega - MathF.Sign(omega) * maxDelta;
    }

    /// <summary>
    /// tanh over 0.3 m/s of surface speed smooths the sign change at standstill. At 0.3 m/s about
    /// 76 % of full resistance acts.
    /// </summary>
    float RollingTorque(in WheelState w, TireParams tp, float omega)
        => w.InContact
            ? -(tp.RollingResistance + w.ExtraRr) * w.Load * w.Radius * MathF.Tanh(omega * w.Radius / 0.3f)
            : -0.02f * omega; // small axle drag when airborne

    /// <summary>Wheel speed the anti-lock holds a braked wheel at: just under the peak slip
    /// ratio, reduced by the share of grip already used laterally.</summary>
    static float AntiLockOmega(in WheelState w, TireModel tm, TireParams tp)
    {
        // Residual longitudinal share of the friction circle, floored at 0.25 so braking never
        // fully vanishes while cornering.
        float fracOfPeak = MathF.Abs(tm.NormalizedLateral(w.TanAlphaRelaxed));
        float residual = MathF.Sqrt(MathF.Max(0.0625f, 1f - fracOfPeak * fracOfPeak));
        // Holds the wheel at 90 % of the reduced peak slip. With peak 0.1 and no lateral use, slip
        // is 0.09 and ω = 0.91·Vx/r.
        float slip = 0.9f * residual * MathF.Max(0.01f, tp.PeakSlipRatio);
        return w.Vx * (1f - slip) / MathF.Max(0.05f, w.Radius);
    }

    void UpdateWheelSpin(float dt)
    {
        // Both front wheels use the front tire inertia, floored at 0.001 kg·m².
        float iw = MathF.Max(1e-3f, P.FrontTires.InertiaKgM2);
        for (int i = 0; i < 2; i++) // Front wheels spin freely.
        {
            ref var w = ref Wheels[i];
            TireFx(ref w, _front, w.Omega, out float fx, out float dFxdOmega);
            float Tq = -w.Radius * fx + RollingTorque(in w, P.FrontTires, w.Omega);
            // Effective inertia seen by the explicit spin update, including the implicit tire-force slope.
            float inertia = iw + dt * (w.Radius * dFxdOmega);
            float raw = w.Omega + dt * Tq / inertia;
            // If the explicit step crossed free rolling, it is replaced by the bisected implicit
            // solution.
            if (w.InContact) raw = ImplicitIfOvershoot(in w, _front, P.FrontTires, iw, dt, w.Omega, raw);
            w.Omega = ApplyBrake(raw, dt * BrakeForce * P.Brakes.FrontMaxTorqueNm / inertia);
            // Anti-lock raises the braked speed back toward the held speed, but never above the
            // unbraked raw speed.
            if (AntiLock && BrakeForce > 0f && w.InContact && w.Vx > 1f)
                w.Omega = MathF.Max(w.Omega, MathF.Min(AntiLockOmega(in w, _front, P.FrontTires), raw));
        }

        var eng = P.Engine;
        var drv = P.Drivetrain;
        var gear = P.GearRatio;
        var chainEff = MathX.Clamp(drv.ChainEfficiency, 0.5f, 1f);

        float engI = MathF.Max(0.001f, eng.InertiaKgM2);
        // The axle inertia includes both rear wheels.
        float axleI = MathF.Max(0.001f, drv.AxleInertiaKgM2 + 2f * P.RearTires.InertiaKgM2);

        ref var rl = ref Wheels[2];
        ref var rr = ref Wheels[3];
        TireFx(ref rl, _rear, RearAxleOmega, out float fxL, out float gainL);
        TireFx(ref rr, _rear, RearAxleOmega, out float fxR, out float gainR);
        float axleTq = -rl.Radius * fxL - rr.Radius * fxR
                     + RollingTorque(in rl, P.RearTires, RearAxleOmega) + RollingTorque(in rr, P.RearTires, RearAxleOmega);
        float dTireTdAxleOmega = rl.Radius * gainL + rr.Radius * gainR;

        float engRpm = EngineOmega * 60f / (2f * MathF.PI);
        // Rev limiter with hysteresis: it cuts throttle above RevLimitRpm and releases only below
        // RevLimitRpm minus the hysteresis.
        if (engRpm > eng.RevLimitRpm) LimiterActive = true;
        else if (engRpm < eng.RevLimitRpm - eng.LimiterHysteresisRpm) LimiterActive = false;
        float th = LimiterActive ? 0f : Throttle;
        // Idle governor: 400 rpm below idle gives full idle pull, capped at 0.35 throttle. With
        // 2000 rpm idle, 1900 rpm gives 0.25.
        float idlePull = MathX.Clamp((eng.IdleRpm - engRpm) / 400f, 0f, 0.35f);
        th = MathF.Max(th, idlePull);

        float engTq = MathX.Interp(eng.TorqueCurveRpm, eng.TorqueCurveNm, engRpm) * eng.TorqueScale;
        float engFric = eng.FrictionNm + eng.FrictionNmPerKrpm * engRpm / 1000f;
        float engineTorque = th * engTq - (1f - th) * engFric; // engine-side, before the clutch
        // Only the friction term's speed slope enters the implicit solve. The torque curve's slope
        // is left out.
        float dEngineTorqueDOmega
            = -(1f - th) * eng.FrictionNmPerKrpm / 1000f * MathX.RadSToRpm;

        float shaftRel = EngineOmega - gear * RearAxleOmega;
        // Clutch capacity rises smoothly from the engage rpm to the lock rpm. tanh over slipRef
        // turns the speed difference into torque, and at shaftRel = slipRef about 76 % of capacity
        // is transmitted.
        float clutchCap = drv.ClutchMaxTorqueNm * MathX.SmoothStep(drv.ClutchEngageRpm, drv.ClutchLockRpm, engRpm);
        float slipRef = MathF.Max(0.5f, drv.ClutchSlipRefRadS);
        float tSlip = MathF.Tanh(shaftRel / slipRef);
        float rawClutch = clutchCap * tSlip;
        float dRawClutch = clutchCap * (1f - tSlip * tSlip) / slipRef;

        // Chain losses apply only when the clutch drives the axle. Engine braking passes back at
        // full ratio.
        float effGear = rawClutch >= 0f ? chainEff : 1f;

        float reverseT = 0f;
        if (_reversePedal > 0.02f)
        {
            float rearRadius = MathF.Max(0.05f, rl.Radius);
            float target = -ReverseMaxSpeed * _reversePedal / rearRadius;
            const float reverseKp = 40f;
            // Reverse drive is a proportional torque toward a wheel speed set by the pedal. It
            // saturates at ±40 N·m once the error reaches 3 rad/s.
            reverseT = reverseKp * MathX.Clamp((target - RearAxleOmega) / 3f, -1f, 1f);
        }

        float engineAlpha = (engineTorque - rawClutch) / engI;
        float rearAlpha = (gear * effGear * rawClutch + axleTq + reverseT) / axleI;

        // Implicit engine/axle coupling through the clutch.
        float a11 = 1f - dt * (dEngineTorqueDOmega - dRawClutch) / engI;
        float a12 = -dt * (gear * dRawClutch) / engI;
        float a21 = -dt * (gear * effGear * dRawClutch) / axleI;
        float a22 = 1f - dt * (-gear * gear * effGear * dRawClutch - dTireTdAxleOmega) / axleI;
        float det = a11 * a22 - a12 * a21;
        // Guards the Cramer's-rule division below.
        if (MathF.Abs(det) < 1e-9f) det = 1e-9f;

        float dt1 = dt * engineAlpha, dt2 = dt * rearAlpha;
        float omega0 = RearAxleOmega;

        EngineOmega += (dt1 * a22 - a12 * dt2) / det;
        RearAxleOmega += (a11 * dt2 - a21 * dt1) / det;

        if (rl.InContact || rr.InContact)
            RearAxleOmega = AxleImplicitIfOvershoot(in rl, in rr, axleI, dt, omega0, RearAxleOmega, axleTq, dTireTdAxleOmega, gear * gear * effGear * dRawClutch);
        // The brake limit uses the axle inertia scaled by the implicit diagonal term, matching how
        // the front wheels use their effective inertia.
        float effectiveAxleInertia = axleI * a22;
        float preBrake = RearAxleOmega;
        RearAxleOmega = ApplyBrake(RearAxleOmega, dt * BrakeForce * P.Brakes.RearMaxTorqueNm / MathF.Max(1e-4f, effectiveAxleInertia));
        if (AntiLock && BrakeForce > 0f)
        {
            // Keep the braked axle from dropping below the speed the rear tires can carry.
            float minAxleOmega = 0f;
            // The higher anti-lock speed of the two rear wheels sets the floor, capped by the
            // pre-brake speed.
            if (rl.InContact && rl.Vx > 1f) minAxleOmega = MathF.Max(minAxleOmega, AntiLockOmega(in rl, _rear, P.RearTires));
            if (rr.InContact && rr.Vx > 1f) minAxleOmega = MathF.Max(minAxleOmega, AntiLockOmega(in rr, _rear, P.RearTires));
            if (minAxleOmega > 0f)
                RearAxleOmega = MathF.Max(RearAxleOmega, MathF.Min(minAxleOmega, preBrake));
        }
        if (EngineOmega < 0) EngineOmega = 0; // the engine never turns backwards

        EngineTorque = engineTorque;
        ClutchTorque = rawClutch;

        // The solid axle forces both rear wheels to the same speed.
        rl.Omega = RearAxleOmega;
        rr.Omega = RearAxleOmega;
        for (int i = 0; i < 4; i++)
        {
            ref var w = ref Wheels[i];
            // C# % keeps the sign, so spin angles stay within (−2π, 2π).
            w.SpinAngle = (w.SpinAngle + w.Omega * dt) % (2f * MathF.PI);
        }
    }
}
