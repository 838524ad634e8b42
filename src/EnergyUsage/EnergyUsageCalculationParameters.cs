/*
 * Carries the peak and off-peak inputs for demand overtaking and the load factor: measured and
 * contracted demand, optional tolerances, hours, consumption, the tariff modality and the TUSD
 * demand test. The modality and the test start as new instances, so they are not null unless a
 * caller assigns null.
 */
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.EnergyUsage
{
    public class EnergyUsageCalculationParameters
    {
        public decimal PeakDemand { get; set; }
        public decimal OffPeakDemand { get; set; }
        public decimal ContractedPeakDemand { get; set; }
        public decimal ContractedOffPeakDemand { get; set; }
        /// <summary>
        /// Tolerances are fractions multiplied by contracted demand, so 0.05 allows 5% over
        /// contract; null means no tolerance.
        /// </summary>
        public decimal? PeakPercentageTolerance { get; set; }
        public decimal? OffPeakPercentageTolerance { get; set; }
        /// <summary>
        /// Hours and consumption feed only the load factor, which is 0 whenever the contracted
        /// demand of that period is zero.
        /// </summary>
        public decimal PeakHours { get; set; }
        public decimal OffPeakHours { get; set; }
        public decimal PeakConsumption { get; set; }
        public decimal OffPeakConsumption { get; set; }
        public TariffModality ACL_TariffModality { get; set; } = new TariffModality("");
        public TusdThreadDemandTest TusdThreadDemandTest { get; set; } = new TusdThreadDemandTest();
    }
}
