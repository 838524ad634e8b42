/*
 * Splits company-level charges across physical assets by each asset's share of total consumption,
 * producing one PremisesApportionment per asset in input order. The sum and count are taken once,
 * and each asset's proportion is computed once and reused for all six charges. A charge is applied
 * only when supplied, so absent charges leave the matching property null. Every share is recorded
 * as a p1*p2 step rounded to two decimal places.
 */
using System.Linq;
using Brirelia.ServicesCalculator.Domain.Core.Utils;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.PremisesApportionments
{
    public class PremisesApportionmentsCalculation : IPremisesApportionmentsCalculation
    {
        public PremisesApportionmentsCalculationResults Calculate(PremisesApportionmentsCalculationParameters parameters)
        {
            var premisesApportionmentsCalculationResults = new PremisesApportionmentsCalculationResults();
            // An empty asset list gives a sum of 0, skips the loop and returns an empty result
            // list.
            decimal consumptionAmmounts = parameters.PhisiycalAssetsConsumptions.Sum(x => x.TotalConsumption);
            int phisiycalAssetsQty = parameters.PhisiycalAssetsConsumptions.Count;

            foreach (var phisiycalAssetsConsumption in parameters.PhisiycalAssetsConsumptions)
            {
                // When total consumption is zero or less, a single asset bears the whole charge;
                // with several assets each keeps a proportion of zero and receives nothing.
                decimal calculatedProportion = 0;
                if (consumptionAmmounts > 0)
                {
                    // Consumptions of 30 and 70 give proportions of 0.3 and 0.7, so a charge of
                    // 1000 becomes 300 and 700.
                    calculatedProportion = phisiycalAssetsConsumption.TotalConsumption / consumptionAmmounts;
                }
                else if (phisiycalAssetsQty == 1)
                {
                    calculatedProportion = 1;
                }

                var result = new PremisesApportionment()
                {
                    PhisycalAssetId = phisiycalAssetsConsumption.PhisicalAssetId,
                };

                // When the charge is null no step is built, and consumers must handle the null
                // property.
                if (parameters.Eer != null)
                {
                    result.Eer = new CalculationResult(
                        new StepBuilder()
                            .WithDescription("Aplicando proporção ao valor definido para a Empresa")
                            .WithFormula("p1*p2")
                            .AddParameter("p1", "Proporção", calculatedProportion)
                            .AddParameter("p2", "Valor", parameters.Eer.Value)
                            .WithResultRounded(MathUtils.ApplyProportion(calculatedProportion, parameters.Eer.Value, 2), 2)
                        .Build());
                }
                if (parameters.FinancialSettlementExpected != null)
                {
                    result.FinancialSettlementExpected = new CalculationResult(
                        new StepBuilder()
                            .WithDescription("Aplicando proporção ao valor definido para a Empresa")
                            .WithFormula("p1*p2")
                            .AddParameter("p1", "Proporção", calculatedProportion)
                            .AddParameter("p2", "Valor", parameters.FinancialSettlementExpected.Value)
                            .WithResultRounded(MathUtils.ApplyProportion(calculatedProportion, parameters.FinancialSettlementExpected.Value, 2), 2)
                        .Build());
                }
                if (parameters.FinalcialSettlementReal != null)
                {
                    result.FinancialSettlementReal = new CalculationResult(
                        new StepBuilder()
                            .WithDescription("Aplicando proporção ao valor definido para a Empresa")
                            .WithFormula("p1*p2")
                            .AddParameter("p1", "Proporção", calculatedProportion)
                            .AddParameter("p2", "Valor", parameters.FinalcialSettlementReal.Value)
                            .WithResultRounded(MathUtils.ApplyProportion(calculatedProportion, parameters.FinalcialSettlementReal.Value, 2), 2)
                        .Build());
                }
                if (parameters.FinancialGuarantee != null)
                {
                    result.FinancialGuarantee = new CalculationResult(
                        new StepBuilder()
                            .WithDescription("Aplicando proporção ao valor definido para a Empresa")
                            .WithFormula("p1*p2")
                            .AddParameter("p1", "Proporção", calculatedProportion)
                            .AddParameter("p2", "Valor", parameters.FinancialGuarantee.Value)
                            .WithResultRounded(MathUtils.ApplyProportion(calculatedProportion, parameters.FinancialGuarantee.Value, 2), 2)
                        .Build());
                }
                if (parameters.AssociativeContributions != null)
                {
                    result.AssociativeContributions = new CalculationResult(
                        new StepBuilder()
                            .WithDescription("Aplicando proporção ao valor definido para a Empresa")
                            .WithFormula("p1*p2")
                            .AddParameter("p1", "Proporção", calculatedProportion)
                            .AddParameter("p2", "Valor", parameters.AssociativeContributions.Value)
                            .WithResultRounded(MathUtils.ApplyProportion(calculatedProportion, parameters.AssociativeContributions.Value, 2), 2)
                        .Build());
                }
                if (parameters.ChargeRepass != null)
                {
                    result.ChargeRepass = new CalculationResult(
                        new StepBuilder()
                            .WithDescription("Aplicando proporção ao valor definido para a Empresa")
                            .WithFormula("p1*p2")
                            .AddParameter("p1", "Proporção", calculatedProportion)
                            .AddParameter("p2", "Valor", parameters.ChargeRepass.Value)
                            .WithResultRounded(MathUtils.ApplyProportion(calculatedProportion, parameters.ChargeRepass.Value, 2), 2)
                        .Build());
                }

                // Appended in the order of PhisiycalAssetsConsumptions, so positions in the two
                // lists correspond.
                premisesApportionmentsCalculationResults.premisesApportionments.Add(result);

            }

            return premisesApportionmentsCalculationResults;
        }

    }
}
