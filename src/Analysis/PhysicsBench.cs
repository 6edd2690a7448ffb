/*
 * Runs a fixed series of flat-ground tests on a simulated kart in 1 ms steps and collects the
 * measurements in a result object that formats itself as a text report. The tests are
 * straight-line acceleration, braking, coast-down, two skidpads, a static steering test and
 * braking in a curve. Run calls each test in turn. Each test builds a separate kart through
 * NewKart, so no physics state carries from one test to the next. TrailBraking reads the R=25 m
 * skidpad result, so it has to run after the skidpads. The circle tests steer with CircleDriver, a
 * closed-loop controller for steering and speed.
 */
using System.Numerics;
using TelreDex.Core.Physics;

namespace TelreDex.Core.Analysis;

/// <summary>
/// Ensaios normalizados da física (em km/h e g):
/// aceleração em marcas, frenagem com trava, freada em curva, skidpad e direção parada.
/// Sem mapa: um cronômetro seco para ajustar coeficientes pela consequência.
/// </summary>
public sealed class BenchResult
{
    public string Kart = "";
    public float GearRatio, TopSpeedAtLimiterKmh;

    // 0 a marcas (segundos), 100 m, vel máx
    public float[] AccelMarksKmh = { 20, 30, 40, 50, 60, 80, 100 };
    /// <summary>
    /// Indexed in step with AccelMarksKmh. Acceleration fills it only up to the length of the marks
    /// array, so both arrays must keep the same length.
    /// </summary>
    public float[] AccelTimes = new float[7];     // tempo para cada marca; 0 se não atingiu
    public float Time100m, TopSpeedKmh, FinalRpm;

    // freada 100% / 50 km/h: distância, tempo, g médio e pico, se trava as rodas
    public float BrakeFromKmh, BrakeDist, BrakeTime, BrakeAvgG, BrakePeakG;
    public bool BrakeLocked;
    public float ThresholdBrakeDist, ThresholdPedal;   // melhor no limiar

    // desaceleração livre 55→30
    public float CoastTime55to30;

    // skidpad (R=12 m e R=25 m)
    public float Skid12G, Skid12Kmh, Skid12Steer, Skid12MinRearLoad, Skid12Beta;
    public float Skid25G, Skid25Kmh, Skid25Steer, Skid25MinRearLoad, Skid25Beta;

    // freada em curva (consequência da trava: derrapagem que aumenta a desaceleração)
    public float[] TrailPedals = { 0.3f, 0.5f, 0.7f, 1f };
    public float[] TrailDecelG = new float[4];
    public float[] TrailBetaDeg = new float[4];
    public bool[] TrailSpin = new bool[4];

    // direção
    public float SteerTorqueStatic30;
    public float StaticRearLoadInner, StaticRearLoadOuter;

    public float TrailLatG;                                  // g da curva usada na freada em curva
    public float BrakeAbsDist, BrakeAbsAvgG;                 // freada 100% com ABS
    public float TrailAbsDecelG, TrailAbsBetaDeg;            // freada em curva pedal 100% com ABS
    public bool TrailAbsSpin;

    public string Report()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"=== Bancada de física — {Kart} ===");
        sb.AppendLine($"relação {GearRatio:F2} | vmax no corte {TopSpeedAtLimiterKmh:F1} km/h");
        sb.AppendLine();
        sb.AppendLine("[Aceleração, acelerador 100%]");
        for (int i = 0; i < AccelMarksKmh.Length; i++)
            sb.AppendLine(
                $"  0-{AccelMarksKmh[i]:0} km/h: {(AccelTimes[i] > 0 ? AccelTimes[i].ToString("F2") + " s" : "não atingiu")}");
        // Indices 5 and 6 are the 80 and 100 km/h marks of the default array. The split is printed
        // only when both marks were reached.
        if (AccelTimes[5] > 0 && AccelTimes[6] > 0)
            sb.AppendLine($"  80-100 km/h: {AccelTimes[6] - AccelTimes[5]:F2} s");
        sb.AppendLine(
            $"  100 m parado: {Time100m:F2} s | velocidade máxima: {TopSpeedKmh:F1} km/h | rpm final {FinalRpm:F0}");
        sb.AppendLine();

        sb.AppendLine($"[Frenagem 100% a partir de {BrakeFromKmh:0} km/h]");
        sb.AppendLine(
            $"  distância {BrakeDist:F1} m | tempo {BrakeTime:F2} s | média {BrakeAvgG:F2} g | pico {BrakePeakG:F2} g | travou: {(BrakeLocked ? "sim" : "não")}");
        sb.AppendLine(
            $"  melhor no limiar: {ThresholdBrakeDist:F1} m com pedal {ThresholdPedal * 100:F0}%");
        sb.AppendLine($"  com ABS (pedal 100%): {BrakeAbsDist:F1} m | média {BrakeAbsAvgG:F2} g");
        sb.AppendLine();

        sb.AppendLine($"[Desaceleração livre 55→30 km/h]: {CoastTime55to30:F2} s");
        sb.AppendLine();

        sb.AppendLine(
            $"[Skidpad R=12 m] {Skid12G:F2} g a {Skid12Kmh:F1} km/h | volante {Skid12Steer:F0}° | deriva {Skid12Beta:F1}° | menor carga traseira {Skid12MinRearLoad:F0} N");
        sb.AppendLine(
            $"[Skidpad R=25 m] {Skid25G:F2} g a {Skid25Kmh:F1} km/h | volante {Skid25Steer:F0}° | deriva {Skid25Beta:F1}° | menor carga traseira {Skid25MinRearLoad:F0} N");
        sb.AppendLine();

        sb.AppendLine(
            $"[Freio em curva, R=25 m a {TrailLatG:F2} g, volante parado] deriva = quanto a traseira gira além do normal");
        for (int i = 0; i < TrailPedals.Length; i++)
            sb.AppendLine(
                $"  pedal {TrailPedals[i] * 100:0}%: desaceleração {TrailDecelG[i]:F2} g | deriva {TrailBetaDeg[i]:F1}°{(TrailSpin[i] ? " | RODOU" : "")}");
        sb.AppendLine(
            $"  pedal 100% com ABS: desaceleração {TrailAbsDecelG:F2} g | deriva {TrailAbsBetaDeg:F1}°{(TrailAbsSpin ? " | RODOU" : "")}");
        sb.AppendLine();

        sb.AppendLine(
            $"[Direção] parado, volante 30° à esquerda: torque de retorno {SteerTorqueStatic30:F2} N·m");
        sb.AppendLine(
            $"  cargas traseiras com esterço: interna {StaticRearLoadInner:F0} N / externa {StaticRearLoadOuter:F0} N");
        return sb.ToString();
    }
}

public static class PhysicsBench
{
    /// <summary>
    /// Every loop advances time in these steps, so 1500 steps of idle make 1.5 s.
    /// </summary>
    const float Dt = 1f / 1000f;

    public static BenchResult Run(KartParams kp)
    {
        var r = new BenchResult { Kart = kp.Name, GearRatio = kp.GearRatio, TopSpeedAtLimiterKmh = kp.TopSpeedAtLimiter * 3.6f };
        Acceleration(kp, r);
        Braking(kp, r, 50f);
        CoastDown(kp, r);
        (r.Skid12G, r.Skid12Kmh, r.Skid12Steer, r.Skid12MinRearLoad, r.Skid12Beta) = Skidpad(kp, 12f);
        (r.Skid25G, r.Skid25Kmh, r.Skid25Steer, r.Skid25MinRearLoad, r.Skid25Beta) = Skidpad(kp, 25f);
        SteerStatic(kp, r);
        // Must stay after the skidpad lines, because TrailBraking scales its cornering speed from
        // Skid25G.
        TrailBraking(kp, r);
        return r;
    }

    /// <summary>Ângulo do corpo em relação à direção da velocidade (derrapagem: + dir, − esq).</summary>
    static float BodySlipDeg(KartPhysics k)
    {
        // Rotating by the conjugate orientation expresses the velocity in the kart's own frame,
        // with X to the side and Z forward.
        var vl = Vector3.Transform(k.Velocity, Quaternion.Conjugate(k.Orientation));
        // Forward speed is floored at 0.1 so a stopped or reversing kart gives no wild angle. For
        // example, vl = (1, 0, 10) gives atan(0.1), about 5.7°.
        return MathF.Atan2(vl.X, MathF.Max(0.1f, vl.Z)) * 57.29578f;
    }

    /// <summary>
    /// Freio em curva: circula em R=25 m a 65% do g do skidpad, depois aplica o
    /// pedal por até 1,2 s com o volante PARADO e mede quanto o corpo gira além do normal.
    /// </summary>
    static void TrailBraking(KartParams kp, BenchResult r)
    {
        const float tR = 25f;
        // A skidpad result of 0.3 g or less, including the 0 returned when the first window fails,
        // falls back to 1 g. With Skid25G = 1.4, latG = 0.91 and vT = √(0.91·g·25), about 15 m/s.
        float latG = 0.65f * (r.Skid25G > 0.3f
            ? r.Skid25G
            : 1f);                                             // referência: g do skidpad de R=25 m
        r.TrailLatG = latG;
        float vT = MathF.Sqrt(latG * MathX.Gravity * tR);
        var flat = new FlatSurface();
        // Each pedal level runs on its own kart that reaches the same circle speed, so the results
        // stay independent. The ABS run is added at full pedal.
        for (int i = 0; i < r.TrailPedals.Length; i++)
            (r.TrailDecelG[i], r.TrailBetaDeg[i], r.TrailSpin[i]) =
                BrakeInCurve(r.TrailPedals[i], false, kp, vT, flat);
        (r.TrailAbsDecelG, r.TrailAbsBetaDeg, r.TrailAbsSpin) = BrakeInCurve(1f, true, kp, vT, flat);
    }

    static KartPhysics NewKart(KartParams kp)
    {
        var k = new KartPhysics(kp.Clone());
        k.Place(Vector3.Zero, 0f);
        var flat = new FlatSurface();
        var idle = new KartControls { };
        // Runs with all-default controls.
        for (int i = 0; i < 1500; i++) k.Step(Dt, in idle, flat); // assenta e aquece o motor
        return k;
    }

    static void RunUpTo(KartPhysics k, float kmh)
    {
        var flat = new FlatSurface();
        var full = new KartControls { Throttle = 1f };
        // The 30 s cap stops a kart that never reaches kmh. The test then starts from whatever
        // speed the kart did reach.
        for (float t = 0; k.ForwardSpeed * 3.6f < kmh && t < 30f; t += Dt) k.Step(Dt, in full, flat);
    }

    static void Acceleration(KartParams kp, BenchResult r)
    {
        var k = NewKart(kp);
        var flat = new FlatSurface();
        var full = new KartControls { Throttle = 1f };
        int mi = 0;
        float t = 0, vmax = 0;
        // NaN means "not yet covered". It stays NaN if the kart never gets 100 m from the start
        // within the run.
        r.Time100m = float.NaN;
        var start = k.Position;
        // The run always lasts 40 s, so TopSpeedKmh is the maximum over the whole run and FinalRpm
        // is the engine rpm at 40 s.
        while (t < 40f)
        {
            k.Step(Dt, in full, flat);
            t += Dt;
            float kmh = k.ForwardSpeed * 3.6f;
            // The loop is nested so one step that crosses several marks records the same time for
            // each of them. mi only grows, so each mark is written once. Marks never reached stay
            // 0, which Report prints as not reached.
            while (mi < r.AccelMarksKmh.Length && kmh >= r.AccelMarksKmh[mi])
                r.AccelTimes[mi++] = t;
            if (float.IsNaN(r.Time100m) && Vector3.Distance(k.Position, start) >= 100f)
                r.Time100m = t;
            vmax = MathF.Max(vmax, kmh);
        }

        r.TopSpeedKmh = vmax;
        r.FinalRpm = k.EngineRpm;
    }

    static void Braking(KartParams kp, BenchResult r, float fromKmh)
    {
        var flat = new FlatSurface();
        // 100% desde fromKmh, reta
        var k = NewKart(kp);
        RunUpTo(k, fromKmh);
        var start = k.Position;
        var ctrl = new KartControls { Brake = 1f };
        // v0 is the speed the run-up actually reached, so it can differ slightly from fromKmh.
        // BrakeFromKmh reports this real value.
        float t = 0, v0 = k.ForwardSpeed;
        float peak = 0;
        bool locked = false;
        while (k.ForwardSpeed > 0.2f && t < 20f)
        {
            k.Step(Dt, in ctrl, flat);
            t += Dt;
            // GLong is negative while decelerating, so peak holds the largest deceleration as a
            // positive g value.
            peak = MathF.Max(peak, -k.GLong);
            // The run counts as locked if the rear axle speed is exactly zero at any single step.
            if (k.RearAxleOmega == 0f) locked = true;
        }

        r.BrakeFromKmh = v0 * 3.6f;
        r.BrakeDist = Vector3.Distance(start, k.Position);
        r.BrakeTime = t;
        // Average g is the speed lost divided by the stopping time. For example, 13.9 m/s over 1.5
        // s gives 9.27 m/s², about 0.94 g. The floor of 0.01 s guards the division when the loop
        // exits at once.
        r.BrakeAvgG = v0 / MathF.Max(0.01f, t) / MathX.Gravity;
        r.BrakePeakG = peak;
        r.BrakeLocked = locked;

        // melhor pedal no limiar de travarem
        float best = float.MaxValue, bestP = 0;
        // Six fixed pedal levels, each on a new kart. The shortest stop wins, and because of the
        // strict < a tie keeps the lower pedal.
        foreach (float p in new[] { 0.35f, 0.45f, 0.55f, 0.65f, 0.75f, 0.85f })
        {
            var kk = NewKart(kp);
            RunUpTo(kk, fromKmh);
            var s0 = kk.Position;
            var c2 = new KartControls { Brake = p };
            for (float tt = 0; kk.ForwardSpeed > 0.2f && tt < 20f; tt += Dt) kk.Step(Dt, in c2, flat);
            float d = Vector3.Distance(s0, kk.Position);
            if (d < best)
            {
                best = d;
                bestP = p;
            }
        }

        r.ThresholdBrakeDist = best;
        r.ThresholdPedal = bestP;

        // com ABS, pedal 100%, reta
        var ka = NewKart(kp);
        // ABS is switched on before the run-up. The run-up applies no brake, so it is unaffected.
        ka.AntiLock = true;
        RunUpTo(ka, fromKmh);
        var a0 = ka.Position;
        float v0a = ka.ForwardSpeed, tA = 0;
        var c3 = new KartControls { Brake = 1f };
        while (ka.ForwardSpeed > 0.2f && tA < 20f)
        {
            ka.Step(Dt, in c3, flat);
            tA += Dt;
        }

        r.BrakeAbsDist = Vector3.Distance(a0, ka.Position);
        r.BrakeAbsAvgG = v0a / MathF.Max(0.01f, tA) / MathX.Gravity;
    }

    static void CoastDown(KartParams kp, BenchResult r)
    {
        var k = NewKart(kp);
        RunUpTo(k, 55f);
        var flat = new FlatSurface();
        var ctrl = new KartControls { };
        float t = 0;
        // Timing starts wherever RunUpTo stopped, at or just above 55 km/h, and ends below 30 km/h
        // or at 60 s.
        while (k.ForwardSpeed * 3.6f > 30f && t < 60f)
        {
            k.Step(Dt, in ctrl, flat);
            t += Dt;
        }

        r.CoastTime55to30 = t;
    }

    /// <summary>
    /// Skidpad: piloto em malha fechada no círculo do raio dado; a cada janela limpa de 4 s
    /// a velocidade sobe 0,25 m/s, até o kart sair do círculo. Devolve a última janela limpa.
    /// </summary>
    public static (float g, float kmh, float steer, float minRear, float beta) Skidpad(KartParams kp, float radius)
    {
        var k = NewKart(kp);
        var flat = new FlatSurface();
        var drv = new CircleDriver(radius);
        float t = 0;
        // The first target speed is the speed for 0.6 g on the circle, never less than 4 m/s. For
        // R = 12 that is √(g·0.6·12), about 8.4 m/s.
        float vT = MathF.Max(4f, MathF.Sqrt(MathX.Gravity * 0.6f * radius));
        float upG = 0, upVT = 0, upSteer = 0, upMin = 0, upBeta = 0;
        float winT = 0, winG = 0, winBeta = 0, maxErr = 0, minLoad = float.MaxValue;
        int n = 0;
        // At 4 s per window, 240 s allows at most about 60 windows, roughly 15 m/s of increase
        // over the starting speed.
        while (t < 240f)
        {
            var c = drv.Control(k, kp, vT);
            k.Step(Dt, in c, flat);
            t += Dt;
            winT += Dt;
            var off = k.Position - drv.Center;
            off.Y = 0;
            // The divisor is floored at Dt so a kart exactly at the center does not cause a
            // division by zero.
            var radial = off / MathF.Max(Dt, off.Length());
            float err = MathF.Abs(drv.RadiusError(k));
            // The first 2 s after each speed step are left out as settling time, so the averages
            // come only from the last part of the window.
            if (winT > 2f)
            {
                winG += MathF.Abs(k.GLat);
                winBeta += MathF.Abs(BodySlipDeg(k));
                n++;
                maxErr = MathF.Max(maxErr, err);
                // Keeps the lower of the loads on Wheels[2] and Wheels[3], which the report labels
                // as the rear wheels.
                minLoad = MathF.Min(minLoad, MathF.Min(k.Wheels[2].Load, k.Wheels[3].Load));
            }

            // The wrapped difference between the heading and an angle built from the radial
            // vector. Above 1.2 rad, after the window's first second, the kart counts as pointing
            // the wrong way.
            float opp = MathF.Abs(MathX.WrapAngle(k.Heading - MathF.Atan2(radial.Z, -radial.X)));
            // The window fails if the kart drifts more than 2 m off the radius, tilts until Up.Y
            // drops below 0.5, or points the wrong way.
            bool bad = err > 2f || k.Up.Y < 0.5f || (opp > 1.2f && winT > 1f);
            if (winT > 4f || bad)
            {
                // A failed window, a window with no samples, or a sampled radius error of 1.5 m or
                // more ends the test, and the last clean window's values stand. If the first
                // window already fails, all results are 0.
                if (bad || n <= 0 || maxErr >= 1.5f) break;
                upG = winG / n;
                upVT = k.ForwardSpeed;
                // Records the steering of the last command, not an average over the window.
                upSteer = c.SteerDeg;
                upMin = minLoad;
                upBeta = winBeta / n;
                // próxima janela: acima desta velocidade
                vT += 0.25f;
                winT = 0;
                winG = 0;
                winBeta = 0;
                n = 0;
                maxErr = 0;
                minLoad = float.MaxValue;
            }
        }

        // The speed returned is the measured forward speed at the end of the clean window, not the
        // target vT.
        return (upG, upVT * 3.6f, upSteer, upMin, upBeta);
    }

    static void SteerStatic(KartParams kp, BenchResult r)
    {
        var k = NewKart(kp);
        var flat = new FlatSurface();
        // Negative steering is left, matching the report label. The 800 steps hold the wheel for
        // 0.8 s before the torque and the loads on wheels 2 and 3 are read.
        var ctrl = new KartControls { SteerDeg = -30f };
        for (int i = 0; i < 800; i++) k.Step(Dt, in ctrl, flat);
        r.SteerTorqueStatic30 = k.SteerColumnTorque;
        r.StaticRearLoadInner = k.Wheels[2].Load;
        r.StaticRearLoadOuter = k.Wheels[3].Load;
    }

    /// <summary>
    /// Curva R=25 m a vT constante (piloto: raio + velocidade), aplica `pedal` por até 1,2 s e
    /// mede g e deriva: o quanto o corpo gira a mais do que o normal da curva.
    /// </summary>
    static (float decelG, float betaDeg, bool spun) BrakeInCurve(float pedal, bool abs, KartParams kp, float vT,
        FlatSurface flat)
    {
        var k = NewKart(kp);
        var drv = new CircleDriver(25f);
        // o piloto põe a máquina no círculo: aderência pura, só raio e velocidade sob controle,
        // e o volante aprende o esterço deste kart (como um piloto acha o ponto certo)
        float t = 0, onTarget = 0, feed = 0;
        // Settles only after 2 s in a row within 0.25 m/s of vT and 0.5 m of the radius. Any miss
        // resets the count. After 25 s the braking phase starts anyway.
        while (t < 25f && onTarget < 2f)
        {
            var c = drv.Control(k, kp, vT);
            k.Step(Dt, in c, flat);
            t += Dt;
            onTarget = MathF.Abs(k.ForwardSpeed - vT) < 0.25f && MathF.Abs(drv.RadiusError(k)) < 0.5f ? onTarget + Dt : 0;
            // A first-order filter with rate 4/s, changing by 0.004 of the gap per step. It turns
            // the changing steering commands into the single fixed wheel angle held while braking.
            feed += (c.SteerDeg - feed) * MathF.Min(1f, 4f * Dt);
        }

        // ABS is applied only after circling, so the settling phase is the same for both runs.
        k.AntiLock = abs;
        // Steady cornering already has some body slip. Measuring deviation from beta0 isolates the
        // rotation the braking adds.
        float beta0 = BodySlipDeg(k);
        float v0 = k.ForwardSpeed;
        float maxDev = 0, t2 = 0;
        var ctrl2 = new KartControls { SteerDeg = feed, Brake = pedal };
        // Braking lasts at most 1.2 s, and ends earlier once speed falls to 55% of the entry
        // speed.
        while (t2 < 1.2f && k.ForwardSpeed > 0.55f * v0)
        {
            k.Step(Dt, in ctrl2, flat);
            t2 += Dt;
            float dev = MathF.Abs(BodySlipDeg(k) - beta0);
            maxDev = MathF.Max(maxDev, dev);
            // A change in slip angle over 25°, or a tipped kart, counts as a spin. The test
            // returns at once with the deceleration measured so far.
            if (dev > 25f || k.Up.Y < 0.5f)
                return ((v0 - k.ForwardSpeed) / MathF.Max(0.05f, t2) / MathX.Gravity, maxDev, true);
        }

        // Deceleration is the speed lost over the elapsed time, with time floored at 0.05 s.
        return ((v0 - k.ForwardSpeed) / MathF.Max(0.05f, t2) / MathX.Gravity, maxDev, false);
    }

    sealed class CircleDriver
    {
        public readonly float Radius;
        public readonly Vector3 Center;
        float _integ;

        public CircleDriver(float radius)
        {
            Radius = radius;
            // Placing the center one radius along +X puts the origin, where NewKart places the
            // kart, on the circle.
            Center = new Vector3(radius, 0, 0);
        }

        public float RadiusError(KartPhysics k)
        {
            var off = k.Position - Center;
            off.Y = 0;
            // Positive outside the circle, negative inside it.
            return off.Length() - Radius;
        }

        /// <summary>Direção em malha fechada: mira 3-8 m à frente no círculo e corrige o raio.</summary>
        public KartControls Control(KartPhysics k, KartParams kp, float vTarget)
        {
            var c = new KartControls();
            // posição no círculo (ângulo), mira adiante conforme a velocidade
            var off = k.Position - Center;
            off.Y = 0;
            float rNow = off.Length();
            float theta = MathF.Atan2(off.Z, off.X);
            // The look-ahead distance grows with speed: 10 m/s gives 2.5 + 3 = 5.5 m. It is
            // clamped to between 3 and 8 m.
            float look = MathX.Clamp(2.5f + 0.3f * k.Speed, 3f, 8f);
            // Lowering theta by the arc angle look/R places the target look metres further along
            // the circle.
            float thetaT = theta - look / Radius; // horário
            var target = Center + new Vector3(MathF.Cos(thetaT), 0, MathF.Sin(thetaT)) * Radius;
            // erro em coordenada do kart
            var local = Vector3.Transform(target - k.Position, Quaternion.Conjugate(k.Orientation));
            float ang = MathF.Atan2(local.X, local.Z); // lado: + direita
            float dist = MathF.Max(0.5f, MathF.Sqrt(local.X * local.X + local.Z * local.Z));
            // A pure-pursuit step: the curvature 2·sin(ang)/dist plus 0.02 per metre of radius
            // error, times the wheelbase, gives a road-wheel angle through atan. That angle is
            // then scaled by 1.2.
            float delta = MathF.Atan((2 * MathF.Sin(ang) / dist + (rNow - Radius) * 0.02f) *
                                     kp.Chassis.WheelbaseM) * 1.2f;
            // The road-wheel angle is converted to steering-wheel degrees through the steering
            // ratio, sign-flipped, and clamped to the lock.
            c.SteerDeg = MathX.Clamp(-delta * kp.Steering.Ratio * 57.29578f, -kp.Steering.LockDeg,
                kp.Steering.LockDeg);
            float err = vTarget - k.ForwardSpeed;
            // The integral is clamped to ±2 to limit windup. The driver object lives for the whole
            // test, so the integral carries across skidpad windows.
            _integ = MathX.Clamp(_integ + err * Dt, -2f, 2f);
            // Throttle is a 0.15 feed-forward plus proportional and integral terms.
            c.Throttle = MathX.Clamp01(0.15f + err * 0.8f + _integ * 0.6f);
            // Brakes only when more than 1 m/s too fast, at 0.2 per m/s. For example, 3 m/s over
            // gives a brake of 0.6.
            c.Brake = err < -1f ? MathX.Clamp01(-err * 0.2f) : 0f;
            return c;
        }
    }
}
