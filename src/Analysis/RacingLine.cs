using System.Numerics;
using TelreDex.Core.Physics;
using TelreDex.Core.Tracks;

namespace TelreDex.Core.Analysis;

/// <summary>
/// Trajectoire quasi-optimale + vitesse-cible + phases gaz/frein le long du circuit.
///
/// Construction (style "minimum curvature + speed profile") :
///   1) on cherche le déport latéral d(s) de la courbe x = c(s) + d·n̂, bornée
///      par la piste, qui réduit la courbure de la trajectoire, avec un terme
///      λ de chemin le plus court.
///      Méthode : relaxation (Jacobi) avec momentum, sur grille uniforme en s ;
///      seule la composante selon la normale du tracé est prise en compte.
///   2) vitesse d'appui max dans le virage avec la grip dispo (friction de
///      cercle simple, µy·g), modulée par le dévers ([sinB + µcosB]/[cosB − µsinB]) ;
///   3) passe avant (accélération) puis passe arrière (décélération) sur un
///      modèle point‑masse.
/// La combinaison donne :  freinage en entrée · corde · accélération après corde.
/// </summary>
public sealed class RacingLine
{
    public int Count { get; private set; }
    public float LapTime { get; private set; }
    public float LateralGripG { get; private set; }
    public float BrakeG { get; private set; }
    public float TopSpeed { get; private set; }
    public float TrackLength { get; private set; }

    public float[] S = Array.Empty<float>();
    public float[] Offset = Array.Empty<float>();       // déport latéral du tracé d(s)
    public Vector3[] Pos = Array.Empty<Vector3>();      // points de la ligne
    public float[] Curv = Array.Empty<float>();         // courbure signée (1/m, +G)
    public float[] Speed = Array.Empty<float>();        // vitesse cible optimisée (m/s)
    public float[] MaxSpeed = Array.Empty<float>();     // vitesse d'appui max après freinage
    public LinePhase[] Phase = Array.Empty<LinePhase>();
    public float[] Time = Array.Empty<float>();         // temps de parcours cumulé (s)
    public List<Corner> Corners { get; } = new();

    /// <summary>Adhérence latérale utile estimée : pneu le moins adhérent, corrigé de la sensibilité à la charge, × 0,9.</summary>
    public static float EstimateLateralGripG(KartParams k)
    {
        // Lateral grip is limited by the weaker axle, so the minimum of the two tyre sets is taken
        // rather than their mean.
        float muF = MathF.Min(k.FrontTires.MuLateral, k.RearTires.MuLateral);
        float lsC = (k.FrontTires.LoadSensitivity + k.RearTires.LoadSensitivity) * 0.5f;
        return muF * (1f - lsC * 0.35f) * 0.9f;
    }

    /// <summary>Décélération max estimée : réparti sur l'essieu arrière + un peu d'AV.</summary>
    public static float EstimateBrakeG(KartParams k)
    {
        float muR = k.RearTires.MuLongitudinal;
        float rearFrac = 1f - k.Chassis.FrontWeightPercent / 100f;
        // The wheelbase is floored at 0.5 m so that a missing or tiny value cannot blow up the
        // weight-transfer ratio.
        float stop = k.Chassis.CgHeightM / MathF.Max(0.5f, k.Chassis.WheelbaseM);
        // Braking on the rear axle only: weight shifts forward as the kart slows, so the rear
        // friction share is divided by (1 + µ·h/L).
        float pure = muR * rearFrac / (1f + muR * stop);
        bool hasFrontBrake = k.Brakes.FrontMaxTorqueNm > 1f;
        // Front brakes add part of the front axle's share, but the total is capped at the rear µ.
        float g = hasFrontBrake ? MathF.Min(muR, pure + muR * (1f - rearFrac) * 0.8f) : pure;
        return g * 0.95f;
    }

    /// <summary>Force de propulsion max à la roue (N) à la vitesse v (m/s).</summary>
    public static float DriveForce(KartParams k, float v)
    {
        float iTot = k.GearRatio;
        float rw = k.RearTires.RadiusM;
        // This converts wheel speed to engine rpm through the gear ratio, for example v = 10 m/s,
        // rw = 0.14 m, i = 5 gives about 3410 rpm.
        float rpm = v / rw * iTot * 60f / (2f * MathF.PI);
        // At or above the rev limit there is no drive force, which caps the top speed in the
        // forward pass.
        if (rpm >= k.Engine.RevLimitRpm) return 0f;
        var d = k.Drivetrain;
        // The lock point sits 45 % of the way from engage to lock rpm, for example 3000 and 5000
        // give 3900.
        float lock0 = d.ClutchEngageRpm + 0.45f * (d.ClutchLockRpm - d.ClutchEngageRpm);
        float re = MathF.Max(rpm, lock0);   // au décollage on lit la courbe au régime d'embrayage
        float te = MathX.Interp(k.Engine.TorqueCurveRpm, k.Engine.TorqueCurveNm, re)
                   * k.Engine.TorqueScale * iTot * d.ChainEfficiency;
        return te / rw;
    }

    /// <summary>Résistances (aéro + roulement) en N.</summary>
    public static float ResistForce(KartParams k, float v)
    {
        float fRr = (k.FrontTires.RollingResistance + k.RearTires.RollingResistance) * 0.5f;
        float fAero = 0.5f * k.Aero.AirDensity * k.Aero.CdA * v * v;
        float fRoll = fRr * k.Chassis.MassKg * MathX.Gravity;
        return fAero + fRoll;
    }

    /// <summary>
    /// Calcule la ligne. opt.ShortestPathWeight = λ : poids du terme de chemin le
    /// plus court. Le déport reste borné par la piste − marge.
    /// </summary>
    public static RacingLine Compute(Track track, KartParams kart, RacingLineOptions? opt = null)
    {
        opt ??= new RacingLineOptions();
        var rl = new RacingLine { TrackLength = track.Length };

        // ---------- 0. grille ----------
        int n = Math.Max(32, (int)MathF.Round(track.Length / MathF.Max(0.5f, opt.StepM)));
        rl.Count = n;
        // The actual step is recomputed so that n nodes close the lap exactly, which makes index
        // wrap-around with % n consistent.
        float step = track.Length / n;

        var ctr = new Vector2[n];     // centre (xz)
        var nrm = new Vector2[n];     // normale gauche unitaire
        var lo = new float[n];        // déport min (−droite_dispo)
        var hi = new float[n];        // déport max (+gauche_dispo)
        rl.S = new float[n];
        for (int i = 0; i < n; i++)
        {
            float s = i * step;
            rl.S[i] = s;
            track.Frame(s, out var c, out _, out var nv, out float halfw);
            ctr[i] = new Vector2(c.X, c.Z);
            nrm[i] = new Vector2(nv.X, nv.Z);
            // déport maximal par tranche : on reste sur la piste / la marge latérale
            float half = MathF.Max(0.1f, halfw - opt.EdgeMarginM);
            lo[i] = -half;
            hi[i] = +half;
        }

        // ---------- 1. relaxation de la ligne ----------
        // Différence seconde des points (≈ courbure), puis différence quatrième ;
        // on ne garde que la composante selon la normale du tracé, moins λ × la
        // différence seconde, avec momentum, puis projection sur les bornes.
        var off = new float[n];
        var vel = new float[n];
        const float Eta = 0.08f;
        const float Mom = 0.90f;
        float lam = MathF.Max(0f, opt.ShortestPathWeight);

        var pt = new Vector2[n];
        var d2 = new Vector2[n];
        for (int it = 0; it < opt.Iterations; it++)
        {
            // The points are evaluated at the look-ahead position off + Mom·vel, which is a
            // Nesterov-style momentum step.
            for (int i = 0; i < n; i++) pt[i] = ctr[i] + nrm[i] * (off[i] + Mom * vel[i]);
            for (int i = 0; i < n; i++) d2[i] = pt[(i - 1 + n) % n] - 2f * pt[i] + pt[(i + 1) % n];
            for (int i = 0; i < n; i++)
            {
                // The fourth difference is the gradient of the summed squared second differences,
                // so following it smooths curvature.
                Vector2 a = d2[(i - 1 + n) % n] - 2f * d2[i] + d2[(i + 1) % n];
                // Only the component along the track normal can change the offset, and the λ term
                // pulls toward the shorter chord.
                float gain = Vector2.Dot(nrm[i], a) - lam * Vector2.Dot(nrm[i], d2[i]);
                float dv = -Eta * gain;
                vel[i] = Mom * vel[i] + dv;
                float dNext = off[i] + vel[i];
                // When a bound is hit, the velocity is reset so that momentum does not keep
                // pushing the point into the edge.
                if (dNext < lo[i]) { dNext = lo[i]; vel[i] = 0; }
                else if (dNext > hi[i]) { dNext = hi[i]; vel[i] = 0; }
                off[i] = dNext;
            }
        }

        // ---------- 2. points de la ligne + courbure signée ----------
        rl.Offset = off;
        rl.Pos = new Vector3[n];
        for (int i = 0; i < n; i++)
            rl.Pos[i] = track.SurfacePoint(rl.S[i], off[i]) + new Vector3(0, 0.02f, 0);

        var curvApprox = new float[n];
        for (int i = 0; i < n; i++)
        {
            Vector2 pm = Flat(rl.Pos[(i - 1 + n) % n]);
            Vector2 p0 = Flat(rl.Pos[i]);
            Vector2 pp = Flat(rl.Pos[(i + 1) % n]);
            Vector2 e1 = p0 - pm, e2 = pp - p0, e3 = pp - pm;
            float cross = e1.X * e2.Y - e1.Y * e2.X;            // 2·Surface du triangle
            float den = e1.Length() * e2.Length() * e3.Length();
            // Menger curvature is κ = 4·Area/(abc) = 2·cross/(abc). The sign is flipped to match
            // the convention where + means left, and degenerate triangles give 0.
            curvApprox[i] = den > 1e-6f ? -2f * cross / den : 0f;
        }
        rl.Curv = Track.SmoothCyclic(curvApprox, 2);

        // ---------- 3. vitesse-cible : friction de cercle + grip réellement disponible ----------
        float mu = opt.LateralGripG > 0f ? opt.LateralGripG : EstimateLateralGripG(kart);
        float brkG = opt.BrakeDecelG > 0f ? opt.BrakeDecelG : EstimateBrakeG(kart);
        rl.LateralGripG = mu;
        rl.BrakeG = brkG;

        float m = kart.Chassis.MassKg;
        float vMax = kart.TopSpeedAtLimiter * 0.995f;
        rl.TopSpeed = vMax;

        float aLatG = mu * MathX.Gravity;
        // traction arrière (essieu moteur), avec un peu de charge dynamique
        float mtg = kart.RearTires.MuLongitudinal * MathX.Gravity * (1f - kart.Chassis.FrontWeightPercent / 100f) * 1.05f;

        // distance aux nœuds (fermés)
        var ds = new float[n];
        // Segment lengths are floored at 5 cm so that the divisions in the grade and v² formulas
        // cannot divide by zero.
        for (int i = 0; i < n; i++) ds[i] = MathF.Max(0.05f, Vector3.Distance(rl.Pos[i], rl.Pos[(i + 1) % n]));

        // Effet du dévers : sur un virage relevé d'angle θ (signé selon le sens du virage),
        // la vitesse d'appui max devient
        //     v = √[ g·(sinθ + µcosθ) / ((cosθ − µsinθ) · κ) ] .
        // On calcule le facteur propre à chaque point de la ligne.
        var aLatI = new float[n];
        var grade = new float[n];
        for (int i = 0; i < n; i++)
        {
            float th = -track.BankAt(rl.S[i]) * MathF.Sign(rl.Curv[i]);   // dévers favorable au sens du virage
            float ct = MathF.Cos(th), st = MathF.Sin(th);
            // The lateral limit is floored at 20 % of the flat-ground value, and the denominator
            // at 0.3, so that steep banking cannot produce a negative or infinite limit.
            aLatI[i] = MathF.Max(0.2f * aLatG, MathX.Gravity * (st + mu * ct) / MathF.Max(0.3f, ct - mu * st));
            grade[i] = (rl.Pos[(i + 1) % n].Y - rl.Pos[i].Y) / ds[i];
        }

        var v = new float[n];
        // borne supérieure (ligne choisie)
        for (int i = 0; i < n; i++)
            v[i] = MathF.Min(vMax, MathF.Sqrt(aLatI[i] / MathF.Max(MathF.Abs(rl.Curv[i]), 1e-5f)));
        // copie de l'appui max, freinée ensuite à part
        var vGripMax = (float[])v.Clone();

        // passe arrière : freinage dispo = friction de cercle (frein + résistances + pente).
        int seed = 0;
        // The passes start from the slowest node, which cannot be raised. Two full laps (2n) then
        // let the constraints propagate across the wrap point.
        for (int i = 1; i < n; i++) if (v[i] < v[seed]) seed = i;

        void BrakingPass(float[] sp)
        {
            for (int k2 = 0; k2 < 2 * n; k2++)
            {
                int i = ((seed - k2) % n + n) % n;
                int prev = (i - 1 + n) % n;
                // u is the fraction of lateral grip already in use. By the friction circle, the
                // longitudinal grip left over is √(1−u²).
                float u = MathX.Clamp01(sp[i] * sp[i] * MathF.Abs(rl.Curv[i]) / aLatI[i]);
                // When slowing down, drag, rolling resistance and uphill grade all add to the
                // braking deceleration.
                float decMax = brkG * MathX.Gravity * MathF.Sqrt(MathF.Max(0f, 1f - u * u))
                    + ResistForce(kart, sp[i]) / m + MathX.Gravity * grade[prev];
                float back = MathF.Sqrt(MathF.Max(0f, sp[i] * sp[i] + 2f * decMax * ds[prev]));
                // Each pass can only lower speeds, so running both passes keeps the result at or
                // below every limit.
                if (back < sp[prev]) sp[prev] = back;
            }
        }

        // passe avant : accélération dispo = friction de cercle (propul. + aéro).
        for (int k2 = 0; k2 < 2 * n; k2++)
        {
            int i = (seed + k2) % n;
            int nxt = (i + 1) % n;
            float u = MathX.Clamp01(v[i] * v[i] * MathF.Abs(rl.Curv[i]) / aLatI[i]);
            // accélération bornée par la traction de l'essieu arrière
            float accMax = MathF.Min(mtg, (DriveForce(kart, v[i]) - ResistForce(kart, v[i])) / m);
            accMax = accMax * MathF.Sqrt(MathF.Max(0f, 1f - u * u)) - MathX.Gravity * grade[i];
            float fwd = MathF.Sqrt(MathF.Max(0f, v[i] * v[i] + 2f * accMax * ds[i]));
            if (fwd < v[nxt]) v[nxt] = fwd;
        }

        // passe arrière : applique le freinage sur les vitesses propagées en avant.
        BrakingPass(v);
        // MaxSpeed only gets the braking pass, with no acceleration limit, so it stays greater
        // than or equal to Speed.
        BrakingPass(vGripMax);
        rl.Speed = v;
        rl.MaxSpeed = vGripMax;

        // ---------- 4. phases gaz/coast/frein + temps par tronçon ----------
        rl.Phase = new LinePhase[n];
        rl.Time = new float[n];
        float t = 0f;
        for (int i = 0; i < n; i++)
        {
            int nxt = (i + 1) % n;
            float dec = (v[nxt] * v[nxt] - v[i] * v[i]) / (2f * ds[i]);
            // A node is classed as Brake below −0.08 g and as Throttle above +0.03 g. At about
            // vMax, a flat speed still counts as throttle.
            rl.Phase[i] = dec < -0.08f * MathX.Gravity   // > 8 % de g de freinage → phase de frein
                ? LinePhase.Brake
                : dec > 0.03f * MathX.Gravity
                    ? LinePhase.Throttle
                    : v[i] >= vMax * 0.99f ? LinePhase.Throttle : LinePhase.Coast;
            rl.Time[i] = t;
            // The time for a segment is ds divided by the mean speed, and the mean speed is
            // floored at 0.25 m/s.
            t += 2f * ds[i] / MathF.Max(0.5f, v[i] + v[nxt]);
        }
        rl.LapTime = t;

        // ---------- 5. virages : un par run de courbure de même signe ----------
        rl.DetectCorners();
        return rl;
    }

    private static Vector2 Flat(Vector3 v) => new(v.X, v.Z);

    private void DetectCorners()
    {
        Corners.Clear();
        int n = Count;
        // seuil : |κ| > 1/45 m⁻¹ (rayon < 45 m)
        float kThreshA = 1f / 45f;
        float ds = TrackLength / n;

        // on construit un flag par tronçon
        var flag = new int[n];
        for (int i = 0; i < n; i++)
        {
            float k = Curv[i];
            flag[i] = (k > kThreshA) ? 1 : (k < -kThreshA ? -1 : 0);
        }

        // si aucun tronçon n'a de courbure significative, on se passe de la détection
        if (flag.All(v => v == 0)) return;

        // on efface les virages de moins de 4 m
        foreach (var (s, len) in Runs(flag))
            if (flag[s] != 0 && len * ds < 4f)
                for (int j = 0; j < len; j++) flag[(s + j) % n] = 0;

        // on relie les virages distants de moins de ~12 m (chicanes liées)
        int gapAllowed = (int)MathF.Ceiling(12f / ds);
        foreach (var (s, len) in Runs(flag))
            if (flag[s] == 0 && len < gapAllowed)
            {
                int prev = flag[(s - 1 + n) % n];
                int next = flag[(s + len) % n];
                // A gap is only merged when both neighbours turn the same way, so left-right
                // chicanes stay as separate corners.
                if (prev != 0 && prev == next)
                    for (int j = 0; j < len; j++) flag[(s + j) % n] = prev;
            }

        // numérotation + attribution des vitesses
        int num = 1;
        foreach (var (s, len) in Runs(flag))
        {
            if (flag[s] == 0 || len * ds < 6f) continue; // on ignore les runs < 6 m (faux positifs)
            // apex = tronçon de plus faible vitesse cible
            int apexIdx = s; float minV = float.MaxValue;
            for (int j = 0; j < len; j++)
            {
                int idx = (s + j) % n;
                if (Speed[idx] < minV) { minV = Speed[idx]; apexIdx = idx; }
            }
            Corners.Add(new Corner
            {
                Number = num++,
                StartS = S[s],
                EndS = S[(s + len - 1) % n],
                ApexS = S[apexIdx],
                MinSpeed = minV,
                Left = flag[s] > 0
            });
        }
    }

    private static List<(int start, int len)> Runs(int[] v)
    {
        int n = v.Length;
        var list = new List<(int, int)>();
        int i = 0;
        while (i < n && v[i] == v[(i - 1 + n) % n]) i++;
        // If every value is the same, there is one run covering the whole lap.
        if (i == n) { list.Add((0, n)); return list; }
        int seen = 0;
        while (seen < n)
        {
            int s = (i + seen) % n;
            int len = 1;
            while (len < n - seen && v[(s + len) % n] == v[s]) len++;
            list.Add((s, len));
            seen += len;
        }
        return list;
    }

    /// <summary>Indice de nœud le plus proche (recherche locale autour d'un indice supposé).</summary>
    public int NearestIndex(Vector3 p, int hint)
    {
        int best = 0; float bestD = float.MaxValue;
        if (hint >= 0 && hint < Count)
        {
            // recherche bornée à ±25 nœuds pour ne pas se retrouver dans une autre partie du circuit
            for (int di = -25; di <= 25; di++)
            {
                // The double modulo keeps the index in [0, Count) for negative hints and offsets.
                int i = ((hint + di) % Count + Count) % Count;
                float d = Vector2.DistanceSquared(Flat(Pos[i]), new Vector2(p.X, p.Z));
                if (d < bestD) { bestD = d; best = i; }
            }
            // A distance of 100 is compared to a squared distance, which means 10 m.
            if (bestD < 100f) return best;   // 10 m de tolérance
        }
        // When the local search fails or the hint is out of range, a full scan runs, and it also
        // keeps the local best.
        for (int i = 0; i < Count; i++)
        {
            float d = Vector2.DistanceSquared(Flat(Pos[i]), new Vector2(p.X, p.Z));
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    /// <summary>Point de la ligne à <paramref name="dist"/> (m) devant le nœud <paramref name="idx"/> (interpolé).</summary>
    public Vector3 PointAhead(int idx, float dist)
    {
        int i = idx;
        float rem = dist;
        for (int k = 0; k < Count; k++)
        {
            int j = (i + 1) % Count;
            float L = Vector3.Distance(Pos[i], Pos[j]);
            if (L >= rem) return Vector3.Lerp(Pos[i], Pos[j], rem / MathF.Max(1e-4f, L));
            rem -= L;
            i = j;
        }
        // If dist is longer than the whole lap, this falls back to the starting node.
        return Pos[idx];
    }

    public int IndexAtS(float s)
    {
        float ds = TrackLength / Count;
        s %= TrackLength;
        if (s < 0) s += TrackLength;
        // The index is clamped against float rounding when s/ds lands exactly on Count.
        return Math.Clamp((int)(s / ds), 0, Count - 1);
    }

    /// <summary>Vitesse-cible (m/s) à l'abscisse curviligne <paramref name="s"/> (modulo tour).</summary>
    public float SpeedAtS(float s) => Speed[IndexAtS(s)];
}

public enum LinePhase : byte { Throttle = 0, Coast = 1, Brake = 2 }
