namespace PanelManager.Sim;

/// <summary>
/// Plain telemetry for one X-Plane "frame".
/// Angles are degrees, speeds knots, altitude feet, pressure inHg.
/// </summary>
public struct XPlaneFlightData
{
    public double AirspeedKnots;
    public double PitchDegrees;
    public double BankDegrees;
    public double AltitudeFeet;
    public double TurnRateDegPerSec;
    public double SlipDegrees;
    public double HeadingDegrees;
    public double VerticalSpeedFpm;
    public double BaroInHg;

    // The real instrument knobs.
    public double HeadingBugDegrees;
    public double HorizonAdjustDegrees;
    /// <summary>
    /// False means the knob fields hold no read values and should not be used as readings.
    /// </summary>
    public bool HasKnobData;
}
