/*
 * Checks how FareBaseCalculation blends tariff periods into the fares of one month. Each test
 * builds FareBaseCalculationParameters with PeriodToCalc and a list of periods, calls Calculate
 * once and reads the Result of each fare. The cases cover a month split between two periods, a
 * month past the last period that takes its values from FarePrevisions, a last period ending on a
 * leap day, and a null period list.
 */
using System;
using System.Collections.Generic;
using Brirelia.ServicesCalculator.DomainService.FareBase;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Xunit;
using Period = Brirelia.ServicesCalculator.DomainService.FareBase.FareBaseCalculationParameters.Period;

namespace Brirelia.ServicesCalculator.DomainService.Tests
{
    public class FareBaseCalculationTests
    {
        [Fact]
        public void Calculate_MonthSpanningTwoPeriods_TakesEachInProportionToItsDays()
        {
            // Each period covers 15 of April's 30 days, so every expected value is the plain mean
            // of the two periods' values.
            var parameters = new FareBaseCalculationParameters
            {
                // April has 30 days: the 1st to the 15th fall in the first period, the rest in the second.
                PeriodToCalc = new DateTime(2024, 4, 1),
                FiscalBenefitTEPercentage = 0.1m,
                periods = new List<Period>
                {
                    new Period
                    {
                        StartDate = new DateTime(2023, 4, 16), EndDate = new DateTime(2024, 4, 15),
                        TEPeak = 100m, TEPeakDiscount = 0.1m, TUSDThreadPeak = 20m,
                        TUSDChargesPeak = 40m, TUSDAprDiscount = 0.2m,
                        DemandPenaltiesPeakUnit = 0, DemandPenaltiesPeakValue = 100m
                    },
                    new Period
                    {
                        StartDate = new DateTime(2024, 4, 16), EndDate = new DateTime(2025, 4, 15),
                        TEPeak = 200m, TEPeakDiscount = 0.3m, TUSDThreadPeak = 30m, TUSDThreadOffPeak = 10m,
                        TUSDChargesPeak = 60m, TUSDAprDiscount = 0.4m,
                        DemandPenaltiesPeakUnit = 1, DemandPenaltiesPeakValue = 60m
                    }
                }
            };

            var result = new FareBaseCalculation().Calculate(parameters);

            // (100 + 200) / 2 = 150, before the fiscal benefit is taken off.
            Assert.Equal(150m, result.TEPeak_WithoutFiscalBenefit.Result);
            // The 0.1 fiscal benefit comes off the blended fare: 150 × 0.9 = 135.
            Assert.Equal(135m, result.TEPeak.Result);
            // Discounts are weighted by days just like fares: (0.1 + 0.3) / 2 = 0.2.
            Assert.Equal(0.2m, result.TEPeakDiscount.Result);
            // (20 + 30) / 2 = 25.
            Assert.Equal(25m, result.TUSDThreadPeak.Result);
            // The first period has no off-peak wire fare, so it takes its peak fare.
            Assert.Equal(15m, result.TUSDThreadOffPeak.Result);
            // (40 + 60) / 2 = 50, and below, the APR discount is (0.2 + 0.4) / 2 = 0.3.
            Assert.Equal(50m, result.TUSDChargesPeak.Result);
            Assert.Equal(0.3m, result.TUSDAprPeakDiscount.Result);
            // Penalty as a percentage over the wire fare (20 × 2 = 40) in the first, a fixed 60 in the second.
            Assert.Equal(50m, result.TUSDThreadPeakPenalties.Result);
        }

        [Fact]
        public void Calculate_MonthAfterLastPeriod_UsesTheForecastAdjustment()
        {
            // FiscalBenefitTEPercentage is left at its default, so TEPeak carries only the
            // forecast adjustment.
            var parameters = new FareBaseCalculationParameters
            {
                PeriodToCalc = new DateTime(2024, 5, 1),
                FarePrevisions = new List<FarePrevision>
                {
                    new FarePrevision { Year = 2024, TeAdjustment = 0.1m, TusdWiredAdjustment = 0.5m }
                },
                periods = new List<Period>
                {
                    new Period
                    {
                        // The period ends the day before PeriodToCalc, so May 2024 lies wholly
                        // past it and takes the 2024 FarePrevision.
                        StartDate = new DateTime(2023, 5, 1), EndDate = new DateTime(2024, 4, 30),
                        TEPeak = 100m, TUSDThreadPeak = 20m, TEPeakDiscount = 0.2m
                    }
                }
            };

            var result = new FareBaseCalculation().Calculate(parameters);

            // 100 × (1 + 0.1 TeAdjustment) = 110.
            Assert.Equal(110m, result.TEPeak.Result);
            // The wire fare takes its own adjustment: 20 × (1 + 0.5 TusdWiredAdjustment) = 30.
            Assert.Equal(30m, result.TUSDThreadPeak.Result);
            // The forecast period keeps the discount of the period it follows.
            Assert.Equal(0.2m, result.TEPeakDiscount.Result);
        }

        [Fact]
        public void Calculate_LastPeriodEndingOnLeapDay_ForecastsIntoACommonYear()
        {
            // The only period ends on 29 February 2024 and March 2025 lies past it. With no
            // FarePrevisions given, the forecast must still complete and leave TEPeak at the
            // period's 100.
            var parameters = new FareBaseCalculationParameters
            {
                PeriodToCalc = new DateTime(2025, 3, 1),
                periods = new List<Period>
                {
                    new Period { StartDate = new DateTime(2023, 3, 1), EndDate = new DateTime(2024, 2, 29), TEPeak = 100m }
                }
            };

            var result = new FareBaseCalculation().Calculate(parameters);

            Assert.Equal(100m, result.TEPeak.Result);
        }

        [Fact]
        public void Calculate_WithoutPeriods_ReturnsZeroFares()
        {
            // A null period list must give zeros rather than throw, including the penalty that is
            // built on the wire fare.
            var parameters = new FareBaseCalculationParameters { PeriodToCalc = new DateTime(2024, 5, 1), periods = null };

            var result = new FareBaseCalculation().Calculate(parameters);

            Assert.Equal(0m, result.TEPeak.Result);
            Assert.Equal(0m, result.TUSDThreadPeakPenalties.Result);
        }
    }
}
