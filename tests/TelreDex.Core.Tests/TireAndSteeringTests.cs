/*
 * Checks the tire force model and the steering linkage. TireModel.Forces is probed at the peak
 * slip angle, at half and double that angle, at pure longitudinal slip, with combined slip, and at
 * zero load. SteeringGeometry is checked to reproduce the configured Ackermann percentage, and to
 * give mirrored left and right wheel angles.
 */
using TelreDex.Core.Physics;

namespace TelreDex.Core.Tests;

public class TireAndSteeringTests
{
    [Fact]
    public void TireForcePeaksAtThePeakSlipAndOpposesSlip()
    {
        var p = new TireParams();
        var tm = new TireModel(p);
        float fz = p.NominalLoadN, tanPeak = MathF.Tan(p.PeakSlipAngleDeg * MathX.Deg2Rad);

        tm.Forces(0f, tanPeak, fz, 1f, out float fx, out float fy, out float s);
        Assert.Equal(0f, fx);
        // At the peak slip angle, nominal load and a scale of 1, the lateral force is the full
        // lateral mu times the load. It opposes the slip, hence the minus sign.
        Assert.Equal(-p.MuLateral * fz, fy, 1);
        Assert.Equal(1f, s, 4);
        tm.Forces(0f, 0.5f * tanPeak, fz, 1f, out _, out float fyHalf, out _);
        tm.Forces(0f, 2f * tanPeak, fz, 1f, out _, out float fyDouble, out _);
        Assert.True(MathF.Abs(fyHalf) < MathF.Abs(fy) && MathF.Abs(fyDouble) < MathF.Abs(fy));

        tm.Forces(p.PeakSlipRatio, 0f, fz, 0.5f, out fx, out _, out _);
        // The fourth argument scales the force, so 0.5 at the peak slip ratio gives half of mu
        // times the load.
        Assert.Equal(0.5f * p.MuLongitudinal * fz, fx, 1);
        // Combined slip on the friction circle shares the peak between the axes.
        tm.Forces(p.PeakSlipRatio, tanPeak, fz, 1f, out fx, out fy, out _);
        // With both slips at their peaks the normalized slip is √2. The longitudinal force then
        // gets a √0.5 share, scaled by the shape function at √2.
        Assert.Equal(p.MuLongitudinal * fz * MathF.Sqrt(0.5f) * tm.Shape(MathF.Sqrt(2f)), fx, 1);

        tm.Forces(0.1f, 0.1f, 0f, 1f, out fx, out fy, out _);
        Assert.Equal((0f, 0f), (fx, fy));
        Assert.Equal(1f - p.LoadSensitivity, tm.LoadFactor(2f * fz), 4);
    }

    [Fact]
    public void SteeringTurnsTheInnerWheelMoreAtTheSetAckermann()
    {
        var p = new KartParams();
        float beta = SteeringGeometry.ArmAngle(p);
        Assert.Equal(p.Steering.AckermannPercent,
            SteeringGeometry.AckermannAt(beta, p.Steering.Ratio, p.Chassis.WheelbaseM, p.Chassis.FrontTrackM, SteeringGeometry.RefWheelDeg), 0);

        var (inner, outer) = SteeringGeometry.WheelAngles(0.5f, p.Steering.Ratio, beta);
        Assert.True(inner > outer && outer > 0f);
        // The mean of the inner and outer wheel angles matches the wheel input divided by the
        // steering ratio.
        Assert.Equal(0.5f / p.Steering.Ratio, 0.5f * (inner + outer), 2);
        var (left, right) = SteeringGeometry.WheelAngles(-0.5f, p.Steering.Ratio, beta);
        Assert.Equal((-outer, -inner), (left, right));
    }
}
