/*
 * Computes the cost items of an ACL bill and collects them, with totals, in one shared
 * AclCostsCalculationResults object. Each distribution item (TUSD wire and charges by peak and
 * off-peak, APR charges, demand penalties, reactive energy and demand, connection charges, CDE
 * Covid and water shortage) is priced as volume times fare, then PIS/COFINS and ICMS are added.
 * Every value is recorded as a CalculationResult step with description, formula and parameters.
 * Calculate runs the item methods first, then the market charges from the premises, then sums
 * everything into the distributor invoice and the grand total. When credits are enabled it also
 * derives ICMS and PIS/COFINS credits, a subtotal and a total net of credits. Later steps read
 * Result values written by earlier ones, and the credit methods read item results directly, so the
 * call order in Calculate is a dependency chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brirelia.ServicesCalculator.Domain.Core.Utils;
using Brirelia.ServicesCalculator.DomainService.Shared;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Brirelia.ServicesCalculator.DomainService.ValueObjects.ACL;

namespace Brirelia.ServicesCalculator.DomainService.AclCosts
{
    /// <summary>
    /// Only the credit choice in Calculate depends on instance state, through _calculateCredits.
    /// Every item method writes into the result object passed to it, so the static methods can be
    /// called on their own as long as the results they read already exist.
    /// </summary>
    public class AclCostsCalculation : IAclCostsCalculation
    {
        /// <summary>
        /// When true, Calculate also fills the ICMS and PIS/COFINS credits, TotalCredits and
        /// SubTotal, and may replace the plain total with the subtotal minus credits. When false,
        /// those result properties are never assigned here and Total comes from CalculateTotal
        /// alone.
        /// </summary>
        private readonly bool _calculateCredits;

        /// <summary>
        /// Credits are off unless the caller passes true, so a calculator built with the default
        /// argument produces only the gross total.
        /// </summary>
        public AclCostsCalculation(bool calculateCredits = false)
        {
            _calculateCredits = calculateCredits;
        }

        /// <summary>
        /// A fresh result object is built on every call, so nothing from an earlier call carries
        /// over. The sequence below follows data dependencies: every per-item result must be
        /// assigned before CalculateTotalForDistrbuitorInvoice, the credit methods and the totals
        /// read their Result values.
        /// </summary>
        public AclCostsCalculationResults Calculate(AclCostsCalculationParameters parameters)
        {
            var result = new AclCostsCalculationResults();
            // TUSD wire costs come first. They zero the peak item for modalities other than blue
            // and apply the TUSD percentage discount to each priced period.
            CalculateTusdThreadCosts(parameters, result);
            CalculateTusdChargesCosts(parameters, result);
            CalculateTusdChargesAPRCosts(parameters, result);
            CalculateTusdThreadPenalitiesCosts(parameters, result);
            CalculateReactiveEnergyCosts(parameters, result);
            CalculateReactiveDemandCosts(parameters, result);
            CalculateEnergyChargeCosts(parameters, result);
            // Extra entries produce a plain CalculationResult rather than an item. The totals
            // therefore add them through CreateCalculateResultFromResult, with no tax split.
            CalculateExtraEntry(parameters, result);
            // Fills EER, ESS, the financial settlement and the adjustment values that the totals
            // list by name. It must run before any total; the distributor invoice reads
            // TusdDiscountAdjustment from it.
            CalculateAclCharges(parameters, result);
            CalculateCovidTariff(parameters, result);
            CalculateWaterShortageTariff(parameters, result);
            // Generator costs and adjusted taxes copy values given in the parameters instead of
            // pricing volume times fare. They come after the priced items but before any sum reads
            // them.
            GeneratorCosts(parameters, result);
            AdjustedTaxes(parameters, result);

            // The distributor invoice total is computed whatever the credit flag. It covers only
            // the distribution items, DEVEC values and the TUSD discount adjustment, not energy or
            // market charges.
            CalculateTotalForDistrbuitorInvoice(parameters, result);

            if (_calculateCredits)
            {
                // ICMS and PIS/COFINS credits must exist before CalculateTotalCredits adds them.
                // TotalCredits must exist before CalculateSubTotal, which tests it for zero.
                CalculateIcmsCredit(parameters, result);
                CalculatePisCofinsCredit(parameters, result);
                CalculateTotalCredits(parameters, result);
                CalculateSubTotal(parameters, result);

                // Only a strictly positive credit switches to the subtotal-minus-credits total.
                // With zero credits, SubTotal holds zeros and the full total is built again. A
                // negative credit also goes to CalculateTotal, although in that case SubTotal was
                // summed in full.
                if (result.TotalCredits.Result > decimal.Zero)
                    CalculateNewTotal(parameters, result);
                else
                    CalculateTotal(parameters, result);
            }
            else
            {
                CalculateTotal(parameters, result);
            }

            // The rates are copied after every total and come from the same Taxes object used by
            // the item calculations. Nothing in this class reads them back.
            FillAliquot(result, parameters);

            return result;
        }

        /// <summary>
        /// Copies the distributor PIS/COFINS rate and the ICMS rate onto the result for reporting;
        /// no sum here depends on them.
        /// </summary>
        private static void FillAliquot(AclCostsCalculationResults result, AclCostsCalculationParameters parameters)
        {
            result.PisCofinsAliquot = parameters.Taxes.PisCofinsDistribuitor;
            result.IcmsAliquot = parameters.Taxes.Icms;
        }

        /// <summary>
        /// Prices the TUSD wire demand items. Peak is priced only for the blue modality; off-peak
        /// is priced for every modality. Each period takes the demand-test path when its test
        /// applies, otherwise the contracted-versus-used rule in CalculateDemmandItem.
        /// ApplyTusdDiscount then reduces the total and, depending on configuration, the taxes.
        /// </summary>
        public static void CalculateTusdThreadCosts(AclCostsCalculationParameters parameters, AclCostsCalculationResults result)
        {
            result.TUSDThread_Peak = new ACL_ItemCalculation();
            result.TUSDThread_OffPeak = new ACL_ItemCalculation();

            // The ICMS base reduction is turned on when the setting is Yes for all items or is
            // limited to the TUSD wire. Any other setting becomes "Não" for these items.
            bool considerReductionPercentage = parameters.ACL_ModalCalculation.IcmsBaseCalcWithReductionPercentage.IsYes()
                || parameters.ACL_ModalCalculation.IcmsBaseCalcWithReductionPercentage.IsOnlyTUSDThread();

            // One tax configuration is shared by both periods. Apart from the reduction flag
            // chosen above, every field is copied from the modal configuration, together with the
            // wire-specific tax configuration.
            TaxesAppliance taxesApplicanceTUSDThread = new TaxesAppliance
            {
                TaxApplianceConfiguration = parameters.ACL_ModalCalculation.TusdThreadTaxConfiguration,
                HasIcmsOverPisCofins = new IcmsOverPisCofins(parameters.ACL_ModalCalculation.HasIcmsOverPisCofins.Reference),
                HasPisCofinsOverIcms = new PisCofinsOverIcms(parameters.ACL_ModalCalculation.HasPisCofinsOverIcms.Reference),
                IncludePisCofinsValueInICMSBaseCalcType = parameters.ACL_ModalCalculation.IncludePisCofinsValueInICMSBaseCalc,
                ConsiderBenefitFiscalInIcmsBaseCalc = parameters.ACL_ModalCalculation.IcmsWithBenefitFiscal,
                ConsiderBenefitFiscalInPisCofinsBaseCalc = parameters.ACL_ModalCalculation.PisCofinsWithBenefitFiscal,
                ConsiderReductionPercentageInIcmsBaseCalc = new CalculationModeItem(considerReductionPercentage ? "Sim" : "Não")
            };

            // These fare discounts go only to the ICMS helpers inside the demand methods. They are
            // separate from the TUSD percentage discount applied after pricing.
            decimal tusdThreadDiscountPeak = parameters.Fares.TUSDThreadPeakDiscount;
            decimal tusdThreadDiscoutOffPeak = parameters.Fares.TUSDThreadOffPeakDiscount;

            // Only the blue modality bills peak demand on its own.
            if (parameters.ACL_TariffModality.IsBlue())
            {
                // In test, the billed peak demand is the used demand, or the larger of used and
                // previous test demand when the reason is an increase above five percent.
                // Contracted demand plays no part in this path.
                if (HasDemandPeakInTest(parameters.TusdThreadDemandTest))
                {
                    CalculateDemmandPeakItemWithTest(
                        result.TUSDThread_Peak,
                        parameters.Ammount.TUSDThread_Peak,
                        parameters.Fares.TUSDThread_Peak,
                        tusdThreadDiscountPeak,
                        parameters.Taxes,
                        parameters.ACL_ModalCalculation,
                        parameters.Fares.TUSDThread_Peak_WithNoFiscalBenefit,
                        taxesApplicanceTUSDThread,
                        parameters.TusdThreadDemandTest
                    );
                }
                else
                {
                    CalculateDemmandItem(
                        result.TUSDThread_Peak,
                        parameters.TusdThreadContracted.Peak,
                        parameters.Ammount.TUSDThread_Peak,
                        parameters.Fares.TUSDThread_Peak,
                        tusdThreadDiscountPeak,
                        parameters.Taxes,
                        parameters.ACL_ModalCalculation,
                        parameters.Fares.TUSDThread_Peak_WithNoFiscalBenefit,
                        taxesApplicanceTUSDThread
                    );
                }

                // The discount is applied only inside the blue branch, so a zeroed peak item never
                // gets discount steps or a TotalBeforeDiscount.
                ApplyTusdDiscount(result.TUSDThread_Peak, parameters);
            }
            else
            {
                // Every result field is set to zero with this description, so totals and credit
                // sums can still read the peak item.
                SetToZero(result.TUSDThread_Peak, "Modalidade informada não possui cálculo de Demanda Ponta");
            }

            // These are the billed and contracted off-peak values for all modalities except green,
            // which may replace them below.
            decimal offPeakDemandBilled = parameters.Ammount.TUSDThread_OffPeak;
            decimal offPeakDemandContracted = parameters.TusdThreadContracted.OffPeak;

            // For green, billed and contracted off-peak each take the larger of their peak and
            // off-peak values, independently. Example: billed peak 300 and off-peak 250,
            // contracted peak 200 and off-peak 280, give billed 300 and contracted 280.
            if (parameters.ACL_TariffModality.IsGreen())
            {
                if (parameters.Ammount.TUSDThread_Peak > parameters.Ammount.TUSDThread_OffPeak)
                    offPeakDemandBilled = parameters.Ammount.TUSDThread_Peak;

                if (parameters.TusdThreadContracted.Peak > parameters.TusdThreadContracted.OffPeak)
                    offPeakDemandContracted = parameters.TusdThreadContracted.Peak;
            }

            // The off-peak test path uses only the billed value; the contracted value worked out
            // above is not passed to it.
            if (HasDemandOffPeakInTest(parameters.TusdThreadDemandTest))
            {
                CalculateDemmandOffPeakItemWithTest(
                    result.TUSDThread_OffPeak,
                    offPeakDemandBilled,
                    parameters.Fares.TUSDThread_OffPeak,
                    tusdThreadDiscoutOffPeak,
                    parameters.Taxes,
                    parameters.ACL_ModalCalculation,
                    parameters.Fares.TUSDThread_OffPeak_WithNoFiscalBenefit,
                    taxesApplicanceTUSDThread,
                    parameters.TusdThreadDemandTest
                );
            }
            else
            {
                CalculateDemmandItem(
                    result.TUSDThread_OffPeak,
                    offPeakDemandContracted,
                    offPeakDemandBilled,
                    parameters.Fares.TUSDThread_OffPeak,
                    tusdThreadDiscoutOffPeak,
                    parameters.Taxes,
                    parameters.ACL_ModalCalculation,
                    parameters.Fares.TUSDThread_OffPeak_WithNoFiscalBenefit,
                    taxesApplicanceTUSDThread
                );
            }


            // The off-peak discount is applied for every modality, unlike the peak discount.
            ApplyTusdDiscount(result.TUSDThread_OffPeak, parameters);
        }

        /// <summary>
        /// Returns the used demand unless the peak test reason is an increase above five percent;
        /// then it returns the larger of used and previous peak. Example: used 480 and previous 520
        /// give 520. A missing previous value counts as 0, so used 480 stays 480.
        /// </summary>
        private static decimal GetUsedDemandPeakTest(
            TusdThreadDemandTest tusdThreadDemandTest,
            decimal usedDemandPeakCurrent)
        {
            if (tusdThreadDemandTest.PeakReasonTest.IsIncreaseGreaterThanFivePercent)
            {
                decimal usedDemandTestAnterior = tusdThreadDemandTest.PreviousPeak.GetValueOrDefault();

                return Math.Max(usedDemandPeakCurrent, usedDemandTestAnterior);
            }

            return usedDemandPeakCurrent;
        }

        /// <summary>
        /// Off-peak counterpart of the peak rule. It reads OffPeakReasonTest and PreviousOffPeak
        /// and applies the same maximum only for an increase above five percent.
        /// </summary>
        private static decimal GetUsedDemandOffPeakTest(
            TusdThreadDemandTest tusdThreadDemandTest,
            decimal usedDemandOffPeakCurrent)
        {
            if (tusdThreadDemandTest.OffPeakReasonTest.IsIncreaseGreaterThanFivePercent)
            {
                decimal usedDemandTestAnterior = tusdThreadDemandTest.PreviousOffPeak.GetValueOrDefault();

                return Math.Max(usedDemandOffPeakCurrent, usedDemandTestAnterior);
            }

            return usedDemandOffPeakCurrent;
        }

        /// <summary>
        /// A peak test applies only when the reason is not NoTest, HasTest is set, and the reason
        /// is start of supply, group A change, blue framing or an increase above five percent.
        /// </summary>
        private static bool HasDemandPeakInTest(
            TusdThreadDemandTest tusdThreadDemandTest)
        {
            var peakReasonTest = tusdThreadDemandTest.PeakReasonTest;

            // NoTest overrides HasTest and every reason flag.
            if (peakReasonTest.NoTest)
            {
                return false;
            }

            return tusdThreadDemandTest.HasTest
                && (
                    peakReasonTest.IsStartEnergySupply
                    || peakReasonTest.IsChangeGroupA
                    || peakReasonTest.IsFramingModalityBlue
                    || peakReasonTest.IsIncreaseGreaterThanFivePercent
                );
        }

        /// <summary>
        /// Same rule as the peak check, except that blue framing does not count as a reason for
        /// off-peak.
        /// </summary>
        private static bool HasDemandOffPeakInTest(
            TusdThreadDemandTest tusdThreadDemandTest)
        {
            var offPeakReasonTest = tusdThreadDemandTest.OffPeakReasonTest;

            if (offPeakReasonTest.NoTest)
            {
                return false;
            }

            return tusdThreadDemandTest.HasTest
                && (
                    offPeakReasonTest.IsStartEnergySupply
                    || offPeakReasonTest.IsChangeGroupA
                    || offPeakReasonTest.IsIncreaseGreaterThanFivePercent
                );
        }

        /// <summary>
        /// Prices TUSD charges for both periods as volume times fare. The fares without fiscal
        /// benefit are passed so that the tax bases can use them when the benefit is not
        /// considered.
        /// </summary>
        public static void CalculateTusdChargesCosts(AclCostsCalculationParameters parameters, AclCostsCalculationResults result)
        {
            result.TUSDCharges_Peak = new ACL_ItemCalculation();
            result.TUSDCharges_OffPeak = new ACL_ItemCalculation();

            // The reduction is turned on when the setting is Yes or is limited to TUSD charges.
            bool considerReductionPercentage = parameters.ACL_ModalCalculation.IcmsBaseCalcWithReductionPercentage.IsYes()
                || parameters.ACL_ModalCalculation.IcmsBaseCalcWithReductionPercentage.IsOnlyTUSDCharges();

            TaxesAppliance taxesApplicanceCharges = new TaxesAppliance
            {
                TaxApplianceConfiguration = parameters.ACL_ModalCalculation.TusdChargesTaxConfiguration,
                HasIcmsOverPisCofins = new IcmsOverPisCofins(parameters.ACL_ModalCalculation.HasIcmsOverPisCofins.Reference),
                HasPisCofinsOverIcms = new PisCofinsOverIcms(parameters.ACL_ModalCalculation.HasPisCofinsOverIcms.Reference),
                IncludePisCofinsValueInICMSBaseCalcType = parameters.ACL_ModalCalculation.IncludePisCofinsValueInICMSBaseCalc,
                ConsiderBenefitFiscalInIcmsBaseCalc = parameters.ACL_ModalCalculation.IcmsWithBenefitFiscal,
                ConsiderBenefitFiscalInPisCofinsBaseCalc = parameters.ACL_ModalCalculation.PisCofinsWithBenefitFiscal,
                ConsiderReductionPercentageInIcmsBaseCalc = new CalculationModeItem(considerReductionPercentage ? "Sim" : "Não")
            };

            decimal tusdChargesDiscountPeak = parameters.Fares.TUSDChargesPeakDiscount;
            decimal tusdChargesDiscoutOffPeak = parameters.Fares.TUSDChargesOffPeakDiscount;

            CalculateItem(result.TUSDCharges_Peak, parameters.Ammount.TUSDCharges_Peak, parameters.Fares.TUSDCharges_Peak, tusdChargesDiscountPeak, parameters.Taxes, taxesApplicanceCharges, parameters.Fares.TUSDCharges_Peak_WithNoFiscalBenefit);
            CalculateItem(result.TUSDCharges_OffPeak, parameters.Ammount.TUSDCharges_OffPeak, parameters.Fares.TUSDCharges_OffPeak, tusdChargesDiscoutOffPeak, parameters.Taxes, taxesApplicanceCharges, parameters.Fares.TUSDCharges_OffPeak_WithNoFiscalBenefit);

            // For green only, the peak charges item is discounted with the fare-difference method.
            // The off-peak item, and both items under other modalities, get no TUSD discount here.
            if (parameters.ACL_TariffModality.IsGreen())
            {
                ApplyTusdDiscountOverTusdCharges(result.TUSDCharges_Peak, parameters);
            }
        }

        /// <summary>
        /// Prices the CDE Covid item on total consumed energy, or zeroes it when it is disabled.
        /// </summary>
        public static void CalculateCovidTariff(AclCostsCalculationParameters parameters, AclCostsCalculationResults result)
        {
            result.CovidTariff = new ACL_ItemCalculation();

            // When disabled, the item is still created and zeroed. The totals check the same flag
            // and leave it out.
            if (!parameters.CanCalculateCovidTariff)
            {
                SetToZero(result.CovidTariff, "Não efetuar cálculo de CDE Covid");
                return;
            }

            // The reduction setting is passed through as it is, not narrowed to "Sim" or "Não" as
            // for the TUSD and reactive items, so the tax helpers interpret it.
            var taxesAppliance = new TaxesAppliance
            {
                TaxApplianceConfiguration = parameters.ACL_ModalCalculation.CovidTaxConfiguration,
                HasIcmsOverPisCofins = new IcmsOverPisCofins(parameters.ACL_ModalCalculation.HasIcmsOverPisCofins.Reference),
                HasPisCofinsOverIcms = new PisCofinsOverIcms(parameters.ACL_ModalCalculation.HasPisCofinsOverIcms.Reference),
                IncludePisCofinsValueInICMSBaseCalcType = parameters.ACL_ModalCalculation.IncludePisCofinsValueInICMSBaseCalc,
                ConsiderBenefitFiscalInIcmsBaseCalc = parameters.ACL_ModalCalculation.IcmsWithBenefitFiscal,
                ConsiderBenefitFiscalInPisCofinsBaseCalc = parameters.ACL_ModalCalculation.PisCofinsWithBenefitFiscal,
                ConsiderReductionPercentageInIcmsBaseCalc = parameters.ACL_ModalCalculation.IcmsBaseCalcWithReductionPercentage
            };

            decimal covidDiscount = parameters.Fares.CovidTariffDiscount;

            // Volume is peak plus off-peak consumption. A missing fare counts as 0, which gives a
            // zero-priced item rather than skipping it. Example: 1000 peak and 3000 off-peak at
            // fare 0.01 give a total of 40 before taxes.
            CalculateItem(
                result.CovidTariff,
                parameters.Ammount.EnergyConsumed_Peak + parameters.Ammount.EnergyConsumed_OffPeak,
                parameters.Fares.CovidTariff ?? 0,
                covidDiscount,
                parameters.Taxes,
                taxesAppliance);
        }

        /// <summary>
        /// Water-shortage counterpart of the Covid item: consumption sum times fare, or a zeroed
        /// item when disabled. Its flag also decides whether the totals include it.
        /// </summary>
        public static void CalculateWaterShortageTariff(AclCostsCalculationParameters parameters, AclCostsCalculationResults result)
        {
            result.WaterShortageTariff = new ACL_ItemCalculation();

            if (!parameters.CanCalculateWaterShortageTariff)
            {
                SetToZero(result.WaterShortageTariff, "Não efetuar cálculo de CDE Escassez Hídrica");
                return;
            }

            var taxesAppliance = new TaxesAppliance
            {
                TaxApplianceConfiguration = parameters.ACL_ModalCalculation.WaterShortageTaxConfiguration,
                HasIcmsOverPisCofins = new IcmsOverPisCofins(parameters.ACL_ModalCalculation.HasIcmsOverPisCofins.Reference),
                HasPisCofinsOverIcms = new PisCofinsOverIcms(parameters.ACL_ModalCalculation.HasPisCofinsOverIcms.Reference),
                IncludePisCofinsValueInICMSBaseCalcType = parameters.ACL_ModalCalculation.IncludePisCofinsValueInICMSBaseCalc,
                ConsiderBenefitFiscalInIcmsBaseCalc = parameters.ACL_ModalCalculation.IcmsWithBenefitFiscal,
                ConsiderBenefitFiscalInPisCofinsBaseCalc = parameters.ACL_ModalCalculation.PisCofinsWithBenefitFiscal,
                ConsiderReductionPercentageInIcmsBaseCalc = parameters.ACL_ModalCalculation.IcmsBaseCalcWithReductionPercentage
            };

            decimal waterShortageDiscount = parameters.Fares.WaterShortageTariffDiscount;

            // As with the Covid item, a missing fare counts as 0. A null fare therefore still
            // yields an item with zero total and zero taxes.
            CalculateItem(
                result.WaterShortageTariff,
                parameters.Ammount.EnergyConsumed_Peak + parameters.Ammount.EnergyConsumed_OffPeak,
                parameters.Fares.WaterShortageTariff ?? 0,
                waterShortageDiscount,
                parameters.Taxes,
                taxesAppliance);
        }

        /// <summary>
        /// Prices APR charges for both periods. The ICMS base reduction is always off, and no fare
        /// without benefit is passed, so both tax bases fall back to the normal fare.
        /// </summary>
        public static void CalculateTusdChargesAPRCosts(AclCostsCalculationParameters parameters, AclCostsCalculationResults result)
        {
            result.TUSDChargesApr_Peak = new ACL_ItemCalculation();
            result.TUSDChargesApr_OffPeak = new ACL_ItemCalculation();

            TaxesAppliance taxesApplicanceCharges = new TaxesAppliance
            {
                TaxApplianceConfiguration = parameters.ACL_ModalCalculation.TusdChargesTaxConfiguration,
                HasIcmsOverPisCofins = new IcmsOverPisCofins(parameters.ACL_ModalCalculation.HasIcmsOverPisCofins.Reference),
                HasPisCofinsOverIcms = new PisCofinsOverIcms(parameters.ACL_ModalCalculation.HasPisCofinsOverIcms.Reference),
                IncludePisCofinsValueInICMSBaseCalcType = parameters.ACL_ModalCalculation.IncludePisCofinsValueInICMSBaseCalc,
                ConsiderBenefitFiscalInIcmsBaseCalc = parameters.ACL_ModalCalculation.IcmsWithBenefitFiscal,
                ConsiderBenefitFiscalInPisCofinsBaseCalc = parameters.ACL_ModalCalculation.PisCofinsWithBenefitFiscal,
                ConsiderReductionPercentageInIcmsBaseCalc = new CalculationModeItem("Não")
            };

            // Both periods use the same APR discount value; it reaches only the ICMS helper.
            decimal tusdChargesDiscountPeak = parameters.Fares.TUSDAprDiscount;
            decimal tusdChargesDiscoutOffPeak = parameters.Fares.TUSDAprDiscount;


            CalculateItem(
                result.TUSDChargesApr_Peak,
                parameters.Ammount.TUSDChargesApr_Peak,
                parameters.Fares.TUSDChargesApr_Peak,
                tusdChargesDiscountPeak,
                parameters.Taxes,
                taxesApplicanceCharges
            );

            CalculateItem(
                result.TUSDChargesApr_OffPeak,
                parameters.Ammount.TUSDChargesApr_OffPeak,
                parameters.Fares.TUSDChargesApr_OffPeak,
                tusdChargesDiscoutOffPeak,
                parameters.Taxes,
                taxesApplicanceCharges
            );
        }


        /// <summary>
        /// Prices demand penalties for both periods. The fare discount is fixed at 0, no fare
        /// without benefit is passed, and the reduction setting goes through unchanged.
        /// </summary>
        public static void CalculateTusdThreadPenalitiesCosts(AclCostsCalculationParameters parameters, AclCostsCalculationResults result)
        {
            result.TUSDThread_Penalities_Peak = new ACL_ItemCalculation();
            result.TUSDThread_Penalities_OffPeak = new ACL_ItemCalculation();

            TaxesAppliance taxesApplicanceTUSDThread = new TaxesAppliance
            {
                TaxApplianceConfiguration = parameters.ACL_ModalCalculation.TusdThreadTaxConfiguration,
                HasIcmsOverPisCofins = new IcmsOverPisCofins(parameters.ACL_ModalCalculation.HasIcmsOverPisCofins.Reference),
                HasPisCofinsOverIcms = new PisCofinsOverIcms(parameters.ACL_ModalCalculation.HasPisCofinsOverIcms.Reference),
                IncludePisCofinsValueInICMSBaseCalcType = parameters.ACL_ModalCalculation.IncludePisCofinsValueInICMSBaseCalc,
                ConsiderBenefitFiscalInIcmsBaseCalc = parameters.ACL_ModalCalculation.IcmsWithBenefitFiscal,
                ConsiderBenefitFiscalInPisCofinsBaseCalc = parameters.ACL_ModalCalculation.PisCofinsWithBenefitFiscal,
                ConsiderReductionPercentageInIcmsBaseCalc = parameters.ACL_ModalCalculation.IcmsBaseCalcWithReductionPercentage
            };

            CalculateItem(result.TUSDThread_Penalities_Peak, parameters.Ammount.TUSDThreadPenalities_Peak, parameters.Fares.TUSDThreadPenalities_Peak, 0, parameters.Taxes, taxesApplicanceTUSDThread);
            CalculateItem(result.TUSDThread_Penalities_OffPeak, parameters.Ammount.TUSDThreadPenalities_OffPeak, parameters.Fares.TUSDThreadPenalities_OffPeak, 0, parameters.Taxes, taxesApplicanceTUSDThread);
        }

        /// <summary>
        /// Prices reactive energy for both periods with one shared fare and one shared surplus
        /// discount, unless reactives are disabled.
        /// </summary>
        public static void CalculateReactiveEnergyCosts(AclCostsCalculationParameters parameters, AclCostsCalculationResults result)
        {
            result.ReactiveEnergy_Peak = new ACL_ItemCalculation();
            result.ReactiveEnergy_OffPeak = new ACL_ItemCalculation();

            // Disabled reactives leave both items zeroed but present, so totals and credits read
            // zeros instead of null results.
            if (parameters.ACL_ModalCalculation.CalculateReactives.IsNo())
            {
                SetToZero(result.ReactiveEnergy_Peak, "Não efetuar cálculo de Reativos");
                SetToZero(result.ReactiveEnergy_OffPeak, "Não efetuar cálculo de Reativos");
            }
            else
            {
                // The reduction is turned on when the setting is Yes or is limited to reactive
                // items.
                bool considerReductionPercentage = parameters.ACL_ModalCalculation.IcmsBaseCalcWithReductionPercentage.IsYes()
                || parameters.ACL_ModalCalculation.IcmsBaseCalcWithReductionPercentage.IsOnlyReactive();

                TaxesAppliance taxesApplicanceReactive = new TaxesAppliance
                {
                    TaxApplianceConfiguration = parameters.ACL_ModalCalculation.ReactiveTaxConfiguration,
                    HasIcmsOverPisCofins = new IcmsOverPisCofins(parameters.ACL_ModalCalculation.HasIcmsOverPisCofins.Reference),
                    HasPisCofinsOverIcms = new PisCofinsOverIcms(parameters.ACL_ModalCalculation.HasPisCofinsOverIcms.Reference),
                    IncludePisCofinsValueInICMSBaseCalcType = parameters.ACL_ModalCalculation.IncludePisCofinsValueInICMSBaseCalc,
                    ConsiderBenefitFiscalInIcmsBaseCalc = parameters.ACL_ModalCalculation.IcmsWithBenefitFiscal,
                    ConsiderBenefitFiscalInPisCofinsBaseCalc = parameters.ACL_ModalCalculation.PisCofinsWithBenefitFiscal,
                    ConsiderReductionPercentageInIcmsBaseCalc = new CalculationModeItem(considerReductionPercentage ? "Sim" : "Não")
                };

                decimal surplusReactiveEnergyDiscount = parameters.Fares.SurplusReactiveEnergyTariffDiscount;

                CalculateItem(result.ReactiveEnergy_Peak, parameters.Ammount.ReactiveEnergy_Peak, parameters.Fares.ReactiveEnergy, surplusReactiveEnergyDiscount, parameters.Taxes, taxesApplicanceReactive);
                CalculateItem(result.ReactiveEnergy_OffPeak, parameters.Ammount.ReactiveEnergy_OffPeak, parameters.Fares.ReactiveEnergy, surplusReactiveEnergyDiscount, parameters.Taxes, taxesApplicanceReactive);
            }
        }

        /// <summary>
        /// Reactive demand counterpart, using the reactive demand fare and its own surplus discount
        /// with the same enable check and reduction rule.
        /// </summary>
        public static void CalculateReactiveDemandCosts(AclCostsCalculationParameters parameters, AclCostsCalculationResults result)
        {
            result.ReactiveDemand_Peak = new ACL_ItemCalculation();
            result.ReactiveDemand_OffPeak = new ACL_ItemCalculation();

            if (parameters.ACL_ModalCalculation.CalculateReactives.IsNo())
            {
                SetToZero(result.ReactiveDemand_Peak, "Não efetuar cálculo de Reativos");
                SetToZero(result.ReactiveDemand_OffPeak, "Não efetuar cálculo de Reativos");
            }
            else
            {
                bool considerReductionPercentage = parameters.ACL_ModalCalculation.IcmsBaseCalcWithReductionPercentage.IsYes()
                || parameters.ACL_ModalCalculation.IcmsBaseCalcWithReductionPercentage.IsOnlyReactive();

                TaxesAppliance taxesApplicanceReactive = new TaxesAppliance
                {
                    TaxApplianceConfiguration = parameters.ACL_ModalCalculation.ReactiveTaxConfiguration,
                    HasIcmsOverPisCofins = new IcmsOverPisCofins(parameters.ACL_ModalCalculation.HasIcmsOverPisCofins.Reference),
                    HasPisCofinsOverIcms = new PisCofinsOverIcms(parameters.ACL_ModalCalculation.HasPisCofinsOverIcms.Reference),
                    IncludePisCofinsValueInICMSBaseCalcType = parameters.ACL_ModalCalculation.IncludePisCofinsValueInICMSBaseCalc,
                    ConsiderBenefitFiscalInIcmsBaseCalc = parameters.ACL_ModalCalculation.IcmsWithBenefitFiscal,
                    ConsiderBenefitFiscalInPisCofinsBaseCalc = parameters.ACL_ModalCalculation.PisCofinsWithBenefitFiscal,
                    ConsiderReductionPercentageInIcmsBaseCalc = new CalculationModeItem(considerReductionPercentage ? "Sim" : "Não")
                };

                decimal surplusDemandDiscount = parameters.Fares.SurplusDemandEnergyTariffDiscount;

                CalculateItem(result.ReactiveDemand_Peak, parameters.Ammount.ReactiveDemand_Peak, parameters.Fares.ReactiveDemand, surplusDemandDiscount, parameters.Taxes, taxesApplicanceReactive);
                CalculateItem(result.ReactiveDemand_OffPeak, parameters.Ammount.ReactiveDemand_OffPeak, parameters.Fares.ReactiveDemand, surplusDemandDiscount, parameters.Taxes, taxesApplicanceReactive);
            }
        }

        /// <summary>
        /// Prices connection charges as a fixed amount: volume 1 times the given value, so the
        /// total equals the value before taxes. Example: 1500 gives volume 1 and total 1500. A
        /// missing value zeroes the item.
        /// </summary>
        public static void CalculateEnergyChargeCosts(AclCostsCalculationParameters parameters, AclCostsCalculationResults result)
        {
            result.ChargesConnection = new ACL_ItemCalculation();

            if (!parameters.ChargesConnection.HasValue)
            {
                SetToZero(result.ChargesConnection, "Valor de Encargos de Conexão não foi definido.");
                return;
            }

            // For connection charges the ICMS base reduction is always off, whatever the modal
            // configuration says.
            TaxesAppliance taxesApplianceChargesConnection = new TaxesAppliance
            {
                TaxApplianceConfiguration = parameters.ACL_ModalCalculation.ChargeConnectionTaxConfiguration,
                HasIcmsOverPisCofins = new IcmsOverPisCofins(parameters.ACL_ModalCalculation.HasIcmsOverPisCofins.Reference),
                HasPisCofinsOverIcms = new PisCofinsOverIcms(parameters.ACL_ModalCalculation.HasPisCofinsOverIcms.Reference),
                IncludePisCofinsValueInICMSBaseCalcType = parameters.ACL_ModalCalculation.IncludePisCofinsValueInICMSBaseCalc,
                ConsiderBenefitFiscalInIcmsBaseCalc = parameters.ACL_ModalCalculation.IcmsWithBenefitFiscal,
                ConsiderBenefitFiscalInPisCofinsBaseCalc = parameters.ACL_ModalCalculation.PisCofinsWithBenefitFiscal,
                ConsiderReductionPercentageInIcmsBaseCalc = new CalculationModeItem("Não")
            };

            CalculateItem(result.ChargesConnection, 1, parameters.ChargesConnection.Value, 0, parameters.Taxes, taxesApplianceChargesConnection);

        }

        /// <summary>
        /// Sums the manual extra entries into one step whose formula names them p1 to pn. Example:
        /// entries 10 and 25 give formula "p1 + p2" and result 35. An empty list gives an empty
        /// formula and 0. The entries carry no tax split.
        /// </summary>
        private static void CalculateExtraEntry(AclCostsCalculationParameters parameters, AclCostsCalculationResults result)
        {
            result.ExtraEntries = new CalculationResult();

            string formula = "";
            List<Parameter> parametersCalc = new List<Parameter>();
            decimal total = 0;

            for (int i = 0; i < parameters.ExtraEntries.Count; i++)
            {
                // The separator goes before every alias except the first, so the formula never
                // starts or ends with a plus sign.
                if (i > 0)
                    formula += " + ";

                var entry = parameters.ExtraEntries[i];

                total += entry.Value;

                formula += "p" + (i + 1);
                parametersCalc.Add(new Parameter("p" + (i + 1), "Incluindo Lançamento Extra", entry.Value));
            }

            result.ExtraEntries.AddStep(
                new StepBuilder()
                    .WithDescription("Somando Lançamentos Extras")
                    .WithFormula(formula)
                    .AddParameters(parametersCalc)
                    .WithResult(total)
                    .Build()
            );
        }

        /// <summary>
        /// When the generator is enabled for ACL, its volume and total costs are taken as given.
        /// Taxes and discount are fixed at zero and net value equals total costs, so it adds to
        /// totals without changing the ICMS credit. Otherwise the item is zeroed.
        /// </summary>
        private static void GeneratorCosts(AclCostsCalculationParameters parameters, AclCostsCalculationResults result)
        {
            result.GeneratorCosts = new ACL_ItemCalculation();
            if (!parameters.GeneratorCalculation.IsACL)
            {
                SetToZero(result.GeneratorCosts, "Gerador não habilitado para ACL.");
                return;
            }

            result.GeneratorCosts.Volume = new CalculationResult(new StepBuilder().WithResult(parameters.GeneratorCalculation.Volume).Build());
            result.GeneratorCosts.Total = new CalculationResult(new StepBuilder().WithResult(parameters.GeneratorCalculation.TotalCosts).Build());
            result.GeneratorCosts.PisCofinsBaseCalc = new CalculationResult(new StepBuilder().WithResult(0).Build());
            result.GeneratorCosts.PisCofins = new CalculationResult(new StepBuilder().WithResult(0).Build());
            result.GeneratorCosts.ICMSBaseCalc = new CalculationResult(new StepBuilder().WithResult(0).Build());
            result.GeneratorCosts.ICMS = new CalculationResult(new StepBuilder().WithResult(0).Build());
            result.GeneratorCosts.Discount = new CalculationResult(new StepBuilder().WithResult(0).Build());
            result.GeneratorCosts.NetValue = new CalculationResult(new StepBuilder().WithResult(parameters.GeneratorCalculation.TotalCosts).Build());
        }

        /// <summary>
        /// Records externally adjusted tax amounts as an item with zero volume and zero total.
        /// PIS/COFINS and ICMS come from the adjusted values, a missing one counting as 0, and net
        /// value is their sum; 40 and 60 give 100.
        /// </summary>
        private static void AdjustedTaxes(AclCostsCalculationParameters parameters, AclCostsCalculationResults result)
        {
            result.AdjustedTaxes = new ACL_ItemCalculation();
            if (!parameters.Taxes.AdjustedTaxes.HasAdjustedValue)
            {
                // The item is zeroed with an empty description. The totals add it only when
                // HasAdjustedValue is true, so this zeroed form is not summed.
                SetToZero(result.AdjustedTaxes, "");
                return;
            }

            result.AdjustedTaxes.Volume = new CalculationResult(new StepBuilder().WithResult(0).Build());
            result.AdjustedTaxes.Total = new CalculationResult(new StepBuilder().WithResult(0).Build());
            result.AdjustedTaxes.PisCofinsBaseCalc = new CalculationResult(new StepBuilder().WithResult(0).Build());
            result.AdjustedTaxes.PisCofins = new CalculationResult(new StepBuilder().WithResult(parameters.Taxes.AdjustedTaxes.PisCofinsAjustedValue ?? 0).Build());
            result.AdjustedTaxes.ICMSBaseCalc = new CalculationResult(new StepBuilder().WithResult(0).Build());
            result.AdjustedTaxes.ICMS = new CalculationResult(new StepBuilder().WithResult(parameters.Taxes.AdjustedTaxes.IcmsAjustedValue ?? 0).Build());
            result.AdjustedTaxes.Discount = new CalculationResult(new StepBuilder().WithResult(0).Build());
            result.AdjustedTaxes.NetValue = new CalculationResult(new StepBuilder().WithResult((parameters.Taxes.AdjustedTaxes.PisCofinsAjustedValue ?? 0) + (parameters.Taxes.AdjustedTaxes.IcmsAjustedValue ?? 0)).Build());
        }

        /// <summary>
        /// Resolves the market charges from the premises. Most values prefer the real premises,
        /// then the retail premises, then a forecast or zero. The financial settlement has its own
        /// precedence and is stored negated.
        /// </summary>
        private static void CalculateAclCharges(AclCostsCalculationParameters parameters, AclCostsCalculationResults result)
        {
            // EER takes the real value, from the real premises or else the retail premises, over
            // the forecast, and 0 when neither exists.
            result.Eer = CalculatePremisesFinalValue(parameters.PrevisionPremises.EerPrevision, parameters.RealPremises.Eer ?? parameters.RetailPremises?.Eer, "EER");

            decimal financialSettementValue;
            string financialSettementDesc;
            bool isDefined = false;
            // Precedence: the real premises' real value, then their expected value, then 0 for a
            // retailer profile, then the retail premises' real value, then the internally
            // calculated value or 0. Only the first, second and fourth cases set isDefined.
            if (parameters.RealPremises.FinancialSettementReal.HasValue)
            {
                financialSettementValue = parameters.RealPremises.FinancialSettementReal.Value;
                financialSettementDesc = "Real";
                isDefined = true;
            }
            else if (parameters.RealPremises.FinancialSettementExpected.HasValue)
            {
                financialSettementValue = parameters.RealPremises.FinancialSettementExpected.Value;
                financialSettementDesc = "Prevista";
                isDefined = true;
            }
            else if (parameters.IsRetailerCompanyProfile)
            {
                financialSettementValue = 0;
                financialSettementDesc = "Calculada";
            }
            else if (parameters.RetailPremises?.FinancialSettementReal.HasValue == true)
            {
                financialSettementValue = parameters.RetailPremises.FinancialSettementReal.Value;
                financialSettementDesc = "Real";
                isDefined = true;
            }
            else
            {
                financialSettementValue = parameters.FinancialSettlemntInternalCalculated ?? 0;
                financialSettementDesc = "Calculada";
            }

            // The settlement is stored negated; 300 becomes -300. The totals add it as a credit
            // against the other charges.
            financialSettementValue = financialSettementValue * -1;

            // When ESS is deducted, ESS and settlement become separate results. Otherwise they are
            // merged into EesWitFinancialSettement. The totals test the same condition to pick
            // which results to list.
            if (parameters.RealPremises.DeductEssFromFinancialSettlement || parameters.RetailPremises?.DeductEssFromFinancialSettlement == true)
            {
                SetDeductFinancialSettlement(parameters, result, financialSettementValue, financialSettementDesc, isDefined);
            }
            else
            {
                // A defined settlement is used on its own in this branch, and ESS is not added to
                // it.
                if (isDefined)
                {
                    result.EesWitFinancialSettement = new CalculationResult(new StepBuilder()
                        .WithDescription("Liquidação Financeira")
                        .AddParameter("p1", "Liquidação Financeira " + financialSettementDesc, financialSettementValue)
                        .WithResult(financialSettementValue)
                        .Build());
                }
                else
                {
                    // An undefined settlement is added to ESS. Example: internal value 300 becomes
                    // -300, and with real ESS 120 the result is -180.
                    result.EesWitFinancialSettement = CalculatePremisesFinalValue(parameters.PrevisionPremises.EssPrevision, parameters.RealPremises.Ess ?? parameters.RetailPremises?.Ess, "ESS");
                    var finalTot = financialSettementValue + result.EesWitFinancialSettement.Result;
                    result.EesWitFinancialSettement.AddStep(new StepBuilder()
                        .WithDescription("Liquidação Financeira")
                        .WithFormula("p1+p2")
                        .AddParameter("p1", "Liquidação Financeira " + financialSettementDesc, financialSettementValue)
                        .AddParameter("p2", "Ess", result.EesWitFinancialSettement.Result)
                        .WithResult(finalTot)
                        .Build());
                }
            }

            // Both adjustments are negated, and missing values become 0. An input of 50 becomes
            // -50 in the totals.
            result.RetusdAdjustment = new CalculationResult(new StepBuilder()
                .WithDescription("Retusd Ajustada")
                .WithResult((parameters.RetusdAdjustment ?? 0) * -1)
                .Build());

            result.TusdDiscountAdjustment = new CalculationResult(new StepBuilder()
                .WithDescription("Valor Ajustada de Desconto da TUSD")
                .WithResult((parameters.TusdDiscountAdjustment ?? 0) * -1)
                .Build());

            // These three values each take the real premises value, then the retail premises
            // value, then 0.
            result.FinancialGuarantee = new CalculationResult(new StepBuilder().WithDescription("Garantia Física")
                .WithResult(parameters.RealPremises.FinancialGuarantee ?? parameters.RetailPremises?.FinancialGuarantee ?? 0)
                .Build());

            result.AssociativeContribution = new CalculationResult(new StepBuilder().WithDescription("Contribuição Associativa")
                .WithResult(parameters.RealPremises.AssociativeContributions ?? parameters.RetailPremises?.AssociativeContributions ?? 0)
                .Build());

            result.ChargeRepass = new CalculationResult(new StepBuilder().WithDescription("Repasse de encargos")
                .WithResult(parameters.RealPremises.ChargeRepass ?? parameters.RetailPremises?.ChargeRepass ?? 0)
                .Build());
        }

        /// <summary>
        /// Used when ESS is deducted. It always sets Ess. When the settlement is defined,
        /// FinancialSettement is the negated settlement minus ESS; otherwise it is the settlement
        /// alone. Example: defined 300 becomes -300, and with ESS 120 the result is -420. The
        /// totals then add ESS 120 and -420 as separate entries.
        /// </summary>
        private static void SetDeductFinancialSettlement(AclCostsCalculationParameters parameters, AclCostsCalculationResults result, decimal financialSettementValue, string financialSettementDesc, bool isDefined)
        {
            result.Ess = CalculatePremisesFinalValue(parameters.PrevisionPremises.EssPrevision, parameters.RealPremises.Ess ?? parameters.RetailPremises?.Ess, "ESS");
            if (isDefined)
            {
                var finalTot = financialSettementValue - result.Ess.Result;
                result.FinancialSettement = new CalculationResult(new StepBuilder()
                    .WithDescription("Liquidação Financeira")
                    .WithFormula("p1-p2")
                    .AddParameter("p1", "Liquidação Financeira " + financialSettementDesc, financialSettementValue)
                    .AddParameter("p2", "ESS", result.Ess.Result)
                    .WithResult(finalTot)
                    .Build());
            }
            else
            {
                result.FinancialSettement = new CalculationResult(new StepBuilder()
                       .WithDescription("Liquidação Financeira")
                       .AddParameter("p1", "Liquidação Financeira " + financialSettementDesc, financialSettementValue)
                       .WithResult(financialSettementValue)
                       .Build());
            }
        }

        /// <summary>
        /// Prices one demand item. Under contracted billing the volume is the larger of used and
        /// contracted: contracted 500 with used 520 bills 520, and used 480 bills 500. Otherwise
        /// used demand is billed. Total is volume times fare; the tax helpers compute PIS/COFINS
        /// and ICMS; net value is the total plus both taxes.
        /// </summary>
        public static void CalculateDemmandItem(
            ACL_ItemCalculation item,
            decimal ammountContracted,
            decimal ammountUsed,
            decimal fareValue,
            decimal fareDiscount,
            Taxes taxes,
            ACL_ModalCalculation modalCalculation,
            decimal? fareValue_WithoutBenefit,
            TaxesAppliance taxesAppliance
        )
        {
            decimal finalVolumeBilled;

            // This flag and both demands are passed to the tax helpers, so they can split the base
            // between contracted and exceeding demand.
            bool usedGreaterThanContracted = ammountUsed > ammountContracted;

            if(modalCalculation.DemandToBill.IsContractedDemand())
            {
                finalVolumeBilled = ammountContracted;
                if (usedGreaterThanContracted)
                {
                    finalVolumeBilled = ammountUsed;
                }

                item.Volume = new CalculationResult(new StepBuilder().WithDescription("Avaliando se a Dem. Utilizada é maior que Dem. Contratada")
                    .WithFormula("p1>p2")
                    .AddParameter("p1", "Dem. Utilizada", ammountUsed)
                    .AddParameter("p2", "Dem. Contratada", ammountContracted)
                    .WithResult(finalVolumeBilled)
                    .Build());
            }
            else
            {
                finalVolumeBilled = ammountUsed;
                item.Volume = new CalculationResult(new StepBuilder()
                    .WithDescription("Dem. Utilizada")
                    .WithResult(finalVolumeBilled)
                    .Build());                
            }

            decimal total = finalVolumeBilled * fareValue;
            item.Total = new CalculationResult(new StepBuilder().WithDescription("Calculando total - sem impostos")
                .WithFormula("p1*p2")
                .AddParameter("p1", "Volume", finalVolumeBilled)
                .AddParameter("p2", "Tarifa", fareValue)
                .WithResult(total)
                .Build());

            decimal fareValueToUseInPisCofinsBaseCalc;
            decimal fareValueToUseInIcmsBaseCalc;

            // Each tax base uses the normal fare when the fiscal benefit is considered. Otherwise
            // it uses the fare without benefit when one is given, falling back to the normal fare.
            // These flags are read from the modal configuration, not from taxesAppliance.
            if (modalCalculation.PisCofinsWithBenefitFiscal.IsYes())
                fareValueToUseInPisCofinsBaseCalc = fareValue;
            else
                fareValueToUseInPisCofinsBaseCalc = fareValue_WithoutBenefit.HasValue ? fareValue_WithoutBenefit.Value : fareValue;

            if (modalCalculation.IcmsWithBenefitFiscal.IsYes())
                fareValueToUseInIcmsBaseCalc = fareValue;
            else
                fareValueToUseInIcmsBaseCalc = fareValue_WithoutBenefit.HasValue ? fareValue_WithoutBenefit.Value : fareValue;

            // Fresh results are placed on the item before the helper runs, because the helper
            // receives the item.
            item.PisCofins = new CalculationResult();
            item.PisCofinsBaseCalc = new CalculationResult();
            var pisConfinsValue = TaxesCalculationFunctions
                .CalculatePisCofinsOverDemand(
                    item,
                    ammountContracted,
                    ammountUsed,
                    fareValueToUseInPisCofinsBaseCalc,
                    taxes,
                    modalCalculation,
                    usedGreaterThanContracted);

            decimal icms;

            item.ICMS = new CalculationResult();
            item.ICMSBaseCalc = new CalculationResult();
            // The PIS/COFINS result is passed into the ICMS helper, so PIS/COFINS has to be
            // computed first.
            icms = TaxesCalculationFunctions
                .CalculateIcmsOverDemand(
                    item,
                    ammountContracted,
                    ammountUsed,
                    fareValueToUseInIcmsBaseCalc,
                    taxes,
                    modalCalculation,
                    usedGreaterThanContracted,
                    pisConfinsValue,
                    fareDiscount,
                    taxesAppliance
                );

            // Net value adds the unrounded base total to the helper outputs. Example: total 1000,
            // PIS/COFINS 60 and ICMS 200 give 1260.
            item.NetValue = new CalculationResult(new StepBuilder().WithDescription("Calculando valor final")
                .WithFormula("p1 + p2 + p3")
                .AddParameter("p1", "Valor Base", total)
                .AddParameter("p2", "Valor PIS/Cofins", pisConfinsValue.TotalValue)
                .AddParameter("p3", "Valor ICMS", icms)
                .WithResult(total + pisConfinsValue.TotalValue + icms)
                .Build());
        }

        /// <summary>
        /// Resolves the billed peak demand under test through GetUsedDemandPeakTest, then prices it
        /// with the shared test routine.
        /// </summary>
        public static void CalculateDemmandPeakItemWithTest(
            ACL_ItemCalculation item,
            decimal ammountUsed,
            decimal fareValue,
            decimal fareDiscount,
            Taxes taxes,
            ACL_ModalCalculation modalCalculation,
            decimal? fareValue_WithoutBenefit,
            TaxesAppliance taxesAppliance,
            TusdThreadDemandTest tusdThreadDemandTest
        )
        {
            decimal finalVolumeBilled = GetUsedDemandPeakTest(tusdThreadDemandTest, ammountUsed);

            CalculateDemmandItemWithTest(
                item,
                ammountUsed,
                fareValue,
                fareDiscount,
                taxes,
                modalCalculation,
                fareValue_WithoutBenefit,
                taxesAppliance,
                finalVolumeBilled);
        }

        /// <summary>
        /// Off-peak counterpart: resolves the billed demand through GetUsedDemandOffPeakTest and
        /// delegates to the same routine.
        /// </summary>
        public static void CalculateDemmandOffPeakItemWithTest(
            ACL_ItemCalculation item,
            decimal ammountUsed,
            decimal fareValue,
            decimal fareDiscount,
            Taxes taxes,
            ACL_ModalCalculation modalCalculation,
            decimal? fareValue_WithoutBenefit,
            TaxesAppliance taxesAppliance,
            TusdThreadDemandTest tusdThreadDemandTest
        )
        {
            decimal finalVolumeBilled = GetUsedDemandOffPeakTest(tusdThreadDemandTest, ammountUsed);

            CalculateDemmandItemWithTest(
                item,
                ammountUsed,
                fareValue,
                fareDiscount,
                taxes,
                modalCalculation,
                fareValue_WithoutBenefit,
                taxesAppliance,
                finalVolumeBilled);
        }

        /// <summary>
        /// Prices a demand item in test. Volume, total and the PIS/COFINS base use
        /// finalVolumeBilled, with no contracted-demand comparison. Example: used 480, previous 520
        /// and fare 10 give total 5200. Net value is total plus both taxes.
        /// </summary>
        private static void CalculateDemmandItemWithTest(
            ACL_ItemCalculation item,
            decimal ammountUsed,
            decimal fareValue,
            decimal fareDiscount,
            Taxes taxes,
            ACL_ModalCalculation modalCalculation,
            decimal? fareValue_WithoutBenefit,
            TaxesAppliance taxesAppliance,
            decimal finalVolumeBilled
        )
        {
            item.Volume = new CalculationResult(new StepBuilder()
                .WithDescription("(Em Teste) - Dem. Utilizada")
                .WithResult(finalVolumeBilled)
                .Build());

            decimal total = finalVolumeBilled * fareValue;
            item.Total = new CalculationResult(new StepBuilder().WithDescription("Calculando total - sem impostos")
                .WithFormula("p1*p2")
                .AddParameter("p1", "Volume", finalVolumeBilled)
                .AddParameter("p2", "Tarifa", fareValue)
                .WithResult(total)
                .Build());

            decimal fareValueToUseInPisCofinsBaseCalc;
            decimal fareValueToUseInIcmsBaseCalc;

            if (modalCalculation.PisCofinsWithBenefitFiscal.IsYes())
                fareValueToUseInPisCofinsBaseCalc = fareValue;
            else
                fareValueToUseInPisCofinsBaseCalc = fareValue_WithoutBenefit.HasValue ? fareValue_WithoutBenefit.Value : fareValue;

            if (modalCalculation.IcmsWithBenefitFiscal.IsYes())
                fareValueToUseInIcmsBaseCalc = fareValue;
            else
                fareValueToUseInIcmsBaseCalc = fareValue_WithoutBenefit.HasValue ? fareValue_WithoutBenefit.Value : fareValue;

            item.PisCofins = new CalculationResult();
            item.PisCofinsBaseCalc = new CalculationResult();
            var pisConfinsValue = TaxesCalculationFunctions
                .CalculatePisCofinsOverDemandTest(
                    item,
                    finalVolumeBilled,
                    fareValueToUseInPisCofinsBaseCalc,
                    taxes,
                    modalCalculation);

            decimal icms;

            item.ICMS = new CalculationResult();
            item.ICMSBaseCalc = new CalculationResult();
            // The ICMS helper receives the used demand, not finalVolumeBilled. The two differ only
            // when a larger previous test demand was chosen.
            icms = TaxesCalculationFunctions
                .CalculateIcmsOverDemandTest(
                    item,
                    ammountUsed,
                    fareValueToUseInIcmsBaseCalc,
                    taxes,
                    modalCalculation,
                    pisConfinsValue,
                    fareDiscount,
                    taxesAppliance
                );

            item.NetValue = new CalculationResult(new StepBuilder().WithDescription("Calculando valor final")
                .WithFormula("p1 + p2 + p3")
                .AddParameter("p1", "Valor Base", total)
                .AddParameter("p2", "Valor PIS/Cofins", pisConfinsValue.TotalValue)
                .AddParameter("p3", "Valor ICMS", icms)
                .WithResult(total + pisConfinsValue.TotalValue + icms)
                .Build());
        }

        /// <summary>
        /// General pricer. Volume is the amount and the total is amount times fare. Each tax base
        /// uses the fare or the fare without benefit, following the taxesAppliance flags.
        /// PIS/COFINS is computed first and passed to ICMS along with the fare discount and
        /// PercReductionCalculationBase. Net value is total plus both taxes.
        /// </summary>
        private static void CalculateItem(ACL_ItemCalculation item, decimal ammount, decimal fareValue, decimal fareDiscount, Taxes taxes, TaxesAppliance taxesAppliance, decimal? fareValue_WithoutBenefit = null)
        {
            item.Volume = new CalculationResult(new StepBuilder().WithResult(ammount).Build());
            decimal total = ammount * fareValue;

            item.Total = new CalculationResult(new StepBuilder().WithDescription("Calculando total - sem impostos")
                .WithFormula("p1*p2")
                .AddParameter("p1", "Volume", ammount)
                .AddParameter("p2", "Tarifa", fareValue)
                .WithResult(total)
                .Build());

            decimal valueToConsiderInPisCofinsBaseCalc;
            decimal valueToConsiderInIcmsBaseCalc;

            // Example: amount 1000, fare 0.5, fare without benefit 0.6 and a benefit flag other
            // than Yes give a base of 600 while the total is 500. With no fare without benefit,
            // the base is 500.
            if (taxesAppliance.ConsiderBenefitFiscalInPisCofinsBaseCalc.IsYes())
                valueToConsiderInPisCofinsBaseCalc = ammount * fareValue;
            else
                valueToConsiderInPisCofinsBaseCalc = ammount * (fareValue_WithoutBenefit.HasValue ? fareValue_WithoutBenefit.Value : fareValue);

            if (taxesAppliance.ConsiderBenefitFiscalInIcmsBaseCalc.IsYes())
                valueToConsiderInIcmsBaseCalc = ammount * fareValue;
            else
                valueToConsiderInIcmsBaseCalc = ammount * (fareValue_WithoutBenefit.HasValue ? fareValue_WithoutBenefit.Value : fareValue);

            decimal pisCofins = TaxesCalculationFunctions.CalculatePisCofins(item, taxes, taxesAppliance, valueToConsiderInPisCofinsBaseCalc);

            decimal icms;

            icms = TaxesCalculationFunctions
                .CalculateIcms(item,
                    fareDiscount,
                    taxes,
                    taxesAppliance,
                    valueToConsiderInIcmsBaseCalc,
                    pisCofins,
                    taxes.PercReductionCalculationBase
                );

            item.NetValue = new CalculationResult(new StepBuilder().WithDescription("Calculando valor final")
                .WithFormula("p1 + p2 + p3")
                .AddParameter("p1", "Valor Base", total)
                .AddParameter("p2", "Valor PIS/Cofins", pisCofins)
                .AddParameter("p3", "Valor ICMS", icms)
                .WithResult(total + pisCofins + icms)
                .Build());
        }

        /// <summary>
        /// Sets all seven priced fields to zero results carrying the given description. Discount
        /// and TotalBeforeDiscount are not touched, so on a new item they stay null.
        /// CreateCalculateResultFromItemCalculation reads null as 0.
        /// </summary>
        private static void SetToZero(ACL_ItemCalculation item, string description)
        {
            item.Volume = new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
            item.Total = new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
            item.PisCofinsBaseCalc = new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
            item.PisCofins = new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
            item.ICMSBaseCalc = new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
            item.ICMS = new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
            item.NetValue = new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
        }

        /// <summary>
        /// Applies the TUSD percentage discount to an already priced item. A manually defined
        /// percentage wins over the contract-based one, and it is divided by 100. Example: 20 with
        /// total 1000 gives Discount 200 and a new total step of 800. Tax base and tax are cut by
        /// the same fraction only when configured.
        /// </summary>
        private static void ApplyTusdDiscount(ACL_ItemCalculation item, AclCostsCalculationParameters parameters)
        {
            string discountDesc;
            decimal tusdDiscount;

            // With neither percentage set, the item is left exactly as priced, without
            // TotalBeforeDiscount or Discount.
            if (parameters.TUSDDiscount.Calculated == null && parameters.TUSDDiscount.Defined == null)
            {
                return;
            }
            else
            {
                if (parameters.TUSDDiscount.Defined != null)
                {
                    discountDesc = "Desconto TUSD Definido Manualmente";
                }
                else
                {
                    discountDesc = "Desconto TUSD baseado em Contratos";
                }

                // Calculated.Value is reached only when Defined is null, and the check above
                // ensures Calculated is then set.
                tusdDiscount = ((parameters.TUSDDiscount.Defined ?? parameters.TUSDDiscount.Calculated.Value) / 100);

                // Records the total before any discount step is added. The later steps read Result
                // again after AddStep, relying on it to reflect the latest step.
                item.TotalBeforeDiscount = new CalculationResult(new StepBuilder().WithDescription(discountDesc)
                    .AddParameter("p1", "Valor sem desconto", item.Total.Result)
                    .WithResult(item.Total.Result)
                    .Build());

                // The discount amount is rounded to 2 places; 1000 at 0.2 gives 200.00.
                item.Discount = new CalculationResult(new StepBuilder().WithDescription(discountDesc)
                    .WithFormula("(p1*p2)")
                    .AddParameter("p1", "Valor Inicial", item.Total.Result)
                    .AddParameter("p2", discountDesc, tusdDiscount)
                    .WithResultRounded(MathUtils.Round(item.Total.Result * tusdDiscount, 2), 2)
                    .Build());

                item.Total.AddStep(new StepBuilder().WithDescription(discountDesc)
                    .WithFormula("p1-(p1*p2)")
                    .AddParameter("p1", "Valor Inicial", item.Total.Result)
                    .AddParameter("p2", discountDesc, tusdDiscount)
                    .WithResultRounded(MathUtils.Round(item.Total.Result - (item.Total.Result * tusdDiscount), 2), 2)
                    .Build());

                // PIS/COFINS base and value are each cut by the same fraction. Example: 60 at 0.2
                // becomes 48.
                if (parameters.ACL_ModalCalculation.TusdDiscountTaxConfiguration.HasPisCofins.IsYes())
                {
                    item.PisCofinsBaseCalc.AddStep(new StepBuilder().WithDescription(discountDesc)
                    .WithFormula("p1-(p1*p2)")
                    .AddParameter("p1", "Valor Inicial", item.PisCofinsBaseCalc.Result)
                    .AddParameter("p2", discountDesc, tusdDiscount)
                    .WithResultRounded(MathUtils.Round(item.PisCofinsBaseCalc.Result - (item.PisCofinsBaseCalc.Result * tusdDiscount), 2), 2)
                    .Build());

                    item.PisCofins.AddStep(new StepBuilder()
                    .WithDescription(discountDesc)
                    .WithFormula("p1-(p1*p2)")
                    .AddParameter("p1", "Valor Inicial", item.PisCofins.Result)
                    .AddParameter("p2", discountDesc, tusdDiscount)
                    .WithResultRounded(MathUtils.Round(item.PisCofins.Result - (item.PisCofins.Result * tusdDiscount), 2), 2)
                    .Build());
                }

                // The ICMS base and ICMS are reduced only when the discount tax configuration
                // includes ICMS; otherwise ICMS keeps its undiscounted value.
                if (parameters.ACL_ModalCalculation.TusdDiscountTaxConfiguration.HasIcms.IsYes())
                {
                    item.ICMSBaseCalc.AddStep(new StepBuilder().WithDescription(discountDesc)
                    .WithFormula("p1-(p1*p2)")
                    .AddParameter("p1", "Valor Inicial", item.ICMSBaseCalc.Result)
                    .AddParameter("p2", discountDesc, tusdDiscount)
                    .WithResultRounded(MathUtils.Round(item.ICMSBaseCalc.Result - (item.ICMSBaseCalc.Result * tusdDiscount), 2), 2)
                    .Build());


                    item.ICMS.AddStep(new StepBuilder().WithDescription(discountDesc)
                        .WithFormula("p1-(p1*p2)")
                        .AddParameter("p1", "Valor Inicial", item.ICMS.Result)
                        .AddParameter("p2", discountDesc, tusdDiscount)
                        .WithResultRounded(MathUtils.Round(item.ICMS.Result - (item.ICMS.Result * tusdDiscount), 2), 2)
                        .Build());
                }

                // Net value is rebuilt from the discounted total and whichever taxes were cut.
                // Example: 800 plus 48 plus an unchanged ICMS of 200 gives 1048.
                item.NetValue.AddStep(new StepBuilder().WithDescription(discountDesc)
                .WithFormula("p1 + p2 + p3")
                .AddParameter("p1", "Valor Base", item.Total.Result)
                .AddParameter("p2", "Valor PIS/Cofins", item.PisCofins.Result)
                .AddParameter("p3", "Valor ICMS", item.ICMS.Result)
                .WithResult(item.Total.Result + item.PisCofins.Result + item.ICMS.Result)
                .Build());
            }
        }

        /// <summary>
        /// Discounts the peak TUSD charges item, used only for the green modality. The discount is
        /// based on the gap between peak and off-peak charge fares. It then cuts the total and, by
        /// configuration, the taxes in proportion.
        /// </summary>
        private static void ApplyTusdDiscountOverTusdCharges(ACL_ItemCalculation item, AclCostsCalculationParameters parameters)
        {
            string discountDesc;
            decimal tusdDiscount;

            if (parameters.TUSDDiscount.Calculated == null && parameters.TUSDDiscount.Defined == null)
            {
                return;
            }
            else
            {
                if (parameters.TUSDDiscount.Defined != null)
                {
                    discountDesc = "Desconto TUSD Definido Manualmente";
                }
                else
                {
                    discountDesc = "Desconto TUSD baseado em Contratos";
                }

                // The percentage is divided by 100, the manual value winning over the
                // contract-based one.
                tusdDiscount = ((parameters.TUSDDiscount.Defined ?? parameters.TUSDDiscount.Calculated.Value) / 100);
                // Peak fare minus off-peak fare; for example 2 minus 0.5 gives 1.5.
                decimal chargeDifference = (parameters.Fares.TUSDCharges_Peak - parameters.Fares.TUSDCharges_OffPeak);
                decimal discountBasedInChargeDifference = 0;
                decimal discount = 0;

                // If the configuration is not Yes, the discount works on the fare difference times
                // volume. If it is Yes, it works on a blended fare that keeps the off-peak fare
                // and discounts only the difference.
                bool calcOverPeak = !parameters.ACL_ModalCalculation.TusdHfpToCalculateTusdHpConfiguration.IsYes();
                // This is the share of the difference kept: 50 percent gives 0.5 and 20 percent
                // gives 0.8.
                decimal discountAmmountPercent = 1 - tusdDiscount;

                // Example with peak 2, off-peak 0.5, discount 50 percent and volume 100: (1.5
                // times 0.5 plus 0.5) times 100 gives 125.
                if (!calcOverPeak)
                {
                    discountBasedInChargeDifference = (chargeDifference * discountAmmountPercent) + parameters.Fares.TUSDCharges_OffPeak;
                    discount = MathUtils.Round(discountBasedInChargeDifference * item.Volume.Result, 2);
                }
                else
                {
                    // Example with the same figures: 100 times 1.5 is 150, and times 0.5 gives 75.
                    discountBasedInChargeDifference = item.Volume.Result * chargeDifference;
                    discount = MathUtils.Round(discountBasedInChargeDifference * discountAmmountPercent, 2);
                }

                // The proportion stays null unless the total is positive. A null proportion skips
                // both tax adjustments below.
                decimal? discountProportion = null;

                // With a positive total, the discount becomes the rounded total minus the computed
                // value, and the proportion is that over the total. With total 200: blended gives
                // 75, proportion 0.375 and total 125; difference gives 125, proportion 0.625 and
                // total 75. Otherwise the computed value is subtracted as it is.
                if (item.Total.Result > 0)
                {
                    discount = MathUtils.Round(item.Total.Result, 2) - discount;
                    discountProportion = discount / item.Total.Result;
                }

                // Records the total before discount, listing the peak fare and the volume as
                // parameters.
                item.TotalBeforeDiscount = new CalculationResult(new StepBuilder().WithDescription("Valor antes do Desconto")
                     .WithFormula("p1 * p2")
                     .AddParameter("p1", "TUSD Encargos Ponta", parameters.Fares.TUSDCharges_Peak)
                     .AddParameter("p2", "Volume", item.Volume.Result)
                     .WithResult(item.Total.Result)
                     .Build());

                // The formula text shows how the base value was computed, while the recorded
                // result is the discount after the subtraction above.
                if (!calcOverPeak)
                {
                    item.Discount = new CalculationResult(new StepBuilder().WithDescription(discountDesc)
                                .WithFormula("{[(p1-p2)*(1-p4)]+p2}*p3")
                                .AddParameter("p1", "TUSD Encargos Ponta", parameters.Fares.TUSDCharges_Peak)
                                .AddParameter("p2", "TUSD Encargos Fora Ponta", parameters.Fares.TUSDCharges_OffPeak)
                                .AddParameter("p3", "Volume", item.Volume.Result)
                                .AddParameter("p4", discountDesc, tusdDiscount)
                                .WithResultRounded(MathUtils.Round(discount, 2), 2)
                                .Build());
                }
                else
                {
                    item.Discount = new CalculationResult(new StepBuilder().WithDescription(discountDesc)
                                .WithFormula("((p1-p2)*p3)*(1-p4)")
                                .AddParameter("p1", "TUSD Encargos Ponta", parameters.Fares.TUSDCharges_Peak)
                                .AddParameter("p2", "TUSD Encargos Fora Ponta", parameters.Fares.TUSDCharges_OffPeak)
                                .AddParameter("p3", "Volume", item.Volume.Result)
                                .AddParameter("p4", discountDesc, tusdDiscount)
                                .WithResultRounded(MathUtils.Round(discount, 2), 2)
                                .Build());
                }



                // Subtracts the final discount from the current total and rounds to 2 places; 200
                // minus 125 gives 75.
                item.Total.AddStep(new StepBuilder().WithDescription("Aplicando " + discountDesc)
                .WithFormula("p1-p2")
                .AddParameter("p1", "Valor Inicial", item.Total.Result)
                .AddParameter("p2", discountDesc, discount)
                .WithResultRounded(MathUtils.Round(item.Total.Result - discount, 2), 2)
                .Build());

                // PIS/COFINS base and value shrink by the discount proportion only when configured
                // and when a proportion exists. Example: 30 at 0.625 becomes 11.25.
                if (parameters.ACL_ModalCalculation.TusdDiscountTaxConfiguration.HasPisCofins.IsYes() && discountProportion.HasValue)
                {
                    item.PisCofinsBaseCalc.AddStep(new StepBuilder().WithDescription("Aplicando Proporção do Desconto no PIS/cofins")
                        .WithFormula("p1-(p1*p2)")
                        .AddParameter("p1", "Valor Inicial", item.PisCofinsBaseCalc.Result)
                        .AddParameter("p2", "Proporcionalidade do Desconto", discountProportion.Value)
                        .WithResultRounded(MathUtils.Round(item.PisCofinsBaseCalc.Result - (item.PisCofinsBaseCalc.Result * discountProportion.Value), 2), 2)
                        .Build());

                    item.PisCofins.AddStep(new StepBuilder().WithDescription("Aplicando Proporção do Desconto no PIS/cofins")
                        .WithFormula("p1-(p1*p2)")
                        .AddParameter("p1", "Valor Inicial", item.PisCofins.Result)
                        .AddParameter("p2", "Proporcionalidade do Desconto", discountProportion.Value)
                        .WithResultRounded(MathUtils.Round(item.PisCofins.Result - (item.PisCofins.Result * discountProportion.Value), 2), 2)
                        .Build());
                }

                // The ICMS base and ICMS shrink by the same proportion under the ICMS setting.
                // GetValueOrDefault is safe here because the condition ensures a value.
                if (parameters.ACL_ModalCalculation.TusdDiscountTaxConfiguration.HasIcms.IsYes() && discountProportion.HasValue)
                {
                    item.ICMSBaseCalc.AddStep(new StepBuilder().WithDescription(discountDesc)
                    .WithFormula("p1-(p1*p2)")
                    .AddParameter("p1", "Valor Inicial", item.ICMSBaseCalc.Result)
                    .AddParameter("p2", "Proporcionalidade do Desconto", discountProportion.GetValueOrDefault())
                        .WithResultRounded(MathUtils.Round(item.ICMSBaseCalc.Result - (item.ICMSBaseCalc.Result * discountProportion.GetValueOrDefault()), 2), 2)
                        .Build());

                    item.ICMS.AddStep(new StepBuilder().WithDescription(discountDesc)
                        .WithFormula("p1-(p1*p2)")
                        .AddParameter("p1", "Valor Inicial", item.ICMS.Result)
                        .AddParameter("p2", "Proporcionalidade do Desconto", discountProportion.GetValueOrDefault())
                        .WithResultRounded(MathUtils.Round(item.ICMS.Result - (item.ICMS.Result * discountProportion.GetValueOrDefault()), 2), 2)
                        .Build());
                }

                // Net value is rebuilt from the discounted total and the possibly reduced taxes.
                item.NetValue.AddStep(new StepBuilder().WithDescription(discountDesc)
                .WithFormula("p1 + p2 + p3")
                .AddParameter("p1", "Valor Base", item.Total.Result)
                .AddParameter("p2", "Valor PIS/Cofins", item.PisCofins.Result)
                .AddParameter("p3", "Valor ICMS", item.ICMS.Result)
                .WithResult(item.Total.Result + item.PisCofins.Result + item.ICMS.Result)
                .Build());
            }
        }

        /// <summary>
        /// Picks the real value over the forecast, and 0 when neither exists, labelling the step
        /// accordingly. Example: no real value and a forecast of 50 give an "EER Previsto" step
        /// with 50.
        /// </summary>
        static CalculationResult CalculatePremisesFinalValue(decimal? previsionValue, decimal? realValue, string itemDescription)
        {
            if (realValue.HasValue)
                return new CalculationResult(new StepBuilder().WithDescription(itemDescription + " Real ").WithResult(realValue.Value).Build());
            else if (previsionValue.HasValue)
                return new CalculationResult(new StepBuilder().WithDescription(itemDescription + " Previsto ").WithResult(previsionValue.Value).Build());
            else
                return new CalculationResult(new StepBuilder().WithDescription(itemDescription + " não definido").WithResult(0).Build());
        }

        /// <summary>
        /// Copies five results from an item, treating a null item or field as 0. Base calculations
        /// and TotalBeforeDiscount are not carried into the sums.
        /// </summary>
        static ItemCalculationResults CreateCalculateResultFromItemCalculation(ACL_ItemCalculation item)
        {
            return new ItemCalculationResults
            {
                Total = item?.Total?.Result ?? 0,
                Discount = item?.Discount?.Result ?? 0,
                PisCofins = item?.PisCofins?.Result ?? 0,
                ICMS = item?.ICMS?.Result ?? 0,
                NetValue = item?.NetValue?.Result ?? 0
            };
        }

        /// <summary>
        /// Turns a single value into a summable entry with that value as both total and net, and no
        /// taxes. invertValue negates it, so 100 becomes -100. Every caller here uses the default.
        /// </summary>
        static ItemCalculationResults CreateCalculateResultFromResult(CalculationResult result, bool invertValue = false)
        {
            return new ItemCalculationResults
            {
                Total = (result?.Result ?? 0) * (invertValue ? -1 : 1),
                Discount = 0,
                PisCofins = 0,
                ICMS = 0,
                NetValue = (result?.Result ?? 0) * (invertValue ? -1 : 1)
            };
        }

        /// <summary>
        /// Builds the distributor invoice total from the DEVEC values given in the parameters, the
        /// distribution items, connection charges, the TUSD discount adjustment and the enabled CDE
        /// items. The descriptions and itens lists must stay aligned by index.
        /// </summary>
        static void CalculateTotalForDistrbuitorInvoice(AclCostsCalculationParameters parameters, AclCostsCalculationResults results)
        {
            results.TotalDistribuitorInvoice = new ACL_ItemCalculationTotal();

            var descriptions = new List<string>();
            var itens = new List<ItemCalculationResults>();
            descriptions.Add("DEVEC (Ponta)");
            itens.Add(parameters.DevecPeak);
            descriptions.Add("DEVEC (Fora Ponta)");
            itens.Add(parameters.DevecOffPeak);
            descriptions.Add("Tusd Fio (Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDThread_Peak));
            descriptions.Add("TUSD Fio (Fora Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDThread_OffPeak));
            descriptions.Add("TUSD Encargos (Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDCharges_Peak));
            descriptions.Add("TUSD Encargos (Fora Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDCharges_OffPeak));
            descriptions.Add("TUSD Encargos APR (Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDChargesApr_Peak));
            descriptions.Add("TUSD Encargos APR (Fora Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDChargesApr_OffPeak));
            descriptions.Add("Ultrapassagem de Demanda (Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDThread_Penalities_Peak));
            descriptions.Add("Ultrapassagem de Demanda (Fora Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDThread_Penalities_OffPeak));
            descriptions.Add("Energia Reativa (Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.ReactiveEnergy_Peak));
            descriptions.Add("Energia Reativa (Fora Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.ReactiveEnergy_OffPeak));
            descriptions.Add("Demanda Reativa (Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.ReactiveDemand_Peak));
            descriptions.Add("Demanda Reativa (Fora Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.ReactiveDemand_OffPeak));
            descriptions.Add("Encargos de Conexão");
            itens.Add(CreateCalculateResultFromItemCalculation(results.ChargesConnection));
            descriptions.Add("Ajuste Desconto na TUSD");
            itens.Add(CreateCalculateResultFromResult(results.TusdDiscountAdjustment));

            // These checks use the same flags as the item methods, so disabled zeroed items are
            // left out rather than added as zero.
            if (parameters.CanCalculateCovidTariff)
            {
                descriptions.Add("CDE Covid");
                itens.Add(CreateCalculateResultFromItemCalculation(results.CovidTariff));
            }

            if (parameters.CanCalculateWaterShortageTariff)
            {
                descriptions.Add("CDE Escassez Hídrica");
                itens.Add(CreateCalculateResultFromItemCalculation(results.WaterShortageTariff));
            }

            // SumItems writes the combined result into TotalDistribuitorInvoice, pairing each
            // description with the entry at the same index.
            ItemCalculationFunctions.SumItems(results.TotalDistribuitorInvoice, descriptions.ToArray(), itens);
        }

        /// <summary>
        /// Builds the gross subtotal used when credits are deducted. When total credits are exactly
        /// zero it only stores zero results. Otherwise it sums the same list as CalculateTotal, so
        /// both lists must be changed together.
        /// </summary>
        private void CalculateSubTotal(AclCostsCalculationParameters parameters, AclCostsCalculationResults results)
        {
            results.SubTotal = new ACL_ItemCalculationTotal();
            // Zero is compared exactly. Any nonzero credit, including a negative one, leads to a
            // full sum.
            if (results.TotalCredits.Result == decimal.Zero)
            {
                results.SubTotal.Total =
                    new CalculationResult(new StepBuilder().WithDescription("Não efetuar calculo de SubTotal - Total.").WithResult(decimal.Zero).Build());
                results.SubTotal.ICMS =
                    new CalculationResult(new StepBuilder().WithDescription("Não efetuar calculo de SubTotal - ICMS.").WithResult(decimal.Zero).Build());
                results.SubTotal.PisCofins =
                    new CalculationResult(new StepBuilder().WithDescription("Não efetuar calculo de SubTotal - PisCofins.").WithResult(decimal.Zero).Build());
                results.SubTotal.Discount =
                    new CalculationResult(new StepBuilder().WithDescription("Não efetuar calculo de SubTotal - Desconto.").WithResult(decimal.Zero).Build());
                results.SubTotal.NetValue =
                    new CalculationResult(new StepBuilder().WithDescription("Não efetuar calculo de SubTotal - Final.").WithResult(decimal.Zero).Build());
            }
            else
            {
                var descriptions = new List<string>();
                var itens = new List<ItemCalculationResults>();
                descriptions.Add("Energia");
                itens.Add(parameters.AclEnergyCosts);
                descriptions.Add("Tusd Fio (Ponta)");
                itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDThread_Peak));
                descriptions.Add("TUSD Fio (Fora Ponta)");
                itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDThread_OffPeak));
                descriptions.Add("TUSD Encargos (Ponta)");
                itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDCharges_Peak));
                descriptions.Add("TUSD Encargos (Fora Ponta)");
                itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDCharges_OffPeak));
                descriptions.Add("TUSD Encargos APR (Ponta)");
                itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDChargesApr_Peak));
                descriptions.Add("TUSD Encargos APR (Fora Ponta)");
                itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDChargesApr_OffPeak));
                descriptions.Add("Ultrapassagem de Demanda (Ponta)");
                itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDThread_Penalities_Peak));
                descriptions.Add("Ultrapassagem de Demanda (Fora Ponta)");
                itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDThread_Penalities_OffPeak));
                descriptions.Add("Energia Reativa (Ponta)");
                itens.Add(CreateCalculateResultFromItemCalculation(results.ReactiveEnergy_Peak));
                descriptions.Add("Energia Reativa (Fora Ponta)");
                itens.Add(CreateCalculateResultFromItemCalculation(results.ReactiveEnergy_OffPeak));
                descriptions.Add("Demanda Reativa (Ponta)");
                itens.Add(CreateCalculateResultFromItemCalculation(results.ReactiveDemand_Peak));
                descriptions.Add("Demanda Reativa (Fora Ponta)");
                itens.Add(CreateCalculateResultFromItemCalculation(results.ReactiveDemand_OffPeak));
                descriptions.Add("Gerador");
                itens.Add(CreateCalculateResultFromItemCalculation(results.GeneratorCosts));
                descriptions.Add("Encargos de Conexão");
                itens.Add(CreateCalculateResultFromItemCalculation(results.ChargesConnection));
                descriptions.Add("Lançamentos Extras");
                itens.Add(CreateCalculateResultFromResult(results.ExtraEntries));
                descriptions.Add("EER");
                itens.Add(CreateCalculateResultFromResult(results.Eer));
                // In deduct mode ESS and settlement are listed separately. Otherwise the merged
                // value is listed, matching what CalculateAclCharges stored.
                if (parameters.RealPremises.DeductEssFromFinancialSettlement || parameters.RetailPremises?.DeductEssFromFinancialSettlement == true)
                {
                    descriptions.Add("ESS");
                    itens.Add(CreateCalculateResultFromResult(results.Ess));

                    descriptions.Add("Liq. Fin.");
                    itens.Add(CreateCalculateResultFromResult(results.FinancialSettement));
                }
                else
                {
                    descriptions.Add("ESS + Liq. Fin.");
                    itens.Add(CreateCalculateResultFromResult(results.EesWitFinancialSettement));
                }
                descriptions.Add("Repasse de Encargos");
                itens.Add(CreateCalculateResultFromResult(results.ChargeRepass));
                descriptions.Add("Ajuste Retusd");
                itens.Add(CreateCalculateResultFromResult(results.RetusdAdjustment));
                descriptions.Add("Ajuste Desconto na TUSD");
                itens.Add(CreateCalculateResultFromResult(results.TusdDiscountAdjustment));
                descriptions.Add("Contribuição Associativa");
                itens.Add(CreateCalculateResultFromResult(results.AssociativeContribution));

                if (parameters.CanCalculateCovidTariff)
                {
                    descriptions.Add("CDE Covid");
                    itens.Add(CreateCalculateResultFromItemCalculation(results.CovidTariff));
                }

                if (parameters.CanCalculateWaterShortageTariff)
                {
                    descriptions.Add("CDE Escassez Hídrica");
                    itens.Add(CreateCalculateResultFromItemCalculation(results.WaterShortageTariff));
                }

                // Adjusted taxes are added only when flagged, matching the condition under which
                // AdjustedTaxes holds real values.
                if (parameters.Taxes.AdjustedTaxes.HasAdjustedValue)
                {
                    descriptions.Add("Valor dos impostos ajustados");
                    itens.Add(CreateCalculateResultFromItemCalculation(results.AdjustedTaxes));
                }

                ItemCalculationFunctions.SumItems(results.SubTotal, descriptions.ToArray(), itens);
            }
        }

        /// <summary>
        /// Builds the net total. The total, discount, ICMS and PIS/COFINS results are copied from
        /// the subtotal, and net value is the subtotal net minus total credits. Example: 10000
        /// minus 925 gives 9075. Credits reduce only the net value, not the individual tax lines.
        /// </summary>
        private void CalculateNewTotal(AclCostsCalculationParameters parameters, AclCostsCalculationResults results)
        {
            var newTotalStepBuilder = new StepBuilder()
               .WithDescription("p1 - p2")
               .WithFormula("Total - créditos")
               .AddParameter("p1", "Total", results.SubTotal.NetValue.Result)
               .AddParameter("p2", "Total de créditos", results.TotalCredits.Result);

            var newTotalResult = new CalculationResult(newTotalStepBuilder.WithResult(results.SubTotal.NetValue.Result - results.TotalCredits.Result).Build());

            results.Total = new ACL_ItemCalculationTotal()
            {
                Total = results.SubTotal.Total.Copy(),
                Discount = results.SubTotal.Discount.Copy(),
                ICMS = results.SubTotal.ICMS.Copy(),
                PisCofins = results.SubTotal.PisCofins.Copy(),
                NetValue = newTotalResult
            };
        }

        /// <summary>
        /// Builds the grand total from energy costs given in the parameters plus every item and
        /// market charge. It uses the same entries as CalculateSubTotal, so a new item must be
        /// added to both.
        /// </summary>
        private static void CalculateTotal(AclCostsCalculationParameters parameters, AclCostsCalculationResults results)
        {
            results.Total = new ACL_ItemCalculationTotal();

            var descriptions = new List<string>();
            var itens = new List<ItemCalculationResults>();
            descriptions.Add("Energia");
            itens.Add(parameters.AclEnergyCosts);
            descriptions.Add("Tusd Fio (Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDThread_Peak));
            descriptions.Add("TUSD Fio (Fora Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDThread_OffPeak));
            descriptions.Add("TUSD Encargos (Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDCharges_Peak));
            descriptions.Add("TUSD Encargos (Fora Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDCharges_OffPeak));
            descriptions.Add("TUSD Encargos APR (Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDChargesApr_Peak));
            descriptions.Add("TUSD Encargos APR (Fora Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDChargesApr_OffPeak));
            descriptions.Add("Ultrapassagem de Demanda (Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDThread_Penalities_Peak));
            descriptions.Add("Ultrapassagem de Demanda (Fora Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.TUSDThread_Penalities_OffPeak));
            descriptions.Add("Energia Reativa (Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.ReactiveEnergy_Peak));
            descriptions.Add("Energia Reativa (Fora Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.ReactiveEnergy_OffPeak));
            descriptions.Add("Demanda Reativa (Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.ReactiveDemand_Peak));
            descriptions.Add("Demanda Reativa (Fora Ponta)");
            itens.Add(CreateCalculateResultFromItemCalculation(results.ReactiveDemand_OffPeak));
            descriptions.Add("Gerador");
            itens.Add(CreateCalculateResultFromItemCalculation(results.GeneratorCosts));
            descriptions.Add("Encargos de Conexão");
            itens.Add(CreateCalculateResultFromItemCalculation(results.ChargesConnection));
            descriptions.Add("Lançamentos Extras");
            itens.Add(CreateCalculateResultFromResult(results.ExtraEntries));
            descriptions.Add("EER");
            itens.Add(CreateCalculateResultFromResult(results.Eer));
            // Uses the same ESS deduction test as CalculateAclCharges to list either separate or
            // merged ESS and settlement results.
            if (parameters.RealPremises.DeductEssFromFinancialSettlement || parameters.RetailPremises?.DeductEssFromFinancialSettlement == true)
            {
                descriptions.Add("ESS");
                itens.Add(CreateCalculateResultFromResult(results.Ess));

                descriptions.Add("Liq. Fin.");
                itens.Add(CreateCalculateResultFromResult(results.FinancialSettement));
            }
            else
            {
                descriptions.Add("ESS + Liq. Fin.");
                itens.Add(CreateCalculateResultFromResult(results.EesWitFinancialSettement));
            }
            descriptions.Add("Repasse de Encargos");
            itens.Add(CreateCalculateResultFromResult(results.ChargeRepass));
            descriptions.Add("Ajuste Retusd");
            itens.Add(CreateCalculateResultFromResult(results.RetusdAdjustment));
            descriptions.Add("Ajuste Desconto na TUSD");
            itens.Add(CreateCalculateResultFromResult(results.TusdDiscountAdjustment));
            descriptions.Add("Contribuição Associativa");
            itens.Add(CreateCalculateResultFromResult(results.AssociativeContribution));

            if (parameters.CanCalculateCovidTariff)
            {
                descriptions.Add("CDE Covid");
                itens.Add(CreateCalculateResultFromItemCalculation(results.CovidTariff));
            }

            if (parameters.CanCalculateWaterShortageTariff)
            {
                descriptions.Add("CDE Escassez Hídrica");
                itens.Add(CreateCalculateResultFromItemCalculation(results.WaterShortageTariff));
            }

            if (parameters.Taxes.AdjustedTaxes.HasAdjustedValue)
            {
                descriptions.Add("Valor dos impostos ajustados");
                itens.Add(CreateCalculateResultFromItemCalculation(results.AdjustedTaxes));
            }

            ItemCalculationFunctions.SumItems(results.Total, descriptions.ToArray(), itens);
        }

        /// <summary>
        /// The ICMS credit needs both an industrialization percentage and the include flag. It sums
        /// ICMS from energy and 14 items, plus up to three optional ones, then takes that
        /// percentage. Example: total ICMS 1000 and 60 percent give 600, rounded to 2 places.
        /// </summary>
        public static void CalculateIcmsCredit(AclCostsCalculationParameters parameters, AclCostsCalculationResults results)
        {
            // A missing percentage or an unset flag yields a zero credit step rather than an
            // error.
            if (parameters.IndustrializationPercentage == null || !parameters.IncludeIcmsCredit.GetValueOrDefault())
            {
                results.IcmsCredit = GenerateCalculationResultWithZero("ICMS");
                return;
            }

            var valueList = new List<string>();
            var valueCalculationResultsList = new List<decimal>();

            valueList.Add("Energia - ICMS");
            valueCalculationResultsList.Add(parameters.AclEnergyCosts.ICMS);
            valueList.Add("Tusd Fio (Ponta) - ICMS");
            valueCalculationResultsList.Add(results.TUSDThread_Peak.ICMS.Result);
            valueList.Add("TUSD Fio (Fora Ponta) - ICMS");
            valueCalculationResultsList.Add(results.TUSDThread_OffPeak.ICMS.Result);
            valueList.Add("TUSD Encargos (Ponta) - ICMS");
            valueCalculationResultsList.Add(results.TUSDCharges_Peak.ICMS.Result);
            valueList.Add("TUSD Encargos (Fora Ponta) - ICMS");
            valueCalculationResultsList.Add(results.TUSDCharges_OffPeak.ICMS.Result);
            valueList.Add("TUSD Encargos APR (Ponta) - ICMS");
            valueCalculationResultsList.Add(results.TUSDChargesApr_Peak.ICMS.Result);
            valueList.Add("TUSD Encargos APR (Fora Ponta) - ICMS");
            valueCalculationResultsList.Add(results.TUSDChargesApr_OffPeak.ICMS.Result);
            valueList.Add("Ultrapassagem de Demanda (Ponta) - ICMS");
            valueCalculationResultsList.Add(results.TUSDThread_Penalities_Peak.ICMS.Result);
            valueList.Add("Ultrapassagem de Demanda (Fora Ponta) - ICMS");
            valueCalculationResultsList.Add(results.TUSDThread_Penalities_OffPeak.ICMS.Result);
            valueList.Add("Energia Reativa (Ponta) - ICMS");
            valueCalculationResultsList.Add(results.ReactiveEnergy_Peak.ICMS.Result);
            valueList.Add("Energia Reativa (Fora Ponta) - ICMS");
            valueCalculationResultsList.Add(results.ReactiveEnergy_OffPeak.ICMS.Result);
            valueList.Add("Demanda Reativa (Ponta) - ICMS");
            valueCalculationResultsList.Add(results.ReactiveDemand_Peak.ICMS.Result);
            valueList.Add("Demanda Reativa (Fora Ponta) - ICMS");
            valueCalculationResultsList.Add(results.ReactiveDemand_OffPeak.ICMS.Result);
            valueList.Add("Gerador - ICMS");
            valueCalculationResultsList.Add(results.GeneratorCosts.ICMS.Result);
            valueList.Add("Encargos de Conexão - ICMS");
            valueCalculationResultsList.Add(results.ChargesConnection.ICMS.Result);

            if (parameters.CanCalculateCovidTariff)
            {
                valueList.Add("CDE Covid - ICMS");
                valueCalculationResultsList.Add(results.CovidTariff.ICMS.Result);
            }

            if (parameters.CanCalculateWaterShortageTariff)
            {
                valueList.Add("CDE Escassez Hídrica - ICMS");
                valueCalculationResultsList.Add(results.WaterShortageTariff.ICMS.Result);
            }

            if (parameters.Taxes.AdjustedTaxes.HasAdjustedValue)
            {
                valueList.Add("Valor dos impostos ajustados - ICMS");
                valueCalculationResultsList.Add(results.AdjustedTaxes.ICMS.Result);
            }

            var sumResult = ItemCalculationFunctions.SumItems(valueList, valueCalculationResultsList);
            // The percentage alias follows the sum's parameters, so the formula names stay unique
            // whatever the number of optional entries.
            var indParamAlias = $"p{sumResult.Parameters.Count + 1}";

            results.IcmsCredit = new CalculationResult(new StepBuilder().WithDescription("Calculando crédito de ICMS")
                            .WithFormula($"( {sumResult.Formula} )/ 100 * {indParamAlias}")
                            .AddParameters(sumResult.Parameters)
                            .AddParameter(indParamAlias, "Porcentagem de industrialização", parameters.IndustrializationPercentage.Value)
                            .WithResultRounded(MathUtils.Round(sumResult.Total / 100 * parameters.IndustrializationPercentage.Value, 2), 2)
                            .Build());
        }

        /// <summary>
        /// The PIS/COFINS credit is the base divided by 100 times the fixed 9.25 factor, rounded to
        /// 2 places. Example: base 10000 gives 925. When disabled, both the base and the credit are
        /// zero steps.
        /// </summary>
        public static void CalculatePisCofinsCredit(AclCostsCalculationParameters parameters, AclCostsCalculationResults results)
        {
            if (!parameters.IncludePisCofinsCredit.GetValueOrDefault())
            {
                results.PisCofinsBaseCalcCredit = GenerateCalculationResultWithZero("PisCofins (base)");
                results.PisCofinsCredit = GenerateCalculationResultWithZero("PisCofins");
                return;
            }

            CalculatePisCofinsBase(parameters, results);

            results.PisCofinsCredit = new CalculationResult(new StepBuilder().WithDescription("Calculando crédito de PisCofins")
                .WithFormula("p1 / 100 * p2")
                .AddParameter("p1", "Total PisCofins", results.PisCofinsBaseCalcCredit.Result)
                .AddParameter("p2", "Valor do PisCofins", 9.25M)
                .WithResultRounded(MathUtils.Round(results.PisCofinsBaseCalcCredit.Result / 100 * 9.25M, 2), 2)
                .Build());
        }

        /// <summary>
        /// The base is energy net minus ICMS plus, for ten items, net minus ICMS. APR charges,
        /// generator, connection charges, CDE items and adjusted taxes are not part of it.
        /// </summary>
        public static void CalculatePisCofinsBase(AclCostsCalculationParameters parameters, AclCostsCalculationResults results)
        {
            results.PisCofinsBaseCalcCredit = new CalculationResult();
            var listBasePisCofins = new Dictionary<string, decimal>
            {
                {"Energia", parameters.AclEnergyCosts.NetValue - parameters.AclEnergyCosts.ICMS},
                {"TUSD Fio (Ponta)", GetPisCofinsValue(results.TUSDThread_Peak)},
                {"TUSD Fio (Fora Ponta)", GetPisCofinsValue(results.TUSDThread_OffPeak)},
                {"TUSD Encargos (Ponta)", GetPisCofinsValue(results.TUSDCharges_Peak)},
                {"TUSD Encargos (Fora Ponta)", GetPisCofinsValue(results.TUSDCharges_OffPeak)},
                {"Ultrapassagem de Demanda (Ponta)", GetPisCofinsValue(results.TUSDThread_Penalities_Peak)},
                {"Ultrapassagem de Demanda (Fora Ponta)", GetPisCofinsValue(results.TUSDThread_Penalities_OffPeak)},
                {"Energia Reativa (Ponta)", GetPisCofinsValue(results.ReactiveEnergy_Peak)},
                {"Energia Reativa (Fora Ponta)", GetPisCofinsValue(results.ReactiveEnergy_OffPeak)},
                {"Demanda Reativa (Ponta)", GetPisCofinsValue(results.ReactiveDemand_Peak)},
                {"Demanda Reativa (Fora Ponta)", GetPisCofinsValue(results.ReactiveDemand_OffPeak)}
            };

            decimal totalPisCofins = 0;
            var sumParameters = new List<Parameter>();
            var formulaParametersAlias = new List<string>();
            // Aliases p1 to p11 follow the dictionary's enumeration order. The keys are distinct,
            // so the initializer adds every entry.
            for (int i = 0; i < listBasePisCofins.Count; i++)
            {
                var item = listBasePisCofins.ElementAt(i);

                var key = item.Key;
                var value = item.Value;

                formulaParametersAlias.Add($"p{i + 1}");
                sumParameters.Add(new Parameter($"p{i + 1}", key, value));
                totalPisCofins += value;
            }

            results.PisCofinsBaseCalcCredit = new CalculationResult(new StepBuilder().WithDescription("Soma dos Valores")
                .WithFormula(string.Join('+', formulaParametersAlias))
                .AddParameters(sumParameters)
                .WithResult(totalPisCofins)
                .Build());
        }

        /// <summary>
        /// Total credits are zero only when both include flags are off. Otherwise the two credits
        /// are added even if one was zeroed; ICMS 600 and PIS/COFINS 925 give 1525.
        /// </summary>
        public static void CalculateTotalCredits(AclCostsCalculationParameters parameters, AclCostsCalculationResults results)
        {
            if (!parameters.IncludePisCofinsCredit.GetValueOrDefault() && !parameters.IncludeIcmsCredit.GetValueOrDefault())
            {
                results.TotalCredits = new CalculationResult(new StepBuilder().WithDescription("Não efetuar calculo de Total de crédito")
                    .WithResult(decimal.Zero)
                    .Build());
            }
            else
            {
                results.TotalCredits = new CalculationResult(new StepBuilder().WithDescription("Calculando total de crédito")
                    .WithFormula("p1 + p2")
                    .AddParameter("p1", "Total de crédito de ICMS", results.IcmsCredit.Result)
                    .AddParameter("p2", "Total de crédito de PisCofins", results.PisCofinsCredit.Result)
                    .WithResult(results.IcmsCredit.Result + results.PisCofinsCredit.Result)
                    .Build());
            }
        }

        /// <summary>
        /// Builds the zero step used when a credit is not calculated, naming the credit in its
        /// description.
        /// </summary>
        private static CalculationResult GenerateCalculationResultWithZero(string name)
        {
            return new CalculationResult(new StepBuilder().WithDescription("Não efetuar calculo de crédito de " + name)
                .WithResult(0)
                .Build());
        }

        /// <summary>
        /// Returns net value minus ICMS, with null parts counted as 0. Example: net 1150 and ICMS
        /// 150 give 1000. The item itself must not be null.
        /// </summary>
        private static decimal GetPisCofinsValue(ACL_ItemCalculation item)
        {
            return (item.NetValue?.Result ?? 0) - (item.ICMS?.Result ?? 0);
        }
    }
}
