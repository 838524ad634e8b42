/*
 * Computes, for one physical asset, the cost of its bought operations minus its ceded operations,
 * split into energy and losses. On top of that cost it works out ICMS, PisCofins, PisCofins over
 * ST, the net value, a volume-weighted TUSD discount and average prices for the bought and ceded
 * groups. Every figure is recorded as a chain of StepBuilder steps, so each CalculationResult
 * carries its own audit trail. Calculate runs the stages in a fixed order on one shared results
 * object, and later stages read the Result of items filled by earlier ones. ICMS follows one of
 * several paths chosen by tax flags, tribute substitution, DEVEC status and same-state settings.
 * The same-state path first sorts bought operations into Normal and ST contexts and then merges
 * their taxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Brirelia.ServicesCalculator.DomainService.ValueObjects.ACL;
using Brirelia.ServicesCalculator.Domain.Core.Utils;

namespace Brirelia.ServicesCalculator.DomainService.AclOperationCosts
{
    /// <summary>
    /// Holds no fields, so each Calculate call works only on its parameters and the results object
    /// it creates.
    /// </summary>
    public class AclOperationCostsCalculation : IAclOperationCostsCalculation
    {
        /// <summary>
        /// Builds fresh Energy, Losses, DevecPeak and DevecOffPeak items and runs each stage
        /// against them. Each stage mutates the same results object, so reordering the calls
        /// changes what later stages read.
        /// </summary>
        public AclOperationCostsCalculationResults Calculate(AclOperationCostsCalculationParameters parameters)
        {
            AclOperationCostsCalculationResults result = new AclOperationCostsCalculationResults()
            {
                Energy = new ItemCalculation(),
                Losses = new ItemCalculation(),
                DevecPeak = new ItemCalculation(),
                DevecOffPeak = new ItemCalculation(),
            };

            // Must run first: cost, PisCofins and the Normal ICMS split all divide by
            // Energy.Volume and Losses.Volume, which are set only here.
            DefineVolumes(parameters, result);
            CalculateTotalCost(parameters, result);
            // ICMS has to be complete before CalculatePisCofinsOverSt, which multiplies the Energy
            // and DEVEC ICMS results, and before CalculateNetValue adds it in.
            CalculateIcms(parameters, result);
            CalculatePisCofins(parameters, result);

            // Runs after CalculatePisCofins so the extra amount is appended to the regular Energy
            // PisCofins value rather than overwritten by it.
            CalculatePisCofinsOverSt(parameters, result);

            // Reads Total, PisCofins and ICMS of Energy and Losses, so it must follow the three
            // stages above.
            CalculateNetValue(parameters, result);

            // The TUSD discount and the summaries below read only parameters and write their own
            // result fields, so they do not depend on the tax stages.
            CalculateTusdDiscountBaseOnOperations(parameters, result);

            CalculateResumOfOperations(parameters, result);

            // Passed through unchanged; the ICMS paths only read this value and never write it
            // back.
            result.FinancialSettlementBaseIcms = parameters.FinancialSettlementBaseIcms;

            return result;
        }


        /// <summary>
        /// Adds PisCofins charged on the ICMS value when tribute substitution applies and the
        /// PisCofinsOverST option is Yes. DistributionPisCofinsAliquot is a percentage here and is
        /// divided by 100, while operation aliquots elsewhere are fractions. With an unfilled DEVEC
        /// the base is the two DEVEC ICMS values. Otherwise it is the Energy ICMS. In both cases
        /// the amount is added to Energy only.
        /// </summary>
        private void CalculatePisCofinsOverSt(AclOperationCostsCalculationParameters parameters, AclOperationCostsCalculationResults result)
        {
            // A manually adjusted PisCofins skips this stage, matching CalculatePisCofins, which
            // also leaves the adjusted value alone.
            if (parameters.AdjustedTaxes.HasPisCofinsAjustedValue) return;

            decimal TotalValue = 0;
            // This branch mirrors the routing in CalculateIcms that sent an unfilled DEVEC to
            // CalculateIcmsWhenDevecIsNotFilled, so DevecPeak and DevecOffPeak ICMS hold values
            // here.
            if (parameters.CalculatePisCofinsOverST.IsYes() && parameters.IcmsInformation.IsTributeSubstitution && parameters.IcmsInformation.IsDevecNeeded && !parameters.IcmsInformation.IsDevecFilled)
            {
                // Example: a peak ICMS of 2,000.00 at 9.25 gives 2,000.00 × 9.25 / 100 = 185.00.
                var totalPis_Devec_Peak = result.DevecPeak.ICMS.Result * parameters.DistributionPisCofinsAliquot / 100;
                var totalPis_Devec_OffPeak = result.DevecOffPeak.ICMS.Result * parameters.DistributionPisCofinsAliquot / 100;

                // The DEVEC items keep their own PisCofins steps for the audit trail; only the
                // summed amount reaches Energy below.
                result.DevecPeak.PisCofins.AddStep(new StepBuilder().WithDescription("Calculando Valor").WithFormula("p1*p2")
                    .AddParameter("p1", "Valor ICMS ", result.DevecPeak.ICMS.Result)
                    .AddParameter("p2", "% PisCofins", parameters.DistributionPisCofinsAliquot)
                    .WithResult(totalPis_Devec_Peak).Build());

                result.DevecOffPeak.PisCofins.AddStep(new StepBuilder().WithDescription("Calculando Valor").WithFormula("p1*p2")
                    .AddParameter("p1", "Valor ICMS ", result.DevecOffPeak.ICMS.Result)
                    .AddParameter("p2", "% PisCofins", parameters.DistributionPisCofinsAliquot)
                    .WithResult(totalPis_Devec_OffPeak).Build());


                // Peak and off-peak amounts are summed so they can be added to Energy.PisCofins in
                // a single step.
                TotalValue = totalPis_Devec_Peak + totalPis_Devec_OffPeak;

                // A zero or negative total adds no step, so Energy.PisCofins keeps its earlier
                // value.
                if (TotalValue > 0)
                {
                    result.Energy.PisCofins.AddStep(new StepBuilder()
                        .WithDescription("Incluindo PisCofins sobre ST")
                        .WithFormula("p1+p2")
                        .AddParameter("p1", "Valor Anterior", result.Energy.PisCofins.Result)
                        .AddParameter("p2", "Valor sobre ST", TotalValue)
                        .WithResult(TotalValue + result.Energy.PisCofins.Result).Build());
                }


            }
            else if (parameters.CalculatePisCofinsOverST.IsYes() && parameters.IcmsInformation.IsTributeSubstitution && ((!parameters.IcmsInformation.IsDevecNeeded) || parameters.IcmsInformation.IsDevecFilled))
            {
                // Example: Energy ICMS 39,512.20 at 9.25 gives 3,654.88, and that is added to the
                // earlier PisCofins of, say, 925.00 for 4,579.88.
                TotalValue = result.Energy.ICMS.Result * parameters.DistributionPisCofinsAliquot / 100;
                TotalValue += result.Energy.PisCofins.Result;


                // The step records the previous PisCofins as p3, so the new Result replaces it
                // with the running total and does not add it twice.
                result.Energy.PisCofins.AddStep(new StepBuilder().WithDescription("Incluindo Valor do PIsCofins Sobre ST").WithFormula("(p1*p2)+p3")
                    .AddParameter("p1", "Valor ICMS ", result.Energy.ICMS.Result)
                    .AddParameter("p2", "% PisCofins", parameters.DistributionPisCofinsAliquot)
                    .AddParameter("p3", "Valor Anterior PisCofins", result.Energy.PisCofins.Result)
                    .WithResult(TotalValue).Build());
            }

            
        }

        /// <summary>
        /// Builds the summaries for the bought group and the ceded group in two parallel passes.
        /// Each pass yields a weighted average price, the summed asset volume and a contracted
        /// volume scaled by each operation's share of its adjusted volume.
        /// </summary>
        private void CalculateResumOfOperations(AclOperationCostsCalculationParameters parameters, AclOperationCostsCalculationResults result)
        {
            decimal totalValue = 0;
            decimal sumVolume = 0;
            decimal ContractedVolume = 0;

            var totalList = parameters.BuyedOperations;

            // Iterates by index so the first operation can drop the "+p4" previous-total term from
            // its formula.
            for (int o = 0; o < totalList.Count; o++)
            {
                Operation operation = totalList[o];
                // Holds the running cost before this operation, shown as p4 when there is a
                // previous one.
                decimal last = totalValue;

                var currentAliquot = operation.PisCofinsAliquot;
                // When PisCofins is not detached from the price, the aliquot is zeroed so the full
                // contract price is used, matching CalculateTotalCostNoDetachingPisCofins.
                if (parameters.DetachPIsCofinsOnAclPrice.IsNo())
                {
                    currentAliquot = 0;
                }

                // Example: a price of 200 with an aliquot of 0.0925 gives 200 × 0.9075 = 181.50.
                var price = operation.Price * (1 - currentAliquot);

                totalValue += operation.PhysicalAssetRatedVolume * price;
                sumVolume += operation.PhysicalAssetRatedVolume;
                // The result recorded is the running cost total, not this operation's cost alone.
                result.AveragePriceBuyed.AddStep(
                    new StepBuilder()
                        .WithDescription($"Adicionando custo Da Operação {operation.Code}")
                        .WithFormula(@"(p1*p2)" + ((o > 0) ? "+p4" : ""))
                        .AddParameter("p1", "Volume atribuido ao Ativo", operation.PhysicalAssetRatedVolume)
                        .AddParameter("p2", "Preço unitário", price)
                        .AddParameterWithCondition("p4", "Custo total Anterior", last, (o > 0))
                        .WithResult(totalValue)
                    .Build());

                // AdjustedVolumeBuyed.Result is read before this step is added, so p4 is the
                // volume before this operation.
                result.AdjustedVolumeBuyed.AddStep(
                    new StepBuilder()
                        .WithDescription($"Adicionando Volume da Operação {operation.Code}")
                        .WithFormula(@"p1" + ((o > 0) ? "+p4" : ""))
                        .AddParameter("p1", "Volume atribuido ao Ativo", operation.PhysicalAssetRatedVolume)
                        .AddParameterWithCondition("p4", "volume Anterior", result.AdjustedVolumeBuyed.Result, (o > 0))
                        .WithResult(sumVolume)
                    .Build());

                // Defaults to 1 when the adjusted volume is zero or negative, so the whole
                // contracted volume is counted and a division by zero is avoided.
                decimal proportion = 1;
                if (operation.TotalAdjustedVolume > 0)
                    proportion = operation.PhysicalAssetRatedVolume / operation.TotalAdjustedVolume;
                    
                // Example: 300 of an adjusted 1,200 gives 0.25, and 0.25 × 1,000 contracted gives
                // 250.000. Each share is rounded to 3 places before it is summed.
                ContractedVolume += MathUtils.Round(proportion * operation.TotalContractedVolume,3);

                result.ContractedVolumeBuyed.AddStep(
                    new StepBuilder()
                        .WithDescription($"Calculando Proporção entre Ajustado ao Ativo vs Contratado na Operação {operation.Code}")
                        .WithFormula(@"p1/p2")
                        .AddParameter("p1", "Volume atribuido ao Ativo", operation.PhysicalAssetRatedVolume)
                        .AddParameter("p2", "Volume ajustado da Operação", operation.TotalAdjustedVolume)
                        .WithResult(proportion)
                    .Build());

                // The step result is the running contracted total across operations, while p1 × p2
                // is only this operation's share.
                result.ContractedVolumeBuyed.AddStep(
                    new StepBuilder()
                        .WithDescription($"Aplicando Proporção no Volume Contratado na Operação {operation.Code}")
                        .WithFormula(@"p1*p2")
                        .AddParameter("p1", "Proporção", proportion)
                        .AddParameter("p2", "Volume Contratado da Operação", operation.TotalContractedVolume)
                        .WithResult(ContractedVolume)
                    .Build());
            }

            // Stays 0 when there is no volume. Example: 100 at 180 plus 300 at 200 gives 78,000 /
            // 400 = 195.00.
            decimal AveragePrice = 0;
            if (sumVolume > 0)
                AveragePrice = MathUtils.Round(totalValue / sumVolume, 2);

            result.AveragePriceBuyed.AddStep(
                new StepBuilder()
                    .WithDescription($"Calculando preço médio")
                    .WithFormula(@"(p1/p2)")
                    .AddParameter("p1", "Custo Total", totalValue)
                    .AddParameter("p2", "Quantidade Total", sumVolume)
                    .WithResultRounded(AveragePrice, 2)
                .Build());



            // The accumulators are reset so the ceded pass starts from zero and repeats the bought
            // logic on CessionOperations.
            totalValue = 0;
            sumVolume = 0;
            ContractedVolume = 0;
            var cessionList = parameters.CessionOperations;

            for (int o = 0; o < cessionList.Count; o++)
            {
                var cession = cessionList[o];
                decimal last = totalValue;

                // Uses the same detach rule as the bought pass, so both averages are on the same
                // price basis.
                var currentAliquot = cession.PisCofinsAliquot;
                if (parameters.DetachPIsCofinsOnAclPrice.IsNo())
                {
                    currentAliquot = 0;
                }

                var price = cession.Price * (1 - currentAliquot);

                // Adds this cession's cost to the ceded total; nothing here is subtracted from the
                // bought figures.
                totalValue += cession.PhysicalAssetRatedVolume * price;
                sumVolume += cession.PhysicalAssetRatedVolume;

                result.AveragePriceCession.AddStep(
                    new StepBuilder()
                        .WithDescription($"Adicionando custo Da Operação {cession.Code}")
                        .WithFormula(@"(p1*p2)" + ((o > 0) ? "+p4" : ""))
                        .AddParameter("p1", "Volume atribuido ao Ativo", cession.PhysicalAssetRatedVolume)
                        .AddParameter("p2", "Preço Unitário", price)
                        .AddParameterWithCondition("p4", "Custo total Anterior", last, (o > 0))
                        .WithResult(totalValue)
                    .Build());

                // Reads AdjustedVolumeCession.Result before adding the step, so p4 is the prior
                // ceded volume.
                result.AdjustedVolumeCession.AddStep(
                    new StepBuilder()
                        .WithDescription($"Adicionando Volume da Operação {cession.Code}")
                        .WithFormula(@"p1" + ((o > 0) ? "+p4" : ""))
                        .AddParameter("p1", "Volume atribuido ao Ativo", cession.PhysicalAssetRatedVolume)
                        .AddParameterWithCondition("p4", "Custo total Anterior", result.AdjustedVolumeCession.Result, (o > 0))
                        .WithResult(sumVolume)
                    .Build());

                // The same guard as for bought operations: a non-positive adjusted volume keeps
                // the whole contracted volume.
                decimal proportion = 1;
                if (cession.TotalAdjustedVolume > 0)
                    proportion = cession.PhysicalAssetRatedVolume / cession.TotalAdjustedVolume;

                // Rounded to 3 places per cession, as in the bought pass, before it is
                // accumulated.
                ContractedVolume += MathUtils.Round(proportion * cession.TotalContractedVolume,3);

                result.ContractedVolumeCession.AddStep(
                    new StepBuilder()
                        .WithDescription($"Calculando Proporção entre Ajustado ao Ativo vs Contratado na Operação {cession.Code}")
                        .WithFormula(@"p1/p2")
                        .AddParameter("p1", "Volume atribuido ao Ativo", cession.PhysicalAssetRatedVolume)
                        .AddParameter("p2", "Volume ajustado da Operação", cession.TotalAdjustedVolume)
                        .WithResult(proportion)
                    .Build());

                result.ContractedVolumeCession.AddStep(
                    new StepBuilder()
                        .WithDescription($"Aplicando Proporção no Volume Contratado na Operação {cession.Code}")
                        .WithFormula(@"p1*p2")
                        .AddParameter("p1", "Proporção", proportion)
                        .AddParameter("p2", "Volume Contratado da Operação", cession.TotalContractedVolume)
                        .WithResult(ContractedVolume)
                    .Build());
            }

            // The ceded average is 0 when no cession has volume.
            AveragePrice = 0;
            if (sumVolume > 0)
                AveragePrice = MathUtils.Round(totalValue / sumVolume, 2);

            result.AveragePriceCession.AddStep(
                new StepBuilder()
                    .WithDescription($"Calculando preço médio")
                    .WithFormula(@"(p1/p2)")
                    .AddParameter("p1", "Custo Total", totalValue)
                    .AddParameter("p2", "Quantidade Total", sumVolume)
                    .WithResultRounded(AveragePrice, 2)
                .Build());
        }

        /// <summary>
        /// Computes a volume-weighted average TUSD discount. Bought volume is weighted by its own
        /// discount. Each ceded volume is then removed at the discount of the bought operation it
        /// came from, matched by Id and Sequence.
        /// </summary>
        private void CalculateTusdDiscountBaseOnOperations(AclOperationCostsCalculationParameters parameters, AclOperationCostsCalculationResults result)
        {
            // Replaces any earlier result so the steps start empty and Result begins from its
            // initial value.
            result.TusdDiscountCalculated = new CalculationResult();
            decimal totalValue = 0;
            decimal totalVolume = 0;

            for (int o = 0; o < parameters.BuyedOperations.Count; o++)
            {
                Operation operation = parameters.BuyedOperations[o];
                // The previous running total is read from the result so the step can show it as
                // p4.
                decimal last = result.TusdDiscountCalculated.Result;

                // Accumulates volume × discount so that dividing by the volume at the end gives
                // the weighted average.
                totalValue += operation.PhysicalAssetRatedVolume * operation.TusdDiscountPercentage;
                totalVolume += operation.PhysicalAssetRatedVolume;

                result.TusdDiscountCalculated.AddStep(
                    new StepBuilder()
                        .WithDescription($"Adicionando Desconto da Tusd da operação {operation.Code}")
                        .WithFormula(((o > 0) ? "p4+" : "") + @"(p1*p2)")
                        .AddParameter("p1", "Volume atribuido ao Ativo", operation.PhysicalAssetRatedVolume)
                        .AddParameter("p2", "Desconto na TUSD", operation.TusdDiscountPercentage)
                        .AddParameterWithCondition("p4", "Custo total Anterior", last, (o > 0))
                        .WithResult(totalValue)
                    .Build());
            }

            foreach (var cession in parameters.CessionOperations)
            {
                // FirstOrDefault takes the first bought operation with the same Id and Sequence. A
                // cession with no match changes neither the value nor the volume.
                var original = parameters.BuyedOperations.FirstOrDefault(x => x.Id == cession.MainOperationId &&
                                                                              x.Sequence == cession.MainOperationSequence);

                if (original != null)
                {
                    decimal last = result.TusdDiscountCalculated.Result;

                    // Uses the original operation's discount, not a discount on the cession, so
                    // ceding reverses exactly what that operation contributed.
                    totalValue -= cession.PhysicalAssetRatedVolume * original.TusdDiscountPercentage;
                    totalVolume -= cession.PhysicalAssetRatedVolume;

                    result.TusdDiscountCalculated.AddStep(
                    new StepBuilder()
                        .WithDescription($"Removento Desconto da Tusd da Cessão {cession.Code}")
                        .WithFormula(@"p4-(p1*p2)")
                        .AddParameter("p1", "Volume atribuido ao Ativo", cession.PhysicalAssetRatedVolume)
                        .AddParameter("p2", "Desconto na TUSD", original.TusdDiscountPercentage)
                        .AddParameter("p4", "Custo total Anterior", last)
                        .WithResult(totalValue)
                    .Build());
                }
            }

            // Zero net volume, including bought volume fully cancelled by cessions, ends with a
            // single zero step and avoids dividing by zero.
            if (totalVolume == 0)
            {
                result.TusdDiscountCalculated.AddStep(
                   new StepBuilder()
                       .WithDescription($"Nenhum volume atribuido a este ativo.")
                       .WithResult(0)
                   .Build());
                return;
            }

            // Example: 500 at 50 plus 500 at 100 gives 75,000 / 1,000 = 75.00. Ceding 200 from the
            // first gives (75,000 − 10,000) / 800 = 81.25.
            result.TusdDiscountCalculated.AddStep(
                    new StepBuilder()
                        .WithDescription($"Calculando Média Pon")
                        .WithFormula(@"(p1/p2)")
                        .AddParameter("p1", "Volume atribuido ao Ativo", totalValue)
                        .AddParameter("p2", "Desconto na TUSD", totalVolume)
                        .WithResultRounded(MathUtils.Round(totalValue / totalVolume, 2), 2)
                    .Build());
        }

        /// <summary>
        /// Net value is base cost plus PisCofins plus ICMS for each of Energy and Losses, and it
        /// replaces any earlier NetValue with one step. Example: 10,000.00 + 925.00 + 2,000.00 =
        /// 12,925.00.
        /// </summary>
        private void CalculateNetValue(AclOperationCostsCalculationParameters parameters, AclOperationCostsCalculationResults result)
        {
            result.Energy.NetValue = new CalculationResult(
                    new StepBuilder()
                     .WithDescription("Calculando valor final")
                     .WithFormula("p1 + p2 + p3")
                     .AddParameter("p1", "Valor Base", result.Energy.Total.Result)
                     .AddParameter("p2", "valor PisCofins", result.Energy.PisCofins.Result)
                     .AddParameter("p3", "Valor ICMS", result.Energy.ICMS.Result)
                     .WithResult(result.Energy.Total.Result + result.Energy.PisCofins.Result + result.Energy.ICMS.Result)
                    .Build()
                );

            result.Losses.NetValue = new CalculationResult(
                    new StepBuilder()
                     .WithDescription("Calculando valor final (PisCofins não destacado do preço da Energia)")
                     .WithFormula("p1 + p2 + p3")
                     .AddParameter("p1", "Valor Base", result.Losses.Total.Result)
                     .AddParameter("p2", "valor PisCofins", result.Losses.PisCofins.Result)
                     .AddParameter("p3", "Valor ICMS", result.Losses.ICMS.Result)
                     .WithResult(result.Losses.Total.Result + result.Losses.PisCofins.Result + result.Losses.ICMS.Result)
                    .Build()
                );
        }

        /// <summary>
        /// The negotiated volume is bought asset volume minus ceded asset volume. Energy gets that
        /// minus losses, and Losses gets the losses input as given. The Energy step lists every
        /// volume with its own parameter name, so the formula text matches the parameter list.
        /// </summary>
        public void DefineVolumes(AclOperationCostsCalculationParameters parameters, AclOperationCostsCalculationResults result)
        {
            decimal total = 0;
            string formula = "";

            List<Parameter> parameterList = new List<Parameter>();

            // Each volume takes its own parameter name in the formula and the list.
            int pc_number = 0;

            // Bought operations are added with " + " between them; the separator is written only
            // after the first.
            for (int o = 0; o < parameters.BuyedOperations.Count; o++)
            {
                if(o > 0) formula += " + ";
                var operation = parameters.BuyedOperations[o];
            
                total += operation.PhysicalAssetRatedVolume;

                // The names run p01, p11, p21 and so on. Example: two bought operations and one
                // cession give "p01 + p11 - p21".
                formula += $"p{pc_number}1";
                parameterList.Add(new Parameter($"p{pc_number}1", $"Volume operação {operation.Code}", operation.PhysicalAssetRatedVolume));
                pc_number++;

            }

            for (int o = 0; o < parameters.CessionOperations.Count; o++)
            {
                // Every cession is preceded by " - ". With no bought operations the formula text
                // therefore begins with the minus sign.
                formula += " - ";

                var cession = parameters.CessionOperations[o];
          
                total -= cession.PhysicalAssetRatedVolume;

                formula += $"p{pc_number}1";
                parameterList.Add(new Parameter($"p{pc_number}1", $"Volume cedido na operação {cession.Code}", cession.PhysicalAssetRatedVolume));
                pc_number++;
            }

            // Losses volume is taken straight from parameters, with no formula or parameters.
            result.Losses.Volume.AddStep(
                 new StepBuilder()
                 .WithDescription("Volume Perdas")
                 .WithResult(parameters.Losses)
                 .Build()
                );

            // The first Energy step records the negotiated volume before losses.
            result.Energy.Volume.AddStep(
                 new StepBuilder()
                 .WithDescription("Volume de Energia Negociado")
                 .WithFormula(formula)
                 .AddParameters(parameterList)
                 .WithResult(total)
                 .Build()
                );
            // Example: bought 1,000, ceded 200 and losses 30 give 800 negotiated and 770 for
            // energy. Energy plus Losses adds back to 800, the total later stages split by.
            result.Energy.Volume.AddStep(
                 new StepBuilder()
                 .WithDescription("Retirando volume associado a perdas")
                 .WithFormula("p1-p2")
                 .AddParameter("p1", "Volume negociado", total)
                 .AddParameter("p2", "Volume de Perdas", parameters.Losses)
                 .WithResult(total - parameters.Losses)
                 .Build()
                );
        }

        /// <summary>
        /// Computes the base cost once across all operations, then gives Energy and Losses shares
        /// in proportion to their volumes. The detach setting picks whether the price used is net
        /// of PisCofins.
        /// </summary>
        public void CalculateTotalCost(AclOperationCostsCalculationParameters parameters, AclOperationCostsCalculationResults result)
        {
            CalculationResult calculationTotal;
            if (parameters.DetachPIsCofinsOnAclPrice.IsNo())
                calculationTotal = CalculateTotalCostNoDetachingPisCofins(parameters);
            else
                calculationTotal = CalculateTotalCostDetachingPisCofins(parameters);


            // Energy volume plus Losses volume equals the negotiated volume set in DefineVolumes.
            // Example: 770 + 30 = 800.
            decimal Total = result.Energy.Volume.Result + result.Losses.Volume.Result;
            // Each DoProportion call copies the whole cost trail into the target and then appends
            // the proportion and share steps.
            DoProportion(result.Energy.Total, calculationTotal, result.Energy.Volume.Result, Total);
            DoProportion(result.Losses.Total, calculationTotal, result.Losses.Volume.Result, Total);
        }

        /// <summary>
        /// Checks in order: tax disabled, then manual value, then no-detach mode, and each of these
        /// writes zero results with a reason. Otherwise the PisCofins part of the price is split by
        /// volume like the base cost. In no-detach mode the PisCofins stays inside the full price
        /// used for the base cost, so no separate amount is added.
        /// </summary>
        public void CalculatePisCofins(AclOperationCostsCalculationParameters parameters, AclOperationCostsCalculationResults result)
        {
            if (!parameters.AclEnergyTaxConfiguration.HasPisCofins.IsYes())
            {
                PiscofinsNotActivated(result, "PisCofins desativado");
            }
            else if (parameters.AdjustedTaxes.HasPisCofinsAjustedValue)
            {
                PiscofinsNotActivated(result, "PisCofins definido manualmente");
            }
            else if (parameters.DetachPIsCofinsOnAclPrice.IsNo())
            {
                PiscofinsNotActivated(result, "Modalidade de Cálculo - Definido para NÃO Destacar PisCofins");
            }
            else
            {
                // This is the complement of CalculateTotalCostDetachingPisCofins, since both work
                // from the same volumes, prices and aliquots.
                CalculationResult calculationPisCofinsTotalValue = CalculatePisCofinsTotalValue(parameters);
                // The same Energy plus Losses total as CalculateTotalCost, so both taxes are split
                // on the same basis.
                decimal Total = result.Energy.Volume.Result + result.Losses.Volume.Result;
                DoProportion(result.Energy.PisCofins, calculationPisCofinsTotalValue, result.Energy.Volume.Result, Total);
                DoProportion(result.Losses.PisCofins, calculationPisCofinsTotalValue, result.Losses.Volume.Result, Total);

            }

        }

        /// <summary>
        /// Routes ICMS to one path. A disabled tax or a manual value gives zero. Without same-state
        /// calculation, ST picks a DEVEC path or the average-price ST path, and non-ST uses the
        /// cost gross-up. With same-state calculation, only ST that needs DEVEC keeps the DEVEC
        /// paths; everything else goes through the Normal/ST context computation.
        /// </summary>
        public void CalculateIcms(AclOperationCostsCalculationParameters parameters, AclOperationCostsCalculationResults result)
        {
            if (!parameters.AclEnergyTaxConfiguration.HasIcms.IsYes())
            {
                DoNotCalculateIcms(result, "ICMS desativado");
            }
            else if (parameters.AdjustedTaxes.HasIcmsAdjustedValue)
            {
                DoNotCalculateIcms(result, "ICMS ajustado manualmente");
            }
            else
            {
                // The classic paths apply a single state aliquot from IcmsInformation to every
                // operation.
                if (!parameters.EnableSameStateIcmsCalculation) 
                {
                    if (parameters.IcmsInformation.IsTributeSubstitution)
                    {
                        // An unfilled DEVEC prices consumption at the regulated fares; otherwise
                        // the average purchase price is used.
                        if (parameters.IcmsInformation.IsDevecNeeded && !parameters.IcmsInformation.IsDevecFilled)
                        {
                            CalculateIcmsWhenDevecIsNotFilled(parameters, result);
                        }
                        else
                            CalculateIcmsWhenIsTributeSubstituion_WithNoDevecOrDevecFilled(parameters, result);
                    }
                    else
                    {

                        // Non-ST energy is grossed up on its acquisition cost and split between
                        // Energy and Losses by volume.
                        CalculateIcmsWhenIsNotTributeSubstituion(parameters, result);
                    }
                }
                else
                {
                    // Under same-state calculation, ST without DEVEC is not sent to the ST average
                    // path; it falls through to the context computation below.
                    if (parameters.IcmsInformation.IsTributeSubstitution && parameters.IcmsInformation.IsDevecNeeded)
                    {
                        // A filled DEVEC goes to the average-price ST path, which then prices each
                        // period from the purchase cost.
                        if (parameters.IcmsInformation.IsDevecNeeded && !parameters.IcmsInformation.IsDevecFilled)
                        {
                            CalculateIcmsWhenDevecIsNotFilled(parameters, result);
                        }
                        else
                            CalculateIcmsWhenIsTributeSubstituion_WithNoDevecOrDevecFilled(parameters, result);
                    }
                    else
                    {
                        // Each bought operation is classified as Normal or ST, per operation, by
                        // state and settings.
                        CalculateIcmsWhenIsNotTributeSubstituion_WithConsumptionAndIcmsSameState(parameters, result);
                    }
                }
            }
        }

        /// <summary>
        /// With PisCofins detached, each operation costs volume × price × (1 − aliquot), rounded to
        /// 2 places before it is added. Cessions are subtracted the same way using their own price
        /// and aliquot.
        /// </summary>
        public CalculationResult CalculateTotalCostDetachingPisCofins(AclOperationCostsCalculationParameters parameters)
        {
            CalculationResult result = new CalculationResult();
            decimal total = 0;
            for (int o = 0; o < parameters.BuyedOperations.Count; o++)
            {
                Operation operation = parameters.BuyedOperations[o];
                decimal last = total;
                // Example: 100 × 200 × (1 − 0.0925) = 18,150.00.
                total += MathUtils.Round(operation.PhysicalAssetRatedVolume * (operation.Price * (1 - operation.PisCofinsAliquot)), 2);
                result.AddStep(
                    new StepBuilder()
                        .WithDescription($"Adicionando custo base da operação {operation.Code}")
                        .WithFormula(@"(p1*(p2*(1-p3)))" + ((o > 0) ? "+p4" : ""))
                        .AddParameter("p1", "Volume atribuido ao Ativo", operation.PhysicalAssetRatedVolume)
                        .AddParameter("p2", "Preço do Contrato", operation.Price)
                        .AddParameter("p3", "% PisCofins", operation.PisCofinsAliquot)
                        .AddParameterWithCondition("p4", "Custo total Anterior", last, (o > 0))
                        .WithResultRounded(total, 2)
                    .Build());
            }

            for (int o = 0; o < parameters.CessionOperations.Count; o++)
            {
              
                var cession = parameters.CessionOperations[o];
                decimal last = total;
                // Rounded per cession like the additions, so totals agree with the cent values
                // shown in each step.
                total -= MathUtils.Round(cession.PhysicalAssetRatedVolume * (cession.Price * (1 - cession.PisCofinsAliquot)),2);
                result.AddStep(
                    new StepBuilder()
                        .WithDescription($"Removendo custo base da Cessão {cession.Code}")
                        .WithFormula(@"p4-(p1*(p2*(1-p3)))")
                        .AddParameter("p1", "Volume atribuido ao Ativo", cession.PhysicalAssetRatedVolume)
                        .AddParameter("p2", "Preço do Contrato", cession.Price)
                        .AddParameter("p3", "% PisCofins", cession.PisCofinsAliquot)
                        .AddParameter("p4", "Custo total Anterior", last)
                        .WithResultRounded(total, 2)
                    .Build());
            }

            return result;
        }

        /// <summary>
        /// Without detaching, the full contract price is used with no per-operation rounding, so
        /// PisCofins stays inside the cost.
        /// </summary>
        public CalculationResult CalculateTotalCostNoDetachingPisCofins(AclOperationCostsCalculationParameters parameters)
        {
            CalculationResult result = new CalculationResult();
            decimal total = 0;
            for (int o = 0; o < parameters.BuyedOperations.Count; o++)
            {
                Operation operation = parameters.BuyedOperations[o];
                decimal last = total;
                // Example: 100 × 200 = 20,000, added unrounded.
                total += operation.PhysicalAssetRatedVolume * (operation.Price);
                result.AddStep(
                    new StepBuilder()
                        .WithDescription($"Adicionando custo base da operação {operation.Code}")
                        .WithFormula(@"(p1*p2)" + ((o > 0) ? "+p3" : ""))
                        .AddParameter("p1", "Volume atribuido ao Ativo", operation.PhysicalAssetRatedVolume)
                        .AddParameter("p2", "Preço do Contrato", operation.Price)
                        .AddParameterWithCondition("p3", "Custo total Anterior", last, (o > 0))
                        .WithResult(total)
                    .Build());
            }

            for (int o = 0; o < parameters.CessionOperations.Count; o++)
            {
                var cession = parameters.CessionOperations[o];
                decimal last = total;
                // A cession removes its volume × its own price from the running total.
                total -= cession.PhysicalAssetRatedVolume * (cession.Price);
                result.AddStep(
                    new StepBuilder()
                        .WithDescription($"Removendo custo base da Cessão {cession.Code}")
                        .WithFormula(@"p3-(p1*p2)")
                        .AddParameter("p1", "Volume atribuido ao Ativo", cession.PhysicalAssetRatedVolume)
                        .AddParameter("p2", "Preço do Contrato", cession.Price)
                        .AddParameter("p3", "Custo total Anterior", last)
                        .WithResult(total)
                    .Build());
            }

            return result;
        }
        
        /// <summary>
        /// Computes the PisCofins contained in the prices as volume × price × aliquot, unrounded.
        /// Cessions are subtracted at their own rates. Example: 100 × 200 × 0.0925 = 1,850.
        /// </summary>
        public CalculationResult CalculatePisCofinsTotalValue(AclOperationCostsCalculationParameters parameters)
        {
            CalculationResult result = new CalculationResult();
            decimal total = 0;
            for (int o = 0; o < parameters.BuyedOperations.Count; o++)
            {
                Operation operation = parameters.BuyedOperations[o];
                decimal last = total;
                // Together with the detached base cost, this adds back to volume × price apart
                // from the per-operation rounding of that cost.
                total += operation.PhysicalAssetRatedVolume * operation.Price * operation.PisCofinsAliquot;
                result.AddStep(
                    new StepBuilder()
                        .WithDescription($"Adicionando custo base da operação {operation.Code}")
                        .WithFormula(@"(p1*p2*p3)" + ((o > 0) ? "+p4" : ""))
                        .AddParameter("p1", "Volume atribuido ao Ativo", operation.PhysicalAssetRatedVolume)
                        .AddParameter("p2", "Preço do Contrato", operation.Price)
                        .AddParameter("p3", "% PisCofins", operation.PisCofinsAliquot)
                        .AddParameterWithCondition("p4", "Custo total Anterior", last, (o > 0))
                        .WithResult(total)
                    .Build());
            }

            for (int o = 0; o < parameters.CessionOperations.Count; o++)
            {
                var cession = parameters.CessionOperations[o];
                decimal last = total;
                total -= cession.PhysicalAssetRatedVolume * cession.Price * cession.PisCofinsAliquot;
                result.AddStep(
                    new StepBuilder()
                        .WithDescription($"Removendo custo base da Cessão {cession.Code}")
                        .WithFormula(@"p4-(p1*p2*p3)")
                        .AddParameter("p1", "Volume atribuido ao Ativo", cession.PhysicalAssetRatedVolume)
                        .AddParameter("p2", "Preço do Contrato", cession.Price)
                        .AddParameter("p3", "% PisCofins", cession.PisCofinsAliquot)
                        .AddParameter("p4", "Custo total Anterior", last)
                        .WithResult(total)
                    .Build());
            }

            return result;
        }

        /// <summary>
        /// For a DEVEC that is not filled, peak and off-peak ICMS are each grossed up from
        /// consumption × regulated fare. Energy ICMS is their sum, and Losses get zero ICMS.
        /// </summary>
        public void CalculateIcmsWhenDevecIsNotFilled(AclOperationCostsCalculationParameters parameters, AclOperationCostsCalculationResults result)
        {
            // Also replaces each period's Volume with its consumed amount.
            CalculateDevecItem(parameters, result.DevecPeak, parameters.EnergyConsumed_Peak, parameters.EnergyFare_Peak);
            CalculateDevecItem(parameters, result.DevecOffPeak, parameters.EnergyConsumed_OffPeak, parameters.EnergyFare_OffPeak);

            result.Energy.ICMS.AddStep(
                new StepBuilder()
                .WithDescription("Valor Do ICMS - DEVEC Total")
                .WithFormula("p1+p2")
                .AddParameter("p1", "Valor ICMS DEVEC Ponta (não preenchida)", result.DevecPeak.ICMS.Result)
                .AddParameter("p2", "Valor ICMS DEVEC Fora Ponta (não preenchida)", result.DevecOffPeak.ICMS.Result)
                .WithResult(result.DevecPeak.ICMS.Result + result.DevecOffPeak.ICMS.Result).Build());

            // The zero step is appended to whatever Losses.ICMS already holds.
            result.Losses.ICMS.AddStep(
                new StepBuilder()
                .WithDescription("Não é calculado ICMS para Perdas, quando é utilizado DEVEC")
                .WithResult(0)
                .Build());
        }

        /// <summary>
        /// Replaces the item's Volume with a single step holding the amount, then appends the ICMS
        /// steps. Any steps the caller copied into item ICMS beforehand are kept in front.
        /// </summary>
        public void CalculateDevecItem(AclOperationCostsCalculationParameters parameters, ItemCalculation itemresult, decimal ammount, decimal fare)
        {
            itemresult.Volume = new CalculationResult(
                    new StepBuilder()
                    .WithResult(ammount)
                    .Build()
                );

            CalculateIcmsValue(parameters, itemresult, ammount, fare);
        }


        /// <summary>
        /// Grosses up consumption × fare by the aliquot and takes the tax from that base: ICMS =
        /// total / (1 − a) × a, rounded to 2. Example: 10,000 at 0.18 gives a base of 12,195.12…
        /// and ICMS of 2,195.12.
        /// </summary>
        private static void CalculateIcmsValue(AclOperationCostsCalculationParameters parameters, ItemCalculation itemresult, decimal ammount, decimal fare)
        {
            var total = ammount * fare;

            itemresult.ICMS.AddStep(
                    new StepBuilder()
                    .WithDescription("Calculando Valor Total")
                    .WithFormula("(p1*p2)")
                    .AddParameter("p1", "Consumo", ammount)
                    .AddParameter("p2", "Tarifa ", fare)
                    .WithResult(total)
                    .Build());

            // The aliquot is a fraction below 1, so 1 − a stays positive.
            var baseCalc = (total) / (1 - parameters.IcmsInformation.Aliquot);

            // Both p2 entries carry the same IcmsInformation.Aliquot. The opposite conditions make
            // only one appear, labelled by whether the company has its own aliquot.
            itemresult.ICMS.AddStep(
                new StepBuilder()
                .WithDescription("Base de Cálculo")
                .WithFormula("p1/(1-p2)")
                .AddParameter("p1", "Valor Total", total)
                .AddParameterWithCondition("p2", "% especifica da empresa", parameters.IcmsInformation.Aliquot, parameters.CompanyInformation.Aliquot.HasValue)
                .AddParameterWithCondition("p2", "% do Estado", parameters.IcmsInformation.Aliquot, !parameters.CompanyInformation.Aliquot.HasValue)
                .WithResult(baseCalc)
                .Build());

            // The value is rounded to cents only here; the base stays unrounded.
            var icms = MathUtils.Round(baseCalc * parameters.IcmsInformation.Aliquot, 2);

            itemresult.ICMS.AddStep(new StepBuilder()
                .WithDescription("Valor Do Imposto")
                .WithFormula("p1*p2")
                .AddParameter("p1", "Base de Cálculo", baseCalc)
                .AddParameterWithCondition("p2", "% especifica da empresa", parameters.IcmsInformation.Aliquot, parameters.CompanyInformation.Aliquot.HasValue)
                .AddParameterWithCondition("p2", "% do Estado", parameters.IcmsInformation.Aliquot, !parameters.CompanyInformation.Aliquot.HasValue)
                .WithResultRounded(icms, 2)
                .Build());
        }

        /// <summary>
        /// The same gross-up as the other overload, but step labels carry the context name and an
        /// ICMS computed earlier can be added on top. The context path passes the regular ICMS
        /// already in Energy so the final step holds regular plus ST.
        /// </summary>
        private static void CalculateIcmsValue(IcmsCalculationContext context, AclOperationCostsCalculationParameters parameters, ItemCalculation itemresult, decimal ammount, decimal fare, decimal nonStICMS)
        {
            var total = ammount * fare;

            itemresult.ICMS.AddStep(
                    context.CreateStepBuilder("Calculando Valor Total")
                    .WithFormula("(p1*p2)")
                    .AddParameter("p1", "Consumo", ammount)
                    .AddParameter("p2", "Tarifa ", fare)
                    .WithResult(total)
                    .Build());

            var baseCalc = (total) / (1 - parameters.IcmsInformation.Aliquot);

            itemresult.ICMS.AddStep(
                context.CreateStepBuilder("Base de Cálculo")
                .WithFormula("p1/(1-p2)")
                .AddParameter("p1", "Valor Total", total)
                .AddParameterWithCondition("p2", "% especifica da empresa", parameters.IcmsInformation.Aliquot, parameters.CompanyInformation.Aliquot.HasValue)
                .AddParameterWithCondition("p2", "% do Estado", parameters.IcmsInformation.Aliquot, !parameters.CompanyInformation.Aliquot.HasValue)
                .WithResult(baseCalc)
                .Build());

            var icms = MathUtils.Round(baseCalc * parameters.IcmsInformation.Aliquot, 2);

            itemresult.ICMS.AddStep(context.CreateStepBuilder("Valor Do Imposto")
                .WithFormula("p1*p2")
                .AddParameter("p1", "Base de Cálculo", baseCalc)
                .AddParameterWithCondition("p2", "% especifica da empresa", parameters.IcmsInformation.Aliquot, parameters.CompanyInformation.Aliquot.HasValue)
                .AddParameterWithCondition("p2", "% do Estado", parameters.IcmsInformation.Aliquot, !parameters.CompanyInformation.Aliquot.HasValue)
                .WithResultRounded(icms, 2)
                .Build());

            // When it is zero no sum step is added, and the result stays the rounded ST ICMS.
            // Example: 2,195.12 + 500.00 = 2,695.12.
            if (nonStICMS != 0)
            {
                itemresult.ICMS.AddStep(
                    new StepBuilder()
                        .WithDescription($"Somando ICMS intraestadual")
                        .WithFormula("p1+p2")
                        .AddParameter("p1", "ICMS ST", icms)
                        .AddParameter("p2", "ICMS Intraestadual", nonStICMS)
                        .WithResultRounded(icms + nonStICMS, 2)
                    .Build());
            }
        }

        /// <summary>
        /// ST path without DEVEC or with a filled DEVEC. It sums purchase cost, removes cessions,
        /// then derives an average price from a divisor chosen by IcmsStCalculationType. That price
        /// is grossed up over consumption, either per DEVEC period or for Energy as a whole. Losses
        /// always get zero ICMS here.
        /// </summary>
        public void CalculateIcmsWhenIsTributeSubstituion_WithNoDevecOrDevecFilled(AclOperationCostsCalculationParameters parameters, AclOperationCostsCalculationResults result)
        {
            decimal totalCost = 0;
            decimal totalVolume = 0;

            // The Losses zero step is written before any early return, so Losses has it even when
            // there is no volume.
            result.Losses.ICMS.AddStep(
                    new StepBuilder()
                    .WithDescription($"ICMS ST")
                    .WithResult(0)
                .Build());

            // A local trail of the shared steps, later copied into each ICMS target so each gets
            // the full history.
            var calculationResult = new CalculationResult();

            for (int o = 0; o < parameters.BuyedOperations.Count; o++)
            {
                Operation operation = parameters.BuyedOperations[o];
                decimal lastCost = totalCost;

                var price = operation.Price;
                // Unless the ICMS base includes PisCofins, the price is taken net of the
                // operation's PisCofins aliquot. Example: 200 at 0.0925 gives 181.50.
                if (!parameters.IcmsBaseIncludesPisCofins.IsYes())
                {
                    price = price * (1 - operation.PisCofinsAliquot);
                }

                totalCost += operation.PhysicalAssetRatedVolume * price;
                totalVolume += operation.PhysicalAssetRatedVolume;

                calculationResult.AddStep(
                new StepBuilder()
                    .WithDescription($"Adicionando custo da operação {operation.Code}")
                    .WithFormula(@"p1*p2" + ((o > 0) ? "+p4" : ""))
                    .AddParameter("p1", "Volume atribuido ao Ativo", operation.PhysicalAssetRatedVolume)
                    .AddParameter("p2", "Preço do Contrato", price)
                    .AddParameterWithCondition("p4", "Custo total Anterior", lastCost, (o > 0))
                    .WithResult(totalCost)
                .Build());
            }

            // With no bought volume the zero step goes only into the local trail, and the method
            // returns without setting Energy or DEVEC ICMS.
            if (totalVolume == 0)
            {
                calculationResult.AddStep(
                  new StepBuilder()
                      .WithDescription($"Nenhum volume atribuido a este ativo.")
                      .WithResult(0)
                  .Build());

                return;
            }

            decimal avgPrice;

            decimal subtractionVolume, subtractionCost;

            // Cessions come off either at the price of their originating operation or at the
            // pre-cession average. The average is safe to take because totalVolume is non-zero
            // past the guard.
            if (parameters.IcmsCessionType.IsICMSCessionUsingMainOperation())
            {
                (subtractionVolume, subtractionCost) = SubtractIcmsForCession_UsingOriginalPrice(parameters, calculationResult);
            }
            else
            {
                (subtractionVolume, subtractionCost) = SubtractIcmsForCession_UsingAveragePrice(parameters, calculationResult, totalCost / totalVolume);
            }

            // The returned figures reduce cost and volume; the subtract methods themselves have
            // already written the matching steps into the trail.
            totalVolume -= subtractionVolume;
            totalCost -= subtractionCost;

            avgPrice = 0;

            {
                // Total consumption is peak plus off-peak; it is the amount later taxed.
                var consumption = parameters.EnergyConsumed_Peak + parameters.EnergyConsumed_OffPeak;

                // The settlement base counts only when enabled, present and negative, and its
                // absolute value is then treated as extra cost.
                bool isUsingFinancialSettlementBaseIcms = parameters.EnableFinancialSettlementBaseIcmsCalculation &&
                                                          parameters.FinancialSettlementBaseIcms.HasValue &&
                                                          parameters.FinancialSettlementBaseIcms < 0;

                if (parameters.IcmsInformation.IsDevecNeeded && isUsingFinancialSettlementBaseIcms)
                {
                    // Splits the settlement amount by peak's share of consumption. Example: 1,000
                    // with peak 400 of 1,000 gives 400 to peak and 600 to off-peak.
                    var items = DoProportion(Math.Abs(parameters.FinancialSettlementBaseIcms.Value), parameters.EnergyConsumed_Peak, consumption);

                    // Each period gets a copy of the trail ending in a step whose Result is its
                    // own average price, including its settlement share. That Result is read as
                    // the fare further down.
                    result.DevecPeak.ICMS = CalculateFilledDevecWithFinancialSettlementBaseIcmsIncluded(calculationResult, parameters, totalVolume, consumption, totalCost, items.Peak);
                    result.DevecOffPeak.ICMS = CalculateFilledDevecWithFinancialSettlementBaseIcmsIncluded(calculationResult, parameters, totalVolume, consumption, totalCost, items.OffPeak);
                }

                // Divides by the larger of net bought volume and consumption. Example: a cost of
                // 180,000 over 1,000 bought and 900 consumed gives 180; with 1,200 consumed it
                // gives 150.
                if (parameters.IcmsStCalculationType.IsIcmsStCalclatinOverContractedEnergyIfGreaterThanConsumed())
                {
                    decimal volumeReferenceForPriceCalc;

                    if (totalVolume > consumption)
                    {
                        avgPrice = (totalVolume == 0 ? 0 : totalCost / totalVolume);
                        volumeReferenceForPriceCalc = totalVolume;
                    }
                    else
                    {
                        avgPrice = (consumption == 0 ? 0 : totalCost / consumption);
                        volumeReferenceForPriceCalc = consumption;
                    }

                    calculationResult.AddStep(
                        new StepBuilder()
                            .WithDescription($"Calculando o preço Médio da Energia")
                            .WithFormula("p1/p2")
                            .AddParameter("p1", "Custo Total", totalCost)
                            .AddParameter("p2", $"Volume", volumeReferenceForPriceCalc)
                            .WithResult(avgPrice)
                        .Build());
                }
                else if (parameters.IcmsStCalculationType.IsIcmsStCalclatinOverConsume() && consumption > 0)
                {
                    // Used only when consumption is positive; zero consumption falls through to
                    // the volume-based average below.
                    avgPrice = totalCost / consumption;

                    calculationResult.AddStep(
                        new StepBuilder()
                            .WithDescription($"Calculando o preço Médio da Energia")
                            .WithFormula("p1/p2")
                            .AddParameter("p1", "Custo Total", totalCost)
                            .AddParameter("p2", $"Volume", consumption)
                            .WithResult(avgPrice)
                        .Build());
                }
                else
                {
                    // The fallback divides by net bought volume, which can reach zero after
                    // cessions, so it is guarded.
                    avgPrice = totalVolume == 0 ? 0 : totalCost / totalVolume;

                    calculationResult.AddStep(
                        new StepBuilder()
                            .WithDescription($"Calculando o preço Médio da Energia")
                            .WithFormula("p1/p2")
                            .AddParameter("p1", "Custo Total", totalCost)
                            .AddParameter("p2", $"Volume", totalVolume)
                            .WithResult(avgPrice)
                        .Build());
                }


                // With DEVEC, each period is taxed separately on its own consumption and the
                // results are summed into Energy.
                if (parameters.IcmsInformation.IsDevecNeeded)
                {
                    if (!isUsingFinancialSettlementBaseIcms)
                    {
                        // Each period gets its own Copy of the shared trail before its ICMS steps
                        // are appended.
                        result.DevecPeak.ICMS = calculationResult.Copy();
                        result.DevecOffPeak.ICMS = calculationResult.Copy();

                        // Both periods use the same average price as fare and differ only in
                        // consumed amount.
                        CalculateDevecItem(parameters, result.DevecPeak, parameters.EnergyConsumed_Peak, avgPrice);
                        CalculateDevecItem(parameters, result.DevecOffPeak, parameters.EnergyConsumed_OffPeak, avgPrice);
                    }
                    else
                    {
                        // The fare is the period's average price computed with its settlement
                        // share, read from the Result of the copy built above.
                        CalculateDevecItem(parameters, result.DevecPeak, parameters.EnergyConsumed_Peak, result.DevecPeak.ICMS.Result);
                        CalculateDevecItem(parameters, result.DevecOffPeak, parameters.EnergyConsumed_OffPeak, result.DevecOffPeak.ICMS.Result);
                    }

                    // Energy ICMS appends the sum of the two period results, after whatever steps
                    // it already had.
                    result.Energy.ICMS.AddStep(new StepBuilder()
                        .WithDescription("Valor Do ICMS - DEVEC Total")
                        .WithFormula("p1+p2")
                        .AddParameter("p1", "Valor ICMS DEVEC Ponta (preenchida)", result.DevecPeak.ICMS.Result)
                        .AddParameter("p2", "Valor ICMS DEVEC Fora Ponta (preenchida)", result.DevecOffPeak.ICMS.Result)
                        .WithResult(result.DevecPeak.ICMS.Result + result.DevecOffPeak.ICMS.Result).Build());
                }
                else
                {
                    // Without DEVEC, Energy ICMS is replaced by the trail, then grossed up on
                    // consumption × average. Example: 1,000 × 180 at 0.18 gives 39,512.20.
                    result.Energy.ICMS = calculationResult.Copy();
                    CalculateIcmsValue(parameters, result.Energy, consumption, avgPrice);
                }
            }
        }

        /// <summary>
        /// Peak gets value × peak / total, rounded to 10 places, and off-peak takes the remainder,
        /// so the two always add to value exactly.
        /// </summary>
        public DevecIcmsPrices DoProportion(decimal value, decimal peak, decimal total)
        {
            var peakProportion = peak / total;
            var peakValue = Math.Round(value * peakProportion, 10);
            var offPeakValue = value - peakValue;

            return new DevecIcmsPrices() { Peak = peakValue, OffPeak = offPeakValue };
        }

        /// <summary>
        /// Works out a period's average price with its settlement amount added to cost, using the
        /// same divisor rules as the caller, and appends that as a step on a copy of the trail.
        /// Example: (180,000 + 400) / 1,000 = 180.40.
        /// </summary>
        private CalculationResult CalculateFilledDevecWithFinancialSettlementBaseIcmsIncluded(CalculationResult result, AclOperationCostsCalculationParameters parameters, decimal ammount, decimal ammountConsumed, decimal accumulativeCost, decimal financialSettlementBaseIcmsValue)
        {
            CalculationResult copyOfResult = result.Copy();

            decimal avgPrice, consideredVolume;
            // The settlement share is added only to this computation's cost, so the caller's
            // totalCost is unchanged.
            decimal temporarilyTotalCost = accumulativeCost + financialSettlementBaseIcmsValue;

            if (parameters.IcmsStCalculationType.IsIcmsStCalclatinOverContractedEnergyIfGreaterThanConsumed())
            {
                if (ammount > ammountConsumed)
                {
                    avgPrice = ammount == 0 ? 0 : temporarilyTotalCost / ammount;
                    consideredVolume = ammount;
                }
                else
                {
                    avgPrice = ammountConsumed == 0 ? 0 : temporarilyTotalCost / ammountConsumed;
                    consideredVolume = ammountConsumed;
                }       
            }
            else if (parameters.IcmsStCalculationType.IsIcmsStCalclatinOverConsume() && ammountConsumed > 0)
            {
                avgPrice = temporarilyTotalCost / ammountConsumed;
                consideredVolume = ammountConsumed;
            }
            else
            {
                avgPrice = ammount == 0 ? 0 : temporarilyTotalCost / ammount;
                consideredVolume = ammount;
            }

            copyOfResult.AddStep(
               new StepBuilder()
                   .WithDescription($"Calculando o preço Médio da Energia")
                   .WithFormula("(p1+p2)/p3")
                   .AddParameter("p1", "Custo Total", accumulativeCost)
                   .AddParameter("p2", "Valor Base ICMS (Liquidação Financeira)", financialSettlementBaseIcmsValue)
                   .AddParameter("p3", "Volume", consideredVolume)
                   .WithResult(avgPrice)
               .Build());

            return copyOfResult;
        }

        /// <summary>
        /// Non-ST path: buys are costed at full price, the settlement base is optionally added, and
        /// the total is grossed up once by the state aliquot. Contributors then have cession ICMS
        /// removed, and the remaining tax is split between Energy and Losses by volume.
        /// </summary>
        public void CalculateIcmsWhenIsNotTributeSubstituion(AclOperationCostsCalculationParameters parameters, AclOperationCostsCalculationResults result)
        {
            CalculationResult calculateResult = new CalculationResult();

            decimal totalCost = 0;
            decimal totalVolume = 0;

            for (int o = 0; o < parameters.BuyedOperations.Count; o++)
            {
                Operation operation = parameters.BuyedOperations[o];
                decimal lastCost = totalCost;
               
                // The full price is used here; there is no PisCofins deduction on this path.
                totalCost += operation.PhysicalAssetRatedVolume * operation.Price;
                totalVolume += operation.PhysicalAssetRatedVolume;

                calculateResult.AddStep(
                new StepBuilder()
                    .WithDescription($"Adicionando custo da operação {operation.Code}")
                    .WithFormula("p4+(p1*p2)")
                    .AddParameter("p1", "Volume atribuido ao Ativo", operation.PhysicalAssetRatedVolume)
                    .AddParameter("p2", "Preço do Contrato", operation.Price)
                    .AddParameter("p4", "Custo total Anterior", lastCost)
                    .WithResult(totalCost)
                .Build());
            }

            // With no volume the method returns after its local zero step; Energy and Losses ICMS
            // are left as they were.
            if (totalVolume == 0)
            {
                calculateResult.AddStep(
                  new StepBuilder()
                      .WithDescription($"Nenhum volume atribuido a este ativo.")
                      .WithResult(0)
                  .Build());

                return;
            }

            bool isUsingImcsFinancialSettlementBase = parameters.EnableFinancialSettlementBaseIcmsCalculation &&
                                                      parameters.FinancialSettlementBaseIcms.HasValue &&
                                                      parameters.FinancialSettlementBaseIcms < 0;

            if (isUsingImcsFinancialSettlementBase)
            {
                decimal lastCost = totalCost;

                // The negative settlement base is turned positive and added as cost, shown as
                // volume 1 × value.
                totalCost += Math.Abs(parameters.FinancialSettlementBaseIcms.Value);

                calculateResult.AddStep(
                new StepBuilder()
                    .WithDescription($"Adicionando custo do Valor Base ICMS (Liquidação Financeira)")
                    .WithFormula("(p1*p2)+p3")
                    .AddParameter("p1", "Volume", decimal.One)
                    .AddParameter("p2", "Valor Base ICMS (Liquidação Financeira)", Math.Abs(parameters.FinancialSettlementBaseIcms.Value))
                    .AddParameter("p3", "Custo total anterior", lastCost)
                    .WithResult(totalCost)
                .Build());
            }


            // Example: a cost of 20,000 at 0.18 gives a base of 24,390.24… and ICMS of 4,390.24.
            var baseCalc = (totalCost) / (1 - parameters.IcmsInformation.Aliquot);

            calculateResult.AddStep(
                new StepBuilder()
                .WithDescription($"Calculando Base de Cálulo")
                .WithFormula("p1/(1-p2)")
                .AddParameter("p1", "Custo de Aquisição", totalCost)
                .AddParameter("p2", "% de ICMS", parameters.IcmsInformation.Aliquot)
                .WithResult(baseCalc)
                .Build());

            var icms = MathUtils.Round(baseCalc * parameters.IcmsInformation.Aliquot, 2);

            calculateResult.AddStep(new StepBuilder()
                .WithDescription($"Apurando Valor do Imposto")
                .WithFormula("p1*p2")
                .AddParameter("p1", "Base de Cálculo", baseCalc)
                .AddParameter("p2", "% de ICMS", parameters.IcmsInformation.Aliquot)
                .WithResultRounded(icms, 2)
                .Build());

            // For an ICMS contributor, each cession's own ICMS is subtracted from the running
            // Result before the split, so the split works on the reduced value.
            if (parameters.CompanyInformation.IsCompanyIcmsContributor)
            {
                SubtractIcmsForCession_UsingSoldingPrice(parameters, calculateResult);
            }

            // The same Energy plus Losses total as in the cost split.
            decimal Total = result.Energy.Volume.Result + result.Losses.Volume.Result;
            DoProportion(result.Energy.ICMS, calculateResult, result.Energy.Volume.Result, Total);
            DoProportion(result.Losses.ICMS, calculateResult, result.Losses.Volume.Result, Total);
        }

        /// <summary>
        /// Decides whether an operation is taxed as Normal or ST. When the state is ST and the mode
        /// is "Energia Comprada" (case-insensitive), every operation is Normal. Without same-state
        /// info the state's ST flag decides. An operation in the same state as its counterparty
        /// follows the same-state ST flag. Any other operation follows the state flag.
        /// </summary>
        private IcmsCalculationContext PickContext(AclOperationCostsCalculationParameters parameters, IcmsCalculationContexts contexts, Operation operation)
        {
            if (parameters.IcmsInformation.IsTributeSubstitution && "Energia Comprada".Equals(parameters.IcmsStWithoutDevecCalculationMode, StringComparison.OrdinalIgnoreCase))
            {
                return contexts.Normal;
            }
            else if (parameters.SameStateIcmsInformation == null)
            {
                if (parameters.IcmsInformation.IsTributeSubstitution)
                    return contexts.ST;
                else
                    return contexts.Normal;
            }
            else if (operation.IsPhysicalAssetSameStateAsCounterparty)
            {
                if (parameters.SameStateIcmsInformation.IsTributeSUbstitution)
                    return contexts.ST;
                else
                    return contexts.Normal;
            }
            else
            {
                if (parameters.IcmsInformation.IsTributeSubstitution)
                    return contexts.ST;
                else
                    return contexts.Normal;
            }
        }

        /// <summary>
        /// Each bought operation is added in turn to the context PickContext chooses, building
        /// cost, volume and ICMS per context. The contexts are then merged into Energy and Losses.
        /// </summary>
        public void CalculateIcmsWhenIsNotTributeSubstituion_WithConsumptionAndIcmsSameState(AclOperationCostsCalculationParameters parameters, AclOperationCostsCalculationResults result)
        {
            var contexts = new IcmsCalculationContexts();

            for (int i = 0; i < parameters.BuyedOperations.Count; i++)
            {
                CalculateOperationICMS(parameters, contexts, i);
            }

            CalculateIcmsAcrossContexts(parameters, result, contexts);
        }

        /// <summary>
        /// Merges the two contexts. The regular ICMS from Normal is split between Energy and Losses
        /// by volume. The ST ICMS is then worked out from the ST cost's average price over the
        /// consumption left after Normal volume, and it is added to Energy only.
        /// </summary>
        private void CalculateIcmsAcrossContexts(AclOperationCostsCalculationParameters parameters, AclOperationCostsCalculationResults result, IcmsCalculationContexts contexts)
        {
            // The settlement base is applied to exactly one context: to Normal if Normal received
            // any operation, otherwise to the ST average price below.
            bool shouldCalculateFinancialSettlementBaseIcmsOnEachContext = parameters.EnableFinancialSettlementBaseIcmsCalculation &&
                                                                           parameters.FinancialSettlementBaseIcms.HasValue &&
                                                                           parameters.FinancialSettlementBaseIcms < 0;

            if (shouldCalculateFinancialSettlementBaseIcmsOnEachContext && contexts.Normal.CalculationResult.CalculationSteps.Any())
            {
                // Added as a pseudo-operation in Normal, so it raises Normal's cost and ICMS
                // before rounding.
                CalculateFinancialSettlementBaseIcmsForNFScenario(parameters, contexts.Normal);
            }

            var totalCost = contexts.ST.TotalCost + contexts.Normal.TotalCost;

            var calculationResult = new CalculationResult();

            // With no cost in either context the method returns before writing anything to Energy
            // or Losses.
            if (totalCost == 0)
            {
                calculationResult.AddStep(
                   new StepBuilder()
                       .WithDescription($"Nenhum volume atribuido a este ativo.")
                       .WithResult(0)
                   .Build());

                return;
            }

            decimal icms_Regular = contexts.Normal.ICMS;
            decimal icms_ST = contexts.ST.ICMS;

            // Both sums are rounded to cents here, since per-operation ICMS was accumulated
            // unrounded.
            icms_ST = MathUtils.Round(icms_ST, 2);
            icms_Regular = MathUtils.Round(icms_Regular, 2);

            // The ST steps come first, then the Normal steps, following the order of All, so the
            // merged trail holds both contexts.
            foreach (var context in contexts.All)
            {
                context.CalculationResult.CalculationSteps.ForEach(step => calculationResult.AddStep(step));
            }

            // The regular part is applied only when Normal ICMS is positive; otherwise Energy and
            // Losses ICMS get no split steps here.
            if (icms_Regular > 0)
            {
                if (parameters.CompanyInformation.IsCompanyIcmsContributor)
                {
                    // Removes cession ICMS for cessions whose originating operation is in Normal,
                    // then writes the reduced value back into contexts.Normal.ICMS.
                    SubtractIcmsForCession_UsingSoldingPrice(parameters, calculationResult, contexts.Normal);
                }

                // normalShare is the share of bought volume that fell into the Normal context. For
                // example, Normal 300 and ST 700 give 0.3. Energy and losses volumes are scaled by it,
                // so only the Normal part of each is used to split the regular ICMS. If both
                // context volumes are zero, this divides by zero. The totalCost guard above does
                // not prevent that when costs are non-zero but volumes are zero.
                var normalShare = contexts.Normal.TotalVolume / (contexts.Normal.TotalVolume + contexts.ST.TotalVolume);

                var normalEnergyVolume = result.Energy.Volume.Result * normalShare;
                var normalLossesVolume = result.Losses.Volume.Result * normalShare;
                var normalVolume = normalEnergyVolume + normalLossesVolume;

                // Here the Normal ICMS (after cession deductions) is split between energy and
                // losses by their Normal volumes. Because both are scaled by the same share, the
                // ratio equals Energy volume to Losses volume. For example, 800 : 200 splits
                // 1000.00 into 800.00 and 200.00.
                DoProportion(contexts.Normal, result.Energy.ICMS, calculationResult, normalEnergyVolume, normalVolume);
                DoProportion(contexts.Normal, result.Losses.ICMS, calculationResult, normalLossesVolume, normalVolume);
            }



            // The ST part runs only when ST holds cost, and it starts from a copy of Energy ICMS
            // so its steps follow the regular ones.
            if (contexts.ST.TotalCost > 0)
            {
                calculationResult = result.Energy.ICMS.Copy();

                {
                    decimal totalVolume = contexts.ST.TotalVolume;
                    decimal stTotalCost = contexts.ST.TotalCost;

                    decimal subtractionVolume, subtractionCost;

                    // Only cessions whose originating operation is in the ST context are
                    // subtracted here.
                    if (parameters.IcmsCessionType.IsICMSCessionUsingMainOperation())
                    {
                        (subtractionVolume, subtractionCost) = SubtractIcmsForCession_UsingOriginalPrice(parameters, calculationResult, contexts.ST.Operations);
                    }
                    else
                    {
                        (subtractionVolume, subtractionCost) = SubtractIcmsForCession_UsingAveragePrice(parameters, calculationResult, stTotalCost / totalVolume, contexts.ST.Operations);
                    }

                    // The returned figures reduce the ST cost and volume used for the average
                    // price.
                    totalVolume -= subtractionVolume;
                    stTotalCost -= subtractionCost;

                    decimal avgPrice;

                    // Normal-context volume is taken out of consumption, so the ST tax is based
                    // only on the consumption not already taxed as regular. For example, peak 400
                    // plus off-peak 600, minus 300 Normal, gives 700. A Normal volume above
                    // consumption leaves zero, so no ST tax is added. When it is zero, the
                    // average-price branches fall back to the ST volume.
                    var consumption = Math.Max(0, parameters.EnergyConsumed_Peak + parameters.EnergyConsumed_OffPeak - contexts.Normal.TotalVolume);

                    // Holds Energy's regular ICMS so the ST gross-up can add it back in its last
                    // step.
                    decimal icmsBeforeST = result.Energy.ICMS.Result;

                    // The settlement goes into the ST price only when Normal was empty, so it is
                    // never counted in both contexts.
                    if (shouldCalculateFinancialSettlementBaseIcmsOnEachContext && contexts.Normal.CalculationResult.CalculationSteps.Any() is false)
                    {
                        var financialSettlementBaseIcmsAdditionValue = Math.Abs(parameters.FinancialSettlementBaseIcms.GetValueOrDefault());

                        if (parameters.IcmsStCalculationType.IsIcmsStCalclatinOverConsume() && consumption > 0)
                        {
                            // Example: (69,500 + 500) / 700 consumption gives 100.
                            avgPrice = (stTotalCost + financialSettlementBaseIcmsAdditionValue) / consumption;

                            calculationResult.AddStep(
                            contexts.ST.CreateStepBuilder($"Calculando o preço Médio da Energia")
                                .WithFormula("(p1+p2)/p3")
                                .AddParameter("p1", "Custo Total", stTotalCost)
                                .AddParameter("p2", "Valor Base ICMS (Liquidação Financeira)", financialSettlementBaseIcmsAdditionValue)
                                .AddParameter("p3", "Volume", consumption)
                                .WithResult(avgPrice)
                            .Build());
                        }
                        else
                        {
                            // The fallback divisor is the net ST volume, guarded against zero.
                            avgPrice = totalVolume == 0 ? 0 : (stTotalCost + financialSettlementBaseIcmsAdditionValue) / totalVolume;

                            calculationResult.AddStep(
                            contexts.ST.CreateStepBuilder($"Calculando o preço Médio da Energia")
                                .WithFormula("(p1+p2)/p3")
                                .AddParameter("p1", "Custo Total", stTotalCost)
                                .AddParameter("p2", "Valor Base ICMS (Liquidação Financeira)", financialSettlementBaseIcmsAdditionValue)
                                .AddParameter("p3", "Volume", totalVolume)
                                .WithResult(avgPrice)
                            .Build());
                        }
                    }
                    else
                    {
                        if (parameters.IcmsStCalculationType.IsIcmsStCalclatinOverConsume() && consumption > 0)
                        {
                            // Without settlement, only the ST cost is spread over the remaining
                            // consumption.
                            avgPrice = stTotalCost / consumption;

                            calculationResult.AddStep(
                            contexts.ST.CreateStepBuilder($"Calculando o preço Médio da Energia")
                                .WithFormula("p1/p2")
                                .AddParameter("p1", "Custo Total", stTotalCost)
                                .AddParameter("p2", "Volume", consumption)
                                .WithResult(avgPrice)
                            .Build());
                        }
                        else
                        {
                            avgPrice = totalVolume == 0 ? 0 : stTotalCost / totalVolume;

                            calculationResult.AddStep(
                            contexts.ST.CreateStepBuilder($"Calculando o preço Médio da Energia")
                                .WithFormula("p1/p2")
                                .AddParameter("p1", "Custo Total", stTotalCost)
                                .AddParameter("p2", "Volume", totalVolume)
                                .WithResult(avgPrice)
                            .Build());
                        }
                    }

                    // Energy ICMS is replaced by the merged trail. The gross-up then appends
                    // consumption × average, taxed and added to icmsBeforeST. Losses keep only
                    // their regular share.
                    result.Energy.ICMS = calculationResult.Copy();

                    CalculateIcmsValue(contexts.ST, parameters, result.Energy, consumption, avgPrice, icmsBeforeST);
                }
            }
        }

        /// <summary>
        /// Assigns one bought operation to a context and adds its cost and ICMS there. Consumption
        /// billing takes precedence over ST; ST operations add cost only, and the rest are grossed
        /// up as Normal. For non-ST contexts a running-sum step is added once an earlier ICMS
        /// exists.
        /// </summary>
        private void CalculateOperationICMS(AclOperationCostsCalculationParameters parameters, IcmsCalculationContexts contexts, int i)
        {
            var operation = parameters.BuyedOperations[i];

            var ctx = PickContext(parameters, contexts, operation);
            // The operations list is later used to match cessions to the context their originating
            // operation went to.
            ctx.Operations.Add(operation);
            ctx.TotalVolume += operation.PhysicalAssetRatedVolume;

            // Captured before this operation so its contribution can be shown as a difference.
            decimal lastICMS = ctx.ICMS;

            if (operation.IsPhysicalAssetBillingByConsumption)
            {
                CalculateOperationIcmsByConsumption(parameters, i, operation, ctx);
            }
            else if (ctx.IsST)
            {
                CalculateOperationIcmsSt(parameters, i, operation, ctx);
            }
            else
            {
                CalculateNormalOperationIcms(parameters, operation, ctx);
            }

            decimal newICMS = ctx.ICMS;

            // The first contribution to a context gets no sum step. Example: 1,000 before and
            // 1,500 after shows 1,000 + 500.
            if (!ctx.IsST && lastICMS != 0)
            {
                var diff = newICMS - lastICMS;

                ctx.CalculationResult.AddStep(
                    ctx.CreateStepBuilder($"Somando ICMS anterior")
                        .WithFormula("p1+p2")
                        .AddParameter("p1", "ICMS anterior", lastICMS)
                        .AddParameter("p2", "ICMS operação", diff)
                        .WithResult(newICMS)
                    .Build());

            }
        }

        /// <summary>
        /// Grosses up volume × price with the effective Normal aliquot, which is the same-state
        /// aliquot when that applies to this operation. Nothing is rounded here; rounding happens
        /// when the contexts are merged. Example: 20,000 at 0.12 gives ICMS 2,727.27….
        /// </summary>
        private void CalculateNormalOperationIcms(AclOperationCostsCalculationParameters parameters, Operation operation, IcmsCalculationContext context)
        {
            decimal volume = operation.PhysicalAssetRatedVolume;
            decimal price = operation.Price;

            decimal operationTotalValue = volume * price;
            decimal lastTotalValue = context.TotalCost;

            decimal lastIcmsAliquot = GetEffectiveIcmsAliquot(parameters, operation).Normal;

            decimal baseCalc = operationTotalValue / (1 - lastIcmsAliquot);
            decimal icmsValue = baseCalc * lastIcmsAliquot;

            context.TotalCost += operationTotalValue;
            context.ICMS += icmsValue;

            context.CalculationResult.AddStep(
                context.CreateStepBuilder($"Adicionando custo da operação {operation.Code}")
                    .WithFormula("p4+(p1*p2)")
                    .AddParameter("p1", "Volume atribuido ao Ativo", volume)
                    .AddParameter("p2", "Preço do Contrato", price)
                    .AddParameter("p4", "Custo total Anterior", lastTotalValue)
                    .WithResult(context.TotalCost)
                .Build());

            context.CalculationResult.AddStep(
                context.CreateStepBuilder($"Calculando ICMS base da operação {operation.Code}")
                    .WithFormula("p1/(1-p2)")
                    .AddParameter("p1", "Custo de Aquisição", operationTotalValue)
                    .AddParameter("p2", "% de ICMS", lastIcmsAliquot)
                    .WithResult(baseCalc)
                    .Build());

            context.CalculationResult.AddStep(
                context.CreateStepBuilder($"Apurando Valor do Imposto da operação {operation.Code}")
                    .WithFormula("p1*p2")
                    .AddParameter("p1", "Base de Cálculo", baseCalc)
                    .AddParameter("p2", "% de ICMS", lastIcmsAliquot)
                    .WithResult(icmsValue)
                    .Build());
        }

        /// <summary>
        /// Adds the absolute settlement base to a context as a pseudo-operation of volume 1. It is
        /// grossed up with the state aliquot from IcmsInformation, not the same-state one, and then
        /// shown as a running ICMS sum.
        /// </summary>
        private void CalculateFinancialSettlementBaseIcmsForNFScenario(AclOperationCostsCalculationParameters parameters, IcmsCalculationContext context)
        {
            decimal financialSettlementBaseIcmsVolume = decimal.One;
            decimal financialSettlementBaseIcmsValue = Math.Abs(parameters.FinancialSettlementBaseIcms.GetValueOrDefault());
            decimal lastCost = context.TotalCost;

            decimal financialSettlementBaseIcmsTotalValue = financialSettlementBaseIcmsVolume * financialSettlementBaseIcmsValue;
            decimal lastIcmsAliquot = parameters.IcmsInformation.Aliquot;

            decimal baseCalc = financialSettlementBaseIcmsTotalValue / (1 - lastIcmsAliquot);
            decimal icmsValue = baseCalc * lastIcmsAliquot;

            context.TotalCost += financialSettlementBaseIcmsTotalValue;
            context.ICMS += icmsValue;

            context.CalculationResult.AddStep(
                context.CreateStepBuilder($"Adicionando custo do Valor Base ICMS (Liquidação Financeira)")
                    .WithFormula("p4+(p1*p2)")
                    .AddParameter("p1", "Volume", financialSettlementBaseIcmsVolume)
                    .AddParameter("p2", "Preço do encargo", financialSettlementBaseIcmsValue)
                    .AddParameter("p4", "Custo total Anterior", lastCost)
                    .WithResult(context.TotalCost)
                .Build());

            context.CalculationResult.AddStep(
                context.CreateStepBuilder($"Calculando ICMS base do encargo")
                    .WithFormula("p1/(1-p2)")
                    .AddParameter("p1", "Custo", financialSettlementBaseIcmsTotalValue)
                    .AddParameter("p2", "% de ICMS", lastIcmsAliquot)
                    .WithResult(baseCalc)
                    .Build());

            context.CalculationResult.AddStep(
                context.CreateStepBuilder($"Apurando Valor do Imposto do ICMS")
                    .WithFormula("p1*p2")
                    .AddParameter("p1", "Base de Cálculo", baseCalc)
                    .AddParameter("p2", "% de ICMS", lastIcmsAliquot)
                    .WithResult(icmsValue)
                    .Build());

            // The earlier ICMS is rebuilt as the new total minus this value, because context.ICMS
            // has already been increased.
            context.CalculationResult.AddStep(
                context.CreateStepBuilder($"Somando ICMS anterior")
                    .WithFormula("p1+p2")
                    .AddParameter("p1", "ICMS anterior", context.ICMS - icmsValue)
                    .AddParameter("p2", "ICMS operação", icmsValue)
                    .WithResult(context.ICMS)
                .Build());
        }

        /// <summary>
        /// An ST operation only adds its cost; the tax is worked out once for the whole context
        /// when the contexts are merged.
        /// </summary>
        private static void CalculateOperationIcmsSt(AclOperationCostsCalculationParameters parameters, int i, Operation operation, IcmsCalculationContext context)
        {
            decimal lastCost = context.TotalCost;

            decimal price = operation.Price;
            // Like the classic ST path, the price excludes PisCofins unless the ICMS base includes
            // it.
            if (!parameters.IcmsBaseIncludesPisCofins.IsYes())
            {
                price = price * (1 - operation.PisCofinsAliquot);
            }

            context.TotalCost += operation.PhysicalAssetRatedVolume * price;

            // i is the position in BuyedOperations, so "+p4" appears for every operation after the
            // first bought one, whichever context that first one went to.
            context.CalculationResult.AddStep(
                context.CreateStepBuilder($"Adicionando custo da operação {operation.Code}")
                    .WithFormula(@"p1*p2" + ((i > 0) ? "+p4" : ""))
                    .AddParameter("p1", "Volume atribuido ao Ativo", operation.PhysicalAssetRatedVolume)
                    .AddParameter("p2", "Preço do Contrato", price)
                    .AddParameterWithCondition("p4", "Custo total Anterior", lastCost, (i > 0))
                    .WithResult(context.TotalCost)
                .Build());
        }

        /// <summary>
        /// Splits a consumption-billed operation into consumed and resold volume and taxes each
        /// part with its own aliquot. The consumed part uses the Normal aliquot and the resold part
        /// the same-state trading aliquot, which is zero unless same-state info applies. All costs
        /// reach the context even when a part carries no tax.
        /// </summary>
        private void CalculateOperationIcmsByConsumption(
            AclOperationCostsCalculationParameters parameters,
            int i,
            Operation operation,
            IcmsCalculationContext context)
        {
            decimal consumptionVolume, resaleVolume, price, consumptionTotalValue, resaleTotalValue, lastConsumptionCost, lastResaleCost, ICMSConsumption, ICMSResale;

            if (parameters.EnableAveragePriceRule)
            {
                consumptionVolume = operation.PhysicalAssetConsumedVolume;
                // Under the average-price rule the whole cost is carried by the consumed volume,
                // and nothing is resold.
                resaleVolume = 0;
                var avgPreco = AveragePriceCalculator.CalculateAveragPrice(
                        operation.Price,
                        operation.PhysicalAssetRatedVolume,
                        operation.PhysicalAssetConsumedVolume
                    );

                price = avgPreco.Price;

                // The recorded formula is original price × rated volume / consumed volume, so the
                // cost stays the same while the volume shrinks.
                context.CalculationResult.AddStep(
                    context.CreateStepBuilder($"Calculando preço médio da operação {operation.Code}")
                        .WithFormula("(p1*p2)/p3")
                        .AddParameter("p1", "Preço Original", operation.Price)
                        .AddParameter("p2", "Volume Original", operation.PhysicalAssetRatedVolume)
                        .AddParameter("p3", "Volume Consumido", operation.PhysicalAssetConsumedVolume)
                        .WithResult(price)
                    .Build());
            }
            else
            {
                // Consumption is capped at the rated volume. Example: 700 consumed of 1,000 rated
                // leaves 300 for resale at the contract price.
                if (operation.PhysicalAssetConsumedVolume <= operation.PhysicalAssetRatedVolume)
                {
                    consumptionVolume = operation.PhysicalAssetConsumedVolume;
                }
                else
                {
                    consumptionVolume = operation.PhysicalAssetRatedVolume;
                }

                resaleVolume = operation.PhysicalAssetRatedVolume - consumptionVolume;
                // Keeps resale non-negative even if the rated volume is negative.
                resaleVolume = Math.Max(0, resaleVolume);
                price = operation.Price;
            }

            consumptionTotalValue = consumptionVolume * price;
            resaleTotalValue = resaleVolume * price;

            lastConsumptionCost = context.ConsumptionCost;
            lastResaleCost = context.ResaleCost;

            // Cost is added before the aliquot checks, so untaxed parts still count toward
            // TotalCost and the ST/Normal shares.
            context.ConsumptionCost += consumptionTotalValue;
            context.ResaleCost += resaleTotalValue;
            context.TotalCost += consumptionTotalValue;
            context.TotalCost += resaleTotalValue;

            decimal consumptionAliquot, resaleAliquot;

            (consumptionAliquot, resaleAliquot) = GetEffectiveIcmsAliquot(parameters, operation);

            if (consumptionTotalValue != 0)
            {
                // A part adds steps and ICMS only when both its value and its aliquot are
                // non-zero.
                if (consumptionAliquot != 0)
                {
                    // Example: 140,000 at 0.12 gives a base of 159,090.90… and ICMS of 19,090.90….
                    decimal consumptionBaseCalc = consumptionTotalValue / (1 - consumptionAliquot);

                    context.CalculationResult.AddStep(
                        context.CreateStepBuilder($"Calculando custo da operação {operation.Code} (Consumo)")
                            .WithFormula("p1*p2")
                            .AddParameter("p1", "Volume", consumptionVolume)
                            .AddParameter("p2", "Preço", price)
                            .WithResult(consumptionTotalValue)
                        .Build());

                    context.CalculationResult.AddStep(
                        context.CreateStepBuilder($"Calculando ICMS base da operação {operation.Code} (Consumo)")
                            .WithFormula("p1/(1-p2)")
                            .AddParameter("p1", "Custo de Aquisição", consumptionTotalValue)
                            .AddParameter("p2", "% de ICMS", consumptionAliquot)
                            .WithResult(consumptionBaseCalc)
                            .Build());

                    ICMSConsumption = consumptionBaseCalc * consumptionAliquot;

                    context.CalculationResult.AddStep(
                        context.CreateStepBuilder($"Apurando Valor do Imposto da operação {operation.Code} (Consumo)")
                            .WithFormula("p1*p2")
                            .AddParameter("p1", "Base de Cálculo", consumptionBaseCalc)
                            .AddParameter("p2", "% de ICMS", consumptionAliquot)
                            .WithResult(ICMSConsumption)
                            .Build());

                    context.ICMS += ICMSConsumption;
                }
            }

            if (resaleTotalValue != 0)
            {
                if (resaleAliquot != 0)
                {
                    // Example: 60,000 at 0.04 gives a base of 62,500 and ICMS of 2,500.
                    decimal resaleBaseCalc = resaleTotalValue / (1 - resaleAliquot);

                    context.CalculationResult.AddStep(
                        context.CreateStepBuilder($"Calculando custo da operação {operation.Code} (Revenda)")
                            .WithFormula("p1*p2")
                            .AddParameter("p1", "Volume", resaleVolume)
                            .AddParameter("p2", "Preço", price)
                            .WithResult(resaleTotalValue)
                        .Build());

                    context.CalculationResult.AddStep(
                        context.CreateStepBuilder($"Calculando ICMS base da operação {operation.Code} (Revenda)")
                            .WithFormula("p1/(1-p2)")
                            .AddParameter("p1", "Custo de Aquisição", resaleTotalValue)
                            .AddParameter("p2", "% de ICMS", resaleAliquot)
                            .WithResult(resaleBaseCalc)
                            .Build());

                    ICMSResale = resaleBaseCalc * resaleAliquot;

                    context.CalculationResult.AddStep(
                        context.CreateStepBuilder($"Apurando Valor do Imposto da operação {operation.Code} (Revenda)")
                            .WithFormula("p1*p2")
                            .AddParameter("p1", "Base de Cálculo", resaleBaseCalc)
                            .AddParameter("p2", "% de ICMS", resaleAliquot)
                            .WithResult(ICMSResale)
                            .Build());

                    context.ICMS += ICMSResale;
                }

            }
        }

        /// <summary>
        /// Returns the same-state aliquot and trading aliquot only when the operation shares its
        /// counterparty's state and same-state info exists. Otherwise it returns the state aliquot
        /// with a trading aliquot of zero.
        /// </summary>
        private (decimal Normal,decimal TradingSameState) GetEffectiveIcmsAliquot(AclOperationCostsCalculationParameters parameters, Operation operation)
        {
            if (operation.IsPhysicalAssetSameStateAsCounterparty && parameters.SameStateIcmsInformation != null)
            {
                return (
                    parameters.SameStateIcmsInformation.Aliquot,
                    parameters.SameStateIcmsInformation.TradingAliquot
                    );
            }

            return (
                    parameters.IcmsInformation.Aliquot,
                    0
                );
        }

        /// <summary>
        /// Matches each cession to its bought operation by Id and Sequence and prices it at that
        /// operation's price, rounded to cents. Cessions with no match are skipped. It appends a
        /// step per match and returns the totals, which the caller subtracts. Example: 200 × 180 =
        /// 36,000.00.
        /// </summary>
        public (decimal totalVolume, decimal totalCost) SubtractIcmsForCession_UsingOriginalPrice(AclOperationCostsCalculationParameters parameters, CalculationResult calculationResult)
        {
            decimal totalCost = 0;
            decimal subtractingVolume = 0;
            foreach (var cession in parameters.CessionOperations)
            {
                var original = parameters.BuyedOperations.FirstOrDefault(x => x.Id == cession.MainOperationId &&
                                                                              x.Sequence == cession.MainOperationSequence);
                if (original != null)
                {
                    // Each step's previous value is the trail's current Result. The step's own
                    // Result then becomes the reduced running value read by the next cession.
                    var lastCost = calculationResult.Result;

                    var partialCost = MathUtils.Round(cession.PhysicalAssetRatedVolume * original.Price, 2);

                    subtractingVolume += cession.PhysicalAssetRatedVolume;
                    totalCost += partialCost;

                    calculationResult.AddStep(
                                    new StepBuilder()
                                    .WithDescription("Subtraindo valor devido a Cessão (Utilizando preço Original)")
                                    .WithFormula(@"p4-(p1*p2)")
                                    .AddParameter("p1", "Volume Cedido", cession.PhysicalAssetRatedVolume)
                                    .AddParameter("p2", "Preço Original", original.Price)
                                    .AddParameter("p4", "Valor Anterior", lastCost)
                                    .WithResultRounded(MathUtils.Round(lastCost - partialCost, 2), 2)
                                    .Build());
                }
            }


            return (subtractingVolume, totalCost);
        }

        /// <summary>
        /// The same as the overload above, but matches only against the given operations, such as
        /// the ST context's list.
        /// </summary>
        public (decimal totalVolume, decimal totalCost) SubtractIcmsForCession_UsingOriginalPrice(AclOperationCostsCalculationParameters parameters, CalculationResult calculationResult, List<Operation> operations)
        {
            decimal totalCost = 0;

            decimal subtractingVolume = 0;
            foreach (var cession in parameters.CessionOperations)
            {
                var original = operations.Find(x => x.Id == cession.MainOperationId &&
                                                    x.Sequence == cession.MainOperationSequence);
                if (original != null)
                {
                    var lastCost = calculationResult.Result;

                    var partialCost = MathUtils.Round(cession.PhysicalAssetRatedVolume * original.Price, 2);
                    subtractingVolume += cession.PhysicalAssetRatedVolume;
                    totalCost += partialCost;

                    calculationResult.AddStep(
                        new StepBuilder()
                        .WithDescription("Subtraindo valor devido a Cessão (Utilizando preço Original)")
                        .WithFormula(@"p4-(p1*p2)")
                        .AddParameter("p1", "Volume Cedido", cession.PhysicalAssetRatedVolume)
                        .AddParameter("p2", "Preço Original", original.Price)
                        .AddParameter("p4", "Valor Anterior", lastCost)
                        .WithResultRounded(MathUtils.Round(lastCost - partialCost, 2), 2)
                    .Build());
                }
            }

            return (subtractingVolume, totalCost);
        }

        /// <summary>
        /// Prices every cession at the given average, whether or not it matches a bought operation.
        /// One combined step is added, and with no ceded volume nothing is added. Example: 200 ×
        /// 195 = 39,000.
        /// </summary>
        public (decimal totalVolume, decimal totalCost) SubtractIcmsForCession_UsingAveragePrice(AclOperationCostsCalculationParameters parameters, CalculationResult calculationResult, decimal avgPrice)
        {
            decimal subtractingVolume = 0;
            foreach (var cession in parameters.CessionOperations)
            {
                subtractingVolume += cession.PhysicalAssetRatedVolume;
            }

            if (subtractingVolume == 0)
                return (0,0);

            var lastCost = calculationResult.Result;

            var totalCost = subtractingVolume * avgPrice;

            calculationResult.AddStep(
                        new StepBuilder()
                        .WithDescription("Subtraindo valor devido a Cessão (Utilizando preço médio)")
                        .WithFormula(@"p4-(p1*p2)")
                        .AddParameter("p1", "Total Cedido", subtractingVolume)
                        .AddParameter("p2", "Preço Médio", avgPrice)
                        .AddParameter("p4", "Valor Total antes da Cessão", lastCost)
                        .WithResultRounded(MathUtils.Round(lastCost - totalCost, 2), 2)
                    .Build());

            return (subtractingVolume,totalCost);
        }

        /// <summary>
        /// Counts only cessions whose originating operation is in the given list, priced at the
        /// given average.
        /// </summary>
        public (decimal totalVolume, decimal totalCost) SubtractIcmsForCession_UsingAveragePrice(AclOperationCostsCalculationParameters parameters, CalculationResult calculationResult, decimal avgPrice, List<Operation> operations)
        {
            decimal subtractingVolume = 0;
            foreach (var cession in parameters.CessionOperations)
            {
                if (ShouldConsiderCession(cession, operations) == false)
                    continue;

                subtractingVolume += cession.PhysicalAssetRatedVolume;
            }

            if (subtractingVolume == 0)
                return (0, 0);

            var lastCost = calculationResult.Result;

            var totalCost = subtractingVolume * avgPrice;

            calculationResult.AddStep(
                        new StepBuilder()
                        .WithDescription("Subtraindo valor devido a Cessão (Utilizando preço médio)")
                        .WithFormula(@"p4-(p1*p2)")
                        .AddParameter("p1", "Total Cedido", subtractingVolume)
                        .AddParameter("p2", "Preço Médio", avgPrice)
                        .AddParameter("p4", "Valor Total antes da Cessão", lastCost)
                        .WithResultRounded(MathUtils.Round(lastCost - totalCost, 2), 2)
                    .Build());

            return (subtractingVolume, totalCost);
        }

        /// <summary>
        /// For each cession, the ICMS inside its own price, grossed up at the state aliquot, is
        /// removed from the running Result. It is applied to every cession, matched or not.
        /// Example: 100 × 200 / 0.82 × 0.18 = 4,390.24.
        /// </summary>
        public void SubtractIcmsForCession_UsingSoldingPrice(AclOperationCostsCalculationParameters parameters, CalculationResult calculationResult)
        {
            foreach (var cession in parameters.CessionOperations)
            {
                var lastCost = calculationResult.Result;

                var toSubtract = MathUtils.Round(
                        cession.PhysicalAssetRatedVolume * cession.Price / (1 - parameters.IcmsInformation.Aliquot) *
                        parameters.IcmsInformation.Aliquot,
                    2);

                calculationResult.AddStep(
                    new StepBuilder()
                        .WithDescription("Aplicando o desconto do valor do ICMS devido a Cessão (Utilizando preço Original)")
                        .WithFormula(@"p4-(((p1*p2)/(1-p3))*p3)")
                        .AddParameter("p1", "Volume Cedido", cession.PhysicalAssetRatedVolume)
                        .AddParameter("p2", "Preço Original", cession.Price)
                        .AddParameter("p3", "% ICMS", parameters.IcmsInformation.Aliquot)
                        .AddParameter("p4", "Valor Anterior", lastCost)
                        .WithResultRounded(MathUtils.Round(lastCost - toSubtract, 2), 2)
                    .Build());
            }
        }

        /// <summary>
        /// Removes cession ICMS only for cessions whose originating operation is in this context.
        /// The aliquot is chosen from that operation: the trading aliquot for consumption-billed
        /// same-state operations, otherwise the normal aliquot. A zero aliquot adds no step.
        /// </summary>
        private void SubtractIcmsForCession_UsingSoldingPrice(AclOperationCostsCalculationParameters parameters, CalculationResult calculationResult, IcmsCalculationContext context)
        {
            foreach (var cession in parameters.CessionOperations)
            {
                var original = context.Operations.Find(x => x.Id == cession.MainOperationId &&
                                x.Sequence == cession.MainOperationSequence);

                if (original == null)
                {
                    continue;
                }

                var lastCost = calculationResult.Result;

                var (normalAliquot, tradingAliquot) = GetEffectiveIcmsAliquot(parameters, original);

                var aliquot = original.IsPhysicalAssetBillingByConsumption && original.IsPhysicalAssetSameStateAsCounterparty ? tradingAliquot : normalAliquot;

                if (aliquot != 0)
                {
                    var toSubtract = MathUtils.Round(cession.PhysicalAssetRatedVolume * cession.Price / (1 - aliquot) * aliquot, 2);

                    calculationResult.AddStep(
                        new StepBuilder()
                            .WithDescription("Aplicando o desconto do valor do ICMS devido a Cessão (Utilizando preço Original)")
                            .WithFormula(@"p4-(((p1*p2)/(1-p3))*p3)")
                            .AddParameter("p1", "Volume Cedido", cession.PhysicalAssetRatedVolume)
                            .AddParameter("p2", "Preço Original", cession.Price)
                            .AddParameter("p3", "% ICMS", aliquot)
                            .AddParameter("p4", "Valor Anterior", lastCost)
                            .WithResultRounded(MathUtils.Round(lastCost - toSubtract, 2), 2)
                        .Build());
                }
            }

            // The context's ICMS is set to the trail's Result even when no cession matched, so it
            // then holds the merged trail's value.
            context.ICMS = calculationResult.Result;
        }

        /// <summary>
        /// True when a bought operation with the cession's MainOperationId and
        /// MainOperationSequence is in the list.
        /// </summary>
        private bool ShouldConsiderCession(CessionOperation cession, List<Operation> operations)
        {
            var original = operations.Find(x => x.Id == cession.MainOperationId &&
                                                                x.Sequence == cession.MainOperationSequence);

            return original != null;
        }
        /// <summary>
        /// Copies every step of the base result into the output as new Step objects, then appends a
        /// proportion step and a share step. The output ends with base Result × volume proportion,
        /// rounded to cents. It appends to the output and does not replace it.
        /// </summary>
        private void DoProportion(CalculationResult outputItem, CalculationResult baseCalculationResult, decimal volumeRated, decimal volumeTotal)
        {

            // Read before any copying, so it is the total being split.
            decimal currentResult = baseCalculationResult.Result;

            baseCalculationResult.CalculationSteps.ForEach(step => outputItem.AddStep(new Step(step)));

            decimal proportion = MathUtils.CalculateProporcion(volumeRated, volumeTotal, 2);

            outputItem.AddStep(
                    new StepBuilder()
                        .WithDescription("Calculando proporção")
                        .WithFormula(@"p1/p2")
                        .AddParameter("p1", "Volume", volumeRated)
                        .AddParameter("p2", "Volume Total", volumeTotal)
                        .WithResultRounded(proportion, 3)
                    .Build());


            // Example: a proportion of 0.96 on 10,000.00 gives 9,600.00.
            decimal result = MathUtils.Round(proportion * currentResult, 2);

            outputItem.AddStep(
                     new StepBuilder()
                         .WithDescription("Aplicando proporção")
                         .WithFormula("p1*p2")
                         .AddParameter("p1", "Proporção", proportion)
                         .AddParameter("p2", "Valor Total", currentResult)
                         .WithResultRounded(result, 2)
                     .Build());
        }

        /// <summary>
        /// The same as the overload above, but the proportion and share steps carry the context's
        /// name prefix.
        /// </summary>
        private void DoProportion(IcmsCalculationContext context, CalculationResult outputItem, CalculationResult baseCalculationResult, decimal volumeRated, decimal volumeTotal)
        {

            decimal currentResult = baseCalculationResult.Result;

            baseCalculationResult.CalculationSteps.ForEach(step => outputItem.AddStep(new Step(step)));

            decimal proportion = MathUtils.CalculateProporcion(volumeRated, volumeTotal, 2);

            outputItem.AddStep(
                    context.CreateStepBuilder($"Calculando proporção")
                        .WithFormula(@"p1/p2")
                        .AddParameter("p1", "Volume", volumeRated)
                        .AddParameter("p2", "Volume Total", volumeTotal)
                        .WithResultRounded(proportion, 3)
                    .Build());


            decimal result = MathUtils.Round(proportion * currentResult, 2);

            outputItem.AddStep(
                     context.CreateStepBuilder($"Aplicando proporção")
                         .WithFormula("p1*p2")
                         .AddParameter("p1", "Proporção", proportion)
                         .AddParameter("p2", "Valor Total", currentResult)
                         .WithResultRounded(result, 2)
                     .Build());
        }

        /// <summary>
        /// Replaces the ICMS base and value of Energy and Losses with single zero steps carrying
        /// the reason. DevecPeak and DevecOffPeak are not touched.
        /// </summary>
        private void DoNotCalculateIcms(AclOperationCostsCalculationResults result, string reason)
        {
            result.Energy.ICMSBaseCalc = new CalculationResult(new StepBuilder().WithDescription(reason).WithResult(0).Build());
            result.Energy.ICMS = new CalculationResult(new StepBuilder().WithDescription(reason).WithResult(0).Build());
            result.Losses.ICMSBaseCalc = new CalculationResult(new StepBuilder().WithDescription(reason).WithResult(0).Build());
            result.Losses.ICMS = new CalculationResult(new StepBuilder().WithDescription(reason).WithResult(0).Build());
        }

        /// <summary>
        /// Replaces the PisCofins base and value of Energy and Losses with single zero steps
        /// carrying the description, so the net value adds nothing for them.
        /// </summary>
        private void PiscofinsNotActivated(AclOperationCostsCalculationResults result, string description)
        {
            result.Energy.PisCofinsBaseCalc = new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
            result.Energy.PisCofins = new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
            result.Losses.PisCofinsBaseCalc = new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
            result.Losses.PisCofins = new CalculationResult(new StepBuilder().WithDescription(description).WithResult(0).Build());
        }

        /// <summary>
        /// Holds the two contexts one calculation shares; each call to
        /// CalculateIcmsWhenIsNotTributeSubstituion_WithConsumptionAndIcmsSameState creates a new
        /// set.
        /// </summary>
        private class IcmsCalculationContexts
        {
            /// <summary>
            /// Builds a new array on each read, listing ST first, which sets the order of the
            /// merged steps.
            /// </summary>
            public IcmsCalculationContext[] All => new[] { ST, Normal };
            public IcmsCalculationContext Normal { get; set; } = new IcmsCalculationContext("ICMS");
            public IcmsCalculationContext ST { get; set; } = new IcmsCalculationContext("ICMS ST", isST: true);
        }

        /// <summary>
        /// Accumulates cost, volume, ICMS, steps and assigned operations for one tax treatment
        /// while the operations are processed one by one.
        /// </summary>
        private class IcmsCalculationContext
        {
            public string Name { get; private set; }
            public decimal TotalCost { get; set; }
            public decimal TotalVolume { get; set; }
            public decimal ConsumptionCost { get; set; }
            public decimal ConsumptionVolume { get; set; }
            public decimal ResaleCost { get; set; }
            public decimal ResaleVolume { get; set; }
            /// <summary>
            /// Summed unrounded per operation and rounded only when the contexts are merged.
            /// </summary>
            public decimal ICMS { get; set; }
            public bool IsST { get; set; }
            public CalculationResult CalculationResult { get; private set; } = new CalculationResult();
            public List<Operation> Operations { get; set; } = new List<Operation>();
            public List<CessionOperation> Cessions { get; set; } = new List<CessionOperation>();
 
            public IcmsCalculationContext(string name, bool isST = false)
            {
                Name = name;
                IsST = isST;
            }

            /// <summary>
            /// Prefixes each step with the context name, for example "ICMS ST - Calculando o preço
            /// Médio da Energia".
            /// </summary>
            public StepBuilder CreateStepBuilder(string description) => new StepBuilder().WithDescription(Name + " - " + description);
        }
    }
}
