/*
 * Groups the tax settings: the ICMS and PisCofins configuration, how PisCofins and ICMS relate to
 * each other, and which fiscal benefits and reductions enter each calculation base. No defaults
 * are set, so every property is null until assigned.
 */
using Brirelia.ServicesCalculator.DomainService.Shared;
using Brirelia.ServicesCalculator.Domain.Core.BaseClass;
using Brirelia.ServicesCalculator.Domain.Core.Exceptions;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class TaxesAppliance
    {
        public TaxApplianceConfiguration TaxApplianceConfiguration { get; set; }

        public PisCofinsOverIcms HasPisCofinsOverIcms { get; set; }

        public IcmsOverPisCofins HasIcmsOverPisCofins { get; set; }

        public CalculationModeItem IncludePisCofinsValueInICMSBaseCalcType { get; set; }
        public CalculationModeItem ConsiderBenefitFiscalInIcmsBaseCalc { get; set; }
        public CalculationModeItem ConsiderBenefitFiscalInPisCofinsBaseCalc { get; set; }
        public CalculationModeItem ConsiderReductionPercentageInIcmsBaseCalc { get; set; }
    }
}
