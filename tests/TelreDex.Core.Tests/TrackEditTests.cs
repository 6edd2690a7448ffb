/*
 * Exercises the TrackEdit helpers on the test layout. Section edits over 90-135 m set bank, height
 * and width on control points 2 and 3, and the blend weights reach into their neighbours.
 * Whole-layout edits scale, reverse and apply a brush falloff. Edits write into a TrackDefinition,
 * so each variant starts from Clone, and a Track is rebuilt wherever geometry is measured.
 */
using TelreDex.Core.Analysis;
using TelreDex.Core.Physics;
using TelreDex.Core.Tracks;
using static TelreDex.Core.Tracks.TrackEdit;

namespace TelreDex.Core.Tests;

/// <summary>Edits over the section 90-135 m of the test track: its control points 2 and 3, inside a right turn.</summary>
public class TrackEditTests
{
    const float S0 = 90f, S1 = 135f;

    [Fact]
    public void BankFollowsTheChosenSideOfTheTurn()
    {
        var def = TestTrack.Definition();
        var t = Track.Build(def);
        // A turn sign of -1 marks this section as a right turn.
        Assert.Equal(-1, TurnSign(t, S0, S1));
        // For this right turn, Inside gives the same signed bank as Right, and Outside gives the
        // same as Left. With the last argument 0, only points 2 and 3 receive the bank.
        foreach (var (side, bank) in new[] { (BankSide.Inside, -5f), (BankSide.Outside, 5f), (BankSide.Left, 5f), (BankSide.Right, -5f) })
        {
            var d = def.Clone();
            SetBank(d, t, S0, S1, 5f, side, 0f);
            Assert.Equal(new[] { 0f, 0f, bank, bank, 0f }, d.Points.Take(5).Select(p => p.BankDeg));
        }

        // Rebuilt, Inside lowers the inside (right) edge of the turn and makes the lap faster; Outside lowers the outside edge.
        var kart = new KartParams();
        float flatLap = RacingLine.Compute(t, kart).LapTime;
        foreach (var side in new[] { BankSide.Inside, BankSide.Outside })
        {
            var d = def.Clone();
            SetBank(d, t, S0, S1, 6f, side, 0f);
            var banked = Track.Build(d);
            float s = t.ControlS[2], half = banked.HalfWidth[banked.Index(s)];
            // D is positive to the left, so rise is the height of the right edge minus that of the
            // left edge; it is negative when the right, inside edge is lower.
            float rise = banked.SurfacePoint(s, -half).Y - banked.SurfacePoint(s, half).Y;
            if (side == BankSide.Outside) Assert.True(rise > 0.1f, $"{rise}");
            else Assert.True(rise < -0.1f && RacingLine.Compute(banked, kart).LapTime < flatLap, $"{rise}");
        }
    }

    [Fact]
    public void HeightAndWidthBlendOverTheSectionFromTheCapturedValues()
    {
        var def = TestTrack.Definition();
        var t = Track.Build(def);
        // With a 40 m blend, the points inside the section weigh 1. Point 1 weighs more than point
        // 4, and point 5, farther out, weighs 0.
        var w = Weights(t, S0, S1, 40f);
        Assert.Equal(1f, w[2]);
        Assert.Equal(1f, w[3]);
        Assert.InRange(w[1], 0.1f, 0.3f);
        Assert.InRange(w[4], 0.001f, 0.1f);
        Assert.Equal(0f, w[5]);

        var captured = Capture(def);
        SetHeight(def, t, S0, S1, 1f, 2f, 40f, captured);
        // Inside the section the height eases from 1 to 2 along a half cosine and is rounded to
        // three decimals; for example, a point at 112.5 m gets 1.5.
        float Eased(int i) => MathF.Round(1f + (0.5f - 0.5f * MathF.Cos(MathF.PI * (t.ControlS[i] - S0) / (S1 - S0))), 3);
        Assert.Equal(Eased(2), def.Points[2].Y);
        Assert.Equal(Eased(3), def.Points[3].Y);
        Assert.Equal(MathF.Round(w[1] * 1f, 3), def.Points[1].Y);     // before the section: the start height
        Assert.Equal(MathF.Round(w[4] * 2f, 3), def.Points[4].Y);     // after it: the end height
        Assert.Equal(0f, def.Points[5].Y);

        float y1 = def.Points[1].Y;
        // Reapplying from the captured originals gives the same result, so repeated edits do not
        // stack.
        SetHeight(def, t, S0, S1, 1f, 2f, 40f, captured);
        Assert.Equal(y1, def.Points[1].Y);
        SetHeight(def, t, S0, S1, 1f, 2f, 40f);                       // from the current values it compounds
        Assert.True(def.Points[1].Y > y1);

        // Unlike the 40 m blend used for height, a last argument of 0 sets the width only on
        // points 2 and 3.
        SetWidth(def, t, S0, S1, 10f, 0f);
        Assert.Equal(new float?[] { null, null, 10f, 10f, null }, def.Points.Take(5).Select(p => p.Width));
        // A null width clears the overrides on every point.
        SetWidth(def, t, S0, S1, null, 0f);
        Assert.All(def.Points, p => Assert.Null(p.Width));
    }

    [Fact]
    public void ScaleReverseAndBrushReshapeTheWholeLayout()
    {
        var def = TestTrack.Definition();
        var t = Track.Build(def);
        def.Kerbs.Add(new KerbDef { StartM = 10f, EndM = 20f, Side = "right" });
        def.Points[1].BankDeg = 3f;

        var big = def.Clone();
        ScaleXZ(big, 2f);
        // Scaling by 0 leaves the layout as it was, so point 1 stays at 120 after the earlier
        // doubling.
        ScaleXZ(big, 0f);
        Assert.Equal((0f, 0f, 120f), (big.Points[0].X, big.Points[0].Z, big.Points[1].X));
        Assert.Equal(2f * t.Length, Track.Build(big).Length, 0);

        Reverse(def, t.Length);
        var original = TestTrack.Definition();
        Assert.Equal(new[] { 0, 7, 6, 5, 4, 3, 2, 1 }.Select(i => original.Points[i].X), def.Points.Select(p => p.X));
        // Reversing moves point 1 to index 7 and negates its bank. The 10-20 m kerb is mirrored to
        // Length-20..Length-10, and its side flips.
        Assert.Equal(-3f, def.Points[7].BankDeg);
        Assert.Equal((t.Length - 20f, t.Length - 10f, "left"), (def.Kerbs[0].StartM, def.Kerbs[0].EndM, def.Kerbs[0].Side));

        // The brush reaches across the start line to the last point, 23 m back.
        var f = Falloff(t, 0, 50f);
        Assert.Equal(1f, f[0]);
        // Point 1 lies 60 m away, beyond the 50 m radius, so it gets 0; point 7 gets a partial
        // weight.
        Assert.InRange(f[7], 0.4f, 0.7f);
        Assert.Equal(0f, f[1]);
    }
}
