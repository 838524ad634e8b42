/*
 * Gathers the inputs of an ACR cost calculation in one settable object. Every object-typed
 * property starts as a new default instance, so a fresh instance has no null members of those
 * types until a caller assigns null; only the nullable decimal and bool properties start out null.
 */
using System.Collections.Generic;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.AcrCosts
{
    public class AcrCostsCalculationParameters
    {
        public ACR_ModalCalculation ACR_ModalCalculation { get; set; } = new ACR_ModalCalculation();

        public TariffModality ACR_TariffModality { get; set; } = new TariffModality("");
        public ACR_Ammount Ammount { get; set; } = new ACR_Ammount();
        public TusdThreadContracted TusdThreadContracted { get; set; } = new TusdThreadContracted();
        public decimal? IndustrializationPercentage { get; set; }

        public Taxes Taxes { get; set; } = new Taxes();
        /// <summary>
        /// Both credit flags are nullable, so leaving one unset stays distinguishable from setting
        /// it to false.
        /// </summary>
        public bool? IncludeIcmsCredit { get; set; }
        public bool? IncludePisCofinsCredit { get; set; }
        public ACR_Fares Fares { get; set; } = new ACR_Fares();
        public List<ExtraEntry> ExtraEntries { get; set; } = new List<ExtraEntry>();
        public GeneratorCalculation GeneratorCalculation { get; set; } = new GeneratorCalculation();

        public TusdThreadDemandTest TusdThreadDemandTest { get; set; } = new TusdThreadDemandTest();
    }
}
