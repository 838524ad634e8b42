/*
 * Computes service remuneration per physical asset under four schemes: a fixed value per asset, a
 * fixed agent total split among that agent's assets, a price applied to energy volume, and a share
 * of the economy of ACL cost against ACR cost. Each value is recorded as a CalculationResult built
 * from described steps. Calculate fills one results object by running the four calculators in
 * order, because the economy step sums what the first three have already put into results. The
 * usage and economy totals are then fitted to their floor/ceiling limits. Optional adjusted totals
 * are spread proportionally into separate after-adjustment lists built from copies of the items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brirelia.ServicesCalculator.Domain.Core.Utils;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Brirelia.ServicesCalculator.DomainService.ValueObjects.ManagementDeal;

namespace Brirelia.ServicesCalculator.DomainService.ServiceRemunerationCosts
{
    /// <summary>
    /// The class has no fields, so every method works only on the parameters and results passed to
    /// it.
    /// </summary>
    public class ServiceRemunerationCostsCalculation : IServiceRemunerationCostsCalculation
    {
        /// <summary>
        /// Order matters: CalculateForEconomy reads the values already in FixedForPhisicalAsset,
        /// FixedForAgent and EnergyUsage, and AppplyAdjustments reads all four lists. Moving either
        /// call earlier would work from incomplete lists. Adjustments go into separate lists and do
        /// not change the economy already computed.
        /// </summary>
        public ServiceRemunerationCostsCalculationResults Calculate(ServiceRemunerationCostsCalculationParameters parameters)
        {
            var results = new ServiceRemunerationCostsCalculationResults();

            CalculateFixedForPhysicalAssetsCosts(parameters, results);
            CalculateFixedForAgentsCosts(parameters, results);
            CalculateForEnergyConsumptionCosts(parameters, results);
            CalculateForEconomy(parameters, results);

            AppplyAdjustments(parameters, results);

            return results;
        }

        /// <summary>
        /// Adds exactly one item for each entry of PhysicalAssetsInformation, in input order, even
        /// when no fixed value is configured for that asset.
        /// </summary>
        private void CalculateFixedForPhysicalAssetsCosts(ServiceRemunerationCostsCalculationParameters parameters, ServiceRemunerationCostsCalculationResults results)
        {
            foreach (var physicalAsset in parameters.PhysicalAssetsInformation)
            {
                var remunerationItem = new ServiceRemuneration(physicalAsset.PhysicalAssetId);

                // The first configured entry with the same asset id wins. A null configuration
                // list yields null here, which falls to the zero branch.
                var fixedValue = parameters.FixedRemunerationForPhysicalAssets?.FirstOrDefault(x => x.PhysicalAssetId == physicalAsset.PhysicalAssetId); 

                if (fixedValue != null)
                {
                    // An entry that is found but has a null value also gives 0, as the class
                    // remarks state.
                    remunerationItem.Value = new CalculationResult(new StepBuilder().WithDescription("Valor").WithResult(fixedValue.ValueForPhysicalAsset ?? 0M).Build());
                }
                else
                {
                    remunerationItem.Value = new CalculationResult(new StepBuilder().WithDescription("Valor").WithResult(0M).Build());
                }

                results.FixedForPhisicalAsset.Add(remunerationItem);
            }
        }

        /// <summary>
        /// Splits the single configured agent total among the assets of each distinct agent id, so
        /// every agent's assets share that same full total rather than a part of it.
        /// </summary>
        private void CalculateFixedForAgentsCosts(ServiceRemunerationCostsCalculationParameters parameters, ServiceRemunerationCostsCalculationResults results)
        {
            // Without agent configuration FixedForAgent gets no items, which also makes the agent
            // adjustment in AppplyAdjustments skip.
            if (parameters.FixedRemunerationForAgent == null) return;

            // Distinct keeps first-seen order. A null CompanyAgentId counts as one agent, grouping
            // every asset whose id is null, because null == null matches in the Where below.
            var distinctAgents = parameters.PhysicalAssetsInformation.Select(x => x.CompanyAgentId).Distinct();

            // A null total is treated as 0, which yields 0 for every asset under either split.
            var totalAmountOfAgent = parameters.FixedRemunerationForAgent.Value ?? 0;

            foreach (var companyAgentId in distinctAgents)
            {
                var physicalAssetsInformation = parameters.PhysicalAssetsInformation.Where(x => x.CompanyAgentId == companyAgentId).ToList();

                // If the apuration type is neither consumption nor quantity, no items are added
                // for any agent.
                if (parameters.FixedRemunerationForAgent.ApurationTypeReference.IsConsumption())
                {
                    CalculateAndApplyProportionUsingVolume(results, physicalAssetsInformation, totalAmountOfAgent);
                }
                else if (parameters.FixedRemunerationForAgent.ApurationTypeReference.IsQuantity())
                {
                    CalculateAndApplyProportionUsingCounting(results, physicalAssetsInformation, totalAmountOfAgent);
                }
            }
        }

        /// <summary>
        /// Splits totalValue by each asset's share of the agent's consumed volume, rounded to 2
        /// decimals; volumes 30 and 70 with a total of 1000 give 300.00 and 700.00. No remainder
        /// correction is made here, so rounded parts can differ from the total by cents.
        /// </summary>
        private void CalculateAndApplyProportionUsingVolume(ServiceRemunerationCostsCalculationResults results, List<PhysicalAssetInformation> physicalAssetsInformation, decimal totalValue)
        {
            var sumOfVolume = physicalAssetsInformation.Sum(x => x.VolumeConsummed);

            foreach (var physicalAsset in physicalAssetsInformation)
            {
                var remunerationItem = new ServiceRemuneration(physicalAsset.PhysicalAssetId);

                var finalValueOfPortion = 0M;

                // A zero volume sum would divide by zero, so all of the agent's assets get 0
                // instead.
                if (sumOfVolume != 0)
                {
                    // Division happens before multiplication, e.g. 30/100*1000 = 0.3*1000 = 300.
                    // Math.Round on a decimal with two digits uses round-half-to-even.
                    finalValueOfPortion = System.Math.Round(physicalAsset.VolumeConsummed / sumOfVolume * totalValue, 2);
                }

                remunerationItem.Value = new CalculationResult(new StepBuilder()
                                                                .WithDescription("Aplicando proporção conforme")
                                                                .WithFormula("(p1/p2)*p3")
                                                                .AddParameter("p1", "Volume Consumido", physicalAsset.VolumeConsummed)
                                                                .AddParameter("p2", "Soma dos Consumos do Agente", sumOfVolume)
                                                                .AddParameter("p3", "Total do Agente", totalValue)
                                                                .WithResultRounded(finalValueOfPortion, 2)
                                                                .Build());

                results.FixedForAgent.Add(remunerationItem);
            }
        }

        /// <summary>
        /// Splits totalValue evenly among the agent's assets and keeps the rounded sum, so the
        /// rounding shortfall can be given to the last asset.
        /// </summary>
        private void CalculateAndApplyProportionUsingCounting(ServiceRemunerationCostsCalculationResults results, List<PhysicalAssetInformation> physicalAssetsInformation, decimal totalValue)
        {
            // For an empty list the loop never runs, so the division by this count never sees 0.
            var countPhysicalAssets = physicalAssetsInformation.Count;
            decimal valueApported = 0;
            foreach (var physicalAsset in physicalAssetsInformation)
            {
                var remunerationItem = new ServiceRemuneration(physicalAsset.PhysicalAssetId);

                // Example: 3 assets and 100 give 1/3*100 = 33.333..., rounded to 33.33 each, for a
                // sum of 99.99.
                var finalValueOfPortion = System.Math.Round(1 / (decimal)countPhysicalAssets * totalValue, 2);
                valueApported += finalValueOfPortion;

                remunerationItem.Value = new CalculationResult(new StepBuilder()
                                                                    .WithDescription("Aplicando proporção conforme")
                                                                    .WithFormula("(1/p1)*p2") 
                                                                    .AddParameter("p1", "Quantidade do Agente", countPhysicalAssets)
                                                                    .AddParameter("p2", "Total do Agente", totalValue) 
                                                                    .WithResultRounded(finalValueOfPortion, 2)
                                                                    .Build());

                results.FixedForAgent.Add(remunerationItem);
            }

            // Continuing the example, the rest of 0.01 raises the last asset to 33.34. The
            // correction runs only when the rounded sum is nonzero and below the total; a sum
            // above the total is left as it is.
            if (valueApported != 0 && valueApported < totalValue) //Aplica o "resto" ao ultimo valor
            {
                var rest = totalValue - valueApported;
                // The last item in FixedForAgent is the one just added for this agent's last
                // asset, since items are appended in loop order. A nonzero valueApported
                // guarantees that at least one was added.
                results.FixedForAgent.LastOrDefault().Value.Result += rest;
            }
        }

        /// <summary>
        /// Prices each asset's volume at UnitPrice and appends one item per asset. It then stores
        /// the priced volume total and fits the summed value to the usage floor/ceiling.
        /// </summary>
        private void CalculateForEnergyConsumptionCosts(ServiceRemunerationCostsCalculationParameters parameters, ServiceRemunerationCostsCalculationResults results)
        {
            // Without usage configuration EnergyUsage gets no items and EnergyUsageVolume is not
            // set.
            if (parameters.RemunerationBasedOnUsage == null) return;

            // Both totals accumulate over all assets: totalValue feeds the floor/ceiling check and
            // totalVolumeApported becomes EnergyUsageVolume.
            var totalValue = 0M;

            var totalVolumeApported = 0M;

            foreach (var physicalAsset in parameters.PhysicalAssetsInformation)
            {
                var remunerationItem = new ServiceRemuneration(physicalAsset.PhysicalAssetId);

                var currentValue = 0M;

                // Apportionment type: the value is apportioned volume times unit price, e.g. 10 *
                // 50 = 500.
                if (parameters.RemunerationBasedOnUsage.EnergyTypeReference.IsApportionmentVolume())
                {
                    totalVolumeApported += physicalAsset.VolumeApported;
                    currentValue = physicalAsset.VolumeApported * parameters.RemunerationBasedOnUsage.UnitPrice;
                    remunerationItem.Value = new CalculationResult(new StepBuilder()
                                                                .WithDescription("Calculando valor conforme Rateio")
                                                                .WithFormula("p1*p2")
                                                                .AddParameter("p1", "Volume rateado", physicalAsset.VolumeApported)
                                                                .AddParameter("p2", "Valor MWh do Serviço", parameters.RemunerationBasedOnUsage.UnitPrice)
                                                                .WithResult(currentValue)
                                                                .Build());

                }
                else if (parameters.RemunerationBasedOnUsage.EnergyTypeReference.IscontractedVolume())
                {
                    // Contracted type: the asset's share of the final ACL volume is applied to the
                    // contracted volume and then priced. Example: apportioned 50 of a final 200
                    // gives 0.25; 0.25 * contracted 180 = 45; 45 * price 50 = 2250.
                    var proportion = 0M;
                    // A final volume of zero or less leaves the proportion at 0, so the asset's
                    // value becomes 0 instead of dividing by zero.
                    if (parameters.AclOperation.TotalFinalVolume > 0)
                    {
                        proportion = physicalAsset.VolumeApported / parameters.AclOperation.TotalFinalVolume;
                        
                    }
                    remunerationItem.Value = new CalculationResult(new StepBuilder()
                                                                    .WithDescription("Calculando proporção entre Volume do Ativo vs Volume Ajustado")
                                                                    .WithFormula("p1/p2")
                                                                    .AddParameter("p1", "Volume Ajustado (total)", physicalAsset.VolumeApported)
                                                                    .AddParameter("p2", "Valor Contratado", parameters.AclOperation.TotalFinalVolume)
                                                                    .WithResult(proportion)
                                                                    .Build());                       

                    var volumeWithProportion = proportion * parameters.AclOperation.TotalContractedVolume;

                    currentValue = volumeWithProportion * parameters.RemunerationBasedOnUsage.UnitPrice;

                    totalVolumeApported += volumeWithProportion;

                    // Adds a second step to the same result, so the item's trace shows both the
                    // proportion and the priced value.
                    remunerationItem.Value.AddStep(new StepBuilder()
                                                                    .WithDescription("Calculando proporção entre Volume Ajustado e Volume Contratado")
                                                                    .WithFormula("p1*p2*p3")
                                                                    .AddParameter("p1", "Proporção", proportion)
                                                                    .AddParameter("p2", "Total Contratado", parameters.AclOperation.TotalContractedVolume)
                                                                    .AddParameter("p3", "Valor MWh do Serviço", parameters.RemunerationBasedOnUsage.UnitPrice)
                                                                    .WithResult(currentValue)
                                                                    .Build());

                }

                // With neither energy type, no value is assigned here and the item adds 0 to the
                // total, but it is still appended.
                results.EnergyUsage.Add(remunerationItem);

                totalValue += currentValue;
            }

            // For the contracted type this is the sum of the scaled volumes (45 in the example),
            // not of the apportioned ones.
            results.EnergyUsageVolume = totalVolumeApported;

            // The floor/ceiling check uses the unrounded sum of all currentValue amounts.
            ApplyFloorCeiling(parameters.RemunerationBasedOnUsage.RangeLimits, totalValue, results.EnergyUsage);
        }

        /// <summary>
        /// Builds an overall economy trace in EconomyCalculation and one economy item per asset
        /// carrying the service value derived from it. It then fits the summed service value to the
        /// economy floor/ceiling. It depends on the three earlier lists already being filled.
        /// </summary>
        private void CalculateForEconomy(ServiceRemunerationCostsCalculationParameters parameters, ServiceRemunerationCostsCalculationResults results)
        {
            // Assigned before the configuration check, so EconomyCalculation is non-null even when
            // economy remuneration is not configured.
            results.EconomyCalculation = new CalculationResult();

            if (parameters.RemunerationBasedOnEconomy == null) return;

            var totalAclCost = parameters.PhysicalAssetsInformation.Sum(x => x.AclTotalCost);
            var totalAcrCost = parameters.PhysicalAssetsInformation.Sum(x => x.AcrTotalCost);

            var sumRemunerationValue = 0M;

            // A null list contributes 0, and the nullable Sum skips items whose Value is null.
            sumRemunerationValue = sumRemunerationValue + (results.FixedForPhisicalAsset?.Sum(x => x.Value?.Result) ?? 0);
            sumRemunerationValue = sumRemunerationValue + (results.FixedForAgent?.Sum(x => x.Value?.Result) ?? 0);
            sumRemunerationValue = sumRemunerationValue + (results.EnergyUsage?.Sum(x => x.Value?.Result) ?? 0);

            // Economy is ACR cost minus ACL cost minus all service costs. For example, ACR 1000,
            // ACL 700 and services 100 give -1*(700+100-1000) = 200. A negative result means ACL
            // plus services cost more than ACR.
            var economy = -1 * (totalAclCost + sumRemunerationValue - totalAcrCost);

            results.EconomyCalculation.AddStep(new StepBuilder()
                                                .WithDescription("Calculando valor da Economia")
                                                .WithFormula("(p1+p2)-p3")
                                                .AddParameter("p1", "Custo total ACL", totalAclCost)
                                                .AddParameter("p2", "Custo do Serviço ", sumRemunerationValue)
                                                .AddParameter("p3", "Custo total ACR", totalAcrCost)
                                                .WithResult(economy)
                                                .Build());

            var percentageEconomy = 0M;

            // The percentage is kept as a fraction, e.g. 200/1000 = 0.2. It stays 0 when the ACR
            // total is 0, which avoids dividing by zero.
            if(totalAcrCost != 0)
            {
                percentageEconomy = economy / totalAcrCost;
            }

            results.EconomyCalculation.AddStep(new StepBuilder()
                                                .WithDescription("Calculando % da Economia Inicial")
                                                .WithFormula("p1/p2")
                                                .AddParameter("p1", "Valor da Economia", economy)
                                                .AddParameter("p2", "Custo total ACR", totalAcrCost)
                                                .WithResult(percentageEconomy)
                                                .Build());

            // Sum of the per-asset service values, used only for the floor/ceiling check at the
            // end.
            var totalService = 0M;

            foreach (var physicalAssetInformation in parameters.PhysicalAssetsInformation)
            {
                var result = new CalculationResult();
            
                var sumRemunerationValueAssetPhysical = 0M;

                // Only the first item per asset id is counted in each list, so an asset id
                // repeated in PhysicalAssetsInformation receives the first item's value each time.
                sumRemunerationValueAssetPhysical += results.FixedForPhisicalAsset?.FirstOrDefault(x => x.PhyscialAssetId == physicalAssetInformation.PhysicalAssetId)?.Value?.Result ?? 0;
                sumRemunerationValueAssetPhysical += results.FixedForAgent?.FirstOrDefault(x => x.PhyscialAssetId == physicalAssetInformation.PhysicalAssetId)?.Value?.Result ?? 0;
                sumRemunerationValueAssetPhysical += results.EnergyUsage?.FirstOrDefault(x => x.PhyscialAssetId == physicalAssetInformation.PhysicalAssetId)?.Value?.Result ?? 0;

                // Uses the same formula as the overall economy, restricted to this asset's costs
                // and the service values assigned to it.
                var currentEconomy = -1 * (physicalAssetInformation.AclTotalCost + sumRemunerationValueAssetPhysical - physicalAssetInformation.AcrTotalCost);

                result.AddStep(new StepBuilder()
                                                .WithDescription("Calculando valor da Economia")
                                                .WithFormula("(p1+p2)-p3")
                                                .AddParameter("p1", "Custo do Ativo Físico no ACL", physicalAssetInformation.AclTotalCost)
                                                .AddParameter("p2", "Custo do Serviço atribuido ao Ativo Físico", sumRemunerationValueAssetPhysical)
                                                .AddParameter("p3", "Custo do Ativo Físico no ACR", physicalAssetInformation.AcrTotalCost)
                                                .WithResult(currentEconomy)
                                                .Build());

                var currentPercentageEconomy = 0M;

                if(physicalAssetInformation.AcrTotalCost != 0)
                {
                    // This per-asset fraction, not the overall one, is what selects the value
                    // range in FindValueOfService.
                    currentPercentageEconomy = currentEconomy / physicalAssetInformation.AcrTotalCost; // usando a soma do ativo no acr
                }


                result.AddStep(new StepBuilder()
                                                .WithDescription("Calculando % da Economia Inicial")
                                                .WithFormula("p1/p2")
                                                .AddParameter("p1", "Valor da Economia", currentEconomy)
                                                .AddParameter("p2", "Custo do Ativo Físico no ACR", physicalAssetInformation.AcrTotalCost)
                                                .WithResult(currentPercentageEconomy)
                                                .Build());

                var valueOfService = 0M;

                // Only a negative economy forces 0. An economy of exactly 0 still goes through
                // FindValueOfService, where a fixed-value setup can still return a nonzero amount.
                if (currentEconomy < 0)
                {
                    valueOfService = 0M; //economia não houve
                    result.AddStep(new StepBuilder()
                                .WithDescription($"Definindo valor do serviço como 0. Não houve economia")                          
                                .WithResult(valueOfService)
                                .Build());
                }
                else
                {
                    valueOfService = FindValueOfService(result, parameters, currentPercentageEconomy, currentEconomy);
                }

                // valueOfService is not stored on the item directly; the last step added to result
                // carries it as its result.
                totalService += valueOfService;

                results.Economy.Add(new ServiceRemuneration(physicalAssetInformation.PhysicalAssetId) { Value = result });
            }

            // The limits are checked against the summed service values, and any rescaling steps go
            // onto the per-asset results just built.
            ApplyFloorCeiling(parameters.RemunerationBasedOnEconomy.RangeLimits, totalService, results.Economy);
        }

        /// <summary>
        /// Returns the service amount for one asset: either a fixed amount or a commission on the
        /// economy. Each comes from a single value or from ranges picked by the economy fraction,
        /// and the steps explaining the choice are appended to calculationResult.
        /// </summary>
        public decimal FindValueOfService(CalculationResult calculationResult, ServiceRemunerationCostsCalculationParameters parameters, decimal percentageEconomy, decimal economyValue)
        {
            decimal finalValue; 

            if (parameters.RemunerationBasedOnEconomy.RemunerationTypeRef.IsFixedValue())
            {
                if (!parameters.RemunerationBasedOnEconomy.HasValueRange)
                {
                    // Without ranges, the first range's ReferenceValue is the single amount, or 0
                    // when ValueRange is null or empty.
                    finalValue = parameters.RemunerationBasedOnEconomy.ValueRange?.FirstOrDefault()?.ReferenceValue ?? 0;
                    calculationResult.AddStep(new StepBuilder()
                                            .WithDescription($"Remuneração da Economia Fixa em Valor Final (Sem faixas)")   
                                            .WithResult(finalValue)
                                            .Build());
                }
                else
                {
                    // With ranges, the matching range's ReferenceValue is the amount itself, not a
                    // percentage.
                    finalValue = FindRangeValueByEconomyPercent(parameters.RemunerationBasedOnEconomy.ValueRange, percentageEconomy, calculationResult);
                }

                return finalValue;

            }
            else
            {
                // Commission branch: the reference value is read as a percentage and turned into
                // an amount by CalculateValue.
                decimal serviceComission;

                if (!parameters.RemunerationBasedOnEconomy.HasValueRange)
                {
                    // Uses the same fallback as the fixed branch: the first range's
                    // ReferenceValue, or 0.
                    serviceComission = parameters.RemunerationBasedOnEconomy.ValueRange?.FirstOrDefault()?.ReferenceValue ?? 0; //Busca o unico valor referente 
                }
                else
                {
                    serviceComission = FindRangeValueByEconomyPercent(parameters.RemunerationBasedOnEconomy.ValueRange, percentageEconomy, calculationResult); 
                }

                finalValue = CalculateValue(calculationResult, economyValue, serviceComission, parameters.RemunerationBasedOnEconomy.IsValueConsideredInValue); //Calcula o valor da comissao       

                return finalValue;
            }
        }

        /// <summary>
        /// Returns the ReferenceValue of the first range whose IsBetween accepts the fraction, so
        /// list order decides between overlapping ranges. When nothing matches, it records a step
        /// and returns 0. The fraction is the raw ratio, e.g. 0.2 for a 20% economy, and range
        /// bounds are compared on that scale.
        /// </summary>
        public decimal FindRangeValueByEconomyPercent(List<RemunerationBasedOnEconomy.RangeValue> valueRanges, decimal percentualEconomy, CalculationResult calculationResult)
        {
            // An empty list while ranges are enabled is a configuration error, so it throws
            // instead of returning 0.
            if (!valueRanges.Any()) throw new Exception("A remuneração foi configurada como faixas, porem não foram definidas faixas de valor.");

            foreach (var valueRange in valueRanges)
            {
                if (valueRange.IsBetween(percentualEconomy))
                {
                    calculationResult.AddStep(new StepBuilder()
                                        .WithDescription($"Faixa de Valor encontrada, entre {valueRange.MinValue} e {valueRange.MaxValue}")                                   
                                        .WithResult(valueRange.ReferenceValue)
                                        .Build());

                    return valueRange.ReferenceValue;
                }
            }

            calculationResult.AddStep(new StepBuilder()
                                        .WithDescription($"Não foi encontrada faixa de falor para o Percentual de Economia")                                
                                        .WithResult(0M)
                                        .Build());

            return 0; //Não encontrou nenhuma faixa que englobe o percentual da economia
        }

        /// <summary>
        /// Turns a commission given in percent into an amount, so 10 becomes 0.1. Without
        /// considerServiceValue the amount is economy * 0.1, e.g. 200 gives 20.
        /// </summary>
        public decimal CalculateValue(CalculationResult calculationResult, decimal economyValue, decimal serviceComission, bool considerServiceValue)
        {
            serviceComission = serviceComission / 100;

            decimal value;

            // When the service value counts as a cost, the fee F must satisfy F = c*(E - F), which
            // solves to F = E*c/(1+c). For E = 200 and c = 0.1 that is 200*0.1/1.1 ≈ 18.18.
            if (considerServiceValue)
            {
                value = economyValue * (serviceComission / (1 + serviceComission));
                calculationResult.AddStep(new StepBuilder()
                                        .WithDescription($"Calculando o Valor do Serviço (Considerandoo valor do serviço no custo)")   
                                        .WithFormula("p1*(p2/(1+p2))")
                                        .AddParameter("p1", "Valor da Economia", economyValue)
                                        .AddParameter("p2", "% de Remuneração sobre Economia ", serviceComission)
                                        .WithResult(value)
                                        .Build());

                return value;
            }
            else
            {
                value = economyValue * serviceComission;
                calculationResult.AddStep(new StepBuilder()
                                        .WithDescription($"Calculando o Valor do Serviço (Valor do Serviço não considerado no custo)")   
                                        .WithFormula("p1*p2")
                                        .AddParameter("p1", "Valor da Economia", economyValue)
                                        .AddParameter("p2", "% de Remuneração sobre Economia ", serviceComission)
                                        .WithResult(value)
                                        .Build());
                return value;
            }          
        }


        /// <summary>
        /// Fits a list's total to RangeLimits by adding a rescaling step to each item that has a
        /// non-null Value; items with a null Value are skipped.
        /// </summary>
        private void ApplyFloorCeiling(RangeLimits rangeLimits, decimal totalValue, List<ServiceRemuneration> listToapply)
        {
            // A zero total gives no ratio to scale by, so this branch uses an even split instead.
            // For example, a floor of 100 over 4 items gives 0.25 * 100 = 25.00 each.
            if(totalValue == 0 && listToapply.Any())
            {
                //Aplica o valor de piso fixo (piso/numero de ativos) ou zero, caso valor piso seja null
                decimal proportionToAdjustment = decimal.One / listToapply.Count();
                decimal floor = rangeLimits.Floor ?? 0;

                foreach (var item in listToapply)
                {
                    if (item.Value != null)
                    {
                        var adjustedValue = MathUtils.Round(floor * proportionToAdjustment, 2);

                        item.Value.AddStep(new StepBuilder()
                                                .WithDescription("Adequando valor ao Piso/Teto (Linear)")
                                                .WithFormula("p1*p2")
                                                .AddParameter("p1", "Valor do Piso", floor)
                                                .AddParameter("p2", "Proporção (linear)", proportionToAdjustment)
                                                .WithResultRounded(adjustedValue, 2)
                                                .Build());
                    }
                }
            }
            else
            {
                // Totals already within the limits get no extra step.
                if(rangeLimits.IsBetween(totalValue)) return;
                // Every item is multiplied by the same proportion, so the relative shares between
                // assets are kept.
                var proportionToAdjustment = rangeLimits.CalculateProportionToAdjustment(totalValue);

                foreach (var item in listToapply)
                {
                    if (item.Value != null)
                    {
                        var adjustedValue = MathUtils.Round(item.Value.Result * proportionToAdjustment, 2);

                        item.Value.AddStep(new StepBuilder()
                                                .WithDescription("Adequando valor ao Piso/Teto")
                                                .WithFormula("p1*p2")
                                                .AddParameter("p1", "Valor Original", item.Value.Result)
                                                .AddParameter("p2", "Proporção", proportionToAdjustment)
                                                .WithResultRounded(adjustedValue, 2)
                                                .Build());
                    }
                }
            }
        }

        /// <summary>
        /// Scales every item by ratio and records it as a step. Value is dereferenced without a
        /// check, so callers pass only lists built from items with a non-null Value.
        /// </summary>
        private void ApplyManualAdjustment(decimal ratio, List<ServiceRemuneration> listToapply)
        {
            foreach (var item in listToapply)
            {
                var adjustedValue = MathUtils.Round(item.Value.Result * ratio, 2);

                item.Value.AddStep(new StepBuilder()
                                        .WithDescription("Adequando ao valor Ajustado")
                                        .WithFormula("p1*p2")
                                        .AddParameter("p1", "Valor Original", item.Value.Result)
                                        .AddParameter("p2", "Fator de Ajuste", ratio)
                                        .WithResultRounded(adjustedValue, 2)
                                        .Build());
            }
        }

        /// <summary>
        /// Rescales copies of listSource so they add up to adjustedValue; the adjustment steps go
        /// only onto the target list. Example: values 30 and 70 with an adjusted total of 150 give
        /// a ratio of 1.5, so 45.00 and 105.00.
        /// </summary>
        private void ApplyAdjustmentForItem( List<ServiceRemuneration> listSource, List<ServiceRemuneration> listTarget, decimal adjustedValue)
        {
            var currentValue = listSource.Sum(x => x.Value != null ? x.Value.Result : 0);

            var ratio = CalculateRatio(currentValue, adjustedValue);

            foreach (var item in listSource)
            {
                if (item.Value != null)
                {
                    // Items with a null Value are neither copied nor adjusted, so the target list
                    // can be shorter than the source.
                    listTarget.Add(new ServiceRemuneration(item.PhyscialAssetId) { Value = item.Value.Copy() });
                }
            }

            ApplyManualAdjustment( ratio, listTarget);
        }

        private decimal CalculateRatio(decimal originalValue, decimal adjustedValue)
        {
            // A zero original sum has no ratio, so 0 is returned and every adjusted item becomes 0
            // whatever adjustedValue is.
            if (originalValue == 0) return 0;

            return adjustedValue / originalValue;
        }

        /// <summary>
        /// Each after-adjustment list is created only when its adjusted total is given and the
        /// matching list has items; otherwise that list is not assigned here. The original lists
        /// keep their computed values.
        /// </summary>
        private void AppplyAdjustments(ServiceRemunerationCostsCalculationParameters parameters, ServiceRemunerationCostsCalculationResults results)
        {
            if (parameters.AdjustedValueFixedRemunerationForAgent.HasValue && results.FixedForAgent.Any())
            {
                results.FixedForAgentAfterAdjustment = new List<ServiceRemuneration>();
                ApplyAdjustmentForItem( results.FixedForAgent, results.FixedForAgentAfterAdjustment, parameters.AdjustedValueFixedRemunerationForAgent.Value);
            }

            if (parameters.AdjustedValueFixedRemunerationForPhysicalAssets.HasValue && results.FixedForPhisicalAsset.Any())
            {
                results.FixedForPhisicalAssetAfterAdjustment = new List<ServiceRemuneration>();
                ApplyAdjustmentForItem(results.FixedForPhisicalAsset, results.FixedForPhisicalAssetAfterAdjustment,  parameters.AdjustedValueFixedRemunerationForPhysicalAssets.Value);
            }

            if (parameters.AdjustedValueForBasedOnUsage.HasValue && results.EnergyUsage.Any())
            {
                results.EnergyUsageAfterAdjustment = new List<ServiceRemuneration>();
                ApplyAdjustmentForItem( results.EnergyUsage, results.EnergyUsageAfterAdjustment, parameters.AdjustedValueForBasedOnUsage.Value);
            }

            if (parameters.AdjustedValueForBasedOnEconomy.HasValue && results.Economy.Any())
            {
                results.EconomyAfterAdjustment = new List<ServiceRemuneration>();
                ApplyAdjustmentForItem(results.Economy, results.EconomyAfterAdjustment, parameters.AdjustedValueForBasedOnEconomy.Value);
            }
        }
    }
}
