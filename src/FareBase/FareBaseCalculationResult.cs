/*
 * Holds the outputs of the fare base calculation: one CalculationResult per tariff component for
 * peak and off-peak, plus reactive energy and demand, TUSD thread penalties, and the covid and
 * water shortage tariffs. There is also a discount result matching each of these. The
 * _WithoutFiscalBenefit entries cover exactly the three components that have fiscal benefit
 * percentages in the parameters. Every property starts null, and the empty constructor assigns
 * none of them.
 */
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.FareBase
{
    public class FareBaseCalculationResult
    {
        public CalculationResult TEPeak { get; set; }
        public CalculationResult TEOffPeak { get; set; }

        public CalculationResult TUSDThreadPeak { get; set; }
        public CalculationResult TUSDThreadOffPeak { get; set; }

        public CalculationResult TUSDChargesPeak { get; set; }
        public CalculationResult TUSDChargesOffPeak { get; set; }

        public CalculationResult TUSDAprPeak { get; set; }
        public CalculationResult TUSDAprOffPeak { get; set; }

        public CalculationResult ReactiveEnergy { get; set; }
        public CalculationResult ReactiveDemand { get; set; }

        /// <summary>
        /// Penalty results exist only for the TUSD thread component.
        /// </summary>
        public CalculationResult TUSDThreadPeakPenalties { get; set; }
        public CalculationResult TUSDThreadOffPeakPenalties { get; set; }

        //Fpara memoria de calculo
        public CalculationResult TEPeak_WithoutFiscalBenefit { get; set; }
        public CalculationResult TEOffPeak_WithoutFiscalBenefit { get; set; }
        public CalculationResult TUSDThreadPeak_WithoutFiscalBenefit { get; set; }
        public CalculationResult TUSDThreadOffPeak_WithoutFiscalBenefit { get; set; }
        public CalculationResult TUSDChargesPeak_WithoutFiscalBenefit { get; set; }
        public CalculationResult TUSDChargesOffPeak_WithoutFiscalBenefit { get; set; }

        /// <summary>
        /// Covid and water shortage have no peak or off-peak split, matching the single values in
        /// each input period.
        /// </summary>
        public CalculationResult CovidTariff { get; set; }
        public CalculationResult WaterShortageTariff { get; set; }

        /// <summary>
        /// Discount results mirror the results above one by one. TUSD Apr has separate peak and
        /// off-peak entries here, while each input period carries a single TUSD Apr discount.
        /// </summary>
        public CalculationResult TEPeakDiscount { get; set; }
        public CalculationResult TEOffPeakDiscount { get; set; }
        public CalculationResult TUSDThreadPeakDiscount { get; set; }
        public CalculationResult TUSDThreadOffPeakDiscount { get; set; }
        public CalculationResult TUSDChargesPeakDiscount { get; set; }
        public CalculationResult TUSDChargesOffPeakDiscount { get; set; }
        public CalculationResult TUSDAprPeakDiscount { get; set; }
        public CalculationResult TUSDAprOffPeakDiscount { get; set; }
        public CalculationResult ReactiveEnergyDiscount { get; set; }
        public CalculationResult ReactiveDemandDiscount { get; set; }
        public CalculationResult CovidTariffDiscount { get; set; }
        public CalculationResult WaterShortageTariffDiscount { get; set; }
        public FareBaseCalculationResult()
        {
        }
    }
}
