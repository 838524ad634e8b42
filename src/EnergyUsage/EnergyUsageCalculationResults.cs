/*
 * Holds the demand overtaking and load factor results for peak and off-peak; for any modality
 * other than blue, the peak overtaking is a single zero step.
 */
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.EnergyUsage
{
    public class EnergyUsageCalculationResults
    {
        public CalculationResult OvertakingDemandAmmountPeak { get; set; }
        public CalculationResult OvertakingDemandAmmountOffPeak { get; set; }
        public CalculationResult ChargeFactorPeak { get; set; }
        public CalculationResult ChargeFactorOffPeak { get; set; }
    }
}
