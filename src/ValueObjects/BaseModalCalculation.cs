/*
 * Holds the settings shared by both modal calculation types: one tax configuration per charge
 * kind, and string-coded mode switches read through CalculationModeItem predicates. Every property
 * starts with its own fresh instance. A consumer can call a predicate on any of them without a
 * null check. Two calculations never share a configuration object unless a caller assigns the same
 * one to both.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class BaseModalCalculation
    {
        public TaxApplianceConfiguration TusdThreadTaxConfiguration { get; set; } = new TaxApplianceConfiguration();
        public TaxApplianceConfiguration TusdChargesTaxConfiguration { get; set; } = new TaxApplianceConfiguration();
        public TaxApplianceConfiguration EnergyTaxConfiguration { get; set; } = new TaxApplianceConfiguration();
        public TaxApplianceConfiguration FareFlagTaxConfiguration { get; set; } = new TaxApplianceConfiguration();
        public TaxApplianceConfiguration ReactiveTaxConfiguration { get; set; } = new TaxApplianceConfiguration();
        public TaxApplianceConfiguration CovidTaxConfiguration { get; set; }  = new TaxApplianceConfiguration();
        public TaxApplianceConfiguration WaterShortageTaxConfiguration { get; set; } = new TaxApplianceConfiguration();
        /// <summary>
        /// A switch left at its default holds an empty reference, so a caller must assign an item
        /// carrying a real option label before any named option can match.
        /// </summary>
        public CalculationModeItem CalculateReactives { get; set; } = new CalculationModeItem("");
        public CalculationModeItem DemandToBill { get; set; } = new CalculationModeItem("");
        public CalculationModeItem DemandToIcms { get; set; } = new CalculationModeItem("");
        public CalculationModeItem DemandToPisCofins { get; set; } = new CalculationModeItem("");
        /// <summary>
        /// These two are independent switches, so both may be set at once. ACL_ModalCalculation
        /// adds separate contract-specific versions of each.
        /// </summary>
        public CalculationModeItem HasPisCofinsOverIcms { get; set; } = new CalculationModeItem("");
        public CalculationModeItem HasIcmsOverPisCofins { get; set; } = new CalculationModeItem("");
        public CalculationModeItem IncludePisCofinsValueInICMSBaseCalc { get; set; } = new CalculationModeItem("");
        public CalculationModeItem HasCovidTariff { get; set; } = new CalculationModeItem("");
        public CalculationModeItem CovidTariffIcms { get; set; } = new CalculationModeItem("");
        public CalculationModeItem CovidTariffPisCofins { get; set; } = new CalculationModeItem("");
        public CalculationModeItem HasWaterShortageTariff { get; set; } = new CalculationModeItem("");
        public CalculationModeItem WaterShortageTariffIcms { get; set; } = new CalculationModeItem("");
        public CalculationModeItem WaterShortageTariffPisCofins { get; set; } = new CalculationModeItem("");
    }
}
