/*
 * Holds the outputs of an ACR cost calculation: one ACR_ItemCalculation per cost item, most split
 * into a peak and an off-peak entry, then single entries for extra entries, generator costs and
 * adjusted taxes. Credits use the simpler CalculationResult type, and the subtotal and total use
 * ACR_ItemCalculationTotal. No property has an initializer, so every result stays null until
 * assigned.
 */
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Brirelia.ServicesCalculator.DomainService.ValueObjects.ACR;

namespace Brirelia.ServicesCalculator.DomainService.AcrCosts
{
    public class AcrCostsCalculationResults
    {
        public ACR_ItemCalculation Energy_Peak { get; set; }
        public ACR_ItemCalculation Energy_OffPeak { get; set; }
        public ACR_ItemCalculation TUSDThread_Peak { get; set; }
        public ACR_ItemCalculation TUSDThread_OffPeak { get; set; }
        public ACR_ItemCalculation TUSDCharges_Peak { get; set; }
        public ACR_ItemCalculation TUSDCharges_OffPeak { get; set; }
        public ACR_ItemCalculation TUSDThread_Penalities_Peak { get; set; }
        public ACR_ItemCalculation TUSDThread_Penalities_OffPeak { get; set; }
        public ACR_ItemCalculation ReactiveEnergy_Peak { get; set; }
        public ACR_ItemCalculation ReactiveEnergy_OffPeak { get; set; }
        public ACR_ItemCalculation ReactiveDemand_Peak { get; set; }
        public ACR_ItemCalculation ReactiveDemand_OffPeak { get; set; }
        public ACR_ItemCalculation FareFlag_Peak { get; set; }
        public ACR_ItemCalculation FareFlag_OffPeak { get; set; }
        public ACR_ItemCalculation ExtraEntries { get; set; }
        public ACR_ItemCalculation GeneratorCosts { get; set; }
        public ACR_ItemCalculation AdjustedTaxes { get; set; }
        /// <summary>
        /// The ICMS, PIS/COFINS base, PIS/COFINS and total credits are single values with no peak
        /// or off-peak split.
        /// </summary>
        public CalculationResult IcmsCredit { get; set; }
        public CalculationResult PisCofinsBaseCalcCredit { get; set; }
        public CalculationResult PisCofinsCredit { get; set; }
        public CalculationResult TotalCredits { get; set; }
        public ACR_ItemCalculationTotal SubTotal { get; set; }
        public ACR_ItemCalculationTotal Total { get; set; }
        /// <summary>
        /// The aliquots are nullable decimals, so they stay null when nothing sets them.
        /// </summary>
        public decimal? IcmsAliquot { get; set; }
        public decimal? PisCofinsAliquot { get; set; }
    }
}
