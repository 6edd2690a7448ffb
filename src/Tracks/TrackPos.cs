using System.Numerics;

namespace TelreDex.Core.Tracks;

/// <summary>Position résolue sur le circuit : segment le plus proche, paramètre, déport.</summary>
public struct TrackPos
{
    public int Seg;
    /// <summary>
    /// The integer part of U is the segment index and the fractional part is t within the segment.
    /// </summary>
    public float U;        // paramètre monotone continu (segIndex + t)
    public float S;        // abscisse curviligne depuis départ (m), dans [0, Length)
    public float D;        // déport latéral signé (+ = gauche)
    /// <summary>
    /// Dist2 is a squared distance, so it can be compared without a square root.
    /// </summary>
    public float Dist2;    // distance au carré dans le plan XZ (m²)
}
