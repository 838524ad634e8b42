/*
 * Builds an itemised electricity bill for the ACR market from one AcrCostsCalculationParameters
 * object and fills a fresh AcrCostsCalculationResults. Calculate runs the item calculators in a
 * fixed order: energy, TUSD thread demand, TUSD charges, demand overrun, reactive energy and
 * demand, fare flag, extra entries, generator and adjusted taxes. Each one writes an
 * ACR_ItemCalculation whose volume, total, tax bases, taxes and net value are recorded as
 * described steps with formulas and parameters. After the items exist, the totals are summed; with
 * credits enabled, ICMS and PIS/Cofins credits are read back from the item taxes and can lower the
 * final net value. Tax arithmetic goes to TaxesCalculationFunctions and summing goes to
 * ItemCalculationFunctions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brirelia.ServicesCalculator.Domain.Core.Utils;
using Brirelia.ServicesCalculator.DomainService.Shared;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Brirelia.ServicesCalculator.DomainService.ValueObjects.ACR;

namespace Brirelia.ServicesCalculator.DomainService.AcrCosts
{
    /// <summary>
    /// Serviço que será responsável por garantir o cálculo do ACR.
    /// </summary>
    public class AcrCostsCalculation : IAcrCostsCalculation
    {
        /// <summary>
        /// Set only in the constructor. When true, Calculate also works out the ICMS and PIS/Cofins
        /// credits, a subtotal and possibly a reduced total; when false, only the plain total is
        /// produced.
        /// </summary>
        private readonly bool _calculateCredits;

        /// <summary>
        /// Construtor padrão
        /// </summary>
        public AcrCostsCalculation(bool calculateCredits = false)
        {
            // Callers that pass no argument get the default false, so the credit fields of the
            // results are not assigned by Calculate.
            _calculateCredits = calculateCredits;
        }

        /// <summary>
        /// Method for calculation the costs
        /// </summary>
        /// <param name="parameters">Calculation parameters</param>
        /// <returns>Calculation result</returns>
        public AcrCostsCalculationResults Calculate(AcrCostsCalculationParameters parameters)
        {
            // A new results object is made for every call, and the instance holds only the credit
            // flag, so separate calls share no results.
            var results = new AcrCostsCalculationResults();

            // Each calculator assigns its own new item objects onto results. CalculateTotal,
            // CalculateSubTotal and the credit methods read those items, so every item step must
            // run before the totals and credits.
            CalculateEnergyCosts(parameters, results);
            CalculateTUSDThreadCosts(parameters, results);
            CalculateTUSDChargesCosts(parameters, results);
            CalculateThreadPenalitiesCosts(parameters, results);
            CalculateReactiveEnergyCosts(parameters, results);
            CalculateReactiveDemandCosts(parameters, results);
            CalculateFareFlagCosts(parameters, results);
            CalculateExtraEntry(parameters, results);
            // GeneratorCosts and AdjustedTaxes fill every field of their items even when the
            // feature is off, so the totals and credit sums below never meet an unset item field
            // for them.
            GeneratorCosts(parameters, results);
            AdjustedTaxes(parameters, results);

            if (_calculateCredits)
            {
                // Order matters here: CalculateTotalCredits reads IcmsCredit and PisCofinsCredit,
                // CalculateSubTotal reads TotalCredits, and CalculateNewTotal reads both SubTotal
                // and TotalCredits.
                CalculateIcmsCredit(parameters, results);
                CalculatePisCofinsCredit(parameters, results);
                CalculateTotalCredits(parameters, results);
                CalculateSubTotal(parameters, results);

                // Only a credit above zero switches to CalculateNewTotal, which is subtotal net
                // minus credits. A credit of zero or below falls back to the plain sum of items.
                if (results.TotalCredits.Result > 0)
                    CalculateNewTotal(parameters, results);
                else
                    CalculateTotal(parameters, results);
            }
            else
            {
                CalculateTotal(parameters, results);
            }

            // The rates are copied after either total branch, so they appear in the results
            // whether or not credits were computed.
            FillAliquot(results, parameters);
            return results;
        }

        /// <summary>
        /// Copies the distributor PIS/Cofins rate and the ICMS rate from parameters.Taxes onto the
        /// result unchanged; no rate is derived here.
        /// </summary>
        private void FillAliquot(AcrCostsCalculationResults result, AcrCostsCalculationParameters parameters)
        {
            result.PisCofinsAliquot = parameters.Taxes.PisCofinsDistribuitor;
            result.IcmsAliquot = parameters.Taxes.Icms;
        }

        private void CalculateTotal(AcrCostsCalculationParameters parameters, AcrCostsCalculationResults results)
        {
            // Total is rebuilt from a new object on every call, so anything earlier in
            // results.Total is discarded.
            results.Total = new ACR_ItemCalculationTotal();

            // The labels pair with listOfItemsResult by position. Adding, removing or reordering
            // an entry in one list needs the same change at the same index in the other.
            // "Ultrapassagem de Demanda" pairs with the TUSDThread_Penalities items.
            var listOfItems = new List<string>()
            {
                "Energia (Ponta)",
                "Energia (Fora Ponta)",
                "TUSD Fio (Ponta)",
                "TUSD Fio (Fora Ponta)",
                "TUSD Encargos (Ponta)",
                "TUSD Encargos (Fora Ponta)",
                "Ultrapassagem de Demanda (Ponta)",
                "Ultrapassagem de Demanda (Fora Ponta)",
                "Energia Reativa (Ponta)",
                "Energia Reativa (Fora Ponta)",
                "Demanda Reativa (Ponta)",
                "Demanda Reativa (Fora Ponta)",
                "Bandeira (Ponta)",
                "Bandeira (Fora Ponta)",
                "Lançamentos Extras",
                "Gerador"
            };

            var listOfItemsResult = new List<ACR_ItemCalculation>()
            {
                results.Energy_Peak,
                results.Energy_OffPeak,
                results.TUSDThread_Peak,
                results.TUSDThread_OffPeak,
                results.TUSDCharges_Peak,
                results.TUSDCharges_OffPeak,
                results.TUSDThread_Penalities_Peak,
                results.TUSDThread_Penalities_OffPeak,
                results.ReactiveEnergy_Peak,
                results.ReactiveEnergy_OffPeak,
                results.ReactiveDemand_Peak,
                results.ReactiveDemand_OffPeak,
                results.FareFlag_Peak,
                results.FareFlag_OffPeak,
                results.ExtraEntries,
                results.GeneratorCosts
            };

            // The adjusted-taxes item is always built, but it joins the sum only when
            // HasAdjustedValue is true; otherwise its values stay out of the total.
            if (parameters.Taxes.AdjustedTaxes.HasAdjustedValue)
            {
                listOfItems.Add("Valor dos impostos ajustados");
                listOfItemsResult.Add(results.AdjustedTaxes);
            }

            // SumItems receives the label array and the item list together and fills results.Total
            // from them.
            ItemCalculationFunctions.SumItems(results.Total, listOfItems.ToArray(), listOfItemsResult);
        }

        /// <summary>
        /// Adds up all extra entries into one item. For entries 10 and 25.5, the formula is "p1 +
        /// p2", the parameters are p1=10 and p2=25.5, and the result is 35.5. An empty list gives
        /// an empty formula and 0. Only Total and NetValue get steps here; the volume and tax
        /// fields keep whatever the new ACR_ItemCalculation holds, and the ICMS credit sum later
        /// reads that ICMS field.
        /// </summary>
        public void CalculateExtraEntry(AcrCostsCalculationParameters parameters, AcrCostsCalculationResults results)
        {
            results.ExtraEntries = new ACR_ItemCalculation();

            var name = "";
            var builderParameters = new List<Parameter>();
            var value = 0m;

            for (var x = 0; x < parameters.ExtraEntries.Count; x++)
            {
                // The separator goes in only between entries, so the formula never starts or ends
                // with " + ".
                if (x > 0)
                    name += " + ";

                var extra = parameters.ExtraEntries[x];
                // Extra entries get no taxes added, so the net value equals the plain sum.
                value += extra.Value;
                name += "p" + (x + 1);
                builderParameters.Add(new Parameter("p" + (x + 1), "Incluindo Lançamento Extra", extra.Value));
            }

            results.ExtraEntries.Total.AddStep(new StepBuilder().WithDescription("Somando Lançamentos Extras")
                .WithFormula(name)
                .AddParameters(builderParameters)
                .WithResult(value)
                .Build());
            results.ExtraEntries.NetValue.AddStep(new StepBuilder().WithDescription("Total").WithResult(value).Build());
        }

        /// <summary>
        /// Prices consumed energy for peak and off-peak through CalculateItem with the TE fares and
        /// their discounts. The ICMS base reduction is always "Não" for energy, whatever
        /// IcmsBaseCalcWithReductionPercentage says. One TaxesAppliance is shared by both periods.
        /// </summary>
        public void CalculateEnergyCosts(AcrCostsCalculationParameters parameters,
            AcrCostsCalculationResults results)
        {
            results.Energy_Peak = new ACR_ItemCalculation();
            results.Energy_OffPeak = new ACR_ItemCalculation();

            // Every item group builds a TaxesAppliance from the same modal flags. The groups
            // differ only in TaxApplianceConfiguration and in whether a reduction of the ICMS base
            // is allowed.
            var taxesAppliance = new TaxesAppliance
            {
                TaxApplianceConfiguration = parameters.ACR_ModalCalculation.EnergyTaxConfiguration,
                HasIcmsOverPisCofins =
                    new IcmsOverPisCofins(parameters.ACR_ModalCalculation.HasIcmsOverPisCofins.Reference),
                HasPisCofinsOverIcms =
                    new PisCofinsOverIcms(parameters.ACR_ModalCalculation.HasPisCofinsOverIcms.Reference),
                IncludePisCofinsValueInICMSBaseCalcType = parameters.ACR_ModalCalculation.IncludePisCofinsValueInICMSBaseCalc,
                ConsiderBenefitFiscalInIcmsBaseCalc = parameters.ACR_ModalCalculation.IcmsWithBenefitFiscal,
                ConsiderBenefitFiscalInPisCofinsBaseCalc = parameters.ACR_ModalCalculation.PisCofinsWithBenefitFiscal,
                ConsiderReductionPercentageInIcmsBaseCalc = new CalculationModeItem("Não")
            };

            var fareDiscount = parameters.Fares.TEPeakDiscount;
            var fareDiscountOffPeak = parameters.Fares.TEOffPeakDiscount;

            // Only the peak call passes GetVolumeGenerated, so any generator volume is taken off
            // peak consumption alone.
            CalculateItem(results.Energy_Peak, parameters.Ammount.EnergyConsumed_Peak, parameters.Fares.TE_Peak,
                fareDiscount, parameters.Taxes, taxesAppliance, GetVolumeGenerated(parameters),
                parameters.Fares.TE_Peak_WithNoFiscalBenefit);

            // The named argument skips generatorVolume, which stays null, so off-peak volume is
            // billed as measured.
            CalculateItem(results.Energy_OffPeak, parameters.Ammount.EnergyConsumed_OffPeak,
                parameters.Fares.TE_OffPeak, fareDiscountOffPeak, parameters.Taxes, taxesAppliance,
                fareValue_WithoutBenefit: parameters.Fares.TE_OffPeak_WithNoFiscalBenefit);
        }

        /// <summary>
        /// Prices TUSD thread demand. Peak demand is billed only for the blue modality. The
        /// off-peak slot always gets a charge, and for green it uses the larger of the peak and
        /// off-peak figures. Each period either uses the demand-test path, which has no contracted
        /// comparison, or CalculateDemmandItem, which compares used with contracted demand.
        /// </summary>
        public void CalculateTUSDThreadCosts(AcrCostsCalculationParameters parameters,
            AcrCostsCalculationResults results)
        {
            results.TUSDThread_Peak = new ACR_ItemCalculation();
            results.TUSDThread_OffPeak = new ACR_ItemCalculation();

            // The ICMS base reduction applies to this group when the mode is Yes or when it is
            // limited to TUSD thread only.
            var isPossibleReductionPercentageIcmsBaseCalc = (parameters.ACR_ModalCalculation.IcmsBaseCalcWithReductionPercentage.IsYes() ||
                                                             parameters.ACR_ModalCalculation.IcmsBaseCalcWithReductionPercentage.IsOnlyTUSDThread());
            
            var taxesAppliance = new TaxesAppliance
            {
                TaxApplianceConfiguration = parameters.ACR_ModalCalculation.TusdThreadTaxConfiguration,
                HasIcmsOverPisCofins =
                    new IcmsOverPisCofins(parameters.ACR_ModalCalculation.HasIcmsOverPisCofins.Reference),
                HasPisCofinsOverIcms =
                    new PisCofinsOverIcms(parameters.ACR_ModalCalculation.HasPisCofinsOverIcms.Reference),
                IncludePisCofinsValueInICMSBaseCalcType = parameters.ACR_ModalCalculation.IncludePisCofinsValueInICMSBaseCalc,
                ConsiderBenefitFiscalInIcmsBaseCalc = parameters.ACR_ModalCalculation.IcmsWithBenefitFiscal,
                ConsiderBenefitFiscalInPisCofinsBaseCalc = parameters.ACR_ModalCalculation.PisCofinsWithBenefitFiscal,
                ConsiderReductionPercentageInIcmsBaseCalc = new CalculationModeItem(isPossibleReductionPercentageIcmsBaseCalc ? "Sim" : "Não")
            };

            var fareDiscount = parameters.Fares.TUSDThreadPeakDiscount;
            var fareDiscountOffPeak = parameters.Fares.TUSDThreadOffPeakDiscount;

            // Non-blue modalities get a zeroed peak item with a description, so the totals still
            // find a complete item.
            if (parameters.ACR_TariffModality.IsBlue())
            {
                // A qualifying demand test bills peak through the test path, which ignores
                // contracted demand.
                if (HasDemandPeakInTest(parameters.TusdThreadDemandTest))
                {
                    CalculateDemmandPeakItemWithTest(results.TUSDThread_Peak, parameters.Ammount.TUSDThread_Peak,
                        parameters.Fares.TUSDThread_Peak, parameters.Taxes, parameters.ACR_ModalCalculation,
                        parameters.Fares.TUSDThread_Peak_WithNoFiscalBenefit, fareDiscount,
                        taxesAppliance, parameters.TusdThreadDemandTest);
                }
                else
                {
                    CalculateDemmandItem(results.TUSDThread_Peak, parameters.TusdThreadContracted.Peak,
                        parameters.Ammount.TUSDThread_Peak, parameters.Fares.TUSDThread_Peak, parameters.Taxes,
                        parameters.ACR_ModalCalculation,
                        parameters.Fares.TUSDThread_Peak_WithNoFiscalBenefit, fareDiscount, taxesAppliance);
                }
            }
            else
                SetToZero(results.TUSDThread_Peak, "Modalidade informada não possui cálculo de Demanda Ponta");

            // These defaults are the off-peak figures. The green branch below may raise either of
            // them.
            var ammount = parameters.Ammount.TUSDThread_OffPeak;
            var contracted = parameters.TusdThreadContracted.OffPeak;

            // For green, used and contracted are each raised separately to their larger period
            // value. Used peak 120 with off-peak 100 bills 120. Contracted peak 90 with off-peak
            // 110 keeps 110. So the pair can come from different periods.
            if (parameters.ACR_TariffModality.IsGreen())
            {
                if (parameters.Ammount.TUSDThread_Peak > parameters.Ammount.TUSDThread_OffPeak)
                    ammount = parameters.Ammount.TUSDThread_Peak;

                if (parameters.TusdThreadContracted.Peak > parameters.TusdThreadContracted.OffPeak)
                    contracted = parameters.TusdThreadContracted.Peak;
            }
            
            // The off-peak test check does not depend on modality, so green and blue both can take
            // the test path here.
            if (HasDemandOffPeakInTest(parameters.TusdThreadDemandTest))
            {
                CalculateDemmandOffPeakItemWithTest(results.TUSDThread_OffPeak, ammount,
                    parameters.Fares.TUSDThread_OffPeak, parameters.Taxes, parameters.ACR_ModalCalculation,
                    parameters.Fares.TUSDThread_OffPeak_WithNoFiscalBenefit, fareDiscountOffPeak,
                    taxesAppliance, parameters.TusdThreadDemandTest);
            }
            else
            {
                CalculateDemmandItem(results.TUSDThread_OffPeak, contracted, ammount,
                    parameters.Fares.TUSDThread_OffPeak, parameters.Taxes, parameters.ACR_ModalCalculation,
                    parameters.Fares.TUSDThread_OffPeak_WithNoFiscalBenefit, fareDiscountOffPeak,
                    taxesAppliance);
            }
        }

        /// <summary>
        /// Prices TUSD charges by volume through CalculateItem. It mirrors the energy calculation:
        /// generator volume is taken off peak only, and the fares without fiscal benefit are passed
        /// for both periods. The ICMS base reduction is allowed when the mode is Yes or limited to
        /// TUSD charges.
        /// </summary>
        public void CalculateTUSDChargesCosts(AcrCostsCalculationParameters parameters,
            AcrCostsCalculationResults results)
        {
            results.TUSDCharges_Peak = new ACR_ItemCalculation();
            results.TUSDCharges_OffPeak = new ACR_ItemCalculation();
            
            var isPossibleReductionPercentageIcmsBaseCalc = (parameters.ACR_ModalCalculation.IcmsBaseCalcWithReductionPercentage.IsYes() ||
                                                             parameters.ACR_ModalCalculation.IcmsBaseCalcWithReductionPercentage.IsOnlyTUSDCharges());
            
            var taxesAppliance = new TaxesAppliance
            {
                TaxApplianceConfiguration = parameters.ACR_ModalCalculation.TusdChargesTaxConfiguration,
                HasIcmsOverPisCofins =
                    new IcmsOverPisCofins(parameters.ACR_ModalCalculation.HasIcmsOverPisCofins.Reference),
                HasPisCofinsOverIcms =
                    new PisCofinsOverIcms(parameters.ACR_ModalCalculation.HasPisCofinsOverIcms.Reference),
                IncludePisCofinsValueInICMSBaseCalcType =
                    parameters.ACR_ModalCalculation.IncludePisCofinsValueInICMSBaseCalc,
                ConsiderBenefitFiscalInIcmsBaseCalc = parameters.ACR_ModalCalculation.IcmsWithBenefitFiscal,
                ConsiderBenefitFiscalInPisCofinsBaseCalc = parameters.ACR_ModalCalculation.PisCofinsWithBenefitFiscal,
                ConsiderReductionPercentageInIcmsBaseCalc = new CalculationModeItem(isPossibleReductionPercentageIcmsBaseCalc ? "Sim" : "Não")
            };

            var fareDiscount = parameters.Fares.TUSDChargesPeakDiscount;
            var fareDiscountOffPeak = parameters.Fares.TUSDChargesOffPeakDiscount;

            CalculateItem(results.TUSDCharges_Peak, parameters.Ammount.TUSDCharges_Peak, parameters.Fares.TUSDCharges_Peak,
                fareDiscount, parameters.Taxes, taxesAppliance, GetVolumeGenerated(parameters),
                parameters.Fares.TUSDCharges_Peak_WithNoFiscalBenefit);

            CalculateItem(results.TUSDCharges_OffPeak, parameters.Ammount.TUSDCharges_OffPeak,
                parameters.Fares.TUSDCharges_OffPeak, fareDiscountOffPeak, parameters.Taxes, taxesAppliance,
                fareValue_WithoutBenefit: parameters.Fares.TUSDCharges_OffPeak_WithNoFiscalBenefit);
        }

        /// <summary>
        /// Prices the demand overrun amounts by volume. It reuses the TUSD thread tax
        /// configuration, with no fare discount, no generator deduction and no fare without
        /// benefit. Because of that, both tax bases always use the plain fare. The ICMS base
        /// reduction is "Não".
        /// </summary>
        public void CalculateThreadPenalitiesCosts(AcrCostsCalculationParameters parameters,
            AcrCostsCalculationResults results)
        {
            results.TUSDThread_Penalities_Peak = new ACR_ItemCalculation();
            results.TUSDThread_Penalities_OffPeak = new ACR_ItemCalculation();

            var taxesAppliance = new TaxesAppliance
            {
                TaxApplianceConfiguration = parameters.ACR_ModalCalculation.TusdThreadTaxConfiguration,
                HasIcmsOverPisCofins =
                    new IcmsOverPisCofins(parameters.ACR_ModalCalculation.HasIcmsOverPisCofins.Reference),
                HasPisCofinsOverIcms =
                    new PisCofinsOverIcms(parameters.ACR_ModalCalculation.HasPisCofinsOverIcms.Reference),
                IncludePisCofinsValueInICMSBaseCalcType =
                    parameters.ACR_ModalCalculation.IncludePisCofinsValueInICMSBaseCalc,
                ConsiderBenefitFiscalInIcmsBaseCalc = parameters.ACR_ModalCalculation.IcmsWithBenefitFiscal,
                ConsiderBenefitFiscalInPisCofinsBaseCalc = parameters.ACR_ModalCalculation.PisCofinsWithBenefitFiscal,
                ConsiderReductionPercentageInIcmsBaseCalc = new CalculationModeItem("Não")
            };

            CalculateItem(results.TUSDThread_Penalities_Peak, parameters.Ammount.TUSDThreadPenalities_Peak,
                parameters.Fares.TUSDThreadPenalities_Peak, 0, parameters.Taxes, taxesAppliance);

            CalculateItem(results.TUSDThread_Penalities_OffPeak, parameters.Ammount.TUSDThreadPenalities_OffPeak,
                parameters.Fares.TUSDThreadPenalities_OffPeak, 0, parameters.Taxes, taxesAppliance);
        }

        /// <summary>
        /// Prices reactive energy for both periods with one shared fare and discount. This runs
        /// only when CalculateReactives is Yes; otherwise both items are zeroed with a description
        /// so they still sum to 0. The ICMS base reduction is allowed for Yes or for the
        /// reactive-only mode.
        /// </summary>
        public void CalculateReactiveEnergyCosts(AcrCostsCalculationParameters parameters,
            AcrCostsCalculationResults results)
        {
            results.ReactiveEnergy_Peak = new ACR_ItemCalculation();
            results.ReactiveEnergy_OffPeak = new ACR_ItemCalculation();
            
            var isPossibleReductionPercentageIcmsBaseCalc = (parameters.ACR_ModalCalculation.IcmsBaseCalcWithReductionPercentage.IsYes() ||
                                                             parameters.ACR_ModalCalculation.IcmsBaseCalcWithReductionPercentage.IsOnlyReactive());

            if (parameters.ACR_ModalCalculation.CalculateReactives.IsYes())
            {
                var taxesAppliance = new TaxesAppliance
                {
                    TaxApplianceConfiguration = parameters.ACR_ModalCalculation.ReactiveTaxConfiguration,
                    HasIcmsOverPisCofins =
                        new IcmsOverPisCofins(parameters.ACR_ModalCalculation.HasIcmsOverPisCofins.Reference),
                    HasPisCofinsOverIcms =
                        new PisCofinsOverIcms(parameters.ACR_ModalCalculation.HasPisCofinsOverIcms.Reference),
                    IncludePisCofinsValueInICMSBaseCalcType =
                        parameters.ACR_ModalCalculation.IncludePisCofinsValueInICMSBaseCalc,
                    ConsiderBenefitFiscalInIcmsBaseCalc = parameters.ACR_ModalCalculation.IcmsWithBenefitFiscal,
                    ConsiderBenefitFiscalInPisCofinsBaseCalc = parameters.ACR_ModalCalculation.PisCofinsWithBenefitFiscal,
                    ConsiderReductionPercentageInIcmsBaseCalc = new CalculationModeItem(isPossibleReductionPercentageIcmsBaseCalc ? "Sim" : "Não")
                };

                // The same surplus discount is applied to peak and off-peak. Neither call passes a
                // fare without benefit or a generator volume.
                var fareDiscount = parameters.Fares.SurplusReactiveEnergyTariffDiscount;

                CalculateItem(results.ReactiveEnergy_Peak, parameters.Ammount.ReactiveEnergy_Peak,
                    parameters.Fares.ReactiveEnergy,
                    fareDiscount, parameters.Taxes, taxesAppliance);
                CalculateItem(results.ReactiveEnergy_OffPeak, parameters.Ammount.ReactiveEnergy_OffPeak,
                    parameters.Fares.ReactiveEnergy,
                    fareDiscount, parameters.Taxes, taxesAppliance);
            }
            else
            {
                SetToZero(results.ReactiveEnergy_Peak, "Não efetuar calculo de Reativos");
                SetToZero(results.ReactiveEnergy_OffPeak, "Não efetuar calculo de Reativos");
            }
        }

        /// <summary>
        /// The same structure as the reactive energy calculation, but with the reactive demand
        /// amounts, the ReactiveDemand fare and the surplus demand discount. It shares the same
        /// CalculateReactives switch and the same reactive-only reduction rule.
        /// </summary>
        public void CalculateReactiveDemandCosts(AcrCostsCalculationParameters parameters,
            AcrCostsCalculationResults results)
        {
            results.ReactiveDemand_Peak = new ACR_ItemCalculation();
            results.ReactiveDemand_OffPeak = new ACR_ItemCalculation();
            
            var isPossibleReductionPercentageIcmsBaseCalc = (parameters.ACR_ModalCalculation.IcmsBaseCalcWithReductionPercentage.IsYes() ||
                                                             parameters.ACR_ModalCalculation.IcmsBaseCalcWithReductionPercentage.IsOnlyReactive());

            if (parameters.ACR_ModalCalculation.CalculateReactives.IsYes())
            {
                var taxesAppliance = new TaxesAppliance
                {
                    TaxApplianceConfiguration = parameters.ACR_ModalCalculation.ReactiveTaxConfiguration,
                    HasIcmsOverPisCofins =
                        new IcmsOverPisCofins(parameters.ACR_ModalCalculation.HasIcmsOverPisCofins.Reference),
                    HasPisCofinsOverIcms =
                        new PisCofinsOverIcms(parameters.ACR_ModalCalculation.HasPisCofinsOverIcms.Reference),
                    IncludePisCofinsValueInICMSBaseCalcType =
                        parameters.ACR_ModalCalculation.IncludePisCofinsValueInICMSBaseCalc,
                    ConsiderBenefitFiscalInIcmsBaseCalc = parameters.ACR_ModalCalculation.IcmsWithBenefitFiscal,
                    ConsiderBenefitFiscalInPisCofinsBaseCalc = parameters.ACR_ModalCalculation.PisCofinsWithBenefitFiscal,
                    ConsiderReductionPercentageInIcmsBaseCalc = new CalculationModeItem(isPossibleReductionPercentageIcmsBaseCalc ? "Sim" : "Não")
                };

                var fareDiscount = parameters.Fares.SurplusDemandEnergyTariffDiscount;

                CalculateItem(results.ReactiveDemand_Peak, parameters.Ammount.ReactiveDemand_Peak,
                    parameters.Fares.ReactiveDemand,
                    fareDiscount, parameters.Taxes, taxesAppliance);
                CalculateItem(results.ReactiveDemand_OffPeak, parameters.Ammount.ReactiveDemand_OffPeak,
                    parameters.Fares.ReactiveDemand,
                    fareDiscount, parameters.Taxes, taxesAppliance);
            }
            else
            {
                SetToZero(results.ReactiveDemand_Peak, "Não efetuar calculo de Reativos");
                SetToZero(results.ReactiveDemand_OffPeak, "Não efetuar calculo de Reativos");
            }
        }

        /// <summary>
        /// Prices the fare flag with one fare for both periods and no discount. Only the peak
        /// volume has the generator volume removed. No fare without benefit is given, so both tax
        /// bases use the plain flag fare.
        /// </summary>
        public void CalculateFareFlagCosts(AcrCostsCalculationParameters parameters,
            AcrCostsCalculationResults results)
        {
            results.FareFlag_Peak = new ACR_ItemCalculation();
            results.FareFlag_OffPeak = new ACR_ItemCalculation();

            var taxesAppliance = new TaxesAppliance
            {
                TaxApplianceConfiguration = parameters.ACR_ModalCalculation.FareFlagTaxConfiguration,
                HasIcmsOverPisCofins =
                    new IcmsOverPisCofins(parameters.ACR_ModalCalculation.HasIcmsOverPisCofins.Reference),
                HasPisCofinsOverIcms =
                    new PisCofinsOverIcms(parameters.ACR_ModalCalculation.HasPisCofinsOverIcms.Reference),
                IncludePisCofinsValueInICMSBaseCalcType =
                    parameters.ACR_ModalCalculation.IncludePisCofinsValueInICMSBaseCalc,
                ConsiderBenefitFiscalInIcmsBaseCalc = parameters.ACR_ModalCalculation.IcmsWithBenefitFiscal,
                ConsiderBenefitFiscalInPisCofinsBaseCalc = parameters.ACR_ModalCalculation.PisCofinsWithBenefitFiscal,
                ConsiderReductionPercentageInIcmsBaseCalc = new CalculationModeItem("Não")
            };

            CalculateItem(results.FareFlag_Peak, parameters.Ammount.FareFlag_Peak, parameters.Fares.FareFlag, 0,
                parameters.Taxes, taxesAppliance, GetVolumeGenerated(parameters));

            CalculateItem(results.FareFlag_OffPeak, parameters.Ammount.FareFlag_OffPeak, parameters.Fares.FareFlag, 0,
                parameters.Taxes, taxesAppliance);
        }

        /// <summary>
        /// Builds the generator item from precomputed values instead of volume times fare.
        /// </summary>
        private void GeneratorCosts(AcrCostsCalculationParameters parameters, AcrCostsCalculationResults result)
        {
            result.GeneratorCosts = new ACR_ItemCalculation();

            if (!parameters.GeneratorCalculation.IsACL)
            {
                SetToZero(result.GeneratorCosts, $"Gerador não habilitado para ACL.");
            }

            // In the final state, volume, total and net come straight from GeneratorCalculation
            // and every tax field is 0. The generator therefore enters the totals as an untaxed
            // amount, and it adds nothing to the ICMS credit.
            result.GeneratorCosts.Volume = new CalculationResult(new StepBuilder()
                .WithResult(parameters.GeneratorCalculation.Volume).Build());
            result.GeneratorCosts.Total = new CalculationResult(new StepBuilder()
                .WithResult(parameters.GeneratorCalculation.TotalCosts).Build());
            result.GeneratorCosts.PisCofinsBaseCalc =
                new CalculationResult(new StepBuilder().WithResult(0).Build());
            result.GeneratorCosts.PisCofins = new CalculationResult(new StepBuilder().WithResult(0).Build());
            result.GeneratorCosts.ICMSBaseCalc = new CalculationResult(new StepBuilder().WithResult(0).Build());
            result.GeneratorCosts.ICMS = new CalculationResult(new StepBuilder().WithResult(0).Build());
            result.GeneratorCosts.NetValue = new CalculationResult(new StepBuilder()
                .WithResult(parameters.GeneratorCalculation.TotalCosts).Build());
        }

        /// <summary>
        /// Builds an item that carries only the manually adjusted tax values, so it can be summed
        /// like the other items when HasAdjustedValue is true.
        /// </summary>
        private void AdjustedTaxes(AcrCostsCalculationParameters parameters, AcrCostsCalculationResults result)
        {
            result.AdjustedTaxes = new ACR_ItemCalculation();

            if (!parameters.Taxes.AdjustedTaxes.HasAdjustedValue)
            {
                SetToZero(result.AdjustedTaxes, "");
            }

            result.AdjustedTaxes.Volume = new CalculationResult(new StepBuilder()
                .WithResult(0).Build());
            result.AdjustedTaxes.Total = new CalculationResult(new StepBuilder()
                .WithResult(0).Build());
            result.AdjustedTaxes.PisCofinsBaseCalc =
                new CalculationResult(new StepBuilder().WithResult(0).Build());
            // A null adjusted value becomes 0 through GetValueOrDefault. With PisCofins 12.40 and
            // ICMS 30.00, the item has volume 0, total 0 and a NetValue of 42.40.
            result.AdjustedTaxes.PisCofins = new CalculationResult(new StepBuilder()
                .WithResult(parameters.Taxes.AdjustedTaxes.PisCofinsAjustedValue!.GetValueOrDefault()).Build());
            result.AdjustedTaxes.ICMSBaseCalc =
                new CalculationResult(new StepBuilder().WithResult(0).Build());
            result.AdjustedTaxes.ICMS = new CalculationResult(new StepBuilder()
                .WithResult(parameters.Taxes.AdjustedTaxes.IcmsAjustedValue!.GetValueOrDefault()).Build());
            result.AdjustedTaxes.NetValue = new CalculationResult(new StepBuilder()
                .WithResult(parameters.Taxes.AdjustedTaxes.PisCofinsAjustedValue!.GetValueOrDefault() +
                            parameters.Taxes.AdjustedTaxes.IcmsAjustedValue!.GetValueOrDefault()).Build());
        }

        /// <summary>
        /// Returns the generator volume only for a generator that is ACR and not ACL. Any other
        /// combination gives null, which tells CalculateItem to leave the volume as measured.
        /// </summary>
        private decimal? GetVolumeGenerated(AcrCostsCalculationParameters parameters)
        {
            if (parameters.GeneratorCalculation.IsACR && !parameters.GeneratorCalculation.IsACL)
                return parameters.GeneratorCalculation.Volume;
            return null;
        }

        /// <summary>
        /// Prices one volume-based item in four steps. First it sets the volume, minus any
        /// generator volume. Then total = volume × fare. Next it picks the PIS/Cofins and ICMS
        /// bases, which are the volume times either the fare or the fare without benefit. Finally
        /// net = total + PIS/Cofins + ICMS. The fare discount goes only to the ICMS calculation.
        /// </summary>
        private void CalculateItem(ACR_ItemCalculation item, decimal ammount, decimal fareValue, decimal fareDiscount,
            Taxes taxes, TaxesAppliance taxesAppliance, decimal? generatorVolume = null,
            decimal? fareValue_WithoutBenefit = null)
        {
            item.Volume = new CalculationResult(new StepBuilder().WithResult(ammount).Build());

            // When a generator volume is given, the plain volume step above is replaced by one
            // that records the subtraction.
            if (generatorVolume.HasValue)
            {
                item.Volume = new CalculationResult(new StepBuilder()
                    .WithDescription("Removendo volume Gerador")
                    .WithFormula("p1-p2")
                    .AddParameter("p1", "Volume (Medido)", ammount)
                    .AddParameter("p2", "Volume Gerado", generatorVolume.Value)
                    .WithResult(ammount - generatorVolume.Value)
                    .Build());

                // The reduced amount feeds the total and both tax bases. With 1000 measured and
                // 200 generated at a fare of 0.5, the total is 800 × 0.5 = 400. Nothing here
                // clamps the amount at zero.
                ammount -= generatorVolume.Value;
            }

            // The total always uses fareValue. The fare without benefit affects only the tax
            // bases.
            var total = ammount * fareValue;
            item.Total = new CalculationResult(new StepBuilder().WithDescription("Calculando total - sem impostos")
                .WithFormula("p1*p2")
                .AddParameter("p1", "Volume", ammount)
                .AddParameter("p2", "Tarifa", fareValue)
                .WithResult(total)
                .Build());

            decimal pisCofinsFareValue;
            // With volume 800, fare 0.50 and fare without benefit 0.60: benefit Yes gives a base
            // of 400, and benefit No gives 480. With no fare without benefit supplied, the base
            // falls back to 400.
            if (taxesAppliance.ConsiderBenefitFiscalInPisCofinsBaseCalc.IsYes())
            {
                pisCofinsFareValue = ammount * fareValue;
            }
            else
            {
                pisCofinsFareValue = ammount * (fareValue_WithoutBenefit.HasValue
                    ? fareValue_WithoutBenefit.Value
                    : fareValue);
            }

            // The ICMS base follows the same rule as PIS/Cofins but reads its own flag, so the two
            // bases can differ for the same item.
            decimal icmsFareValue;
            if (taxesAppliance.ConsiderBenefitFiscalInIcmsBaseCalc.IsYes())
            {
                icmsFareValue = ammount * fareValue;
            }
            else
            {
                icmsFareValue = ammount * (fareValue_WithoutBenefit.HasValue
                    ? fareValue_WithoutBenefit.Value
                    : fareValue);
            }

            // PIS/Cofins is computed first because its value is passed into the ICMS calculation
            // together with the percentage that reduces the ICMS base.
            var pisCofinsValue =
                TaxesCalculationFunctions.CalculatePisCofins(item, taxes, taxesAppliance, pisCofinsFareValue);

            var icmsValue = TaxesCalculationFunctions.CalculateIcms(item, fareDiscount, taxes,
                taxesAppliance, icmsFareValue, pisCofinsValue, taxes.PercReductionCalculationBase);


            // The step records the untaxed total and both tax values, so the net can be traced
            // back to its three parts.
            item.NetValue = new CalculationResult(new StepBuilder().WithDescription("Calculando valor final")
                .WithFormula("p1 + p2 + p3")
                .AddParameter("p1", "Valor Base", total)
                .AddParameter("p2", "Valor PIS/Cofins", pisCofinsValue)
                .AddParameter("p3", "Valor ICMS", icmsValue)
                .WithResult(total + pisCofinsValue + icmsValue)
                .Build());
        }

        /// <summary>
        /// Prices a demand item against contracted demand. Overrun is flagged only when used demand
        /// is strictly greater than contracted demand. When DemandToBill is contracted demand, the
        /// billed volume is the larger of the two: contracted 500 with used 540 bills 540 with
        /// overrun, and used 480 bills 500. Otherwise the used demand is billed. The tax functions
        /// receive both demands and the overrun flag, not just the billed volume.
        /// </summary>
        public void CalculateDemmandItem(ACR_ItemCalculation item, decimal ammountContracted, decimal ammountUsed,
            decimal fareValue, Taxes taxes, ACR_ModalCalculation modalCalculation, decimal? fareValue_WithoutBenefit,
            decimal fareDiscount, TaxesAppliance taxesAppliance)
        {
            decimal ammount;
            var isUltrapassageGenerated = false;

            if (ammountUsed > ammountContracted)
            {
                isUltrapassageGenerated = true;
            }

            // Equal used and contracted demand is not an overrun, so the contracted figure is
            // billed.
            if (modalCalculation.DemandToBill.IsContractedDemand())
            {
                ammount = ammountContracted;

                if (isUltrapassageGenerated)
                {
                    ammount = ammountUsed;
                }

                item.Volume = new CalculationResult(new StepBuilder()
                    .WithDescription("Avaliando se a Dem. Utilizada é maior que Dem. Contratada")
                    .WithFormula("p1>p2")
                    .AddParameter("p1", "Dem. Utilizada", ammountUsed)
                    .AddParameter("p2", "Dem. Contratada", ammountContracted)
                    .WithResult(ammount)
                    .Build());
            }
            else
            {
                ammount = ammountUsed;

                item.Volume = new CalculationResult(new StepBuilder().WithDescription("Dem. Utilizada")
                    .WithResult(ammount)
                    .Build());
            }

            var total = ammount * fareValue;
            item.Total = new CalculationResult(new StepBuilder().WithDescription("Calculando total - sem impostos")
                .WithFormula("p1*p2")
                .AddParameter("p1", "Volume", ammount)
                .AddParameter("p2", "Tarifa", fareValue)
                .WithResult(total)
                .Build());

            decimal icmsFareValue;
            PisConfinsValue pisCofinsValue;
            decimal pisCofinsFareValue;

            // Unlike CalculateItem, the bases chosen here are unit fares rather than volume ×
            // fare, because the demand tax functions take the amounts separately. The benefit
            // flags are read from modalCalculation, which is also where taxesAppliance got its
            // copies.
            if (modalCalculation.PisCofinsWithBenefitFiscal.IsYes())
            {
                pisCofinsFareValue = fareValue;
            }
            else
            {
                pisCofinsFareValue =
                    fareValue_WithoutBenefit.HasValue ? fareValue_WithoutBenefit.Value : fareValue;
            }

            if (modalCalculation.IcmsWithBenefitFiscal.IsYes())
            {
                icmsFareValue = fareValue;
            }
            else
            {
                icmsFareValue =
                    fareValue_WithoutBenefit.HasValue ? fareValue_WithoutBenefit.Value : fareValue;
            }

            // PisCofins and PisCofinsBaseCalc are reset to empty results just before the tax
            // function receives the item, so no earlier values stay on it.
            item.PisCofins = new CalculationResult();
            item.PisCofinsBaseCalc = new CalculationResult();
            // The returned PisConfinsValue is used twice: it is passed into the ICMS calculation,
            // and its TotalValue is added into the net value.
            pisCofinsValue = TaxesCalculationFunctions.CalculatePisCofinsOverDemand(item, ammountContracted,
                ammountUsed, pisCofinsFareValue, taxes, modalCalculation, isUltrapassageGenerated);
            item.ICMS = new CalculationResult();
            item.ICMSBaseCalc = new CalculationResult();
            var icmsValue = TaxesCalculationFunctions.CalculateIcmsOverDemand(item, ammountContracted, ammountUsed,
                icmsFareValue, taxes, modalCalculation, isUltrapassageGenerated, pisCofinsValue, fareDiscount, taxesAppliance);

            item.NetValue = new CalculationResult(new StepBuilder().WithDescription("Calculando valor final")
                .WithFormula("p1 + p2 + p3")
                .AddParameter("p1", "Valor Base", total)
                .AddParameter("p2", "Valor PIS/Cofins", pisCofinsValue.TotalValue)
                .AddParameter("p3", "Valor ICMS", icmsValue)
                .WithResult(total + pisCofinsValue.TotalValue + icmsValue)
                .Build());
        }

        /// <summary>
        /// Uses the demand figure from the test rules as the billed volume, then shares the rest of
        /// the pricing with the off-peak variant.
        /// </summary>
        public static void CalculateDemmandPeakItemWithTest(ACR_ItemCalculation item, decimal ammountUsed,
            decimal fareValue, Taxes taxes, ACR_ModalCalculation modalCalculation,
            decimal? fareValue_WithoutBenefit, decimal fareDiscount,
            TaxesAppliance taxesAppliance, TusdThreadDemandTest tusdThreadDemandTest)
        {
            var finalVolumeBilled = GetUsedDemandPeakTest(tusdThreadDemandTest, ammountUsed);

            CalculateDemmandItemWithTest(item, ammountUsed, fareValue, taxes, modalCalculation,
                fareValue_WithoutBenefit, fareDiscount,
                taxesAppliance, finalVolumeBilled);
        }

        /// <summary>
        /// Same as the peak variant, but uses the off-peak previous demand for the
        /// increase-over-five-percent case.
        /// </summary>
        public static void CalculateDemmandOffPeakItemWithTest(ACR_ItemCalculation item, decimal ammountUsed,
            decimal fareValue, Taxes taxes, ACR_ModalCalculation modalCalculation,
            decimal? fareValue_WithoutBenefit, decimal fareDiscount,
            TaxesAppliance taxesAppliance, TusdThreadDemandTest tusdThreadDemandTest)
        {
            var finalVolumeBilled = GetUsedDemandOffPeakTest(tusdThreadDemandTest, ammountUsed);

            CalculateDemmandItemWithTest(item, ammountUsed, fareValue, taxes, modalCalculation,
                fareValue_WithoutBenefit, fareDiscount,
                taxesAppliance, finalVolumeBilled);
        }
        
        /// <summary>
        /// Prices demand during a test period. The billed volume is finalVolumeBilled with no
        /// contracted comparison and no overrun flag. The fare selection matches
        /// CalculateDemmandItem. PIS/Cofins is calculated on the billed volume, and its value is
        /// passed into the ICMS calculation.
        /// </summary>
        private static void CalculateDemmandItemWithTest(ACR_ItemCalculation item, decimal ammountUsed,
            decimal fareValue, Taxes taxes, ACR_ModalCalculation modalCalculation,
            decimal? fareValue_WithoutBenefit, decimal fareDiscount,
            TaxesAppliance taxesAppliance, decimal finalVolumeBilled)
        {
            item.Volume = new CalculationResult(new StepBuilder()
                .WithDescription("(Em Teste) - Dem. Utilizada")
                .WithResult(finalVolumeBilled)
                .Build());

            var total = finalVolumeBilled * fareValue;
            item.Total = new CalculationResult(new StepBuilder().WithDescription("Calculando total - sem impostos")
                .WithFormula("p1*p2")
                .AddParameter("p1", "Volume", finalVolumeBilled)
                .AddParameter("p2", "Tarifa", fareValue)
                .WithResult(total)
                .Build());

            decimal icmsFareValue;
            PisConfinsValue pisCofinsValue;
            decimal pisCofinsFareValue;

            if (modalCalculation.PisCofinsWithBenefitFiscal.IsYes())
            {
                pisCofinsFareValue = fareValue;
            }
            else
            {
                pisCofinsFareValue =
                    fareValue_WithoutBenefit.HasValue ? fareValue_WithoutBenefit.Value : fareValue;
            }

            if (modalCalculation.IcmsWithBenefitFiscal.IsYes())
            {
                icmsFareValue = fareValue;
            }
            else
            {
                icmsFareValue =
                    fareValue_WithoutBenefit.HasValue ? fareValue_WithoutBenefit.Value : fareValue;
            }

            item.PisCofins = new CalculationResult();
            item.PisCofinsBaseCalc = new CalculationResult();
            pisCofinsValue = TaxesCalculationFunctions.CalculatePisCofinsOverDemandTest(item, finalVolumeBilled,
                pisCofinsFareValue, taxes, modalCalculation);
            item.ICMS = new CalculationResult();
            item.ICMSBaseCalc = new CalculationResult();
            var icmsValue = TaxesCalculationFunctions.CalculateIcmsOverDemandTest(item, ammountUsed, icmsFareValue,
                taxes, modalCalculation, pisCofinsValue, fareDiscount, taxesAppliance);

            item.NetValue = new CalculationResult(new StepBuilder().WithDescription("Calculando valor final")
                .WithFormula("p1 + p2 + p3")
                .AddParameter("p1", "Valor Base", total)
                .AddParameter("p2", "Valor PIS/Cofins", pisCofinsValue.TotalValue)
                .AddParameter("p3", "Valor ICMS", icmsValue)
                .WithResult(total + pisCofinsValue.TotalValue + icmsValue)
                .Build());
        }

        /// <summary>
        /// Runs only on the credit branch, after CalculateTotalCredits. With no credit, every
        /// subtotal field is set to 0 with a description. Otherwise it sums the same items as
        /// CalculateTotal, giving the figures that CalculateNewTotal starts from.
        /// </summary>
        private void CalculateSubTotal(AcrCostsCalculationParameters parameters, AcrCostsCalculationResults results)
        {
            results.SubTotal = new ACR_ItemCalculationTotal();

            // Only exactly zero credits skip the sum; a negative credit still builds a full
            // subtotal.
            if (results.TotalCredits.Result == 0)
            {
                results.SubTotal.Total = new CalculationResult(new StepBuilder()
                    .WithDescription("Não efetuar calculo de SubTotal - Total.").WithResult(0).Build());
                results.SubTotal.ICMS = new CalculationResult(new StepBuilder()
                    .WithDescription("Não efetuar calculo de SubTotal - ICMS.").WithResult(0).Build());
                results.SubTotal.PisCofins = new CalculationResult(new StepBuilder()
                    .WithDescription("Não efetuar calculo de SubTotal - PisCofins.").WithResult(0).Build());
                results.SubTotal.NetValue = new CalculationResult(new StepBuilder()
                    .WithDescription("Não efetuar calculo de SubTotal - Final.").WithResult(0).Build());
            }
            else
            {
                // These lists must stay identical to the ones in CalculateTotal, including the
                // optional adjusted-taxes entry, or the subtotal and total would cover different
                // items.
                var listOfItems = new List<string>()
                {
                    "Energia (Ponta)",
                    "Energia (Fora Ponta)",
                    "TUSD Fio (Ponta)",
                    "TUSD Fio (Fora Ponta)",
                    "TUSD Encargos (Ponta)",
                    "TUSD Encargos (Fora Ponta)",
                    "Ultrapassagem de Demanda (Ponta)",
                    "Ultrapassagem de Demanda (Fora Ponta)",
                    "Energia Reativa (Ponta)",
                    "Energia Reativa (Fora Ponta)",
                    "Demanda Reativa (Ponta)",
                    "Demanda Reativa (Fora Ponta)",
                    "Bandeira (Ponta)",
                    "Bandeira (Fora Ponta)",
                    "Lançamentos Extras",
                    "Gerador"
                };

                var listOfItemsResult = new List<ACR_ItemCalculation>()
                {
                    results.Energy_Peak,
                    results.Energy_OffPeak,
                    results.TUSDThread_Peak,
                    results.TUSDThread_OffPeak,
                    results.TUSDCharges_Peak,
                    results.TUSDCharges_OffPeak,
                    results.TUSDThread_Penalities_Peak,
                    results.TUSDThread_Penalities_OffPeak,
                    results.ReactiveEnergy_Peak,
                    results.ReactiveEnergy_OffPeak,
                    results.ReactiveDemand_Peak,
                    results.ReactiveDemand_OffPeak,
                    results.FareFlag_Peak,
                    results.FareFlag_OffPeak,
                    results.ExtraEntries,
                    results.GeneratorCosts
                };

                if (parameters.Taxes.AdjustedTaxes.HasAdjustedValue)
                {
                    listOfItems.Add("Valor dos impostos ajustados");
                    listOfItemsResult.Add(results.AdjustedTaxes);
                }

                ItemCalculationFunctions.SumItems(results.SubTotal, listOfItems.ToArray(), listOfItemsResult);
            }
        }

        /// <summary>
        /// Final total when credits are positive. A subtotal net of 10,000 with credits of 1,250
        /// gives 8,750. Total, ICMS and PisCofins come from SubTotal through Copy(), so only
        /// NetValue reflects the credits.
        /// </summary>
        private void CalculateNewTotal(AcrCostsCalculationParameters parameters,
            AcrCostsCalculationResults results)
        {
            var formula = "Total - créditos";
            var name = $"p1 - p2";
            var builderParameters = new StepBuilder()
                .WithDescription(name)
                .WithFormula(formula)
                .AddParameter("p1", "Total", results.SubTotal.NetValue!.Result)
                .AddParameter("p2", "Total de créditos", results.TotalCredits!.Result);
            var total = new CalculationResult(builderParameters
                .WithResult(results.SubTotal.NetValue.Result - results.TotalCredits.Result).Build());

            results.Total = new ACR_ItemCalculationTotal()
            {
                Total = results.SubTotal.Total.Copy(),
                ICMS = results.SubTotal.ICMS.Copy(),
                PisCofins = results.SubTotal.PisCofins.Copy(),
                NetValue = total
            };
        }

        /// <summary>
        /// Replaces all seven result fields with a zero step carrying the same description, so a
        /// skipped item still has every field that the sums and credits read.
        /// </summary>
        private void SetToZero(ACR_ItemCalculation item, string description)
        {
            item.Volume = new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
            item.Total = new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
            item.PisCofinsBaseCalc =
                new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
            item.PisCofins = new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
            item.ICMSBaseCalc =
                new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
            item.ICMS = new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
            item.NetValue =
                new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
        }

        /// <summary>
        /// True only when the peak test applies. NoTest returns false straight away; otherwise
        /// HasTest must be set along with one of four reasons. Only the peak accepts framing into
        /// the blue modality as a reason.
        /// </summary>
        private static bool HasDemandPeakInTest(TusdThreadDemandTest tusdThreadDemandTest)
        {
            var peakReasonTest = tusdThreadDemandTest.PeakReasonTest;

            if (peakReasonTest.NoTest)
            {
                return false;
            }

            return tusdThreadDemandTest.HasTest && (peakReasonTest.IsStartEnergySupply || peakReasonTest.IsChangeGroupA || peakReasonTest.IsFramingModalityBlue || peakReasonTest.IsIncreaseGreaterThanFivePercent);
        }
        
        /// <summary>
        /// Same as the peak check but with three reasons, since framing into blue is not a reason
        /// for off-peak.
        /// </summary>
        private static bool HasDemandOffPeakInTest(TusdThreadDemandTest tusdThreadDemandTest)
        {
            var offPeakReasonTest = tusdThreadDemandTest.OffPeakReasonTest;

            if (offPeakReasonTest.NoTest)
            {
                return false;
            }

            return tusdThreadDemandTest.HasTest && (offPeakReasonTest.IsStartEnergySupply || offPeakReasonTest.IsChangeGroupA || offPeakReasonTest.IsIncreaseGreaterThanFivePercent);
        }
        
        /// <summary>
        /// For an increase above five percent, the billed demand is the larger of current and
        /// previous. Current 300 with previous 320 bills 320. A missing previous value counts as 0,
        /// so the current demand is kept unless it is negative. Other reasons bill the current
        /// demand.
        /// </summary>
        private static decimal GetUsedDemandPeakTest(TusdThreadDemandTest tusdThreadDemandTest, decimal usedDemandPeakCurrent)
        {
            if (tusdThreadDemandTest.PeakReasonTest.IsIncreaseGreaterThanFivePercent)
            {
                var usedDemandPeakPrevious = tusdThreadDemandTest.PreviousPeak.GetValueOrDefault();
                return Math.Max(usedDemandPeakCurrent, usedDemandPeakPrevious);
            }
            
            return usedDemandPeakCurrent;
        }
        
        private static decimal GetUsedDemandOffPeakTest(TusdThreadDemandTest tusdThreadDemandTest, decimal usedDemandOffPeakCurrent)
        {
            if (tusdThreadDemandTest.OffPeakReasonTest.IsIncreaseGreaterThanFivePercent)
            {
                var offPeakCurrentPrevious = tusdThreadDemandTest.PreviousOffPeak.GetValueOrDefault();
                return Math.Max(usedDemandOffPeakCurrent, offPeakCurrentPrevious);
            }
            
            return usedDemandOffPeakCurrent;
        }
        
        /// <summary>
        /// The ICMS credit is computed only when an industrialization percentage exists and
        /// IncludeIcmsCredit is true, with null treated as false. Otherwise a zero step is stored.
        /// The credit is the sum of the item ICMS values divided by 100 and multiplied by the
        /// percentage, rounded to 2 places. An ICMS sum of 2,000 at 60 gives 1,200.00.
        /// </summary>
        public static void CalculateIcmsCredit(AcrCostsCalculationParameters parameters,
            AcrCostsCalculationResults results)
        {
            if (!parameters.IndustrializationPercentage.HasValue ||
                !parameters.IncludeIcmsCredit.GetValueOrDefault())
            {
                results.IcmsCredit = GenerateCalculationResultWithZero("ICMS");
                return;
            }

            var listOfItems = new List<string>()
            {
                "Energia (Ponta) - ICMS",
                "Energia (Fora Ponta) - ICMS",
                "TUSD Fio (Ponta) - ICMS",
                "TUSD Fio (Fora Ponta) - ICMS",
                "TUSD Encargos (Ponta) - ICMS",
                "TUSD Encargos (Fora Ponta) - ICMS",
                "Ultrapassagem de Demanda (Ponta) - ICMS",
                "Ultrapassagem de Demanda (Fora Ponta) - ICMS",
                "Energia Reativa (Ponta) - ICMS",
                "Energia Reativa (Fora Ponta) - ICMS",
                "Demanda Reativa (Ponta) - ICMS",
                "Demanda Reativa (Fora Ponta) - ICMS",
                "Bandeira (Ponta) - ICMS",
                "Bandeira (Fora Ponta) - ICMS",
                "Lançamentos Extras - ICMS",
                "Gerador - ICMS"
            };

            var itemsValue = new List<decimal>()
            {
                results.Energy_Peak.ICMS.Result,
                results.Energy_OffPeak.ICMS.Result,
                results.TUSDThread_Peak.ICMS.Result,
                results.TUSDThread_OffPeak.ICMS.Result,
                results.TUSDCharges_Peak.ICMS.Result,
                results.TUSDCharges_OffPeak.ICMS.Result,
                results.TUSDThread_Penalities_Peak.ICMS.Result,
                results.TUSDThread_Penalities_OffPeak.ICMS.Result,
                results.ReactiveEnergy_Peak.ICMS.Result,
                results.ReactiveEnergy_OffPeak.ICMS.Result,
                results.ReactiveDemand_Peak.ICMS.Result,
                results.ReactiveDemand_OffPeak.ICMS.Result,
                results.FareFlag_Peak.ICMS.Result,
                results.FareFlag_OffPeak.ICMS.Result,
                results.ExtraEntries.ICMS.Result,
                results.GeneratorCosts.ICMS.Result
            };

            // Adjusted ICMS is added to the credit base only when adjusted values exist, which
            // matches the items included in the totals.
            if (parameters.Taxes.AdjustedTaxes.HasAdjustedValue)
            {
                listOfItems.Add("Valor dos impostos ajustados - ICMS");
                itemsValue.Add(results.AdjustedTaxes.ICMS.Result);
            }

            var sumResult = ItemCalculationFunctions.SumItems(listOfItems, itemsValue);
            // The percentage parameter is named one past the count returned by the sum. If the sum
            // returns one parameter per item, sixteen items give p17, or p18 with adjusted taxes.
            var nextParameter = $"p{sumResult.Parameters.Count + 1}";

            results.IcmsCredit = new CalculationResult(new StepBuilder()
                .WithDescription("Calculando crédito de ICMS")
                .WithFormula($"( {sumResult.Formula} )/ 100 * {nextParameter}")
                .AddParameters(sumResult.Parameters)
                .AddParameter(nextParameter, "Porcentagem de industrialização",
                    parameters.IndustrializationPercentage.Value)
                .WithResultRounded(
                    MathUtils.Round(sumResult.Total / 100 * parameters.IndustrializationPercentage.Value, 2), 2)
                .Build());
        }

        /// <summary>
        /// With IncludePisCofinsCredit false or null, both the base and the credit are stored as
        /// zero steps. Otherwise the base is built first, and the credit is the base divided by 100
        /// and multiplied by 9.25, rounded to 2 places. A base of 10,000 gives 925.00.
        /// </summary>
        public static void CalculatePisCofinsCredit(AcrCostsCalculationParameters parameters,
            AcrCostsCalculationResults results)
        {
            if (!parameters.IncludePisCofinsCredit.GetValueOrDefault())
            {
                results.PisCofinsBaseCalcCredit = GenerateCalculationResultWithZero("PisCofins (base)");
                results.PisCofinsCredit = GenerateCalculationResultWithZero("PisCofins");
                return;
            }

            CalculatePisCofinsBase(results);

            results.PisCofinsCredit = new CalculationResult(new StepBuilder()
                .WithDescription("Calculando crédito de PisCofins")
                .WithFormula($"p1 / 100 * p2")
                .AddParameter("p1", "Total PisCofins", results.PisCofinsBaseCalcCredit.Result)
                .AddParameter("p2", "Valor do PisCofins", 9.25m)
                .WithResultRounded(
                    MathUtils.Round(results.PisCofinsBaseCalcCredit.Result / 100 * 9.25m, 2), 2)
                .Build());
        }

        /// <summary>
        /// Builds the PIS/Cofins credit base from twelve items: energy, TUSD thread, TUSD charges,
        /// demand overrun, reactive energy and reactive demand, each for both periods. Fare flag,
        /// extra entries, generator and adjusted taxes are not included. Each value is net minus
        /// ICMS, and the formula reads "p1+p2+…+p12".
        /// </summary>
        public static void CalculatePisCofinsBase(AcrCostsCalculationResults results)
        {
            results.PisCofinsBaseCalcCredit = new CalculationResult();

            Dictionary<string, decimal> values = new Dictionary<string, decimal>()
            {
                { "Energia (Ponta)", GetPisCofinsValue(results.Energy_Peak) },
                { "Energia (Fora Ponta)", GetPisCofinsValue(results.Energy_OffPeak) },
                { "TUSD Fio (Ponta)", GetPisCofinsValue(results.TUSDThread_Peak) },
                { "TUSD Fio (Fora Ponta)", GetPisCofinsValue(results.TUSDThread_OffPeak) },
                { "TUSD Encargos (Ponta)", GetPisCofinsValue(results.TUSDCharges_Peak) },
                { "TUSD Encargos (Fora Ponta)", GetPisCofinsValue(results.TUSDCharges_OffPeak) },
                { "Ultrapassagem de Demanda (Ponta)", GetPisCofinsValue(results.TUSDThread_Penalities_Peak) },
                { "Ultrapassagem de Demanda (Fora Ponta)", GetPisCofinsValue(results.TUSDThread_Penalities_OffPeak) },
                { "Energia Reativa (Ponta)", GetPisCofinsValue(results.ReactiveEnergy_Peak) },
                { "Energia Reativa (Fora Ponta)", GetPisCofinsValue(results.ReactiveEnergy_OffPeak) },
                { "Demanda Reativa (Ponta)", GetPisCofinsValue(results.ReactiveDemand_Peak) },
                { "Demanda Reativa (Fora Ponta)", GetPisCofinsValue(results.ReactiveDemand_OffPeak) },
            };

            var totalValue = 0m;
            var builderParameters = new List<Parameter>();
            var parameterNameList = new List<string>();
            
            // Parameter numbers follow the enumeration order of the dictionary, and the total is a
            // plain sum with no rounding.
            for (int i = 0; i < values.Count; i++)
            {
                var item = values.ElementAt(i);
                var description = item.Key;
                var valueOfParameter = item.Value;

                parameterNameList.Add($"p{i + 1}");
                builderParameters.Add(new Parameter($"p{i + 1}", description, valueOfParameter));
                totalValue += valueOfParameter;
            }

            results.PisCofinsBaseCalcCredit = new CalculationResult(new StepBuilder()
                .WithDescription("Soma dos Valores")
                .WithFormula(string.Join('+', parameterNameList))
                .AddParameters(builderParameters)
                .WithResult(totalValue)
                .Build());
        }

        /// <summary>
        /// If both credit flags are off or null, the total credit is stored as a zero step.
        /// Otherwise it is always the ICMS credit plus the PIS/Cofins credit, and either part may
        /// be a zero step. ICMS 1,200 plus PIS/Cofins 925 gives 2,125, which is above zero, so
        /// Calculate then takes the reduced-total path.
        /// </summary>
        public static void CalculateTotalCredits(AcrCostsCalculationParameters parameters,
            AcrCostsCalculationResults results)
        {
            if (!parameters.IncludePisCofinsCredit.GetValueOrDefault() &&
                !parameters.IncludeIcmsCredit.GetValueOrDefault())
            {
                results.TotalCredits = new CalculationResult(new StepBuilder()
                    .WithDescription("Não efetuar calculo de Total de crédito")
                    .WithResult(0)
                    .Build());
                return;
            }

            results.TotalCredits = new CalculationResult(new StepBuilder()
                .WithDescription("Calculando total de crédito")
                .WithFormula("p1 + p2")
                .AddParameter("p1", "Total de crédito de ICMS", results.IcmsCredit!.Result)
                .AddParameter("p2", "Total de crédito de PisCofins", results.PisCofinsCredit!.Result)
                .WithResult(results.IcmsCredit.Result + results.PisCofinsCredit.Result)
                .Build());
        }

        /// <summary>
        /// Gives a 0 result whose description names the credit part that was skipped.
        /// </summary>
        private static CalculationResult GenerateCalculationResultWithZero(string name)
        {
            return new CalculationResult(new StepBuilder()
                .WithDescription($"Não efetuar calculo de crédito de {name}")
                .WithResult(0)
                .Build());
        }
        
        /// <summary>
        /// Returns the item value without ICMS, treating a missing NetValue or ICMS as 0. A net of
        /// 1,100 with ICMS of 180 gives 920.
        /// </summary>
        private static decimal GetPisCofinsValue(ACR_ItemCalculation item)
        {
            return (item.NetValue?.Result ?? 0) - (item.ICMS?.Result ?? 0);
        }
    }
}
