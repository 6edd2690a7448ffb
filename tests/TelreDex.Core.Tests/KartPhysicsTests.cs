/*
 * Runs a single KartPhysics in 1 ms steps under scripted controls, on a flat surface or the test
 * track. The tests check speed, heading, engine speed, brake output, reverse mode and the barrier
 * response. NewKart places the kart at the origin facing +Z and runs it for a second with no
 * input. Run then repeats one set of controls for a given time.
 */
using System.Numerics;
using TelreDex.Core.Physics;

namespace TelreDex.Core.Tests;

public class KartPhysicsTests
{
    const float Dt = 0.001f;
    static readonly FlatSurface Flat = new();

    static KartPhysics NewKart(KartParams? p = null)
    {
        var k = new KartPhysics(p ?? new KartParams());
        k.Place(Vector3.Zero, 0f);
        // One second with no input comes before any measurement, so every test starts from the
        // same kind of resting state.
        Run(k, new KartControls(), 1f);
        return k;
    }

    static void Run(KartPhysics k, KartControls c, float seconds, ISurface? surface = null)
    {
        // The step count is about seconds / Dt; float accumulation of t may add or drop a step,
        // which the loose bounds tolerate.
        for (float t = 0; t < seconds; t += Dt) k.Step(Dt, in c, surface ?? Flat);
    }

    [Fact]
    public void KartAcceleratesTurnsAndStops()
    {
        var k = NewKart();
        Run(k, new KartControls { Throttle = 1f }, 4f);
        Assert.True(k.ForwardSpeed > 8f, $"speed {k.ForwardSpeed}");
        Assert.True(MathF.Abs(k.Heading) < 0.05f);

        // A negative SteerDeg turns left, towards +X from a start heading along +Z.
        Run(k, new KartControls { Throttle = 0.5f, SteerDeg = -20f }, 1f);
        Assert.True(k.Heading > 0.3f, $"heading {k.Heading}");
        Assert.True(k.YawRate > 0f);

        float t = 0;
        // The loop brakes until the kart is under 0.2 m/s, with a 5 s cap so it ends even if
        // braking fails; t is then the stopping time.
        for (; k.ForwardSpeed > 0.2f && t < 5f; t += Dt) k.Step(Dt, new KartControls { Brake = 1f }, Flat);
        Assert.True(t < 5f, $"still at {k.ForwardSpeed} m/s");
        Assert.All(k.Wheels, w => Assert.True(w.InContact));
    }

    [Fact]
    public void ClutchIsOpenAtIdleAndTheLimiterHoldsTheRevLimit()
    {
        var k = NewKart();
        Assert.True(k.Speed < 0.05f, $"creeping at idle: {k.Speed}");
        // Default idle is 2500 rpm, below the 3000 rpm clutch engagement, so the kart must not
        // creep.
        Assert.InRange(k.EngineRpm, 2000f, 3000f);

        // A short gear reaches the limiter within seconds.
        var p = new KartParams { GearRatio = 12f };
        k = NewKart(p);
        float maxRpm = 0;
        bool limiter = false;
        for (float t = 0; t < 15f; t += Dt)
        {
            k.Step(Dt, new KartControls { Throttle = 1f }, Flat);
            maxRpm = MathF.Max(maxRpm, k.EngineRpm);
            limiter |= k.LimiterActive;
        }
        Assert.True(limiter);
        // The test allows 300 rpm over the limit, more than the 200 rpm hysteresis.
        Assert.True(maxRpm < p.Engine.RevLimitRpm + 300f, $"max rpm {maxRpm}");
        Assert.InRange(k.ForwardSpeed, 0.95f * p.TopSpeedAtLimiter, 1.02f * p.TopSpeedAtLimiter);
    }

    [Fact]
    public void BrakePedalAndAntiLock()
    {
        var k = NewKart();
        Run(k, new KartControls { Brake = 0.1f }, 0.5f);
        Assert.Equal(0f, k.BrakeForce);           // inside the dead zone
        // Under the 0.6 s that a held brake at a standstill needs to engage reverse.
        Run(k, new KartControls { Brake = 0.55f }, 0.5f);
        // Half a second is well past the 0.08 s build-up, so the force has reached its settled
        // value.
        Assert.Equal(0.25f, k.BrakeForce, 2);     // (0.45 / 0.9)² with gamma 2

        // The same stop is run without and then with anti-lock: only the run without it may lock
        // the rear axle (omega ≤ 0).
        foreach (bool abs in new[] { false, true })
        {
            k = NewKart();
            k.AntiLock = abs;
            Run(k, new KartControls { Throttle = 1f }, 6f);
            bool locked = false;
            while (k.ForwardSpeed > 3f)
            {
                k.Step(Dt, new KartControls { Brake = 1f }, Flat);
                locked |= k.RearAxleOmega <= 0f;
            }
            Assert.Equal(!abs, locked);
        }
    }

    [Fact]
    public void HoldingTheBrakeAtAStandstillEngagesReverse()
    {
        var k = NewKart();
        // 0.4 s is short of the 0.6 s hold that engages reverse.
        Run(k, new KartControls { Brake = 1f }, 0.4f);
        Assert.False(k.Reverse);                  // a short press is only a brake
        Run(k, new KartControls(), 0.2f);
        Run(k, new KartControls { Brake = 1f }, 3f);
        Assert.True(k.Reverse);
        // In reverse, ForwardSpeed is negative: at least 1 m/s backwards and no more than 0.2 m/s
        // past ReverseMaxSpeed.
        Assert.InRange(k.ForwardSpeed, -KartPhysics.ReverseMaxSpeed - 0.2f, -1f);

        Run(k, new KartControls { Throttle = 0.5f }, 0.1f);
        Assert.False(k.Reverse);
    }

    [Fact]
    public void TrackBarrierPushesTheKartBack()
    {
        var track = TestTrack.Build();
        // wall is the left barrier's lateral offset at s = 30 m, read through the track's index
        // for that distance.
        float s = 30f, wall = track.WallLeft[track.Index(s)];
        var k = new KartPhysics(new KartParams());
        // Nose towards the left wall, 2 m short of it.
        k.Place(track.SurfacePoint(s, wall - 3f), track.HeadingAt(s) + MathF.PI / 2, track);
        var hint = SurfaceHint.None;
        float maxD = float.MinValue;
        bool touched = false;
        for (float t = 0; t < 4f; t += Dt)
        {
            k.Step(Dt, new KartControls { Throttle = 1f }, track);
            touched |= k.BarrierContacts > 0;
            // Locate must succeed on every step, so the kart never leaves the span the track can
            // place.
            Assert.True(track.Locate(k.Position.X, k.Position.Z, ref hint, out var pos));
            maxD = MathF.Max(maxD, pos.D);
        }
        Assert.True(touched);
        Assert.True(k.LastImpactSpeed > 0f);
        // The centre stays short of the wall by about the half body length.
        Assert.True(maxD < wall - 0.5f, $"D {maxD} wall {wall}");
    }
}
