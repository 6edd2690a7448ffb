/*
 * Checks TrackDefinition persistence and cloning, and Track building and queries on the test
 * layout and on a paperclip layout. Build produces the length, sector starts, kerbs for each kerb
 * mode, walls and fold warnings. Sample, Locate and Barrier answer questions about world points
 * made with SurfacePoint. These queries share a SurfaceHint passed by ref, which carries a segment
 * index from one call to the next.
 */
using System.Numerics;
using System.Text.Json;
using TelreDex.Core.Physics;
using TelreDex.Core.Tracks;

namespace TelreDex.Core.Tests;

public class TrackTests
{
    [Fact]
    public void DefinitionSavesLoadsAndClones()
    {
        var def = TestTrack.Definition();
        def.Points[2].Width = 10f;
        def.Points[3].BankDeg = 4f;
        def.KerbMode = "manual";
        def.Kerbs.Add(new KerbDef { StartM = 10f, EndM = 20f, Side = "right" });
        def.SectorFractions = new[] { 0.25f, 0.5f, 0.75f };
        // The "new" subfolder does not exist yet, so Save has to create it; the finally block
        // removes the temporary tree.
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            string path = Path.Combine(dir.FullName, "new", "teste.json");
            def.Save(path);
            var back = TrackDefinition.Load(path);
            // Serializing both definitions with the same options compares every saved field at
            // once.
            Assert.Equal(JsonSerializer.Serialize(def, KartParams.JsonOptions), JsonSerializer.Serialize(back, KartParams.JsonOptions));
            Assert.Equal(10f, back.Points[2].Width);
            Assert.Null(back.Points[1].Width);
            Assert.Equal("right", back.Kerbs[0].Side);
            Assert.Equal(def.SectorFractions, back.SectorFractions);
        }
        finally { dir.Delete(true); }

        var copy = def.Clone();
        copy.Points[0].X = 5f;
        copy.Kerbs[0].EndM = 30f;
        // Changes to the clone's points and kerbs must not reach the source, so the copy is deep.
        Assert.Equal(0f, def.Points[0].X);
        Assert.Equal(20f, def.Kerbs[0].EndM);
    }

    [Fact]
    public void BuildsATrackAndAnswersSurfaceQueries()
    {
        var t = TestTrack.Build();
        Assert.InRange(t.Length, 290f, 305f);
        // The three sectors start at equal thirds of the lap, compared within 0.01 through
        // FloatClose.
        Assert.Equal(new[] { 0f, t.Length / 3f, t.Length * 2f / 3f }, t.SectorStarts, new FloatClose(0.01f));
        Assert.Empty(t.Warnings);

        var hint = SurfaceHint.None;
        float s = 30f, half = t.HalfWidth[t.Index(s)];
        Vector3 At(float d) => t.SurfacePoint(s, d);
        Assert.True(t.Sample(At(0f).X, At(0f).Z, ref hint, out var sm));
        Assert.Equal((SurfaceType.Asphalt, 1f), (sm.Type, sm.Grip));
        Assert.Equal(s, sm.S, 1);
        Assert.True(Vector3.Dot(sm.Normal, Vector3.UnitY) > 0.999f);
        // Two metres beyond the right edge is grass, with grip 0.55 and extra rolling resistance;
        // D comes back negative on the right.
        Assert.True(t.Sample(At(-half - 2f).X, At(-half - 2f).Z, ref hint, out sm));
        Assert.Equal((SurfaceType.Grass, 0.55f, 0.06f), (sm.Type, sm.Grip, sm.ExtraRollingResistance));
        Assert.Equal(-half - 2f, sm.D, 2);

        // On the kerb inside the hairpin (a right turn, so the kerb is on the right).
        int tight = Array.IndexOf(t.Curvature, t.Curvature.Min());
        // The tightest right turn has the most negative curvature. The point lies on the right
        // across the middle of the kerb strip: the half-width less the kerb inset, plus half the
        // kerb width.
        float sk = tight * t.Ds, dk = -(t.HalfWidth[tight] - Track.KerbInsetM + 0.5f * t.Def.KerbWidthM);
        var pk = t.SurfacePoint(sk, dk);
        Assert.True(t.Sample(pk.X, pk.Z, ref hint, out sm));
        Assert.Equal((SurfaceType.Kerb, 0.95f), (sm.Type, sm.Grip));

        // Barrier: nothing inside the wall, pushed back towards the track past it.
        float wall = t.WallLeft[t.Index(s)];
        Assert.False(t.Barrier(At(wall - 0.5f), ref hint, out _, out _));
        // Half a metre past the left wall, the penetration is 0.5 and the push points opposite to
        // left, back toward the track.
        Assert.True(t.Barrier(At(wall + 0.5f), ref hint, out var push, out float pen));
        Assert.Equal(0.5f, pen, 2);
        t.Frame(s, out _, out _, out var left, out _);
        Assert.True(Vector3.Dot(push, left) < -0.99f);

        // A hint from the other side of the lap is dropped for a full search.
        hint = new SurfaceHint { Index = t.Index(s + t.Length / 2) };
        Assert.True(t.Locate(At(1f).X, At(1f).Z, ref hint, out var pos));
        Assert.Equal(s, pos.S, 1);
        Assert.Equal(1f, pos.D, 2);
        // Locate updates the hint to the segment it found.
        Assert.Equal(t.Index(s), hint.Index);

        var (gridPos, heading) = t.GridPosition(1f);
        // The grid spot lies GridOffsetM before the line, at the end of the lap, with 1 m of
        // lateral offset.
        Assert.Equal(0f, Vector3.Distance(t.SurfacePoint(t.Length - t.Def.GridOffsetM, 1f), gridPos), 3);
        Assert.Equal(t.HeadingAt(-t.Def.GridOffsetM), heading);
    }

    [Fact]
    public void KerbModes()
    {
        var def = TestTrack.Definition();
        var auto = Track.Build(def);
        int tight = Array.IndexOf(auto.Curvature, auto.Curvature.Min());
        Assert.True(auto.KerbRight[tight]);
        Assert.False(auto.KerbLeft[auto.Index(30f)] || auto.KerbRight[auto.Index(30f)]);   // on the straight

        // The mixed-case "Manual" still selects manual mode, which drops the automatic kerbs,
        // including the one at the hairpin.
        def.KerbMode = "Manual";
        def.Kerbs.Add(new KerbDef { StartM = 10f, EndM = 20f, Side = "right" });
        // This kerb runs from 5 m before the line to 5 m after it, so it wraps through s = 0.
        def.Kerbs.Add(new KerbDef { StartM = auto.Length - 5f, EndM = 5f, Side = "left" });   // through the line
        var manual = Track.Build(def);
        Assert.True(manual.KerbRight[manual.Index(15f)]);
        Assert.False(manual.KerbRight[manual.Index(25f)] || manual.KerbRight[tight]);
        Assert.True(manual.KerbLeft[0] && manual.KerbLeft[manual.Index(-3f)] && manual.KerbLeft[manual.Index(4f)]);
        Assert.False(manual.KerbLeft[manual.Index(8f)]);

        def.KerbMode = "none";
        var none = Track.Build(def);
        // Mode "none" ignores the listed kerbs, and no segment has any kerb.
        Assert.DoesNotContain(true, none.KerbLeft.Concat(none.KerbRight));
    }

    [Fact]
    public void WallsCloseInWhereTheTrackPassesItself()
    {
        // A paperclip: two straights whose centre lines are 14 m apart.
        var def = new TrackDefinition();
        foreach (var (x, z) in new[] { (0f, 0f), (25f, 0f), (50f, 0f), (62f, 7f), (50f, 14f), (25f, 14f), (0f, 14f), (-12f, 7f) })
            def.Points.Add(new ControlPoint(x, z));
        var t = Track.Build(def);
        // Where nothing else intrudes, the wall stands at the half-width plus the runoff.
        float s = 25f, open = t.HalfWidth[0] + def.RunoffM;
        t.Frame(s, out var c, out _, out var left, out _);
        Assert.True(left.Z < -0.99f);   // driving +X, left is -Z, away from the other straight
        int i = t.Index(s);
        Assert.Equal(open, t.WallLeft[i], 2);
        // On the right the other straight lies 14 m away, so the wall is pulled in to at most 7.5
        // m, but stays at least 0.6 m beyond the edge.
        Assert.InRange(t.WallRight[i], t.HalfWidth[i] + 0.6f, 7.5f);
    }

    [Fact]
    public void BuildWarnsWhereTheTrackFoldsAndRefusesFewerThanFourPoints()
    {
        var def = TestTrack.Definition();
        // A 24 m width gives a 12 m half-width, which is wider than the tightest corner's radius.
        // The edges fold, and Build still returns a track, with warnings.
        def.DefaultWidthM = 24f;
        Assert.NotEmpty(Track.Build(def).Warnings);

        def.Points.RemoveAt(0);
        def.Points.RemoveAt(0);
        def.Points.RemoveAt(0);
        def.Points.RemoveAt(0);
        def.Points.RemoveAt(0);
        // Three points remain, fewer than the four Build requires.
        Assert.Throws<InvalidOperationException>(() => Track.Build(def));
    }

    /// <summary>
    /// The hash is constant so that values counted equal within the tolerance never hash apart.
    /// </summary>
    sealed class FloatClose(float tolerance) : IEqualityComparer<float>
    {
        public bool Equals(float a, float b) => MathF.Abs(a - b) <= tolerance;
        public int GetHashCode(float v) => 0;
    }
}
