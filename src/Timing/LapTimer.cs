/*
 * Turns a stream of (time, distance along the track) samples into lap and sector events. Update
 * compares each sample with the one before it. A drop from the last quarter of the track into the
 * first quarter is a finish-line crossing, and a forward step past the next entry of _sectorStarts
 * is a sector crossing; both are timed by linear interpolation between the two samples. The first
 * finish crossing starts lap 1, and each later one completes the current lap and starts the next.
 */
namespace TelreDex.Core.Timing;

public sealed class LapTimer
{
    private readonly float _length;
    /// <summary>Distâncias (s, em metros desde a partida). _sectorStarts[0] = 0.</summary>
    private readonly float[] _sectorStarts;
    private double _lapStart = double.NaN;
    private double _sectorStart;
    private int _sector;
    private float _lastS = float.NaN;
    private double _lastT;
    private bool _valid = true;
    private readonly List<double> _sectors = new();

    public int LapNumber { get; private set; }
    public bool InLap => !double.IsNaN(_lapStart);
    public bool CurrentValid => _valid;
    public int CurrentSector => _sector;
    public IReadOnlyList<double> CurrentSectors => _sectors;
    public double LapStartTime => _lapStart;
    public string? InvalidReason { get; private set; }

    public LapTimer(float trackLength, float[] sectorStarts)
    {
        _length = trackLength;
        // With an empty array there is no boundary past index 0, so no sector event fires and only
        // the split added at the finish line is recorded, giving one sector per lap.
        _sectorStarts = sectorStarts.Length > 0 ? sectorStarts : new[] { 0f };
    }

    /// <summary>Tempo da volta em curso (0 se não há volta).</summary>
    public double CurrentLapTime(double now) => InLap ? now - _lapStart : 0.0;

    public void Invalidate(string reason)
    {
        // Only the first reason of a lap is kept, and outside a lap the call does nothing.
        if (InLap && _valid) { _valid = false; InvalidReason = reason; }
    }

    /// <summary>Apaga a volta e os splits já passados.</summary>
    public void Reset()
    {
        _lapStart = double.NaN;
        _lastS = float.NaN;
        _sector = 0;
        _valid = true;
        _sectors.Clear();
        LapNumber = 0;
        InvalidReason = null;
    }

    /// <summary>
    /// Reconstrói as passagens de linha por interpolação linear entre amostras.
    /// </summary>
    public LapEvent Update(double t, float s)
    {
        var evt = new LapEvent { Type = LapEventType.None };
        // The first sample after construction or Reset only primes the previous point, because a
        // crossing needs two samples.
        if (float.IsNaN(_lastS)) { _lastS = s; _lastT = t; return evt; }

        float s0 = _lastS; double t0 = _lastT;
        _lastS = s; _lastT = t;

        // Linha de chegada: s dá a volta.
        if (s0 > _length * 0.75f && s < _length * 0.25f)
        {
            float dCross = _length - s0;
            // This is the fraction of the step that lies before the line. For example, with length
            // 1000, s0 990 and s 10: dCross is 10 and frac is 10/20 = 0.5, so crossT falls midway
            // between t0 and t. The Max guards a zero denominator.
            float frac = dCross / MathF.Max(0.0001f, dCross + s);
            double crossT = t0 + (t - t0) * frac;

            if (InLap)
            {
                _sectors.Add(crossT - _sectorStart);
                evt = new LapEvent
                {
                    Type = LapEventType.LapCompleted,
                    LapNumber = LapNumber,
                    Time = crossT - _lapStart,
                    CrossTime = crossT,
                    Valid = _valid,
                    Sectors = _sectors.ToArray(),
                };
            }
            else
            {
                evt = new LapEvent { Type = LapEventType.LapStarted, LapNumber = 1, CrossTime = crossT };
            }

            // InLap still reads the old _lapStart here, so a completed lap increments the number
            // and a first crossing sets it to 1.
            LapNumber = InLap ? LapNumber + 1 : 1;
            _lapStart = crossT;
            _sectorStart = crossT;
            _sector = 0;
            _sectors.Clear();
            _valid = true;
            InvalidReason = null;
            return evt;
        }

        // Cruzou a linha no sentido errado (sample a saltar do início para o fim).
        if (s0 < _length * 0.25f && s > _length * 0.75f) { Invalidate("contramão"); return evt; }

        if (!InLap) return evt;

        // Sector seguinte: só avança sequencialmente.
        int next = _sector + 1;
        if (next < _sectorStarts.Length && s0 < _sectorStarts[next] && s >= _sectorStarts[next] && s - s0 < _length * 0.25f)
        {
            float frac = (_sectorStarts[next] - s0) / MathF.Max(0.0001f, s - s0);
            double crossT = t0 + (t - t0) * frac;
            double sectorTime = crossT - _sectorStart;
            _sectors.Add(sectorTime);
            _sectorStart = crossT;
            _sector = next;
            // SectorIndex is the sector just finished, so crossing _sectorStarts[1] reports sector
            // 0.
            evt = new LapEvent { Type = LapEventType.SectorCompleted, LapNumber = LapNumber, SectorIndex = next - 1, Time = sectorTime, CrossTime = crossT, Valid = _valid };
        }
        return evt;
    }
}
