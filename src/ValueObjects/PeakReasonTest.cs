namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    /// <summary>
    /// Reason for a demand test, by the codes that PeakReasonTestReference and
    /// OffPeakReasonTestReference check.
    /// </summary>
    public enum PeakReasonTest
    {
        NoTest = 1,
        StartEnergySupply = 2,
        ChangeGroupA = 3,
        FramingModalityBlue = 4,
        IncreaseGreaterThanFivePercent = 5
    }
}
