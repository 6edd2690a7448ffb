using System.Text.Json;

namespace TelreDex.Core.Physics;

/// <summary>
/// Kart setup read by the physics, the bench and the racing line. The defaults describe one
/// plausible sprint kart (125 cc with a centrifugal clutch and a rear brake).
/// </summary>
public sealed class KartParams
{
    /// <summary>Options for the kart and track JSON files (and the deep copy in <see cref="Clone"/>).</summary>
    public static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string Name { get; set; } = "Kart padrão";
    /// <summary>Engine turns per rear axle turn.</summary>
    public float GearRatio { get; set; } = 6.5f;
    public ChassisParams Chassis { get; set; } = new();
    public SteeringParams Steering { get; set; } = new();
    public BrakeParams Brakes { get; set; } = new();
    public EngineParams Engine { get; set; } = new();
    public DrivetrainParams Drivetrain { get; set; } = new();
    public AeroParams Aero { get; set; } = new();
    public TireParams FrontTires { get; set; } = new() { RadiusM = 0.127f, NominalLoadN = 330f, InertiaKgM2 = 0.015f };
    public TireParams RearTires { get; set; } = new() { RadiusM = 0.14f, NominalLoadN = 455f, InertiaKgM2 = 0.03f, PeakSlipAngleDeg = 5f };

    /// <summary>Speed (m/s) at the rev limiter through the gear ratio and the rear tyre radius.</summary>
    public float TopSpeedAtLimiter => Engine.RevLimitRpm * MathX.RpmToRadS / GearRatio * RearTires.RadiusM;

    /// <summary>Deep copy through the JSON form, so no part is shared with the original.</summary>
    public KartParams Clone() =>
        JsonSerializer.Deserialize<KartParams>(JsonSerializer.Serialize(this, JsonOptions), JsonOptions)!;
}

public sealed class ChassisParams
{
    public float MassKg { get; set; } = 160f;                 // kart + driver
    public float InertiaPitchKgM2 { get; set; } = 30f;
    public float InertiaYawKgM2 { get; set; } = 35f;
    public float InertiaRollKgM2 { get; set; } = 12f;
    public float FrontWeightPercent { get; set; } = 42f;
    public float WheelbaseM { get; set; } = 1.05f;
    public float CgHeightM { get; set; } = 0.28f;
    public float FrontTrackM { get; set; } = 1.10f;
    public float RearTrackM { get; set; } = 1.40f;
    /// <summary>Rear track at which <see cref="RearAxleFlexMmPerKn"/> was measured.</summary>
    public float RearAxleRefTrackM { get; set; } = 1.20f;
    /// <summary>Lift of a rear wheel per kN on the other one, mm (0 = rigid axle).</summary>
    public float RearAxleFlexMmPerKn { get; set; } = 2f;
    public float FrontCornerStiffness { get; set; } = 30000f;  // N/m
    public float RearCornerStiffness { get; set; } = 30000f;   // N/m
    public float FrontCornerDamping { get; set; } = 1200f;     // N·s/m
    public float RearCornerDamping { get; set; } = 1500f;      // N·s/m
    /// <summary>Frame torsion stiffness (0 = rigid frame).</summary>
    public float FrameTorsionNmPerDeg { get; set; } = 200f;
    public float FrameFrontMassPercent { get; set; } = 30f;
    public float BodyLengthM { get; set; } = 1.85f;
    public float BodyWidthM { get; set; } = 1.40f;
}

public sealed class SteeringParams
{
    /// <summary>Steering-wheel angle per road-wheel angle.</summary>
    public float Ratio { get; set; } = 2.5f;
    /// <summary>Steering-wheel lock, degrees each way.</summary>
    public float LockDeg { get; set; } = 80f;
    public float AckermannPercent { get; set; } = 60f;
    public float ScrubRadiusM { get; set; } = 0.03f;
    /// <summary>Front track at which <see cref="ScrubRadiusM"/> holds (0 = scrub does not follow the track).</summary>
    public float ScrubRefTrackM { get; set; } = 1.10f;
    public float CasterTrailM { get; set; } = 0.025f;
    public float CasterDeg { get; set; } = 12f;
    public float KingpinInclinationDeg { get; set; } = 8f;
}

public sealed class BrakeParams
{
    public float FrontMaxTorqueNm { get; set; }                // no front brakes
    public float RearMaxTorqueNm { get; set; } = 350f;
    public float PedalDeadzone { get; set; } = 0.1f;
    public float PedalGamma { get; set; } = 2f;
    public float BuildUpTimeS { get; set; } = 0.08f;
    public float ReleaseTimeS { get; set; } = 0.05f;
}

public sealed class EngineParams
{
    public float IdleRpm { get; set; } = 2500f;
    public float RevLimitRpm { get; set; } = 14000f;
    public float LimiterHysteresisRpm { get; set; } = 200f;
    public float[] TorqueCurveRpm { get; set; } = { 2000f, 4000f, 6000f, 8000f, 10000f, 11500f, 13000f, 14500f };
    public float[] TorqueCurveNm { get; set; } = { 7f, 11f, 14f, 17f, 19f, 19.5f, 18f, 14f };
    public float TorqueScale { get; set; } = 1f;
    public float FrictionNm { get; set; } = 1f;
    public float FrictionNmPerKrpm { get; set; } = 0.15f;
    public float InertiaKgM2 { get; set; } = 0.005f;
}

public sealed class DrivetrainParams
{
    public float ChainEfficiency { get; set; } = 0.95f;
    public float ClutchEngageRpm { get; set; } = 3000f;
    public float ClutchLockRpm { get; set; } = 5000f;
    public float ClutchMaxTorqueNm { get; set; } = 40f;
    /// <summary>Engine-to-axle slip speed (rad/s, at the engine) at which the clutch passes 76 % of its capacity.</summary>
    public float ClutchSlipRefRadS { get; set; } = 2f;
    public float AxleInertiaKgM2 { get; set; } = 0.05f;
}

public sealed class AeroParams
{
    public float AirDensity { get; set; } = 1.2f;   // kg/m³
    public float CdA { get; set; } = 0.8f;          // m²
}

public sealed class TireParams
{
    public float MuLateral { get; set; } = 1.6f;
    public float MuLongitudinal { get; set; } = 1.45f;
    public float LoadSensitivity { get; set; } = 0.15f;
    public float NominalLoadN { get; set; } = 400f;
    public float PeakSlipAngleDeg { get; set; } = 6f;
    public float PeakSlipRatio { get; set; } = 0.1f;
    public float ShapeC { get; set; } = 1.5f;
    public float ShapeE { get; set; } = 0.2f;
    public float RadiusM { get; set; } = 0.14f;
    public float InertiaKgM2 { get; set; } = 0.03f;
    public float RollingResistance { get; set; } = 0.015f;
    public float RelaxationLengthM { get; set; } = 0.15f;
    public float PneumaticTrailM { get; set; } = 0.015f;
}
