// Plays the caller's part: a small track, its racing line, a kart driven round it by the
// AutoDriver and timed by the LapTimer, then the physics bench of the same setup.
using TelreDex.Core.Analysis;
using TelreDex.Core.Physics;
using TelreDex.Core.Telemetry;
using TelreDex.Core.Timing;
using TelreDex.Core.Tracks;

var kart = new KartParams();
var def = new TrackDefinition { Name = "Exemplo" };
foreach (var (x, z) in new[] { (0f, 0f), (60f, 0f), (90f, 20f), (80f, 50f), (40f, 45f), (10f, 60f), (-20f, 40f), (-20f, 10f) })
    def.Points.Add(new ControlPoint(x, z));
var track = Track.Build(def);
var line = RacingLine.Compute(track, kart);
Console.WriteLine($"{def.Name}: {track.Length:F0} m, {line.Corners.Count} corners, ideal lap {LapRecording.FormatTime(line.LapTime)}");

var physics = new KartPhysics(kart);
var (grid, heading) = track.GridPosition();
physics.Place(grid, heading, track);
var driver = new AutoDriver();
var timer = new LapTimer(track.Length, track.SectorStarts);
var hint = SurfaceHint.None;
const float dt = 0.002f;   // the kart model wants steps of 2 ms or less
int laps = 0;
for (double t = 0; t < 120 && laps < 2; t += dt)
{
    var controls = driver.Drive(physics, line, dt);
    physics.Step(dt, in controls, track);
    if (!track.Locate(physics.Position.X, physics.Position.Z, ref hint, out var pos)) continue;
    var e = timer.Update(t, pos.S);
    if (e.Type == LapEventType.SectorCompleted)
        Console.WriteLine($"  lap {e.LapNumber} sector {e.SectorIndex + 1}: {e.Time:F3} s");
    else if (e.Type == LapEventType.LapCompleted)
    {
        laps++;
        Console.WriteLine($"lap {e.LapNumber}: {LapRecording.FormatTime(e.Time)}{(e.Valid ? "" : " (invalid)")}, last sector {e.Sectors[^1]:F3} s");
    }
}

Console.WriteLine();
Console.WriteLine(PhysicsBench.Run(kart).Report());
