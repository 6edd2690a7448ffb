using TelreDex.Core.Tracks;

namespace TelreDex.Core.Tests;

/// <summary>The example's layout: a 297 m clockwise loop whose tightest corner is a 9 m hairpin.</summary>
internal static class TestTrack
{
    public static TrackDefinition Definition()
    {
        var def = new TrackDefinition { Name = "Teste" };
        foreach (var (x, z) in new[] { (0f, 0f), (60f, 0f), (90f, 20f), (80f, 50f), (40f, 45f), (10f, 60f), (-20f, 40f), (-20f, 10f) })
            def.Points.Add(new ControlPoint(x, z));
        return def;
    }

    public static Track Build() => Track.Build(Definition());
}
