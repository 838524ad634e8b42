/*
 * Sets up usage-based remuneration: which volume is priced, the price per volume unit, and the
 * floor/ceiling limits applied to the summed value.
 */
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Brirelia.ServicesCalculator.DomainService.ValueObjects.ManagementDeal;

namespace Brirelia.ServicesCalculator.DomainService.ServiceRemunerationCosts
{
    public class RemunerationBasedOnUsage
    {
        public EnergyTypeReference EnergyTypeReference { get; set; }
        public decimal UnitPrice { get; set; }
        public RangeLimits RangeLimits { get; set; }
    }
}
