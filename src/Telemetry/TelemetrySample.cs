/*
 * Holds one telemetry sample as plain float fields and flattens it to or from a span of floats,
 * where index i holds the column named Columns[i]. LapRecording writes and parses CSV rows through
 * WriteValues and FromValues, so adding or moving a field means changing Columns and both index
 * maps together.
 */
namespace TelreDex.Core.Telemetry;

/// <summary>
/// Uma amostra de telemetria. As unidades seguem os nomes das colunas em <see cref="Columns"/>.
/// </summary>
public struct TelemetrySample
{
    /// <summary>
    /// T is the key SampleAtTime interpolates on, and Dist is the key TimeAtDistance searches;
    /// neither may decrease across a recording's samples, or the binary search in Bracket picks the
    /// wrong pair.
    /// </summary>
    public float T;
    public float Dist;
    public float X, Y, Z;
    public float Yaw;
    public float Speed;
    public float Rpm;
    public float Throttle, Brake, SteerDeg;
    public float GLat, GLong;
    public float YawRate;
    public float SlipAngleF, SlipAngleR, SlipRatioR;
    public float LoadFL, LoadFR, LoadRL, LoadRR;
    public float Ffb;
    public float Lateral;
    public float Surface;
    /// <summary>Aderência por roda.</summary>
    public float GripFL, GripFR, GripRL, GripRR;

    /// <summary>Ordem das colunas do CSV.</summary>
    public static readonly string[] Columns =
    {
        "t", "dist", "x", "y", "z", "yaw", "speed_kmh", "rpm",
        "throttle", "brake", "steer_deg", "glat", "glong", "yaw_rate_dps",
        "slip_f_deg", "slip_r_deg", "slip_ratio_r_pct",
        "load_fl", "load_fr", "load_rl", "load_rr", "ffb", "lateral_m", "surface",
        "grip_fl", "grip_fr", "grip_rl", "grip_rr",
    };

    /// <summary>
    /// Writes each field at its column index. The span must hold at least Columns.Length (28)
    /// floats or the indexing throws, and any extra slots are left untouched.
    /// </summary>
    public void WriteValues(Span<float> v)
    {
        v[0] = T; v[1] = Dist; v[2] = X; v[3] = Y; v[4] = Z; v[5] = Yaw;
        v[6] = Speed; v[7] = Rpm; v[8] = Throttle; v[9] = Brake; v[10] = SteerDeg;
        v[11] = GLat; v[12] = GLong; v[13] = YawRate;
        v[14] = SlipAngleF; v[15] = SlipAngleR; v[16] = SlipRatioR;
        v[17] = LoadFL; v[18] = LoadFR; v[19] = LoadRL; v[20] = LoadRR;
        v[21] = Ffb; v[22] = Lateral; v[23] = Surface;
        v[24] = GripFL; v[25] = GripFR; v[26] = GripRL; v[27] = GripRR;
    }

    /// <summary>Lê valores na ordem de <see cref="Columns"/>.</summary>
    public static TelemetrySample FromValues(ReadOnlySpan<float> v) => new()
    {
        T = v[0], Dist = v[1], X = v[2], Y = v[3], Z = v[4], Yaw = v[5],
        Speed = v[6], Rpm = v[7], Throttle = v[8], Brake = v[9], SteerDeg = v[10],
        GLat = v[11], GLong = v[12], YawRate = v[13],
        SlipAngleF = v[14], SlipAngleR = v[15], SlipRatioR = v[16],
        LoadFL = v[17], LoadFR = v[18], LoadRL = v[19], LoadRR = v[20],
        Ffb = v[21], Lateral = v[22], Surface = v[23],
        GripFL = v[24], GripFR = v[25], GripRL = v[26], GripRR = v[27]
    };
}
