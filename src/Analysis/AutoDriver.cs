using System.Numerics;
using TelreDex.Core.Physics;

namespace TelreDex.Core.Analysis;

/// <summary>Autodriver: follows the racing line with pure pursuit and drives to the line's reference speed.</summary>
public sealed class AutoDriver
{
    public float Aggression { get; set; } = 0.93f;   // fraction of the reference speed to aim for
    private int _idx = -1;
    private float _steerFiltered;
    private float _thr, _brk;

    public void Reset() { _idx = -1; _steerFiltered = 0f; _thr = 0f; _brk = 0f; }

    public KartControls Drive(KartPhysics kart, RacingLine line, float dt)
    {
        var pos = kart.Position;
        var v = MathF.Max(0f, kart.ForwardSpeed);
        // The last index is passed back in, so the search can start near the previous match.
        _idx = line.NearestIndex(pos, _idx);
        float curv = MathF.Abs(line.Curv[_idx]);

        // ---- LATERAL: pursuit on the racing line — the lookahead scales with speed --------
        float ahead = MathX.Clamp(1.2f + 0.24f * v, 2f, 9f) / (1f + 4f * curv);
        var target = line.PointAhead(_idx, MathF.Max(1.8f, ahead));
        var b = Vector3.Transform(target - pos, Quaternion.Conjugate(kart.Orientation));
        float headErr = MathF.Atan2(b.X, b.Z);
        // pure-pursuit on the mechanism angle: δ_mech = atan(2·L·sin η / Ld).
        float rawMech = MathF.Atan(2f * MathF.Sin(headErr) / MathF.Max(0.5f, MathF.Sqrt(b.X * b.X + b.Z * b.Z))
            * kart.P.Chassis.WheelbaseM) * 1.08f;
        // Counter-steer damping: in a slide the sideslip angle pulls the pursuit towards full lock;
        // add a term that grows linearly past ~3° of sideslip.
        Vector3 velLocal = Vector3.Transform(kart.Velocity, Quaternion.Conjugate(kart.Orientation));
        // Below 3 m/s the sideslip angle is too noisy to use, so it is treated as zero.
        float sideslip = v > 3f ? MathF.Atan2(velLocal.X, MathF.Max(0.5f, velLocal.Z)) : 0f;   // low speed: no sideslip
        const float sideslipDeadband = 0.05235988f;   // ≈3°
        float damp = MathF.Max(0f, MathF.Abs(sideslip) - sideslipDeadband);
        float desiredMech = rawMech + MathF.Sign(sideslip) * damp * 0.9f;
        // Negated to match the sign convention of the steering input, and scaled by the ratio to
        // get steering-wheel degrees.
        float turnDeg = -desiredMech * kart.P.Steering.Ratio * MathX.Rad2Deg;
        float lockDeg = kart.P.Steering.LockDeg;
        turnDeg = MathX.Clamp(turnDeg, -lockDeg, lockDeg);
        // The gain is capped at 1, so a large dt jumps straight to the target instead of
        // overshooting.
        _steerFiltered += (turnDeg - _steerFiltered) * MathF.Min(1f, dt * 25f);   // simulated hand — no steering-caused spin

        // ---- LONGITUDINAL: reference speed a little ahead -----------------------------------
        int ahead2 = line.IndexAtS(line.S[_idx] + MathF.Max(1f, v * 0.25f));
        float vRef = line.Speed[ahead2] * Aggression;
        float thr = 0f, brk = 0f;
        // Example: 1 m/s under the reference gives 0.35 + 0.9 = 1.25, which clamps to full
        // throttle.
        if (vRef - v > -0.3f) thr = MathX.Clamp01(0.35f + (vRef - v) * 0.9f);
        // Between -0.8 and -0.3 neither pedal is pressed, which keeps the two pedals from
        // fighting.
        if (vRef - v < -0.8f)   // need to shed speed (small deadband)
        {
            // Clamp BEFORE raising to gamma: a negative base with a fractional exponent is NaN,
            // and NaN would propagate into the pedal command.
            var bp = kart.P.Brakes;
            float neg = MathX.Clamp01(-(vRef - v) * 0.3f);
            brk = MathX.Clamp(bp.PedalDeadzone, 0f, 0.5f)
                  + (1f - MathX.Clamp(bp.PedalDeadzone, 0f, 0.5f)) * MathF.Pow(neg, 1f / MathX.Clamp(bp.PedalGamma, 0.3f, 4f));
        }

        // ---- STABILITY LIMITER: the reference speed ignores grip, so cut throttle near the limit ----
        // Three signals read from the model: steering demand, rear slip and sideslip angle.
        float steerDemand = MathF.Abs(_steerFiltered) / MathF.Max(1f, lockDeg);
        // Indices 2 and 3 are taken to be the rear wheels.
        float rearSlip = 0.5f * (kart.Wheels[2].SlipRatio + kart.Wheels[3].SlipRatio);
        float stabThr = (1f - 0.6f * MathX.SmoothStep(0.55f, 0.95f, steerDemand))
                        * MathX.Clamp01(1f - (rearSlip - 0.10f) * 5f)
                        * (1f - 0.8f * MathX.SmoothStep(4f, 10f, MathF.Abs(sideslip) * MathX.Rad2Deg));
        // gated on speed: at crawl the rear slips legitimately and there should be no cut.
        thr = MathF.Min(thr, MathX.Lerp(1f, stabThr, MathX.SmoothStep(2.5f, 6f, v)));

        // Pedals move at a limited rate: throttle can go from 0 to full in 1/6 s, brake in 1/8 s.
        _thr = MathX.MoveTowards(_thr, thr, 6f * dt);
        _brk = MathX.MoveTowards(_brk, brk, 8f * dt);
        return new KartControls { SteerDeg = _steerFiltered, Throttle = _thr, Brake = _brk };
    }
}
