/*
 * Computes the fare bases for one billing month (PeriodToCalc) from a list of tariff periods,
 * producing one CalculationResult per fare component together with its recorded calculation steps.
 * Calculate first appends projected periods built from FarePrevisions, then works out what
 * fraction of the month each period covers, fills in missing off-peak wire fares, and runs each
 * component calculator in turn. When proportions exist, each calculator scales every period's
 * value by its fraction through CalculateProportion and totals the parts with SumValues, so the
 * periods list and the proportions list must stay in the same order and length. TE, TUSD wire and
 * TUSD charges can also get a fiscal benefit step, and a copy of the result from before that step
 * is kept. The parameters object is changed in place along the way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brirelia.ServicesCalculator.Domain.Core.Utils;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.FareBase
{
    /// <summary>
    /// Holds no fields; all state travels in the parameters and result objects passed into each
    /// call.
    /// </summary>
    public class FareBaseCalculation : IFareBaseCalculation
    {
        /// <summary>
        /// Order matters: projections must be appended before proportions are computed so they get
        /// their share of the month, and CorrectFares must run before the TUSD wire and penalty
        /// calculators that read TUSDThreadOffPeak.
        /// </summary>
        public FareBaseCalculationResult Calculate(FareBaseCalculationParameters parameters)
        {
            var result = new FareBaseCalculationResult ( );

            // Appends to parameters.periods itself, so the caller's list grows by at least one
            // projected period whenever it held any period.
            ApplyFarePrevision ( parameters );

            // Computed before the empty check, since it just returns null for null or empty
            // periods. For a non-empty input the projection above leaves at least two periods, so
            // proportions is non-null on every path that reaches the calculators below.
            var proportions = Calculate_PeriodProportion(parameters, result);

            if (parameters.periods == null || !parameters.periods.Any())
            {
                // With no periods there is nothing to prorate, so the listed components are set to
                // zero results instead of being left unset.
                FillWithZero(result);
                return result;
            }            

            // Runs after the projection, so a projected period copied from a zero off-peak wire
            // fare (0 times any adjustment is still 0) is also filled from its own adjusted peak
            // fare.
            CorrectFares ( parameters );
            Calculate_TE ( proportions, parameters, result );            
            Calculate_TUSDThread ( proportions , parameters , result );
            Calculate_TUSDCharges ( proportions, parameters, result );
            Calculate_TUSDChargesApr(proportions, parameters, result);
            Calculate_ReactiveEnergy ( proportions , parameters , result );
            Calculate_ReactiveDemand ( proportions , parameters , result );
            Calculate_TUSDThreadPenalities ( proportions , parameters , result );
            Calculate_CovidTariff ( proportions, parameters, result );
            Calculate_WaterShortageTariff ( proportions , parameters , result );

            return result;
        }

        /// <summary>
        /// Extends the period list into the future with one period per forecast year. Each new
        /// period's fares are the previous period's fares scaled by that year's adjustment factors,
        /// so the billing month can be covered even after the last known period ends.
        /// </summary>
        private void ApplyFarePrevision ( FareBaseCalculationParameters parameters )
        {
            if ( parameters.periods == null || !parameters.periods.Any ( ) )
            {
                return;
            }

            // The latest-ending period is the base for projection, wherever it sits in the list;
            // new periods are appended at the end, not inserted in date order.
            var lastPeriod = parameters.periods.OrderBy ( x => x.EndDate ).LastOrDefault ( );

            var year = lastPeriod.EndDate.Year;
            // Keeps forecasts from the last period's end year up to the billing year, inclusive.
            // Example: last period ends in 2023 and the billing month is in 2025, so forecasts for
            // 2023, 2024 and 2025 are used.
            var farePrevisions = parameters.FarePrevisions.Where ( x => x.Year >= year && x.Year <= parameters.PeriodToCalc.Year ).ToList ( );

            // Makes sure the billing year is projected even without a forecast for it: a
            // zero-adjustment entry carries the last fares forward unchanged.
            if ( !farePrevisions.Exists ( x => x.Year == parameters.PeriodToCalc.Year ) )
            {
                farePrevisions.Add ( new FarePrevision ( )
                {
                    TeAdjustment = 0 ,
                    TusdEnergyAdjustment = 0 ,
                    TusdWiredAdjustment = 0 ,
                    Year = parameters.PeriodToCalc.Year
                } );
            }

            // Processed in year order because each new period builds on the one before it: TE 100
            // with adjustments 0.05 and then 0.10 gives 105 and then 115.5.
            foreach ( var farePrevision in farePrevisions.OrderBy ( x => x.Year ) )
            {
                // Starts the day after the previous end. The end is shifted by (forecast year
                // minus previous end year plus one) years: a previous end of 2023-06-30 with
                // forecast Year 2023 gives 2024-06-30, and the next forecast, 2024, then gives
                // 2025-06-30. TE and reactive tariffs follow TeAdjustment; TUSD charges, APR,
                // COVID and water shortage follow TusdEnergyAdjustment; TUSD wire follows
                // TusdWiredAdjustment. Penalty units and values and all discounts are copied
                // unchanged.
                var newPeriod = new FareBaseCalculationParameters.Period
                {
                    StartDate = lastPeriod.EndDate.AddDays(1),
                    EndDate = lastPeriod.EndDate.AddYears(farePrevision.Year - lastPeriod.EndDate.Year + 1),
                    TEPeak = lastPeriod.TEPeak * ( 1 + farePrevision.TeAdjustment ) ,
                    TEOffPeak = lastPeriod.TEOffPeak * ( 1 + farePrevision.TeAdjustment ) ,
                    TUSDChargesPeak = lastPeriod.TUSDChargesPeak * ( 1 + farePrevision.TusdEnergyAdjustment ) ,
                    TUSDChargesOffPeak = lastPeriod.TUSDChargesOffPeak * ( 1 + farePrevision.TusdEnergyAdjustment ) ,
                    TUSDThreadPeak = lastPeriod.TUSDThreadPeak * ( 1 + farePrevision.TusdWiredAdjustment ) ,
                    TUSDThreadOffPeak = lastPeriod.TUSDThreadOffPeak * ( 1 + farePrevision.TusdWiredAdjustment ) ,
                    TUSDAprPeak = lastPeriod.TUSDAprPeak * ( 1 + farePrevision.TusdEnergyAdjustment ),
                    TUSDAprOffPeak = lastPeriod.TUSDAprOffPeak * ( 1 + farePrevision.TusdEnergyAdjustment ) ,
                    SurplusReactiveEnergyTariff = lastPeriod.SurplusReactiveEnergyTariff * ( 1 + farePrevision.TeAdjustment ) ,
                    SurplusDemandReactiveEnergyTariff = lastPeriod.SurplusDemandReactiveEnergyTariff * ( 1 + farePrevision.TeAdjustment ) ,
                    CovidTariff = lastPeriod.CovidTariff * ( 1 + farePrevision.TusdEnergyAdjustment ) ,
                    WaterShortageTariff = lastPeriod.WaterShortageTariff * ( 1 + farePrevision.TusdEnergyAdjustment ) ,
                    DemandPenaltiesOffPeakUnit = lastPeriod.DemandPenaltiesOffPeakUnit ,
                    DemandPenaltiesPeakUnit = lastPeriod.DemandPenaltiesPeakUnit ,
                    DemandPenaltiesOffPeakValue = lastPeriod.DemandPenaltiesOffPeakValue ,
                    DemandPenaltiesPeakValue = lastPeriod.DemandPenaltiesPeakValue ,
                    TEPeakDiscount = lastPeriod.TEPeakDiscount ,
                    TEOffPeakDiscount = lastPeriod.TEOffPeakDiscount ,
                    TUSDChargesPeakDiscount = lastPeriod.TUSDChargesPeakDiscount ,
                    TUSDChargesOffPeakDiscount = lastPeriod.TUSDChargesOffPeakDiscount ,
                    TUSDThreadPeakDiscount = lastPeriod.TUSDThreadPeakDiscount ,
                    TUSDThreadOffPeakDiscount = lastPeriod.TUSDThreadOffPeakDiscount ,
                    TUSDAprDiscount = lastPeriod.TUSDAprDiscount ,
                    SurplusReactiveEnergyTariffDiscount = lastPeriod.SurplusReactiveEnergyTariffDiscount ,
                    SurplusDemandEnergyTariffDiscount = lastPeriod.SurplusDemandEnergyTariffDiscount ,
                    CovidTariffDiscount = lastPeriod.CovidTariffDiscount ,
                    WaterShortageTariffDiscount = lastPeriod.WaterShortageTariffDiscount ,
                    IsPrevision = true
                };
                parameters.periods.Add ( newPeriod );
                // Moving lastPeriod forward chains the next projection onto this one, both for its
                // start date and for the fare multipliers.
                lastPeriod = newPeriod;
            }
        }

        /// <summary>
        /// Where a period has no off-peak TUSD wire fare (exactly 0), the peak fare is used for
        /// off-peak too. This changes the periods in place.
        /// </summary>
        private void CorrectFares ( FareBaseCalculationParameters parameters )
        {
            foreach ( var period in parameters.periods )
            {
                if ( period.TUSDThreadOffPeak == 0 )
                {
                    period.TUSDThreadOffPeak = period.TUSDThreadPeak;
                }
            }
        }

        /// <summary>
        /// Gives the fare, reactive, penalty and discount results a zero value so the no-period
        /// case returns numbers rather than unset properties.
        /// </summary>
        private static void FillWithZero(FareBaseCalculationResult result)
        {
            result.TEPeak = new CalculationResult { Result = 0 };
            result.TEOffPeak = new CalculationResult { Result = 0 };
            result.TUSDThreadPeak = new CalculationResult { Result = 0 };
            result.TUSDThreadOffPeak = new CalculationResult { Result = 0 };
            result.TUSDChargesPeak = new CalculationResult { Result = 0 };
            result.TUSDChargesOffPeak = new CalculationResult { Result = 0 };
            result.TUSDAprPeak = new CalculationResult { Result = 0 };
            result.TUSDAprOffPeak = new CalculationResult { Result = 0 };
            result.ReactiveEnergy = new CalculationResult { Result = 0 };
            result.ReactiveDemand = new CalculationResult { Result = 0 };
            result.TUSDThreadPeakPenalties = new CalculationResult { Result = 0 };
            result.TUSDThreadOffPeakPenalties = new CalculationResult { Result = 0 };
            result.TEPeakDiscount = new CalculationResult(0);
            result.TEOffPeakDiscount = new CalculationResult(0);
            result.TUSDChargesPeakDiscount = new CalculationResult(0);
            result.TUSDChargesOffPeakDiscount = new CalculationResult(0);
            result.TUSDThreadPeakDiscount = new CalculationResult(0);
            result.TUSDThreadOffPeakDiscount = new CalculationResult(0);
            result.TUSDAprPeakDiscount = new CalculationResult(0);
            result.TUSDAprOffPeakDiscount = new CalculationResult(0);
            result.ReactiveEnergyDiscount = new CalculationResult(0);
            result.ReactiveDemandDiscount = new CalculationResult(0);
            result.CovidTariffDiscount = new CalculationResult(0);
            result.WaterShortageTariffDiscount = new CalculationResult(0);
        }

        /// <summary>
        /// Returns, for each period in list order, the fraction of the billing month's days it
        /// covers. Example for February 2024 (29 days): a period ending 2024-02-10 gets 10/29 =
        /// 0.344828 and the next one, starting 2024-02-11, gets 19/29 = 0.655172. Periods that do
        /// not touch the month get 0. Null means a single period or none, and callers then use the
        /// first period's values directly.
        /// </summary>
        public List<decimal> Calculate_PeriodProportion(FareBaseCalculationParameters parameters, FareBaseCalculationResult result)
        {
            if (parameters.periods == null || parameters.periods.Count <= 1)
            {
                return null;
            }

            var values = new List<decimal>();

            // Last day of the billing month when PeriodToCalc is its first day: 2024-02-01 gives
            // 2024-02-29, so referenceDays is 29.
            DateTime endOfMonth = parameters.PeriodToCalc.AddMonths ( 1 ).AddDays ( -1 );
            decimal referenceDays = endOfMonth.Day;
            foreach ( var p in parameters.periods )
            {
                var firstDay = 0;                
                var lastDay = 0;
                // A period that started on or before the billing date counts from PeriodToCalc's
                // day. One that starts later in the same month counts from its own start day. One
                // starting in a later month keeps firstDay 0.
                if ( parameters.PeriodToCalc >= p.StartDate )
                {
                    firstDay = parameters.PeriodToCalc.Day;
                } else if ( parameters.PeriodToCalc.IsSameMonth ( p.StartDate ) )
                {
                    firstDay = p.StartDate.Day;
                }                

                // A period running through the month's last day counts to that day. One ending
                // earlier in the same month counts to its own end day. One that ended in an
                // earlier month keeps lastDay 0.
                if ( endOfMonth <= p.EndDate)
                {
                    lastDay = endOfMonth.Day;
                }
                else if ( parameters.PeriodToCalc.IsSameMonth ( p.EndDate ) )
                {
                    lastDay = p.EndDate.Day;
                }                

                // Both ends must fall in or span the month. A period that ended 2024-01-31 gets
                // firstDay 1 but lastDay 0 for February, so its proportion is 0.
                if ( firstDay > 0 && lastDay > 0 )
                {
                    // Inclusive day count over the month length, passed to MathUtils.Round with 6
                    // digits: days 11 to 29 of 29 give 19/29 = 0.655172.
                    values.Add ( MathUtils.Round ( ( lastDay - firstDay + 1 ) / referenceDays , 6 ) );
                } else
                {
                    values.Add ( 0 );
                }
            }

            return values;
        }

        /// <summary>
        /// Multiplies baseValue by the period's proportion, records that step on cr and appends the
        /// product to resultValues for a later SumValues. The index must exist in proportions,
        /// which holds one entry per period.
        /// </summary>
        private void CalculateProportion(List<decimal> proportions , int index , CalculationResult cr , decimal baseValue , List<decimal> resultValues)
        {
            var prop = proportions[index];
            var value = baseValue * prop;

            cr.AddStep ( new StepBuilder ( )
                .WithDescription ( $"Aplicando proporção periodo {index + 1}" ).WithFormula ( "p1 * p2" )
                .AddParameter ( "p1" , "Valor Base" , baseValue )
                .AddParameter ( "p2" , "Proporção" , prop )
                .WithResult ( value )
                .Build ( ) );

            resultValues.Add ( value );
        }

        /// <summary>
        /// Adds the prorated parts and records one step whose formula names each part p{i}1, e.g.
        /// "p01 + p11 + p21" for three periods. An empty list yields 0 with an empty formula.
        /// </summary>
        public decimal SumValues(CalculationResult cr , List<decimal> values)
        {
            decimal result = 0;
            string formula = "";
            List<Parameter> parameters = new List<Parameter> ( );
            for ( int i = 0; i < values.Count; i++ )
            {
                if ( i > 0 )
                    formula += " + ";
                formula += $"p{i}1";
                result += values[i];
                parameters.Add ( new Parameter ( $"p{i}1" , $"Valor proporcional periodo {i + 1}" ,
                    values[i] ) );
            }

            cr.AddStep ( new StepBuilder ( ).WithDescription ( "Somando valores" ).WithFormula ( formula )
                .AddParameters ( parameters ).WithResult ( result ).Build ( ) );

            return result;
        }

        /// <summary>
        /// Treats percentualDiscount as a fraction, not a percent: 0.18 gives baseValue × 0.82. The
        /// step is recorded on cr and the computed value is not returned.
        /// </summary>
        private void ApplyBenefitFiscal(decimal baseValue , decimal percentualDiscount , CalculationResult cr)
        {
            var result = baseValue * ( 1 - percentualDiscount );            

            cr.AddStep ( new StepBuilder ( )
                .WithDescription ( $"Aplicando Benefício Fiscal" ).WithFormula ( "p1 * (1 - p2)" )
                .AddParameter ( "p1" , "Valor Base" , baseValue )
                .AddParameter ( "p2" , "% Disconto" , percentualDiscount )
                .WithResult ( result )
                .Build ( ) );
        }

        /// <summary>
        /// Unlike ApplyBenefitFiscal, this takes a percent and divides it by 100: base 20 with
        /// percentual 10 gives 20 × 1.10 = 22. The step is recorded on cr and the raised value is
        /// returned.
        /// </summary>
        private decimal AddPercentual(decimal baseValue , decimal percentual , CalculationResult cr)
        {
            percentual = percentual / 100;
            var result = baseValue * ( 1 + percentual );

            cr.AddStep ( new StepBuilder ( )
                .WithDescription ( $"Aplicando penalidade" ).WithFormula ( "p1 * (1 + p2)" )
                .AddParameter ( "p1" , "Valor Base" , baseValue )
                .AddParameter ( "p2" , "% de Acrescimo" , percentual )
                .WithResult ( result )
                .Build ( ) );

            return result;
        }

        /// <summary>
        /// Builds the TE peak and off-peak results plus their discount results, then applies the TE
        /// fiscal benefit to the two fare results only.
        /// </summary>
        public void Calculate_TE(List<decimal> proportions, FareBaseCalculationParameters parameters, FareBaseCalculationResult result)
        {
            var calcPeak = new CalculationResult ( );
            var calcOffPeak = new CalculationResult ( );
            var calcPeakDiscount = new CalculationResult(0);
            var calcOffPeakDiscount = new CalculationResult(0);            

            decimal resultPeak;
            decimal resultOffPeak;

            // Without proportions, the first period's values are used as they are and no steps are
            // recorded; a null period list gives zeros.
            if (proportions == null)
            {
                var firstPeriod = parameters.periods?.FirstOrDefault();
                resultPeak = firstPeriod?.TEPeak ?? 0;
                resultOffPeak = firstPeriod?.TEOffPeak ?? 0;
                calcPeak.Result = resultPeak;
                calcOffPeak.Result = resultOffPeak;                

                calcPeakDiscount.Result = firstPeriod?.TEPeakDiscount ?? 0;
                calcOffPeakDiscount.Result = firstPeriod?.TEOffPeakDiscount ?? 0;
            }
            else
            {
                List<decimal> peakValues = new List<decimal> ( );
                List<decimal> offpeakValues = new List<decimal> ( );
                
                List<decimal> peakValuesDiscount = new List<decimal>();
                List<decimal> offpeakValuesDiscount = new List<decimal>();                

                // Each of the four series is prorated per period into its own list and its own
                // result, so each result's steps show every period's share.
                for ( int i = 0; i < parameters.periods.Count; i++ )
                {
                    CalculateProportion ( proportions , i , calcPeak , parameters.periods[i].TEPeak , peakValues );
                    CalculateProportion ( proportions , i , calcOffPeak , parameters.periods[i].TEOffPeak , offpeakValues );

                    CalculateProportion ( proportions , i , calcPeakDiscount , parameters.periods[i].TEPeakDiscount , peakValuesDiscount );
                    CalculateProportion ( proportions , i , calcOffPeakDiscount , parameters.periods[i].TEOffPeakDiscount , offpeakValuesDiscount );
                }

                resultPeak = SumValues ( calcPeak , peakValues );
                resultOffPeak = SumValues ( calcOffPeak , offpeakValues );

                // The discount totals are only needed inside their results; no benefit is applied
                // to them, so the returned sums are not kept.
                SumValues ( calcPeakDiscount , peakValuesDiscount );
                SumValues ( calcOffPeakDiscount , offpeakValuesDiscount );
            }

            // The benefit applies only when a percentage is given and is positive.
            if(parameters.FiscalBenefitTEPercentage != null && parameters.FiscalBenefitTEPercentage.Value > 0)
            {
                // Copies are taken before the benefit step is added, so the WithoutFiscalBenefit
                // results end at the plain prorated sum.
                result.TEPeak_WithoutFiscalBenefit = calcPeak.Copy ( );
                result.TEOffPeak_WithoutFiscalBenefit = calcOffPeak.Copy ( );

                ApplyBenefitFiscal ( resultPeak , parameters.FiscalBenefitTEPercentage.Value , calcPeak );
                ApplyBenefitFiscal ( resultOffPeak , parameters.FiscalBenefitTEPercentage.Value , calcOffPeak );
            }

            result.TEPeak = calcPeak;
            result.TEOffPeak = calcOffPeak;
            result.TEPeakDiscount = calcPeakDiscount;
            result.TEOffPeakDiscount = calcOffPeakDiscount;
        }

        /// <summary>
        /// Same flow as Calculate_TE for the TUSD wire fares, using
        /// FiscalBenefitTUSDThreadPercentage. The off-peak values here already reflect CorrectFares
        /// when called from Calculate.
        /// </summary>
        public void Calculate_TUSDThread ( List<decimal> proportions , FareBaseCalculationParameters parameters , FareBaseCalculationResult result )
        {
            var calcPeak = new CalculationResult ( );
            var calcOffPeak = new CalculationResult ( );
            var calcPeakDiscount = new CalculationResult(0);
            var calcOffPeakDiscount = new CalculationResult(0);

            decimal resultPeak;
            decimal resultOffPeak;

            if ( proportions == null )
            {
                // Single-period case: the first period's fares and discounts are used directly,
                // with no proration steps.
                var firstPeriod = parameters.periods?.FirstOrDefault();
                calcPeakDiscount.Result = firstPeriod?.TUSDThreadPeakDiscount ?? 0;
                calcOffPeakDiscount.Result = firstPeriod?.TUSDThreadOffPeakDiscount ?? 0;

                resultPeak = parameters.periods?.FirstOrDefault()?.TUSDThreadPeak ?? 0;
                resultOffPeak = parameters.periods?.FirstOrDefault()?.TUSDThreadOffPeak ?? 0;

                calcPeak.Result = resultPeak;
                calcOffPeak.Result = resultOffPeak;
            }
            else
            {
                List<decimal> peakValues = new List<decimal> ( );
                List<decimal> offpeakValues = new List<decimal> ( );
                List<decimal> peakValuesWithoutFiscalDiscount = new List<decimal>();
                List<decimal> offpeakValuesWithoutFiscalDiscount = new List<decimal>();

                for ( int i = 0; i < parameters.periods.Count; i++ )
                {
                    CalculateProportion ( proportions , i , calcPeak , parameters.periods [ i ].TUSDThreadPeak , peakValues );
                    CalculateProportion ( proportions , i , calcOffPeak , parameters.periods [ i ].TUSDThreadOffPeak , offpeakValues );

                    CalculateProportion ( proportions, i, calcPeakDiscount, parameters.periods[i].TUSDThreadPeakDiscount, peakValuesWithoutFiscalDiscount );
                    CalculateProportion ( proportions, i, calcOffPeakDiscount, parameters.periods[i].TUSDThreadOffPeakDiscount, offpeakValuesWithoutFiscalDiscount );
                }

                resultPeak = SumValues ( calcPeak , peakValues );
                resultOffPeak = SumValues ( calcOffPeak , offpeakValues );

                SumValues(calcPeakDiscount, peakValuesWithoutFiscalDiscount);
                SumValues(calcOffPeakDiscount, offpeakValuesWithoutFiscalDiscount);
            }

            if ( parameters.FiscalBenefitTUSDThreadPercentage != null && 
                parameters.FiscalBenefitTUSDThreadPercentage > 0)
            {
                // Snapshot taken before the benefit step is appended, as in Calculate_TE.
                result.TUSDThreadPeak_WithoutFiscalBenefit = calcPeak.Copy();
                result.TUSDThreadOffPeak_WithoutFiscalBenefit = calcOffPeak.Copy();

                ApplyBenefitFiscal ( resultPeak , parameters.FiscalBenefitTUSDThreadPercentage.Value , calcPeak );
                ApplyBenefitFiscal ( resultOffPeak , parameters.FiscalBenefitTUSDThreadPercentage.Value , calcOffPeak );
            }

            result.TUSDThreadPeak = calcPeak;
            result.TUSDThreadOffPeak = calcOffPeak;
            result.TUSDThreadPeakDiscount = calcPeakDiscount;
            result.TUSDThreadOffPeakDiscount = calcOffPeakDiscount;
        }

        /// <summary>
        /// Same flow as Calculate_TE for the TUSD charges fares, using
        /// FiscalBenefitTUSDChargesPercentage.
        /// </summary>
        public void Calculate_TUSDCharges ( List<decimal> proportions , FareBaseCalculationParameters parameters , FareBaseCalculationResult result )
        {
            var calcPeak = new CalculationResult ( );
            var calcOffPeak = new CalculationResult ( );
            var calcPeakDiscount = new CalculationResult(0);
            var calcOffPeakDiscount = new CalculationResult(0);

            decimal resultPeak;
            decimal resultOffPeak;

            if ( proportions == null )
            {
                var firstPeriod = parameters.periods?.FirstOrDefault();
                resultPeak = parameters.periods?.FirstOrDefault()?.TUSDChargesPeak ?? 0;
                resultOffPeak = parameters.periods?.FirstOrDefault()?.TUSDChargesOffPeak ?? 0;

                calcPeak.Result = resultPeak;
                calcOffPeak.Result = resultOffPeak;

                calcPeakDiscount.Result = firstPeriod?.TUSDChargesPeakDiscount ?? 0;
                calcOffPeakDiscount.Result = firstPeriod?.TUSDChargesOffPeakDiscount ?? 0;
            }
            else
            {
                List<decimal> peakValues = new List<decimal> ( );
                List<decimal> offpeakValues = new List<decimal> ( );
                List<decimal> peakValuesWithoutFiscalDiscount = new List<decimal>();
                List<decimal> offpeakValuesWithoutFiscalDiscount = new List<decimal>();

                for ( int i = 0; i < parameters.periods.Count; i++ )
                {
                    CalculateProportion ( proportions , i , calcPeak , parameters.periods [ i ].TUSDChargesPeak , peakValues );
                    CalculateProportion ( proportions , i , calcOffPeak , parameters.periods [ i ].TUSDChargesOffPeak , offpeakValues );

                    CalculateProportion ( proportions, i, calcPeakDiscount, parameters.periods[i].TUSDChargesPeakDiscount, peakValuesWithoutFiscalDiscount );
                    CalculateProportion ( proportions, i, calcOffPeakDiscount, parameters.periods[i].TUSDChargesOffPeakDiscount, offpeakValuesWithoutFiscalDiscount );
                }

                resultPeak = SumValues ( calcPeak , peakValues );
                resultOffPeak = SumValues ( calcOffPeak , offpeakValues );

                SumValues(calcPeakDiscount, peakValuesWithoutFiscalDiscount);
                SumValues(calcOffPeakDiscount, offpeakValuesWithoutFiscalDiscount);
            }

            // A null percentage makes the lifted > comparison false as well, so only a positive
            // value triggers the benefit.
            if (parameters.FiscalBenefitTUSDChargesPercentage != null && 
                parameters.FiscalBenefitTUSDChargesPercentage > 0)
            {
                result.TUSDChargesPeak_WithoutFiscalBenefit = calcPeak.Copy();
                result.TUSDChargesOffPeak_WithoutFiscalBenefit = calcOffPeak.Copy();

                ApplyBenefitFiscal ( resultPeak , parameters.FiscalBenefitTUSDChargesPercentage.Value , calcPeak );
                ApplyBenefitFiscal ( resultOffPeak ,  parameters.FiscalBenefitTUSDChargesPercentage.Value , calcOffPeak );
            }

            result.TUSDChargesPeak = calcPeak;
            result.TUSDChargesOffPeak = calcOffPeak;
            result.TUSDChargesPeakDiscount = calcPeakDiscount;
            result.TUSDChargesOffPeakDiscount = calcOffPeakDiscount;
        }

        /// <summary>
        /// Prorates the APR peak and off-peak fares with no fiscal benefit step. Each period has a
        /// single TUSDAprDiscount, which feeds both the peak and off-peak discount results.
        /// </summary>
        public void Calculate_TUSDChargesApr(List<decimal> proportions, FareBaseCalculationParameters parameters, FareBaseCalculationResult result)
        {
            var calcPeak = new CalculationResult();
            var calcOffPeak = new CalculationResult();
            var calcPeakDiscount = new CalculationResult(0);
            var calcOffPeakDiscount = new CalculationResult(0);

            if (proportions == null)
            {
                var firstPeriod = parameters.periods?.FirstOrDefault();
                var resultPeak = parameters.periods?.FirstOrDefault()?.TUSDAprPeak ?? 0;
                var resultOffPeak = parameters.periods?.FirstOrDefault()?.TUSDAprOffPeak ?? 0;

                calcPeak.Result = resultPeak;
                calcOffPeak.Result = resultOffPeak;

                // The same discount value goes into both results.
                calcPeakDiscount.Result = firstPeriod?.TUSDAprDiscount ?? 0;
                calcOffPeakDiscount.Result = firstPeriod?.TUSDAprDiscount ?? 0;
            }
            else
            {
                List<decimal> peakValues = new List<decimal>();
                List<decimal> offpeakValues = new List<decimal>();
                List<decimal> peakValuesWithoutFiscalDiscount = new List<decimal>();
                List<decimal> offpeakValuesWithoutFiscalDiscount = new List<decimal>();

                for (int i = 0; i < parameters.periods.Count; i++)
                {
                    CalculateProportion(proportions, i, calcPeak, parameters.periods[i].TUSDAprPeak, peakValues);
                    CalculateProportion(proportions, i, calcOffPeak, parameters.periods[i].TUSDAprOffPeak, offpeakValues);

                    CalculateProportion(proportions, i, calcPeakDiscount, parameters.periods[i].TUSDAprDiscount, peakValuesWithoutFiscalDiscount);
                    CalculateProportion(proportions, i, calcOffPeakDiscount, parameters.periods[i].TUSDAprDiscount, offpeakValuesWithoutFiscalDiscount);
                }

                SumValues(calcPeak, peakValues);
                SumValues(calcOffPeak, offpeakValues);

                SumValues(calcPeakDiscount, peakValuesWithoutFiscalDiscount);
                SumValues(calcOffPeakDiscount, offpeakValuesWithoutFiscalDiscount);
            }            

            result.TUSDAprPeak = calcPeak;
            result.TUSDAprOffPeak = calcOffPeak;
            result.TUSDAprPeakDiscount = calcPeakDiscount;
            result.TUSDAprOffPeakDiscount = calcOffPeakDiscount;
        }



        /// <summary>
        /// Prorates the surplus reactive energy tariff and its discount in parallel, with no fiscal
        /// benefit step.
        /// </summary>
        public void Calculate_ReactiveEnergy ( List<decimal> proportions , FareBaseCalculationParameters parameters , FareBaseCalculationResult result )
        {
            var calcParameters = new CalculationResult ( );
            var calcWithoutFiscalBenefit = new CalculationResult();
            if ( proportions == null )
            {
                var resultParameters = parameters.periods?.FirstOrDefault( )?.SurplusReactiveEnergyTariff ?? 0;
                calcParameters.Result = resultParameters;

                // Single-period case takes the discount straight from the first period.
                calcWithoutFiscalBenefit.Result = parameters.periods?.FirstOrDefault()?.SurplusReactiveEnergyTariffDiscount ?? 0;
            }
            else
            {
                List<decimal> values = new List<decimal> ( );
                List<decimal> valuesWithoutFiscalDiscount = new List<decimal>();
                for ( int i = 0; i < parameters.periods.Count; i++ )
                {
                    CalculateProportion ( proportions , i , calcParameters , parameters.periods [ i ].SurplusReactiveEnergyTariff , values );
                    CalculateProportion ( proportions , i , calcWithoutFiscalBenefit , parameters.periods [ i ].SurplusReactiveEnergyTariffDiscount, valuesWithoutFiscalDiscount );
                }

                SumValues ( calcParameters , values );
                SumValues ( calcWithoutFiscalBenefit , valuesWithoutFiscalDiscount );
            }
            result.ReactiveEnergy = calcParameters;
            result.ReactiveEnergyDiscount = calcWithoutFiscalBenefit;
        }

        /// <summary>
        /// Same as Calculate_ReactiveEnergy for the surplus demand reactive tariff, whose discount
        /// comes from SurplusDemandEnergyTariffDiscount.
        /// </summary>
        public void Calculate_ReactiveDemand ( List<decimal> proportions , FareBaseCalculationParameters parameters , FareBaseCalculationResult result )
        {
            var calcParameters = new CalculationResult ( );
            var calcWithoutFiscalBenefit = new CalculationResult ( );
            if ( proportions == null )
            {
                var resultParameters = parameters.periods?.FirstOrDefault( )?.SurplusDemandReactiveEnergyTariff ?? 0;
                calcParameters.Result = resultParameters;

                calcWithoutFiscalBenefit.Result = parameters.periods?.FirstOrDefault()?.SurplusDemandEnergyTariffDiscount ?? 0;
            }
            else
            {
                List<decimal> values = new List<decimal> ( );
                List<decimal> valuesWithoutFiscalDiscount = new List<decimal>();
                for ( int i = 0; i < parameters.periods.Count; i++ )
                {
                    CalculateProportion ( proportions , i , calcParameters , parameters.periods [ i ].SurplusDemandReactiveEnergyTariff , values );
                    CalculateProportion ( proportions , i , calcWithoutFiscalBenefit , parameters.periods [ i ].SurplusDemandEnergyTariffDiscount , valuesWithoutFiscalDiscount );
                }

                SumValues ( calcParameters , values );
                SumValues ( calcWithoutFiscalBenefit , valuesWithoutFiscalDiscount );
            }
            result.ReactiveDemand = calcParameters;
            result.ReactiveDemandDiscount = calcWithoutFiscalBenefit;
        }

        /// <summary>
        /// Works out the demand penalty per period for peak and off-peak. A unit of 1 means the
        /// penalty value is used as is; any other unit raises the wire fare by the value as a
        /// percent. The per-period results are then prorated and summed. Projected periods copy the
        /// unit and value unchanged, so percent penalties follow the adjusted wire fare while
        /// unit-1 values stay fixed.
        /// </summary>
        public void Calculate_TUSDThreadPenalities ( List<decimal> proportions , FareBaseCalculationParameters parameters , FareBaseCalculationResult result )
        {
            var calcParameters = new CalculationResult ( );
            var calcOffPeak = new CalculationResult ( );
            if ( proportions == null )
            {
                decimal resultPeak;
                // A null first period makes the lifted == comparison false, so it falls into the
                // percent branch and gets 0 raised by 0%.
                if ( parameters.periods?.FirstOrDefault()?.DemandPenaltiesPeakUnit == 1 )
                {                    
                    resultPeak = parameters.periods?.FirstOrDefault()?.DemandPenaltiesPeakValue ?? 0;
                }
                else
                {                    
                    resultPeak = ( parameters.periods?.FirstOrDefault()?.TUSDThreadPeak ?? 0 );
                    // Percent case: wire fare 20 with penalty value 10 gives 22, and the step is
                    // recorded on calcParameters.
                    resultPeak = AddPercentual ( resultPeak , parameters.periods?.FirstOrDefault()?.DemandPenaltiesPeakValue ?? 0 , calcParameters );
                }

                decimal resultOffPeak;
                if ( parameters.periods?.FirstOrDefault()?.DemandPenaltiesOffPeakUnit == 1 )
                {                    
                    resultOffPeak = parameters.periods?.FirstOrDefault()?.DemandPenaltiesOffPeakValue ?? 0;
                }
                else
                {
                    resultOffPeak = ( parameters.periods?.FirstOrDefault()?.TUSDThreadOffPeak ?? 0 );
                    resultOffPeak = AddPercentual ( resultOffPeak , parameters.periods?.FirstOrDefault()?.DemandPenaltiesOffPeakValue ?? 0 , calcOffPeak );
                }

                // The final Result is set directly here, after any AddPercentual steps recorded
                // above.
                calcParameters.Result = resultPeak;
                calcOffPeak.Result = resultOffPeak;
            }
            else
            {
                List<decimal> values = new List<decimal> ( );
                List<decimal> offpeakValues = new List<decimal> ( );
                decimal valuePeak;
                decimal valueOffPeak;
                for ( int i = 0; i < parameters.periods.Count; i++ )
                {
                    // Unit 1 means a fixed penalty value for this period.
                    if ( parameters.periods[i].DemandPenaltiesPeakUnit == 1 )
                    {                        
                        valuePeak = parameters.periods[i].DemandPenaltiesPeakValue;
                    }
                    else                    
                    {
                        valuePeak = parameters.periods[i].TUSDThreadPeak;
                        // The percent step goes onto the same result as the proration steps below,
                        // so each period's steps appear in order before the final sum.
                        valuePeak = AddPercentual ( valuePeak , parameters.periods[i].DemandPenaltiesPeakValue , calcParameters );
                    }

                    if ( parameters.periods[i].DemandPenaltiesOffPeakUnit == 1 )
                    {                        
                        valueOffPeak = parameters.periods[i].DemandPenaltiesOffPeakValue;
                    }
                    else                    
                    {
                        // Reads the off-peak wire fare after CorrectFares, so a zero off-peak fare
                        // has already been replaced by the peak fare.
                        valueOffPeak = parameters.periods[i].TUSDThreadOffPeak;
                        valueOffPeak = AddPercentual ( valueOffPeak , parameters.periods[i].DemandPenaltiesOffPeakValue , calcOffPeak );
                    }

                    // The penalty chosen above, not the raw fare, is what gets prorated.
                    CalculateProportion ( proportions , i , calcParameters , valuePeak , values );
                    CalculateProportion ( proportions , i , calcOffPeak , valueOffPeak , offpeakValues );
                }

                SumValues ( calcParameters , values );
                SumValues ( calcOffPeak , offpeakValues );
            }
            result.TUSDThreadPeakPenalties = calcParameters;
            result.TUSDThreadOffPeakPenalties = calcOffPeak;
        }

        /// <summary>
        /// Prorates the COVID tariff and its discount in parallel, with no fiscal benefit step.
        /// </summary>
        public void Calculate_CovidTariff ( List<decimal> proportions , FareBaseCalculationParameters parameters , FareBaseCalculationResult result )
        {
            var calcParameters = new CalculationResult ( );
            var calcWithoutFiscalBenefit = new CalculationResult ( );
            if ( proportions == null )
            {
                var resultParameters = parameters.periods?.FirstOrDefault( )?.CovidTariff ?? 0;
                calcParameters.Result = resultParameters;

                // Single-period case takes the discount straight from the first period.
                calcWithoutFiscalBenefit.Result = parameters.periods?.FirstOrDefault( )?.CovidTariffDiscount ?? 0;
            }
            else
            {
                List<decimal> values = new List<decimal> ( );
                List<decimal> valuesWithoutFiscalDiscount = new List<decimal>();
                for ( int i = 0; i < parameters.periods.Count; i++ )
                {
                    CalculateProportion ( proportions , i , calcParameters , parameters.periods [ i ].CovidTariff , values );
                    CalculateProportion ( proportions , i , calcWithoutFiscalBenefit , parameters.periods [ i ].CovidTariffDiscount , valuesWithoutFiscalDiscount );
                }

                SumValues ( calcParameters , values );
                SumValues ( calcWithoutFiscalBenefit , valuesWithoutFiscalDiscount );
            }            
            result.CovidTariff = calcParameters;
            result.CovidTariffDiscount = calcWithoutFiscalBenefit;
        }

        /// <summary>
        /// Prorates the water shortage tariff and its discount in parallel, with no fiscal benefit
        /// step; it is the last component Calculate fills.
        /// </summary>
        public void Calculate_WaterShortageTariff ( List<decimal> proportions , FareBaseCalculationParameters parameters , FareBaseCalculationResult result )
        {
            var calcParameters = new CalculationResult ( );
            var calcWithoutFiscalBenefit = new CalculationResult ( );
            if ( proportions == null )
            {
                var resultParameters = parameters.periods?.FirstOrDefault( )?.WaterShortageTariff ?? 0;
                calcParameters.Result = resultParameters;

                calcWithoutFiscalBenefit.Result = parameters.periods?.FirstOrDefault( )?.WaterShortageTariffDiscount ?? 0;
            }
            else
            {
                List<decimal> values = new List<decimal> ( );
                List<decimal> valuesWithoutFiscalDiscount = new List<decimal>();
                for ( int i = 0; i < parameters.periods.Count; i++ )
                {
                    CalculateProportion ( proportions , i , calcParameters , parameters.periods [ i ].WaterShortageTariff , values );
                    CalculateProportion ( proportions , i , calcWithoutFiscalBenefit , parameters.periods [ i ].WaterShortageTariffDiscount , valuesWithoutFiscalDiscount );
                }

                SumValues ( calcParameters , values );
                SumValues ( calcWithoutFiscalBenefit , valuesWithoutFiscalDiscount );
            }
            result.WaterShortageTariff = calcParameters;
            result.WaterShortageTariffDiscount = calcWithoutFiscalBenefit;
        }
    }
}
