/*
 * Works out ICMS and PIS/COFINS amounts for one billing item and records each step (description,
 * formula, named parameters, result) on the item's calculation records, so the item carries both
 * the value and how it was reached. Each tax is "grossed up": the base is the amount divided by
 * one minus the tax rate, optionally also minus the other tax's rate when one is charged over the
 * other. The two public pairs are a flat-total variant (CalculateIcms and CalculatePisCofins) and
 * a demand variant that chooses a contracted or measured quantity times a fare. The PIS/COFINS
 * result can feed the ICMS call as its pisCofinsValue argument, so when both are chained the
 * PIS/COFINS call runs first. Private helpers build the ICMS base, either by plain gross-up or
 * after a percentage reduction of the total.
 */
using System;
using Brirelia.ServicesCalculator.Domain.Core.Utils;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.Shared
{
    /// <summary>
    /// Stateless helpers; all state lives in the ItemCalculation passed in, whose ICMS,
    /// ICMSBaseCalc, PisCofins and PisCofinsBaseCalc records are either replaced or appended to
    /// depending on the method.
    /// </summary>
    public static class TaxesCalculationFunctions
    {
        /// <summary>
        /// Returns ICMS rounded to two decimals and replaces item.ICMSBaseCalc and item.ICMS. There
        /// are three outcomes: a manually adjusted ICMS gives zero, an enabled ICMS gives a
        /// computed value, and a disabled ICMS gives zero. Rates such as taxes.Icms are fractions
        /// (0.18, not 18), because they are subtracted from decimal.One. pisCofinsValue is an
        /// amount already computed, for example the result of CalculatePisCofins, and
        /// percReductionCalculationBase is only used when the appliance also asks for the
        /// reduction.
        /// </summary>
        public static decimal CalculateIcms(ItemCalculation item,
                                            decimal icmsBaseDiscount,
                                            Taxes taxes,
                                            TaxesAppliance taxesAppliance,
                                            decimal total,
                                            decimal pisCofinsValue,
                                            decimal? percReductionCalculationBase = null)
        {
            // Stays zero unless the enabled branch runs, so both the manual and the disabled
            // branches return zero.
            decimal calculatedIcms = default;

            // With a manual adjustment, both records are reset to a single zero step and the
            // method returns zero; the adjusted amount itself is not read here.
            if (taxes.AdjustedTaxes.HasIcmsAdjustedValue)
            {
                item.ICMSBaseCalc = new CalculationResult(
                    new StepBuilder()
                    .WithDescription("ICMS ajustado manualmente")
                    .WithResult(decimal.Zero)
                    .Build()
                );

                item.ICMS = new CalculationResult(
                    new StepBuilder()
                    .WithDescription("ICMS ajustado manualmente")
                    .WithResult(decimal.Zero)
                    .Build()
                );
            }
            else if (taxesAppliance.TaxApplianceConfiguration.HasIcms.IsYes())
            {
                // Starts from the ICMS rate alone; adding the PIS/COFINS rate below makes the
                // divisor smaller and so the base larger.
                var valueAdjusted = taxes.Icms;
                // Always overwritten by one of the two base helpers below.
                decimal icmsBaseCalc = default;
                // Told to the base helpers so the recorded formula shows the PIS/COFINS rate as p3
                // when it is part of the divisor.
                var hasPisOverIcms = false;
                // PIS/COFINS is charged over ICMS either when forced with "yes", or when set to
                // "yes when applicable" and PIS/COFINS itself is enabled for this appliance.
                if (taxesAppliance.HasPisCofinsOverIcms.IsYes() || (taxesAppliance.HasPisCofinsOverIcms.IsYesWhenApplicable() && taxesAppliance.TaxApplianceConfiguration.HasPisCofins.IsYes()))
                {
                    // Example: ICMS 0.18 plus PIS/COFINS 0.05 gives a combined rate of 0.23, so
                    // the divisor becomes 0.77.
                    valueAdjusted += taxes.PisCofinsDistribuitor;
                    hasPisOverIcms = true;
                }

                // The reduction path needs both a supplied percentage and the appliance flag. A
                // null flag counts as "no" because the null-conditional comparison with true is
                // false; taxesAppliance itself has already been dereferenced above.
                if (percReductionCalculationBase.HasValue && taxesAppliance?.ConsiderReductionPercentageInIcmsBaseCalc?.IsYes() == true)
                {
                    // The reduction helper takes the raw rates and adds the PIS/COFINS factor
                    // itself, so valueAdjusted is not used on this path.
                    icmsBaseCalc = CalculationBaseWithReductionOfIcms(item, taxes.Icms, taxes.PisCofinsDistribuitor, total, percReductionCalculationBase.Value, hasPisOverIcms);
                }
                else
                {
                    // Plain gross-up with the combined rate. Example: total 100, ICMS 0.18 with
                    // PIS/COFINS 0.05 over it gives 100/0.77 ≈ 129.87; without it, 100/0.82 ≈
                    // 121.95.
                    icmsBaseCalc = IcmsCalculationBase(item, taxes.Icms, taxes.PisCofinsDistribuitor, total, valueAdjusted, hasPisOverIcms);
                }

                // Both inclusion modes add the same full pisCofinsValue here, because this variant
                // receives a single amount. The demand variant tells the two modes apart.
                if (taxesAppliance.IncludePisCofinsValueInICMSBaseCalcType.IsYes_TotalValue() ||
                    taxesAppliance.IncludePisCofinsValueInICMSBaseCalcType.IsYes_OnlyWhereIcmsHasIncidence())
                {
                    // Kept so the recorded step can show the base as it was before the addition.
                    var beforeIcmsBaseCalc = icmsBaseCalc;
                    // Adds the PIS/COFINS amount grossed up by ICMS alone. Example: 5 / (1 − 0.18)
                    // ≈ 6.10 is added to the base.
                    icmsBaseCalc += pisCofinsValue / (decimal.One - taxes.Icms);

                    // Appends to the record that the base helper has just created, so it depends
                    // on the helper running first in this branch.
                    item.ICMSBaseCalc.AddStep(
                            new StepBuilder()
                            .WithDescription("Incluindo na Base de Cálculo o valor do PisCofins")
                            .WithFormula("p1+(p2/(1-p3))")
                            .AddParameter("p1", "Valor Anterior", beforeIcmsBaseCalc)
                            .AddParameter("p2", "Valor do PisCofins", pisCofinsValue)
                            .AddParameter("p3", "% ICMS", taxes.Icms)
                            .WithResult(icmsBaseCalc)
                            .Build()
                        );
                }

                // The discount is a multiplier: 0.9 keeps 90% of the base. Zero or negative values
                // skip the step, so a discount of 0 leaves the base untouched instead of zeroing
                // it.
                if (icmsBaseDiscount > decimal.Zero)
                {
                    // The result of this step is the discounted base, icmsBaseCalc ×
                    // icmsBaseDiscount.
                    item.ICMSBaseCalc.AddStep(
                        new StepBuilder()
                        .WithDescription("Aplicando deesconto de ICMS Base")
                        .WithFormula("p1*p2")
                        .AddParameter("p1", "ICMS Base", icmsBaseCalc)
                        .AddParameter("p2", "Percentual de desconto", icmsBaseDiscount)
                        .WithResult(icmsBaseCalc * icmsBaseDiscount)
                        .Build());

                    // The discounted base is read back from the record's Result instead of
                    // recomputed here, so the value used below is whatever that record reports
                    // after this step.
                    icmsBaseCalc = item.ICMSBaseCalc.Result;
                }

                // Example: base 129.87 × 0.18 ≈ 23.38 after rounding to two decimals through
                // MathUtils.Round.
                calculatedIcms = MathUtils.Round(icmsBaseCalc * taxes.Icms, 2);

                // Replaces item.ICMS with a single step; the unrounded base is recorded as p1 and
                // the rounded value as the result.
                item.ICMS = new CalculationResult(
                    new StepBuilder()
                    .WithDescription("Calculando valor do imposto")
                    .WithFormula("p1*p2")
                    .AddParameter("p1", "Base de Cálculo", icmsBaseCalc)
                    .AddParameter("p2", "% ICMS", taxes.Icms)
                    .WithResultRounded(calculatedIcms, 2)
                    .Build()
                );
            }
            else
            {
                // ICMS is disabled for the appliance, so both records get a single zero step.
                item.ICMSBaseCalc = new CalculationResult(
                    new StepBuilder()
                    .WithDescription("ICMS desativado")
                    .WithResult(calculatedIcms)
                    .Build()
                );

                item.ICMS = new CalculationResult(
                    new StepBuilder()
                    .WithDescription("ICMS desativado")
                    .WithResult(calculatedIcms)
                    .Build()
                );
            }

            // Zero in the manual and disabled branches, and the rounded tax in the enabled branch.
            return calculatedIcms;
        }

        /// <summary>
        /// Chooses between two reduction formulas by whether PIS/COFINS is charged over ICMS. Both
        /// replace item.ICMSBaseCalc and return the unrounded base.
        /// </summary>
        private static decimal CalculationBaseWithReductionOfIcms(ItemCalculation item, decimal icmsAliquot, decimal pisCofinsAliquot, decimal total, decimal percReductionCalculationBase, bool hasPisOverIcms)
        {
            // With PIS/COFINS over ICMS, both rates divide the reduced total as separate factors,
            // not as a summed rate.
            if (hasPisOverIcms)
                return CalculationBaseWithReductionOfIcmsAndPisOverIcms(item, total, percReductionCalculationBase, icmsAliquot, pisCofinsAliquot);
            return CalculationBaseWithReductionOfIcmsWithoutPis(item, total, percReductionCalculationBase, icmsAliquot);
        }

        /// <summary>
        /// Reduces the total by the percentage, then grosses it up by ICMS only.
        /// </summary>
        private static decimal CalculationBaseWithReductionOfIcmsWithoutPis(ItemCalculation item, decimal total, decimal percReductionCalculationBase, decimal icmsAliquot)
        {
            // Example: total 100, reduction 0.2, ICMS 0.18 gives (100 × 0.8) / 0.82 ≈ 97.56. A
            // reduction of 1 gives a zero base, and an ICMS rate of exactly 1 makes decimal
            // division throw DivideByZeroException.
            var calculatedIcmsBaseCalc = (total * (decimal.One - percReductionCalculationBase)) / (decimal.One - icmsAliquot);

            item.ICMSBaseCalc = new CalculationResult(
                new StepBuilder()
                .WithDescription("Base de Cálculo da redução do ICMS")
                .WithFormula("(p1*(1-p2))/(1-p3)")
                .AddParameter("p1", "Valor Base", total)
                .AddParameter("p2", "% desconto", percReductionCalculationBase)
                .AddParameter("p3", "% ICMS", icmsAliquot)
                .WithResult(calculatedIcmsBaseCalc)
                .Build());

            return calculatedIcmsBaseCalc;
        }

        /// <summary>
        /// Same reduction, but the gross-up divides by the product of the ICMS and PIS/COFINS
        /// complements.
        /// </summary>
        private static decimal CalculationBaseWithReductionOfIcmsAndPisOverIcms(ItemCalculation item, decimal total, decimal percReductionCalculationBase, decimal icmsAliquot, decimal pisCofinsAliquot)
        {
            // Example: total 100, reduction 0.2, ICMS 0.18, PIS/COFINS 0.05 gives 80 / (0.82 ×
            // 0.95) = 80 / 0.779 ≈ 102.70. This is slightly more than the summed-rate divisor of
            // 0.77 would give with the same 80.
            var calculatedIcmsBaseCalc = (total * (decimal.One - percReductionCalculationBase)) / ((decimal.One - icmsAliquot) * (decimal.One - pisCofinsAliquot));

            item.ICMSBaseCalc = new CalculationResult(
                new StepBuilder()
                .WithDescription("Base de Cálculo da redução do ICMS")
                .WithFormula("(p1*(1-p2))/((1-p3)*(1-p4))")
                .AddParameter("p1", "Valor Base", total)
                .AddParameter("p2", "% desconto", percReductionCalculationBase)
                .AddParameter("p3", "% ICMS", icmsAliquot)
                .AddParameter("p4", "% Pis/Cofins", pisCofinsAliquot)
                .WithResult(calculatedIcmsBaseCalc)
                .Build());

            return calculatedIcmsBaseCalc;
        }

        /// <summary>
        /// Divides by one minus taxAliquot, which the caller has already combined. icmsAliquot and
        /// pisCofinsAliquot are only written into the recorded step.
        /// </summary>
        private static decimal IcmsCalculationBase(
			ItemCalculation item,
			decimal icmsAliquot,
			decimal pisCofinsAliquot,
			decimal total,
			decimal taxAliquot,
			bool hasPisOverIcms)
        {
            // An aliquot of exactly 1 makes the decimal division throw DivideByZeroException;
            // above 1 the base turns negative.
            var calculatedIcmsBaseCalc = total / (decimal.One - taxAliquot);

            // Replaces item.ICMSBaseCalc, dropping any earlier steps. The formula text gains "-p3"
            // and the p3 parameter only when PIS/COFINS is part of the divisor, so the record
            // matches the divisor that was used.
            item.ICMSBaseCalc = new CalculationResult(
                new StepBuilder()
                .WithDescription("Base de Cálculo")
                .WithFormula("p1/(1-p2 " + (hasPisOverIcms ? "-p3": "") + ")")
                .AddParameter("p1", "Valor Base", total)
                .AddParameter("p2", "% ICMS", icmsAliquot)
				.AddParameterWithCondition("p3", "% Pis/Cofins", pisCofinsAliquot, hasPisOverIcms)
                .WithResult(calculatedIcmsBaseCalc)
                .Build());

            return calculatedIcmsBaseCalc;
        }

        /// <summary>
        /// Returns PIS/COFINS rounded to two decimals and replaces item.PisCofinsBaseCalc and
        /// item.PisCofins, with the same manual, enabled and disabled outcomes as CalculateIcms.
        /// The returned amount has the form CalculateIcms takes as pisCofinsValue.
        /// </summary>
        public static decimal CalculatePisCofins(ItemCalculation item, Taxes taxes, TaxesAppliance taxesAppliance, decimal total)
        {
            // Stays zero in the manual and disabled branches.
            decimal calculatedPisCofins = default;

            // A manual adjustment resets both records to zero steps and returns zero without
            // reading the adjusted amount.
            if (taxes.AdjustedTaxes.HasPisCofinsAjustedValue)
            {
                item.PisCofinsBaseCalc = new CalculationResult(
                    new StepBuilder()
                    .WithDescription("PisCofins ajustado manualmente")
                    .WithResult(calculatedPisCofins)
                    .Build()
                 );

                item.PisCofins = new CalculationResult(
                    new StepBuilder()
                    .WithDescription("PisCofins ajustado manualmente")
                    .WithResult(calculatedPisCofins)
                    .Build()
                    );
            }
            else if (taxesAppliance.TaxApplianceConfiguration.HasPisCofins.IsYes())
            {
                // Starts from the PIS/COFINS rate; the ICMS rate may be added below when ICMS is
                // charged over PIS/COFINS.
                var valueAdjusted = taxes.PisCofinsDistribuitor;
                var hasIcmsOverPisCofins = false;
                decimal pisCofinsBaseCalc;

                // Mirrors the ICMS rule: forced "yes", or "yes when applicable" with ICMS enabled
                // for the appliance.
                if (taxesAppliance.HasIcmsOverPisCofins.IsYes() || (taxesAppliance.HasIcmsOverPisCofins.IsYesWhenApplicable() && taxesAppliance.TaxApplianceConfiguration.HasIcms.IsYes()))
                {
                    valueAdjusted += taxes.Icms;
                    hasIcmsOverPisCofins = true;
                }

                // Without a paid-versus-ordered relation the base is a plain gross-up by the
                // combined rate.
                if (taxes.PercRelationPayedOrdered == null)
                {
                    // Example: total 100, PIS/COFINS 0.05 with ICMS 0.18 over it gives 100/0.77 ≈
                    // 129.87; without ICMS, 100/0.95 ≈ 105.26.
                    pisCofinsBaseCalc = total / (decimal.One - valueAdjusted);

                    item.PisCofinsBaseCalc = new CalculationResult(
                        new StepBuilder()
                        .WithDescription("Base de Cálculo Pis/Cofins")
                        .WithFormula("p1/(1-p2 " + (hasIcmsOverPisCofins ? "-p3" : "") + ")")
                        .AddParameter("p1", "Valor Base", total)
                        .AddParameter("p2", "% Pis/Cofins", taxes.PisCofinsDistribuitor)
                        .AddParameterWithCondition("p3", "% Icms", taxes.Icms, hasIcmsOverPisCofins)
                        .WithResult(pisCofinsBaseCalc)
                        .Build());
                }
                else
                {
                    // Replaces the combined rate with ICMS / (1 − ICMS·r) · (1 − r) + PIS/COFINS,
                    // so the "ICMS over PIS/COFINS" flag has no effect here. With r = 0 this is
                    // ICMS + PIS/COFINS, and with r = 1 it is PIS/COFINS alone. Example: ICMS
                    // 0.18, r 0.5, PIS/COFINS 0.05 gives 0.18/0.91 × 0.5 + 0.05 ≈ 0.1489.
                    valueAdjusted = (taxes.Icms / (decimal.One - (taxes.Icms * taxes.PercRelationPayedOrdered.Value))) * (decimal.One - taxes.PercRelationPayedOrdered.Value) + taxes.PisCofinsDistribuitor;
                    pisCofinsBaseCalc = total / (decimal.One - valueAdjusted);

                    item.PisCofinsBaseCalc = new CalculationResult(
                        new StepBuilder()
                        .WithDescription("Base de Cálculo (Volume apurado no ICMS)")
                        .WithFormula("p1/(1-(p4/(1-p4*p5)*(1-p5)+p3))")
                        .AddParameter("p1", "Valor Base", total)
                        .AddParameter("p3", "% Pis/Cofins", taxes.PisCofinsDistribuitor)
                        .AddParameter("p4", "% ICMS", taxes.Icms)
                        .AddParameter("p5", "% Redução Percentual Pago X Faturado", taxes.PercRelationPayedOrdered.Value)
                        .WithResult(pisCofinsBaseCalc)
                        .Build());
                }               

                // Tax is the base times the PIS/COFINS rate only. Example: 100 / (1 − 0.1489) ≈
                // 117.50, and 117.50 × 0.05 ≈ 5.87 after rounding.
                calculatedPisCofins = MathUtils.Round(pisCofinsBaseCalc * taxes.PisCofinsDistribuitor, 2);

                item.PisCofins = new CalculationResult(
                    new StepBuilder()
                    .WithDescription("Calculando valor do imposto")
                    .WithFormula("p1*p2")
                    .AddParameter("p1", "Base de Cálculo", pisCofinsBaseCalc)
                    .AddParameter("p2", "% PisCofins", taxes.PisCofinsDistribuitor)
                    .WithResultRounded(calculatedPisCofins, 2)
                    .Build()
                );
            }
            else
            {
                // PIS/COFINS is disabled for the appliance, so both records get a single zero
                // step.
                item.PisCofinsBaseCalc = new CalculationResult(
                    new StepBuilder()
                    .WithDescription("PisCofins desativado")
                    .WithResult(calculatedPisCofins)
                    .Build()
                );

                item.PisCofins = new CalculationResult(
                    new StepBuilder()
                    .WithDescription("PisCofins desativado")
                    .WithResult(calculatedPisCofins)
                    .Build()
                );
            }

            // Zero in the manual and disabled branches, and the rounded tax in the enabled branch.
            return calculatedPisCofins;
        }

        /// <summary>
        /// Demand variant of CalculateIcms: the base is fare × chosen quantity grossed up by the
        /// rates. Unlike CalculateIcms, the enabled branch appends to item.ICMSBaseCalc and
        /// item.ICMS, so both must already exist on entry, while the other two branches replace
        /// them. ammountUsedIsBiggerThanContracted is taken as given from the caller and is not
        /// compared here.
        /// </summary>
        public static decimal CalculateIcmsOverDemand(ItemCalculation item, 
            decimal ammountContracted, 
            decimal ammountUsed, 
            decimal fareValue, 
            Taxes taxes, 
            BaseModalCalculation modalCalculation, 
            bool ammountUsedIsBiggerThanContracted, 
            PisConfinsValue pisCofinsValue, 
            decimal icmsBaseDiscount,
            TaxesAppliance taxesAppliance)
        {
            // Stays zero unless ICMS is enabled for the modal's tax configuration.
            decimal calculatedIcms = default;
            // A manual adjustment gives zero records and returns zero.
            if (taxes.AdjustedTaxes.HasIcmsAdjustedValue)
            {
                item.ICMSBaseCalc = new CalculationResult(
                    new StepBuilder()
                    .WithDescription("ICMS ajustado manualmente")
                    .WithResult(calculatedIcms)
                    .Build()
                );

                item.ICMS = new CalculationResult(
                   new StepBuilder()
                   .WithDescription("ICMS ajustado manualmente")
                   .WithResult(calculatedIcms)
                   .Build()
               );
            }
            else if (modalCalculation.TusdThreadTaxConfiguration.HasIcms.IsYes())
            {
                // The quantity that the fare is applied to for ICMS.
                decimal ammountForIcms;
                // Contracted demand is used only when the modal asks for it and the measured
                // amount did not exceed it. Example: contracted 100, measured 80, flag false gives
                // 100; flag true (say measured 120) gives 120.
                if (modalCalculation.DemandToIcms.IsContractedDemand() && !ammountUsedIsBiggerThanContracted)
                {
                    ammountForIcms = ammountContracted;
                    item.ICMSBaseCalc.AddStep(
                        new StepBuilder()
                        .WithDescription("Utilizando Dem. Contratada")
                        .WithResult(ammountForIcms)
                        .Build());
                }
                else
                {
                    ammountForIcms = ammountUsed;
                    item.ICMSBaseCalc.AddStep(
                        new StepBuilder()
                        .WithDescription("Utilizando Dem. Medida")
                        .WithResult(ammountForIcms)
                        .Build());
                }

                // Combined rate for the gross-up; same rule as in CalculateIcms, but read from the
                // modal calculation instead of the appliance.
                var taxAliquot = taxes.Icms;
                var hasPisCofinsOverIcms = false;
                // "Yes when applicable" counts only when PIS/COFINS is enabled in the modal's tax
                // configuration.
                if (modalCalculation.HasPisCofinsOverIcms.IsYes() || (modalCalculation.HasPisCofinsOverIcms.IsYesWhenApplicable() && modalCalculation.TusdThreadTaxConfiguration.HasPisCofins.IsYes()))
                {
                    taxAliquot += taxes.PisCofinsDistribuitor;
                    hasPisCofinsOverIcms = true;
                }

                decimal icmsBaseCalc;
                // Here taxesAppliance may be null and simply disables the reduction path; the
                // percentage comes from taxes instead of a parameter.
                if (taxes.PercReductionCalculationBase.HasValue && taxesAppliance?.ConsiderReductionPercentageInIcmsBaseCalc?.IsYes() == true)
                {
                    // The reduction helper replaces item.ICMSBaseCalc, so the demand-choice step
                    // appended above is not kept on this path.
                    icmsBaseCalc = CalculationBaseWithReductionOfIcms(item, taxes.Icms, taxes.PisCofinsDistribuitor, fareValue * ammountForIcms, taxes.PercReductionCalculationBase.Value, hasPisCofinsOverIcms);
                }
                else
                {
                    // Appends the base step. Example: fare 10, quantity 100, combined rate 0.23
                    // gives 1000/0.77 ≈ 1298.70.
                    icmsBaseCalc = IcmsOverDemandCalculationBase(item, fareValue, taxes, ammountForIcms, taxAliquot, hasPisCofinsOverIcms);
                }

                // Either inclusion mode adds a PIS/COFINS amount grossed up by ICMS, but the two
                // modes pick different parts of pisCofinsValue.
                if (modalCalculation.IncludePisCofinsValueInICMSBaseCalc.IsYes_TotalValue() ||
                     modalCalculation.IncludePisCofinsValueInICMSBaseCalc.IsYes_OnlyWhereIcmsHasIncidence())
                {
                    var beforeIcmsBaseCalc = icmsBaseCalc;
                    // TotalValue includes PIS/COFINS on any extra demand beyond the ICMS quantity;
                    // ValueWhereICMSIsIncluded covers only the ICMS quantity. Example: 42.11 /
                    // 0.82 ≈ 51.35 is added in the second mode.
                    if (modalCalculation.IncludePisCofinsValueInICMSBaseCalc.IsYes_TotalValue())
                        icmsBaseCalc += pisCofinsValue.TotalValue / (decimal.One - taxes.Icms);
                    else
                        icmsBaseCalc += pisCofinsValue.ValueWhereICMSIsIncluded / (decimal.One - taxes.Icms);

                    item.ICMSBaseCalc.AddStep(
                            new StepBuilder()
                            .WithDescription("Incluindo na Base de Cálculo o valor do PisCofins")
                            .WithFormula("p1+(p2/(1-p3))")
                            .AddParameter("p1", "Valor Anterior", beforeIcmsBaseCalc)
                            .AddParameterWithCondition("p2", "Valor do PisCofins", pisCofinsValue.TotalValue, modalCalculation.IncludePisCofinsValueInICMSBaseCalc.IsYes_TotalValue())
                            .AddParameterWithCondition("p2", "Valor do PisCofins", pisCofinsValue.ValueWhereICMSIsIncluded, modalCalculation.IncludePisCofinsValueInICMSBaseCalc.IsYes_OnlyWhereIcmsHasIncidence())
                            .AddParameter("p3", "% ICMS", taxes.Icms)
                            .WithResult(icmsBaseCalc)
                            .Build()
                        );
                }

                // Any non-zero discount applies, negatives included, unlike the strictly positive
                // test in CalculateIcms.
                if (!icmsBaseDiscount.Equals(decimal.Zero))
                {
                    // Multiplier semantics: 0.9 keeps 90% of the base.
                    var icmsBase = icmsBaseCalc * icmsBaseDiscount;

                    item.ICMSBaseCalc.AddStep(
                      new StepBuilder()
                      .WithDescription("Aplicando desconto sobre ICMS Base")
                      .WithFormula("p1*p2")
                      .AddParameter("p1", "Valor ICMS Base", icmsBaseCalc)
                      .AddParameter("p2", "Percentual de desconto", icmsBaseDiscount)
                      .WithResult(icmsBase)
                      .Build());

                    icmsBaseCalc = icmsBase;
                }

                // Rounded to two decimals through MathUtils.Round. Example: 1298.70 × 0.18 ≈
                // 233.77.
                calculatedIcms = MathUtils.Round(icmsBaseCalc * taxes.Icms, 2);

                // Appends the final step to the existing item.ICMS record instead of replacing it.
                item.ICMS.AddStep(
                    new StepBuilder().
                    WithDescription("Valor do Imposto")
                    .WithFormula("p1*p2")
                    .AddParameter("p1", "Base de Cálculo", icmsBaseCalc)
                    .AddParameter("p2", "% Icms", taxes.Icms)
                    .WithResultRounded(calculatedIcms, 2)
                    .Build());
            }
            else
            {
                // Reached when ICMS is not enabled in the modal's tax configuration; both records
                // are replaced with a zero step.
                item.ICMSBaseCalc = new CalculationResult(
                    new StepBuilder()
                    .WithDescription("ICMS ajustado manualmente")
                    .WithResult(calculatedIcms)
                    .Build()
                );

                item.ICMS = new CalculationResult(
                    new StepBuilder()
                    .WithDescription("ICMS ajustado manualmente")
                    .WithResult(calculatedIcms)
                    .Build()
                );
            }

            // Zero unless the enabled branch ran.
            return calculatedIcms;
        }

        /// <summary>
        /// Same as CalculateIcmsOverDemand, except the quantity is always the measured amount and
        /// there are no contracted-demand inputs. Its steps are labelled "(Em Teste)".
        /// </summary>
        public static decimal CalculateIcmsOverDemandTest(
            ItemCalculation item,
            decimal ammountUsed,
            decimal fareValue,
            Taxes taxes,
            BaseModalCalculation modalCalculation,
            PisConfinsValue pisCofinsValue,
            decimal icmsBaseDiscount,
            TaxesAppliance taxesAppliance)
        {
            decimal calculatedIcms = default;
            if (taxes.AdjustedTaxes.HasIcmsAdjustedValue)
            {
                item.ICMSBaseCalc = new CalculationResult(
                    new StepBuilder()
                    .WithDescription("ICMS ajustado manualmente")
                    .WithResult(calculatedIcms)
                    .Build()
                );

                item.ICMS = new CalculationResult(
                    new StepBuilder()
                    .WithDescription("ICMS ajustado manualmente")
                    .WithResult(calculatedIcms)
                    .Build()
                );
            }
            else if (modalCalculation.TusdThreadTaxConfiguration.HasIcms.IsYes())
            {
                // No choice between contracted and measured demand; the measured amount is used
                // directly.
                decimal ammountForIcms = ammountUsed;
                item.ICMSBaseCalc.AddStep(
                    new StepBuilder()
                    .WithDescription("(Em Teste) - Utilizando Dem. Medida")
                    .WithResult(ammountForIcms)
                    .Build());

                // Same combined-rate rule as the non-test demand method.
                var taxAliquot = taxes.Icms;
                var hasPisCofinsOverIcms = false;
                if (modalCalculation.HasPisCofinsOverIcms.IsYes() || (modalCalculation.HasPisCofinsOverIcms.IsYesWhenApplicable() && modalCalculation.TusdThreadTaxConfiguration.HasPisCofins.IsYes()))
                {
                    taxAliquot += taxes.PisCofinsDistribuitor;
                    hasPisCofinsOverIcms = true;
                }

                decimal icmsBaseCalc;
                // A null taxesAppliance or a null flag skips the reduction path.
                if (taxes.PercReductionCalculationBase.HasValue && taxesAppliance?.ConsiderReductionPercentageInIcmsBaseCalc?.IsYes() == true)
                {
                    icmsBaseCalc = CalculationBaseWithReductionOfIcms(item, taxes.Icms, taxes.PisCofinsDistribuitor, fareValue * ammountForIcms, taxes.PercReductionCalculationBase.Value, hasPisCofinsOverIcms);
                }
                else
                {
                    icmsBaseCalc = IcmsOverDemandCalculationBase(item, fareValue, taxes, ammountForIcms, taxAliquot, hasPisCofinsOverIcms);
                }

                // Picks TotalValue or ValueWhereICMSIsIncluded depending on the mode, exactly as
                // in CalculateIcmsOverDemand.
                if (modalCalculation.IncludePisCofinsValueInICMSBaseCalc.IsYes_TotalValue() ||
                     modalCalculation.IncludePisCofinsValueInICMSBaseCalc.IsYes_OnlyWhereIcmsHasIncidence())
                {
                    var beforeIcmsBaseCalc = icmsBaseCalc;
                    if (modalCalculation.IncludePisCofinsValueInICMSBaseCalc.IsYes_TotalValue())
                        icmsBaseCalc += pisCofinsValue.TotalValue / (decimal.One - taxes.Icms);
                    else
                        icmsBaseCalc += pisCofinsValue.ValueWhereICMSIsIncluded / (decimal.One - taxes.Icms);

                    item.ICMSBaseCalc.AddStep(
                            new StepBuilder()
                            .WithDescription("Incluindo na Base de Cálculo o valor do PisCofins")
                            .WithFormula("p1+(p2/(1-p3))")
                            .AddParameter("p1", "Valor Anterior", beforeIcmsBaseCalc)
                            .AddParameterWithCondition("p2", "Valor do PisCofins", pisCofinsValue.TotalValue, modalCalculation.IncludePisCofinsValueInICMSBaseCalc.IsYes_TotalValue())
                            .AddParameterWithCondition("p2", "Valor do PisCofins", pisCofinsValue.ValueWhereICMSIsIncluded,
                                modalCalculation.IncludePisCofinsValueInICMSBaseCalc.IsYes_OnlyWhereIcmsHasIncidence())
                            .AddParameter("p3", "% ICMS", taxes.Icms)
                            .WithResult(icmsBaseCalc)
                            .Build()
                        );
                }

                // Any non-zero discount is applied as a multiplier.
                if (!icmsBaseDiscount.Equals(decimal.Zero))
                {
                    var icmsBase = icmsBaseCalc * icmsBaseDiscount;

                    item.ICMSBaseCalc.AddStep(
                      new StepBuilder()
                      .WithDescription("Aplicando desconto sobre ICMS Base")
                      .WithFormula("p1*p2")
                      .AddParameter("p1", "Valor ICMS Base", icmsBaseCalc)
                      .AddParameter("p2", "Percentual de desconto", icmsBaseDiscount)
                      .WithResult(icmsBase)
                      .Build());

                    icmsBaseCalc = icmsBase;
                }

                // Rounded to two decimals; the step is appended to the existing item.ICMS record.
                calculatedIcms = MathUtils.Round(icmsBaseCalc * taxes.Icms, 2);

                item.ICMS.AddStep(
                    new StepBuilder().
                    WithDescription("Valor do Imposto")
                    .WithFormula("p1*p2")
                    .AddParameter("p1", "Base de Cálculo", icmsBaseCalc)
                    .AddParameter("p2", "% Icms", taxes.Icms)
                    .WithResultRounded(calculatedIcms, 2)
                    .Build());
            }
            else
            {
                item.ICMSBaseCalc = new CalculationResult(
                    new StepBuilder()
                    .WithDescription("ICMS ajustado manualmente")
                    .WithResult(calculatedIcms)
                    .Build()
                );

                item.ICMS = new CalculationResult(
                    new StepBuilder()
                    .WithDescription("ICMS ajustado manualmente")
                    .WithResult(calculatedIcms)
                    .Build()
                );
            }

            return calculatedIcms;
        }

        /// <summary>
        /// Demand base shared by both ICMS demand methods: fare × quantity divided by one minus the
        /// combined rate. It appends to item.ICMSBaseCalc, keeping earlier steps, whereas the flat
        /// IcmsCalculationBase replaces the record.
        /// </summary>
        private static decimal IcmsOverDemandCalculationBase(
            ItemCalculation item,
            decimal fareValue,
            Taxes taxes,
            decimal ammountForIcms,
            decimal taxAliquot,
            bool hasPisCofinsOverIcms)
        {
            // Example: fare 10, quantity 80, rate 0.18 gives 800/0.82 ≈ 975.61. A combined rate of
            // exactly 1 makes the division throw DivideByZeroException.
            var calculatedIcmsBaseCalc = fareValue * ammountForIcms / (decimal.One - taxAliquot);

            // The formula text adds "-p4" only when the PIS/COFINS rate was part of taxAliquot, so
            // the record matches the divisor that was used.
            item.ICMSBaseCalc.AddStep(
                new StepBuilder()
                .WithDescription("Base de Cálculo")
                .WithFormula("p1*p2/(1-p3 " + (hasPisCofinsOverIcms ? "-p4" : "") + ")")
                .AddParameter("p1", "Quantidade", ammountForIcms)
                .AddParameter("p2", "Tarifa", fareValue)
                .AddParameter("p3", "% Icms", taxes.Icms)
                .AddParameterWithCondition("p4", "% Pis/Cofins", taxes.PisCofinsDistribuitor, hasPisCofinsOverIcms)
                .WithResult(calculatedIcmsBaseCalc)
                .Build());

            return calculatedIcmsBaseCalc;
        }

        /// <summary>
        /// Demand variant of PIS/COFINS. It returns two rounded amounts: ValueWhereICMSIsIncluded,
        /// for the ICMS quantity, and TotalValue, which also covers any extra PIS/COFINS quantity.
        /// CalculateIcmsOverDemand reads one of these two depending on its inclusion mode. Every
        /// branch appends to item.PisCofinsBaseCalc and item.PisCofins, so both records must exist
        /// on entry.
        /// </summary>
        public static PisConfinsValue CalculatePisCofinsOverDemand(
            ItemCalculation item,
            decimal ammountContracted,
            decimal ammountUsed,
            decimal fareValue,
            Taxes taxes,
            BaseModalCalculation modalCalculation,
            bool ammountUsedIsBiggerThanContracted)
        {
            // A fresh value object. The manual and disabled branches record and return its
            // TotalValue without setting it.
            PisConfinsValue pisCofinsValue = new PisConfinsValue();

            // A manual adjustment appends steps carrying the unset TotalValue and returns the
            // fresh object.
            if (taxes.AdjustedTaxes.HasPisCofinsAjustedValue)
            {
                item.PisCofinsBaseCalc.AddStep(
                   new StepBuilder()
                   .WithDescription("PisCofins ajustado manualmente")
                   .WithResult(pisCofinsValue.TotalValue)
                   .Build());

                item.PisCofins.AddStep(
                    new StepBuilder()
                    .WithDescription("PisCofins ajustado manualmente")
                    .WithResult(pisCofinsValue.TotalValue)
                    .Build());
            }
            else if (modalCalculation.TusdThreadTaxConfiguration.HasPisCofins.IsYes())
            {
                // Both quantities are chosen: the ICMS one sets the shared base, and the
                // PIS/COFINS one decides whether extra demand is added.
                decimal ammountForIcms;
                decimal ammountForPisCofins;

                // Same rule as the ICMS choice, but driven by DemandToPisCofins.
                if (modalCalculation.DemandToPisCofins.IsContractedDemand() && !ammountUsedIsBiggerThanContracted)
                {
                    ammountForPisCofins = ammountContracted;
                    item.PisCofinsBaseCalc.AddStep(
                        new StepBuilder()
                        .WithDescription("Utilizando Dem. Contratada")
                        .WithResult(ammountForPisCofins)
                        .Build());
                }
                else
                {
                    ammountForPisCofins = ammountUsed;
                    item.PisCofinsBaseCalc.AddStep(
                        new StepBuilder()
                        .WithDescription("Utilizando Dem. Medida")
                        .WithResult(ammountForPisCofins)
                        .Build());
                }

                // Combined rate for the base; ICMS is added under the same forced or "when
                // applicable" rule as in CalculatePisCofins.
                var hasIcmsOverPisCofins = false;
                var valueAdjusted = taxes.PisCofinsDistribuitor;
                // "Yes when applicable" needs ICMS to be enabled in the modal's tax configuration.
                if (modalCalculation.HasIcmsOverPisCofins.IsYes() || (modalCalculation.HasIcmsOverPisCofins.IsYesWhenApplicable() && modalCalculation.TusdThreadTaxConfiguration.HasIcms.IsYes()))
                {
                    valueAdjusted += taxes.Icms;
                    hasIcmsOverPisCofins = true;
                }

                // Repeats the ICMS quantity rule from CalculateIcmsOverDemand, so both methods
                // start from the same quantity.
                if (modalCalculation.DemandToIcms.IsContractedDemand() && !ammountUsedIsBiggerThanContracted)
                    ammountForIcms = ammountContracted;
                else
                    ammountForIcms = ammountUsed;

                decimal pisCofinsBaseCalc;
                // Without a paid-versus-ordered relation, the base is fare × ICMS quantity grossed
                // up by the combined rate.
                if (taxes.PercRelationPayedOrdered == null)
                {
                    // Example: fare 10, quantity 80, PIS/COFINS 0.05 with no ICMS over it gives
                    // 800/0.95 ≈ 842.11.
                    pisCofinsBaseCalc = fareValue * ammountForIcms / (decimal.One - valueAdjusted);

                    item.PisCofinsBaseCalc.AddStep(
                         new StepBuilder()
                         .WithDescription("Base de Cálculo (Demanda Consumida)")
                         .WithFormula("p1*p2/(1-p3 " + (hasIcmsOverPisCofins ? "-p4" : "") + ")")
                         .AddParameter("p1", "Quantidade", ammountForIcms)
                         .AddParameter("p2", "Tarifa", fareValue)
                         .AddParameter("p3", "% Pis/Cofins", taxes.PisCofinsDistribuitor)
                         .AddParameterWithCondition("p4", "% ICMS", taxes.Icms, hasIcmsOverPisCofins)
                         .WithResult(pisCofinsBaseCalc)
                         .Build());
                }
                else
                {
                    // Same relation formula as CalculatePisCofins; it replaces the combined rate,
                    // so the ICMS-over-PIS/COFINS flag does not matter on this path.
                    valueAdjusted = (taxes.Icms / (decimal.One - (taxes.Icms * taxes.PercRelationPayedOrdered.Value))) * (decimal.One - taxes.PercRelationPayedOrdered.Value) + taxes.PisCofinsDistribuitor;
                    pisCofinsBaseCalc = fareValue * ammountForIcms / (decimal.One - valueAdjusted);

                    item.PisCofinsBaseCalc.AddStep(
                         new StepBuilder()
                         .WithDescription("Base de Cálculo (Demanda Consumida)")
                         .WithFormula("p1*p2/(1-(p4/(1-p4*p5)*(1-p5)+p3))")
                         .AddParameter("p1", "Quantidade", ammountForIcms)
                         .AddParameter("p2", "Tarifa", fareValue)
                         .AddParameter("p3", "% Pis/Cofins", taxes.PisCofinsDistribuitor)
                         .AddParameter("p4", "% ICMS", taxes.Icms)
                         .AddParameter("p5", "% Redução Percentual Pago X Faturado", taxes.PercRelationPayedOrdered.Value)
                         .WithResult(pisCofinsBaseCalc)
                         .Build());
                }
                // Taken before any extra demand is added, so this part covers only the ICMS
                // quantity. Example: 842.11 × 0.05 ≈ 42.11.
                pisCofinsValue.ValueWhereICMSIsIncluded = MathUtils.Round(pisCofinsBaseCalc * taxes.PisCofinsDistribuitor, 2);

                // Positive only when PIS/COFINS uses a larger quantity than ICMS, for example
                // contracted 100 for PIS/COFINS against measured 80 for ICMS gives 20.
                var diffAmount = ammountForPisCofins - ammountForIcms;
                // A zero or negative difference is ignored, so a smaller PIS/COFINS quantity never
                // reduces the base.
                if (diffAmount > decimal.Zero)
                {
                    var beforePisCofinsBaseCalc = pisCofinsBaseCalc;
                    // The extra quantity is grossed up by the PIS/COFINS rate alone. Example: 10 ×
                    // 20 / 0.95 ≈ 210.53, giving a base of ≈ 1052.63.
                    pisCofinsBaseCalc += fareValue * diffAmount / (decimal.One - taxes.PisCofinsDistribuitor);

                    item.PisCofinsBaseCalc.AddStep(
                         new StepBuilder()
                         .WithDescription("Base de Cálculo sobre Dif. entre Contratada e Medida)")
                         .WithFormula((beforePisCofinsBaseCalc > decimal.Zero ? "p4+" : "") + "(p1*p2/(1-p3))")
                         .AddParameter("p1", "Volume", diffAmount)
                         .AddParameter("p2", "Tarifa", fareValue)
                         .AddParameter("p3", "% Pis/Cofins", taxes.PisCofinsDistribuitor)
                         .AddParameterWithCondition("p4", "Base de Cálculo Anterior", beforePisCofinsBaseCalc, (beforePisCofinsBaseCalc > decimal.Zero))
                         .WithResult(pisCofinsBaseCalc)
                         .Build());
                }

                // Example continued: 1052.63 × 0.05 ≈ 52.63, compared with 42.11 for the ICMS
                // quantity alone.
                pisCofinsValue.TotalValue = MathUtils.Round(pisCofinsBaseCalc * taxes.PisCofinsDistribuitor, 2);

                // The recorded result is the rounded TotalValue; this method records no unrounded
                // figure.
                item.PisCofins.AddStep(
                  new StepBuilder()
                  .WithDescription("Valor do Imposto")
                  .WithFormula("p1*p2")
                  .AddParameter("p1", "Base de Cálculo", pisCofinsBaseCalc)
                  .AddParameter("p2", "% Pis/Cofins", taxes.PisCofinsDistribuitor)
                  .WithResult(pisCofinsValue.TotalValue)
                  .Build());
            }
            else
            {
                // PIS/COFINS is disabled in the modal configuration; the zero-valued object is
                // returned after appending steps.
                item.PisCofinsBaseCalc.AddStep(
                   new StepBuilder()
                   .WithDescription("PisCofins desativado")
                   .WithResult(pisCofinsValue.TotalValue)
                   .Build());

                item.PisCofins.AddStep(
                    new StepBuilder()
                    .WithDescription("PisCofins desativado")
                    .WithResult(pisCofinsValue.TotalValue)
                    .Build());
            }

            // When chained, this object is what CalculateIcmsOverDemand takes as pisCofinsValue.
            return pisCofinsValue;
        }

        /// <summary>
        /// Test counterpart of CalculatePisCofinsOverDemand that always uses the measured amount;
        /// its steps are labelled "(Em Teste)".
        /// </summary>
        public static PisConfinsValue CalculatePisCofinsOverDemandTest(
            ItemCalculation item,
            decimal ammountUsed,
            decimal fareValue,
            Taxes taxes,
            BaseModalCalculation modalCalculation)
        {
            // A fresh value object, left unset in the manual and disabled branches.
            PisConfinsValue pisCofinsValue = new PisConfinsValue();

            if (taxes.AdjustedTaxes.HasPisCofinsAjustedValue)
            {
                item.PisCofinsBaseCalc.AddStep(
                   new StepBuilder()
                   .WithDescription("PisCofins ajustado manualmente")
                   .WithResult(pisCofinsValue.TotalValue)
                   .Build());

                item.PisCofins.AddStep(
                    new StepBuilder()
                    .WithDescription("PisCofins ajustado manualmente")
                    .WithResult(pisCofinsValue.TotalValue)
                    .Build());
            }
            else if (modalCalculation.TusdThreadTaxConfiguration.HasPisCofins.IsYes())
            {
                // Both quantities are the measured amount.
                decimal ammountForIcms = ammountUsed;
                decimal ammountForPisCofins = ammountUsed;
                item.PisCofinsBaseCalc.AddStep(
                              new StepBuilder()
                              .WithDescription("(Em Teste) - Utilizando Dem. Medida")
                              .WithResult(ammountForIcms)
                              .Build());

                var hasIcmsOverPisCofins = false;
                var valueAdjusted = taxes.PisCofinsDistribuitor;
                if (modalCalculation.HasIcmsOverPisCofins.IsYes() || (modalCalculation.HasIcmsOverPisCofins.IsYesWhenApplicable() && modalCalculation.TusdThreadTaxConfiguration.HasIcms.IsYes()))
                {
                    valueAdjusted += taxes.Icms;
                    hasIcmsOverPisCofins = true;
                }

                decimal pisCofinsBaseCalc;
                // The same two base formulas as the non-test demand method, applied to the
                // measured quantity.
                if (taxes.PercRelationPayedOrdered == null)
                {
                    pisCofinsBaseCalc = fareValue * ammountForIcms / (decimal.One - valueAdjusted);

                    item.PisCofinsBaseCalc.AddStep(
                         new StepBuilder()
                         .WithDescription("Base de Cálculo (Demanda Consumida)")
                         .WithFormula("p1*p2/(1-p3 " + (hasIcmsOverPisCofins ? "-p4" : "") + ")")
                         .AddParameter("p1", "Quantidade", ammountForIcms)
                         .AddParameter("p2", "Tarifa", fareValue)
                         .AddParameter("p3", "% Pis/Cofins", taxes.PisCofinsDistribuitor)
                         .AddParameterWithCondition("p4", "% ICMS", taxes.Icms, hasIcmsOverPisCofins)
                         .WithResult(pisCofinsBaseCalc)
                         .Build());
                }
                else
                {
                    // Paid-versus-ordered relation formula; it overrides the ICMS-over-PIS/COFINS
                    // choice made above.
                    valueAdjusted = (taxes.Icms / (decimal.One - (taxes.Icms * taxes.PercRelationPayedOrdered.Value))) * (decimal.One - taxes.PercRelationPayedOrdered.Value) + taxes.PisCofinsDistribuitor;
                    pisCofinsBaseCalc = fareValue * ammountForIcms / (decimal.One - valueAdjusted);

                    item.PisCofinsBaseCalc.AddStep(
                         new StepBuilder()
                         .WithDescription("Base de Cálculo (Demanda Consumida)")
                         .WithFormula("p1*p2/(1-(p4/(1-p4*p5)*(1-p5)+p3))")
                         .AddParameter("p1", "Quantidade", ammountForIcms)
                         .AddParameter("p2", "Tarifa", fareValue)
                         .AddParameter("p3", "% Pis/Cofins", taxes.PisCofinsDistribuitor)
                         .AddParameter("p4", "% ICMS", taxes.Icms)
                         .AddParameter("p5", "% Redução Percentual Pago X Faturado", taxes.PercRelationPayedOrdered.Value)
                         .WithResult(pisCofinsBaseCalc)
                         .Build());
                }
                // Share for the ICMS quantity, rounded to two decimals.
                pisCofinsValue.ValueWhereICMSIsIncluded = MathUtils.Round(pisCofinsBaseCalc * taxes.PisCofinsDistribuitor, 2);

                //Cálculo das diferenças
                var diffAmount = ammountForPisCofins - ammountForIcms;
                // Adds fare × difference grossed up by the PIS/COFINS rate when the difference is
                // positive.
                if (diffAmount > decimal.Zero)
                {
                    var beforePisCofinsBaseCalc = pisCofinsBaseCalc;
                    pisCofinsBaseCalc += fareValue * diffAmount / (decimal.One - taxes.PisCofinsDistribuitor);

                    item.PisCofinsBaseCalc.AddStep(
                         new StepBuilder()
                         .WithDescription("Base de Cálculo sobre Dif. entre Contratada e Medida)")
                         .WithFormula((beforePisCofinsBaseCalc > decimal.Zero ? "p4+" : "") + "(p1*p2/(1-p3))")
                         .AddParameter("p1", "Volume", diffAmount)
                         .AddParameter("p2", "Tarifa", fareValue)
                         .AddParameter("p3", "% Pis/Cofins", taxes.PisCofinsDistribuitor)
                         .AddParameterWithCondition("p4", "Base de Cálculo Anterior", beforePisCofinsBaseCalc, (beforePisCofinsBaseCalc > decimal.Zero))
                         .WithResult(pisCofinsBaseCalc)
                         .Build());
                }

                // Rounded two-decimal total that is recorded as the final step.
                pisCofinsValue.TotalValue = MathUtils.Round(pisCofinsBaseCalc * taxes.PisCofinsDistribuitor, 2);

                item.PisCofins.AddStep(
                  new StepBuilder()
                  .WithDescription("Valor do Imposto")
                  .WithFormula("p1*p2")
                  .AddParameter("p1", "Base de Cálculo", pisCofinsBaseCalc)
                  .AddParameter("p2", "% Pis/Cofins", taxes.PisCofinsDistribuitor)
                  .WithResult(pisCofinsValue.TotalValue)
                  .Build());
            }
            else
            {
                item.PisCofinsBaseCalc.AddStep(
                   new StepBuilder()
                   .WithDescription("PisCofins desativado")
                   .WithResult(pisCofinsValue.TotalValue)
                   .Build());

                item.PisCofins.AddStep(
                    new StepBuilder()
                    .WithDescription("PisCofins desativado")
                    .WithResult(pisCofinsValue.TotalValue)
                    .Build());
            }

            // Returned for the ICMS demand test method to read through its pisCofinsValue
            // parameter.
            return pisCofinsValue;
        }
    }
}
