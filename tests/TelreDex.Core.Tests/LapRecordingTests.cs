/*
 * Checks LapRecording's CSV round trip and its interpolation by time and distance. It also covers
 * clamping at the ends, empty recordings, loosely formed CSV rows and time formatting.
 * ThreeSamples builds a lap with samples at 0, 10 and 30 m, which both tests share.
 */
using TelreDex.Core.Telemetry;

namespace TelreDex.Core.Tests;

public class LapRecordingTests
{
    static LapRecording ThreeSamples()
    {
        // 83.5 s formats as 1:23.500, and Valid = false adds the invalid marker to Label.
        var rec = new LapRecording
        {
            Driver = "Ana", Track = "Teste|297", Kart = "Padrão", LapNumber = 3, LapTime = 83.5, Valid = false,
            Sectors = new[] { 30.25, 53.25 }, Date = new DateTime(2026, 5, 1, 14, 30, 0),
        };
        rec.Samples.Add(new TelemetrySample { T = 0f, Dist = 0f, X = 0f, Speed = 36f, Rpm = 8000f, GripRR = 1f });
        rec.Samples.Add(new TelemetrySample { T = 1f, Dist = 10f, X = 10f, Speed = 54f, Rpm = 10000f, GripRR = 0.5f });
        rec.Samples.Add(new TelemetrySample { T = 2f, Dist = 30f, X = 30f, Speed = 72f, Rpm = 12000f, GripRR = 1f });
        return rec;
    }

    [Fact]
    public void LapSavedAndLoadedComparesAtADistance()
    {
        var dir = Directory.CreateTempSubdirectory();
        try
        {
            // The telemetry subfolder does not exist yet, so SaveCsv has to create it for the load
            // to succeed.
            string path = Path.Combine(dir.FullName, "telemetry", "lap.csv");
            var rec = ThreeSamples();
            rec.SaveCsv(path);
            var back = LapRecording.LoadCsv(path);

            Assert.Equal(path, back.SourceFile);
            Assert.Equal((rec.Driver, rec.Track, rec.Kart, rec.LapNumber, rec.LapTime, rec.Valid, rec.Date),
                (back.Driver, back.Track, back.Kart, back.LapNumber, back.LapTime, back.Valid, back.Date));
            Assert.Equal(rec.Sectors, back.Sectors);
            Assert.Equal(rec.Samples, back.Samples);
            Assert.Equal("Ana · V3 · 1:23.500 (inválida)", back.Label);

            // 20 m is halfway between the samples at 10 and 30 m, so each field is the midpoint:
            // 1.5 s, 63 speed, 11000 rpm and 0.75 grip.
            Assert.Equal(1.5f, back.TimeAtDistance(20f));
            var s = back.SampleAtDistance(20f);
            Assert.Equal((1.5f, 20f, 20f, 63f, 11000f, 0.75f), (s.T, s.Dist, s.X, s.Speed, s.Rpm, s.GripRR));
        }
        finally { dir.Delete(true); }
    }

    [Fact]
    public void SamplingClampsAndToleratesOddFiles()
    {
        var rec = ThreeSamples();
        // Times outside the recording clamp to the first and last samples, and so does a distance
        // past the end.
        Assert.Equal(rec.Samples[0], rec.SampleAtTime(-1f));
        Assert.Equal(rec.Samples[2], rec.SampleAtTime(5f));
        Assert.Equal(rec.Samples[2], rec.SampleAtDistance(100f));

        var empty = new LapRecording();
        // An empty recording gives NaN for time and a default sample rather than throwing.
        Assert.True(float.IsNaN(empty.TimeAtDistance(5f)));
        Assert.Equal(default, empty.SampleAtDistance(5f));

        // A short row, then columns in another order, one unknown and most missing.
        var odd = LapRecording.ParseCsv(new[] { "# lap: x", "speed_kmh,foo,t,dist", "90", "50,9,0,0", "70,9,2,20" });
        Assert.Equal(0, odd.LapNumber);
        Assert.Equal(3, odd.Samples.Count);
        // 10 m lies halfway between 0 and 20 m: speed 60, T 1, and Rpm 0 because no column
        // supplies it.
        Assert.Equal((60f, 1f, 0f), (odd.SampleAtDistance(10f).Speed, odd.SampleAtDistance(10f).T, odd.SampleAtDistance(10f).Rpm));
        Assert.Equal((90f, 0f), (odd.Samples[0].Speed, odd.Samples[0].T));

        // Under a minute the minutes part is left out; zero shows the placeholder.
        Assert.Equal("9.870", LapRecording.FormatTime(9.87));
        Assert.Equal("--:--.---", LapRecording.FormatTime(0));
    }
}
