/*
 * Carries the consumed volume and the gross and net ACL and ACR costs that
 * FinalAnalysisCalculation turns into economy figures.
 */
namespace Brirelia.ServicesCalculator.DomainService.FinalAnalysis
{
    public class FinalAnalysisParameters
    {
        public decimal VolumeConsummed { get; set; }
        public decimal ServiceCosts { get; set; }
        public decimal ACL_GrossCost { get; set; }
        public decimal ACL_NetCost { get; set; }
        public decimal ACR_GrossCost { get; set; }
        public decimal ACR_NetCost { get; set; }

    }
}
