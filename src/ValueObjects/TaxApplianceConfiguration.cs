/*
 * Pairs two CalculationModeItem settings, HasIcms and HasPisCofins. The parameterless constructor
 * builds both from an empty string, so neither property starts null. The other constructor passes
 * the given strings straight through.
 */
using Brirelia.ServicesCalculator.DomainService.Shared;
using Brirelia.ServicesCalculator.Domain.Core.BaseClass;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class TaxApplianceConfiguration
    {
        public CalculationModeItem HasIcms { get; set; }
        public CalculationModeItem HasPisCofins { get; set; }

        public TaxApplianceConfiguration()
        {
            this.HasIcms = new CalculationModeItem("");
            this.HasPisCofins = new CalculationModeItem("");
        }

        public TaxApplianceConfiguration(string hasIcms, string hasPisCofins)
        {
            this.HasIcms = new CalculationModeItem(hasIcms);
            this.HasPisCofins = new CalculationModeItem(hasPisCofins);
        }
    }
}
