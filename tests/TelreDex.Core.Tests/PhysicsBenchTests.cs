/*
 * Checks that PhysicsBench.Run leaves the default KartParams unchanged and returns plausible
 * figures for acceleration, braking, skidpads and top speed. It then checks that the text report
 * prints those same numbers.
 */
using System.Text.Json;
using TelreDex.Core.Analysis;
using TelreDex.Core.Physics;

namespace TelreDex.Core.Tests;

public class PhysicsBenchTests
{
    [Fact]
    public void BenchRunsTheStandardTestsOfTheDefaultKart()
    {
        var kp = new KartParams();
        // The parameters are serialized before the run, so that comparing the JSON afterwards
        // shows Run did not modify them.
        string before = JsonSerializer.Serialize(kp, KartParams.JsonOptions);
        var r = PhysicsBench.Run(kp);

        Assert.Equal(before, JsonSerializer.Serialize(kp, KartParams.JsonOptions));
        for (int i = 0; r.AccelMarksKmh[i] <= 60f; i++)
            Assert.True(r.AccelTimes[i] > (i > 0 ? r.AccelTimes[i - 1] : 0f), $"0-{r.AccelMarksKmh[i]} km/h");
        Assert.InRange(r.BrakeFromKmh, 50f, 52f);
        Assert.True(r.BrakeTime < 5f && r.BrakeDist > 5f);
        Assert.True(r.BrakeAbsDist < r.BrakeDist, "anti-lock stops shorter than a locked rear");
        Assert.True(r.Skid12G > 0.5f && r.Skid25G > 0.5f, $"skidpads {r.Skid12G} / {r.Skid25G} g");
        // TopSpeedAtLimiter is in m/s, and multiplying by 3.6 converts it to km/h; for example, 20
        // m/s gives 72 km/h.
        Assert.Equal(kp.TopSpeedAtLimiter * 3.6f, r.TopSpeedAtLimiterKmh, 3);

        string report = r.Report();
        // The acceleration marks put 60 km/h at index 4, so AccelTimes[4] is the 0-60 time.
        Assert.Contains("0-60 km/h: " + r.AccelTimes[4].ToString("F2") + " s", report);
        Assert.Contains($"[Skidpad R=12 m] {r.Skid12G:F2} g", report);
    }
}
