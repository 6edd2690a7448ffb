/*
 * Checks RacingLine.Compute on the test track: offsets must stay inside the usable width, speeds
 * must respect their caps, corners must be numbered, and the slowest corner must be a braked
 * right-hand hairpin. It also checks the lookups NearestIndex, PointAhead and IndexAtS. Finally it
 * drives AutoDriver through KartPhysics and LapTimer at a 2 ms step until one lap completes.
 */
using System.Numerics;
using TelreDex.Core.Analysis;
using TelreDex.Core.Physics;
using TelreDex.Core.Timing;
using TelreDex.Core.Tracks;

namespace TelreDex.Core.Tests;

public class RacingLineTests
{
    [Fact]
    public void LineStaysOnTheTrackAndSlowsForTheHairpin()
    {
        var track = TestTrack.Build();
        var kart = new KartParams();
        var line = RacingLine.Compute(track, kart);
        int n = line.Count;

        for (int i = 0; i < n; i++)
        {
            track.Frame(line.S[i], out _, out _, out _, out float half);
            // The allowed offset is the half-width minus a 0.75 m margin on each side, with 1e-3
            // of slack for rounding; for example, a 4 m half-width allows ±3.25 m.
            Assert.InRange(line.Offset[i], -(half - 0.75f) - 1e-3f, half - 0.75f + 1e-3f);
            Assert.True(line.Speed[i] <= line.MaxSpeed[i] && line.Speed[i] <= line.TopSpeed);
        }
        // The line's top speed is capped at 99.5% of the limiter speed.
        Assert.Equal(kart.TopSpeedAtLimiter * 0.995f, line.TopSpeed, 3);
        Assert.Contains(line.Offset, o => MathF.Abs(o) > 2f);   // it uses the width

        Assert.Equal(Enumerable.Range(1, line.Corners.Count), line.Corners.Select(c => c.Number));
        var hairpin = line.Corners.MinBy(c => c.MinSpeed)!;
        Assert.False(hairpin.Left);
        Assert.InRange(hairpin.ApexS, hairpin.StartS, hairpin.EndS);
        Assert.True(hairpin.MinSpeed < 0.6f * line.Speed.Max());
        int apex = line.IndexAtS(hairpin.ApexS);
        Assert.Equal(hairpin.MinSpeed, line.SpeedAtS(hairpin.ApexS));
        // At least one of the 20 nodes before the apex must be in the Brake phase. Adding n before
        // the modulo keeps indices valid when the apex lies near node 0.
        Assert.Contains(Enumerable.Range(apex - 20, 20), i => line.Phase[(i + n) % n] == LinePhase.Brake);

        Assert.Equal(0f, line.Time[0]);
        for (int i = 1; i < n; i++) Assert.True(line.Time[i] > line.Time[i - 1]);
        // The closing segment from the last node back to node 0 is timed as distance over the mean
        // of its end speeds, 2d/(v1+v2); for example, 2 m at 10 and 12 m/s takes about 0.18 s.
        float last = 2f * Vector3.Distance(line.Pos[n - 1], line.Pos[0]) / (line.Speed[n - 1] + line.Speed[0]);
        Assert.Equal(line.Time[n - 1] + last, line.LapTime, 3);
    }

    [Fact]
    public void LookupsFindNodesAlongTheLine()
    {
        var line = RacingLine.Compute(TestTrack.Build(), new KartParams());
        int k = line.Count / 3;
        Assert.Equal(k, line.NearestIndex(line.Pos[k] + new Vector3(0.2f, 0f, 0f), k - 3));
        // The hint is half a lap away from k, so the search cannot rely on looking only near it; a
        // hint of -1 likewise must still find k.
        Assert.Equal(k, line.NearestIndex(line.Pos[k], (k + line.Count / 2) % line.Count));   // stale hint
        Assert.Equal(k, line.NearestIndex(line.Pos[k], -1));

        var ahead = line.PointAhead(k, 5f);
        Assert.InRange(Vector3.Distance(line.Pos[k], ahead), 4.9f, 5f);
        // Asking for exactly the summed length of the three segments after k must land on node k+3
        // itself.
        Assert.Equal(line.Pos[k + 3], line.PointAhead(k, Enumerable.Range(k, 3).Sum(i => Vector3.Distance(line.Pos[i], line.Pos[i + 1]))));

        Assert.Equal(k, line.IndexAtS(line.S[k] + 0.1f));
        // IndexAtS wraps s by the track length, so adding one lap gives the same node, and a
        // slightly negative s maps to the last node.
        Assert.Equal(k, line.IndexAtS(line.S[k] + 0.1f + line.TrackLength));
        Assert.Equal(line.Count - 1, line.IndexAtS(-0.1f));
    }

    [Fact]
    public void AutoDriverCompletesAValidLap()
    {
        var track = TestTrack.Build();
        var kp = new KartParams();
        var line = RacingLine.Compute(track, kp);
        var kart = new KartPhysics(kp);
        var (grid, heading) = track.GridPosition();
        kart.Place(grid, heading, track);
        var driver = new AutoDriver();
        var timer = new LapTimer(track.Length, track.SectorStarts);
        var hint = SurfaceHint.None;
        const float dt = 0.002f;
        var events = new List<LapEvent>();
        // The lap is stopped at 60 s of simulated time so that a stuck kart ends the loop.
        for (double t = 0; t < 60 && !events.Any(e => e.Type == LapEventType.LapCompleted); t += dt)
        {
            var c = driver.Drive(kart, line, dt);
            kart.Step(dt, in c, track);
            // Every step must locate the kart on the track. Its lateral offset D is positive to
            // the left, so it must lie between minus the right wall and the left wall.
            Assert.True(track.Locate(kart.Position.X, kart.Position.Z, ref hint, out var pos));
            Assert.InRange(pos.D, -track.WallRight[pos.Seg], track.WallLeft[pos.Seg]);
            var e = timer.Update(t, pos.S);
            if (e.Type != LapEventType.None) events.Add(e);
        }
        // The lap is split into three sectors, so the expected sequence is the start, two sector
        // boundaries, and then completion.
        Assert.Equal(new[] { LapEventType.LapStarted, LapEventType.SectorCompleted, LapEventType.SectorCompleted, LapEventType.LapCompleted },
            events.Select(e => e.Type));
        var lap = events[^1];
        Assert.True(lap.Valid);
        // The driven lap may be no faster than the computed line and at most 30% slower than it.
        Assert.InRange(lap.Time, line.LapTime, 1.3 * line.LapTime);
        Assert.Equal(lap.Time, lap.Sectors.Sum(), 6);
    }
}
