using System.Numerics;

namespace TelreDex.Core.Tracks;

/// <summary>Position résolue sur le circuit : segment le plus proche, paramètre, déport.</summary>
public struct TrackPos
{
    public int Seg;
    /// <summary>
    /// U is the fraction of the way along segment Seg, from 0 at its start to 1 at its end.
    /// </summary>
    public float U;        // fraction dans le segment Seg (0..1)
    public float S;        // abscisse curviligne depuis départ (m), dans [0, Length)
    public float D;        // déport latéral signé (+ = gauche)
    /// <summary>
    /// Dist2 is a squared distance, so it can be compared without a square root.
    /// </summary>
    public float Dist2;    // distance au carré dans le plan XZ (m²)
}
