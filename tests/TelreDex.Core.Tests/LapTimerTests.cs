/*
 * LapTimer is fed pairs of time and track position, and it times each line crossing by linear
 * interpolation between two updates. One test drives a clean lap with its sectors; the other
 * covers wrong-way invalidation and Reset.
 */
using TelreDex.Core.Timing;

namespace TelreDex.Core.Tests;

/// <summary>A 100 m track with sectors starting at 0, 40 and 70 m, driven at 10 m/s.</summary>
public class LapTimerTests
{
    static LapTimer NewTimer() => new(100f, new[] { 0f, 40f, 70f });

    [Fact]
    public void TimesLapsAndSectorsAtTheCrossings()
    {
        var lt = NewTimer();
        // The first update only records a position, so no crossing can be timed yet.
        Assert.Equal(LapEventType.None, lt.Update(0.0, 95f).Type);
        // From 95 to 5 m in 1 s at 10 m/s, the line at 100 m is crossed 5 m in, at 0.5 s.
        var start = lt.Update(1.0, 5f);
        Assert.Equal((LapEventType.LapStarted, 1, 0.5), (start.Type, start.LapNumber, start.CrossTime));

        lt.Update(4.0, 35f);
        // 40 m lies halfway from 35 to 45, crossed at 4.5 s; the sector time is 4.5 − 0.5 = 4.0.
        var s1 = lt.Update(5.0, 45f);
        Assert.Equal((LapEventType.SectorCompleted, 0, 4.5, 4.0), (s1.Type, s1.SectorIndex, s1.CrossTime, s1.Time));
        lt.Update(7.0, 65f);
        var s2 = lt.Update(8.0, 75f);
        Assert.Equal((1, 3.0), (s2.SectorIndex, s2.Time));
        lt.Update(9.0, 95f);
        // The line is crossed at 9.5 s, so the lap is 9.5 − 0.5 = 9.0 s, the sum of sectors 4 + 3
        // + 2.
        var lap = lt.Update(10.0, 5f);
        Assert.Equal((LapEventType.LapCompleted, 1, 9.0, 9.5, true), (lap.Type, lap.LapNumber, lap.Time, lap.CrossTime, lap.Valid));
        Assert.Equal(new[] { 4.0, 3.0, 2.0 }, lap.Sectors);
        Assert.Equal(2, lt.LapNumber);
        // Lap 2 began at 9.5 s, so it is 0.5 s old at 10.0 s.
        Assert.Equal(0.5, lt.CurrentLapTime(10.0));
    }

    [Fact]
    public void WrongWayInvalidatesTheLapAndResetClearsIt()
    {
        var lt = NewTimer();
        lt.Invalidate("fora");                  // no lap yet: nothing to invalidate
        lt.Update(0.0, 95f);
        lt.Update(1.0, 5f);
        Assert.True(lt.CurrentValid);
        lt.Update(2.0, 10f);
        // 35 m in one update is over a quarter of the 100 m lap, so it is treated as a jump and no
        // sector is timed.
        Assert.Equal(LapEventType.None, lt.Update(3.0, 45f).Type);   // a jump over a quarter lap times no sector

        lt.Update(4.0, 10f);
        // Going from 10 down to 99 m crosses the line backwards.
        lt.Update(5.0, 99f);                    // back over the line the wrong way
        Assert.False(lt.CurrentValid);
        lt.Invalidate("corte");
        // The reason set by the wrong-way crossing stays; a later Invalidate does not replace it.
        Assert.Equal("contramão", lt.InvalidReason);
        var lap = lt.Update(6.0, 1f);
        Assert.Equal((LapEventType.LapCompleted, false), (lap.Type, lap.Valid));
        // The next lap starts valid again.
        Assert.True(lt.CurrentValid);

        lt.Reset();
        Assert.False(lt.InLap);
        Assert.Equal(0, lt.LapNumber);
        // After Reset, timing needs a fresh forward crossing, as with a new timer.
        Assert.Equal(LapEventType.None, lt.Update(7.0, 95f).Type);
        Assert.Equal(LapEventType.LapStarted, lt.Update(8.0, 1f).Type);
    }
}
