/*
 * Tests kart-to-kart contact, both by calling KartContact.Overlap directly and through
 * KartPhysics, where each kart learns of the other from its Others array. Crash drives one kart
 * into a stationary one on a flat surface and reports the deepest overlap and how far the struck
 * kart moved. The other tests check that a pair first met deeply overlapped is left alone, and
 * that Overlap's normal, depth and contact point match hand-worked cases.
 */
using System.Numerics;
using TelreDex.Core.Physics;

namespace TelreDex.Core.Tests;

public class KartContactTests
{
    const float Dt = 0.001f;
    static readonly KartParams P = new();
    /// <summary>
    /// With the default body of 1.85 × 1.40 m these are 0.925 and 0.7 m.
    /// </summary>
    static readonly float HalfLength = P.Chassis.BodyLengthM / 2, HalfWidth = P.Chassis.BodyWidthM / 2;

    /// <summary>
    /// OtherKart is a struct, so this is a snapshot; Crash rebuilds it every step so that each kart
    /// sees the other's current pose.
    /// </summary>
    static OtherKart Seen(KartPhysics k, int id) => new()
    {
        Id = id, Position = k.Position, Forward = k.Forward, Velocity = k.Velocity, YawRate = k.YawRate,
        HalfLength = HalfLength, HalfWidth = HalfWidth,
    };

    /// <summary>Kart a runs up to 25 km/h along +Z and coasts into kart b, each told of the other every step.</summary>
    static (KartPhysics a, KartPhysics b, float maxDepth, float bMovedM) Crash(Vector3 bAt, float bHeading)
    {
        var flat = new FlatSurface();
        var a = new KartPhysics(P) { Others = new OtherKart[1], OtherCount = 1 };
        var b = new KartPhysics(P) { Others = new OtherKart[1], OtherCount = 1 };
        a.Place(Vector3.Zero, 0f);
        b.Place(bAt, bHeading);
        var b0 = b.Position;
        float maxDepth = 0;
        bool coast = false;
        // 8000 steps of 1 ms make 8 s.
        for (int i = 0; i < 8000; i++)
        {
            a.Others[0] = Seen(b, 2);
            b.Others[0] = Seen(a, 1);
            // The flag latches: once 25 km/h (about 6.94 m/s) is reached, the throttle stays off
            // for the rest of the run.
            coast |= a.Speed * 3.6f >= 25f;
            a.Step(Dt, new KartControls { Throttle = coast ? 0f : 1f }, flat);
            b.Step(Dt, new KartControls(), flat);
            // The same half sizes that the karts are given are used here, so maxDepth is the
            // deepest penetration the contact allowed.
            if (Overlap(a, b, out var depth)) maxDepth = MathF.Max(maxDepth, depth);
        }
        return (a, b, maxDepth, Vector3.Distance(b.Position, b0));
    }

    static bool Overlap(KartPhysics a, KartPhysics b, out float depth) =>
        KartContact.Overlap(new(a.Position.X, a.Position.Z), new(a.Forward.X, a.Forward.Z), HalfLength, HalfWidth,
            new(b.Position.X, b.Position.Z), new(b.Forward.X, b.Forward.Z), HalfLength, HalfWidth, out _, out depth, out _);

    [Fact]
    public void KartsThatMeetBounceApart()
    {
        // With heading π, b faces a. With π/2, b is turned square to a, so a strikes its side.
        foreach (float heading in new[] { MathF.PI, MathF.PI / 2 })   // head-on, then into b's side
        {
            var (a, b, maxDepth, moved) = Crash(new Vector3(0f, 0f, 25f), heading);
            Assert.True(a.LastKartImpact > 5f, $"impact {a.LastKartImpact}");
            Assert.True(b.LastKartImpact > 5f);
            // At least 1 cm shows the bodies really met; at most 15 cm bounds how deep the spring
            // let them sink.
            Assert.InRange(maxDepth, 0.01f, 0.15f);
            Assert.True(moved > 0.3f, $"b moved {moved} m");
            Assert.False(Overlap(a, b, out _));
            Assert.True(a.Up.Y > 0.95f && b.Up.Y > 0.95f);
        }
    }

    [Fact]
    public void KartsFirstMetDeeplyOverlappedPassThrough()
    {
        var flat = new FlatSurface();
        var a = new KartPhysics(P) { Others = new OtherKart[1], OtherCount = 1 };
        var b = new KartPhysics(P);
        a.Place(Vector3.Zero, 0f);
        // Same heading and 0.5 m apart sideways, the bodies overlap by 0.7 + 0.7 − 0.5 = 0.9 m
        // across and 1.85 − 0.3 = 1.55 m lengthwise. Only a is stepped and told of b.
        b.Place(new Vector3(0.5f, 0f, 0.3f), 0f);
        a.Others[0] = Seen(b, 7);
        int contacts = 0;
        for (int i = 0; i < 200; i++)
        {
            a.Step(Dt, new KartControls(), flat);
            contacts += a.KartContacts;
        }
        // No contact force, and a stays nearly at rest.
        Assert.Equal(0, contacts);
        Assert.True(a.Speed < 0.05f);

        // The same pair met at a shallow overlap is pushed apart.
        b.Place(new Vector3(HalfWidth * 2 - 0.05f, 0f, 0f), 0f);
        // Now the gap across is 1.35 m, an overlap of only 0.05 m, and the snapshot carries id 8
        // rather than 7.
        a.Others[0] = Seen(b, 8);
        a.Step(Dt, new KartControls(), flat);
        Assert.Equal(1, a.KartContacts);
    }

    [Fact]
    public void OverlapNormalsPushAOutOfB()
    {
        var up = Vector2.UnitY;
        // The centres are 1.5 m apart in X, but the half widths only add up to 1.4 m, so the X
        // axis separates them.
        Assert.False(KartContact.Overlap(Vector2.Zero, up, 0.9f, 0.7f, new(1.5f, 0f), up, 0.9f, 0.7f, out _, out _, out _));

        // Side by side: B on A's +X side, 0.1 m into it.
        Assert.True(KartContact.Overlap(Vector2.Zero, up, 0.9f, 0.7f, new(1.3f, 0.2f), up, 0.9f, 0.7f, out var n, out var depth, out var cp));
        // Across, the overlap is 1.4 − 1.3 = 0.1 m; lengthwise it is 1.8 − 0.2 = 1.6 m. X is the
        // least, and B lies at +X, so A is pushed to −X. The contact point is the mean of A's side
        // middle (0.7, 0) and B's (0.6, 0.2), which is (0.65, 0.1).
        AssertClose(new(-1f, 0f), n);
        Assert.Equal(0.1f, depth, 4);
        AssertClose(new(0.65f, 0.1f), cp);

        // End on: B ahead of A, B's forward not normalised and pointing back at A.
        Assert.True(KartContact.Overlap(Vector2.Zero, up, 0.9f, 0.7f, new(0f, 1.7f), new(0f, -3f), 0.9f, 0.7f, out n, out depth, out cp));
        // Lengthwise the overlap is 1.8 − 1.7 = 0.1 m, pushing A to −Y. The contact point averages
        // A's front middle (0, 0.9) and B's front middle (0, 0.8).
        AssertClose(new(0f, -1f), n);
        Assert.Equal(0.1f, depth, 4);
        AssertClose(new(0f, 0.85f), cp);

        // B turned 45°, its corner in A's +X side: the push is along A's side axis.
        float reach = MathF.Sqrt(0.5f) * (0.5f + 0.5f);
        var bAt = new Vector2(0.7f + reach - 0.05f, 0f);
        Assert.True(KartContact.Overlap(Vector2.Zero, up, 0.9f, 0.7f, bAt, new(1f, 1f), 0.5f, 0.5f, out n, out depth, out cp));
        // On X the overlap is 0.05 m, less than on B's diagonal axes, so the push stays along A's
        // side axis.
        AssertClose(new(-1f, 0f), n);
        Assert.Equal(0.05f, depth, 4);
        Assert.InRange(cp.X, 0.65f, 0.75f);
    }

    static void AssertClose(Vector2 expected, Vector2 actual) =>
        Assert.True(Vector2.Distance(expected, actual) < 1e-3f, $"expected {expected}, got {actual}");
}
