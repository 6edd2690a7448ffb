namespace TelreDex.Core.Timing;

public struct LapEvent
{
    public LapEventType Type;
    public int LapNumber;
    public int SectorIndex;
    public double Time;      // chrono de course (s)
    /// <summary>
    /// CrossTime gives the exact moment the line was crossed, separate from Time.
    /// </summary>
    public double CrossTime; // instant exact de franchissement
    public bool Valid;
    /// <summary>
    /// Sectors can be null when the event carries no sector times.
    /// </summary>
    public double[] Sectors; // copie des secteurs validés du tour quand utile
}

public enum LapEventType
{
    None,
    LapStarted,
    SectorCompleted,
    LapCompleted
}
