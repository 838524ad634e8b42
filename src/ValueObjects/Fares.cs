/*
 * Holds the unit prices an item calculation applies: TE and TUSD prices split into peak and
 * off-peak, reactive demand and energy prices, optional prices without fiscal benefit, and a
 * discount per price.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class Fares
    {
        /// <summary>
        /// Base prices start at zero, so an unset price reads as zero.
        /// </summary>
        public decimal TE_Peak { get; set; } = decimal.Zero;
        public decimal TE_OffPeak { get; set; } = decimal.Zero;
        public decimal TUSDThread_Peak { get; set; } = decimal.Zero;
        public decimal TUSDThread_OffPeak { get; set; } = decimal.Zero;
        public decimal TUSDThreadPenalities_Peak { get; set; } = decimal.Zero;
        public decimal TUSDThreadPenalities_OffPeak { get; set; } = decimal.Zero;
        public decimal TUSDCharges_Peak { get; set; } = decimal.Zero;
        public decimal TUSDCharges_OffPeak { get; set; } = decimal.Zero;
        public decimal ReactiveDemand { get; set; } = decimal.Zero;
        public decimal ReactiveEnergy { get; set; } = decimal.Zero;

        /// <summary>
        /// These stay null unless set, so callers can tell an absent no-benefit price from one set
        /// to zero. Only TE, TUSD thread and TUSD charges have such a counterpart.
        /// </summary>
        public decimal? TE_Peak_WithNoFiscalBenefit { get; set; }
        public decimal? TE_OffPeak_WithNoFiscalBenefit { get; set; }
        public decimal? TUSDThread_Peak_WithNoFiscalBenefit { get; set; }
        public decimal? TUSDThread_OffPeak_WithNoFiscalBenefit { get; set; }
        public decimal? TUSDCharges_Peak_WithNoFiscalBenefit { get; set; }
        public decimal? TUSDCharges_OffPeak_WithNoFiscalBenefit { get; set; }

        /// <summary>
        /// The discounts have no initializer but, as non-nullable decimals, also start at zero.
        /// </summary>
        public decimal TEPeakDiscount { get; set; }
        public decimal TEOffPeakDiscount { get; set; }
        public decimal TUSDChargesPeakDiscount { get; set; }
        public decimal TUSDChargesOffPeakDiscount { get; set; }
        public decimal TUSDThreadPeakDiscount { get; set; }
        public decimal TUSDThreadOffPeakDiscount { get; set; }
        public decimal SurplusReactiveEnergyTariffDiscount { get; set; }
        public decimal SurplusDemandEnergyTariffDiscount { get; set; }
    }
}
