/*
 * Carries the inputs of the fare base calculation. These are the date to calculate, a list of
 * tariff periods with validity dates, prevision entries, and optional fiscal benefit percentages
 * for the TE, TUSD charges and TUSD thread components. Each period holds tariffs per component,
 * reactive energy tariffs, demand penalties, covid and water shortage tariffs, and a discount
 * matching each of them. Both lists start empty, so callers can add entries without creating the
 * lists.
 */
using System;
using System.Collections.Generic;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.FareBase
{
    public class FareBaseCalculationParameters
    {
        public DateTime PeriodToCalc { get; set; }

        /// <summary>
        /// This is a public field, not a property like FarePrevisions; it starts as an empty list
        /// and can be replaced directly.
        /// </summary>
        public List<Period> periods = new List<Period>();

        public List<FarePrevision> FarePrevisions { get; set; } = new List<FarePrevision>();

        /// <summary>
        /// Null means no fiscal benefit percentage was given for that component; TUSD Apr has no
        /// such percentage.
        /// </summary>
        public decimal? FiscalBenefitTEPercentage { get; set; }
        public decimal? FiscalBenefitTUSDChargesPercentage { get; set; }
        public decimal? FiscalBenefitTUSDThreadPercentage { get; set; }

        /// <summary>
        /// One set of tariffs valid from StartDate to EndDate, with peak and off-peak values for
        /// each component that has both.
        /// </summary>
        public class Period
        {
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }

            public decimal TEPeak { get; set; }
            public decimal TEOffPeak { get; set; }

            public decimal TUSDChargesPeak { get; set; }
            public decimal TUSDChargesOffPeak { get; set; }
            public decimal TUSDThreadPeak { get; set; }
            public decimal TUSDThreadOffPeak { get; set; }
            public decimal TUSDAprPeak { get; set; }
            public decimal TUSDAprOffPeak { get; set; }

            public decimal SurplusReactiveEnergyTariff { get; set; } //ERE
            public decimal SurplusDemandReactiveEnergyTariff { get; set; } //ERN

            /// <summary>
            /// Each demand penalty is a decimal value paired with an integer unit, one pair for
            /// peak and one for off-peak.
            /// </summary>
            public decimal DemandPenaltiesPeakValue { get; set; }
            public int DemandPenaltiesPeakUnit { get; set; }
            public int DemandPenaltiesOffPeakUnit { get; set; }
            public decimal DemandPenaltiesOffPeakValue { get; set; }

            public decimal CovidTariff { get; set; }
            public decimal WaterShortageTariff { get; set; }

            /// <summary>
            /// Discounts mirror the tariffs above one by one, except that TUSD Apr has a single
            /// discount shared by peak and off-peak.
            /// </summary>
            public decimal TEPeakDiscount { get; set; }
            public decimal TEOffPeakDiscount { get; set; }
            public decimal TUSDChargesPeakDiscount { get; set; }
            public decimal TUSDChargesOffPeakDiscount { get; set; }
            public decimal TUSDThreadPeakDiscount { get; set; }
            public decimal TUSDThreadOffPeakDiscount { get; set; }
            public decimal TUSDAprDiscount { get; set; }            
            public decimal SurplusReactiveEnergyTariffDiscount { get; set; } //ERE
            public decimal SurplusDemandEnergyTariffDiscount { get; set; } //ERN
            public decimal CovidTariffDiscount { get; set; }
            public decimal WaterShortageTariffDiscount { get; set; }

            /// <summary>
            /// A public field that stays false unless set, flagging the period as a prevision.
            /// </summary>
            public bool IsPrevision = false;
        }
    }
}
