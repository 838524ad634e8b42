/*
 * Holds extra tax configurations and calculation-mode switches on top of the shared modal
 * settings.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class ACL_ModalCalculation : BaseModalCalculation
    {
        /// <summary>
        /// None of these properties has an initializer, so each is null until a caller sets it. The
        /// inherited ones start with fresh instances. Code that reads a mode declared here must
        /// make sure it was assigned first.
        /// </summary>
        public TaxApplianceConfiguration ChargeConnectionTaxConfiguration { get; set; }
        public TaxApplianceConfiguration TusdDiscountTaxConfiguration { get; set; }
        public TaxApplianceConfiguration DemandContractedDiferenceTaxConfiguration { get; set; }
        public CalculationModeItem HasPisCofinsOverIcms_ACLContracts { get; set; }
        public CalculationModeItem HasPisCofinsOverIcmsDevec { get; set; }
        public CalculationModeItem HasIcmsOverPisCofins_ACLContracts { get; set; }
        public CalculationModeItem IcmsCessionMehod { get; set; }
        public CalculationModeItem HightLightPisCofins { get; set; }
        public CalculationModeItem IcmsWithBenefitFiscal { get; set; }
        public CalculationModeItem PisCofinsWithBenefitFiscal { get; set; }
        public CalculationModeItem TusdHfpToCalculateTusdHpConfiguration { get; set; }
        public CalculationModeItem ApplyDiscountToTusdIcmsBaseValues { get; set; }
        public CalculationModeItem IcmsBaseCalcWithReductionPercentage { get; set; }
        
    }
}
