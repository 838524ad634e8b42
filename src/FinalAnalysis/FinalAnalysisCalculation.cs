/*
 * Compares ACL costs with ACR costs. It yields gross and net savings as absolute amounts, as
 * fractions of the ACR cost and per MWh, plus per-MWh gross and net costs for each side. Each
 * figure is appended as a Step to a CalculationResult on a fresh FinalAnalysisResult, which
 * Calculate passes through three methods in turn. The ACL and ACR analyses use only the
 * parameters. Inside CalculateEconomyResults, the percentage and per-MWh economy read
 * EconomyGross.Result and EconomyNetValue.Result, so the matching economy step must be added
 * first.
 */
using Brirelia.ServicesCalculator.Domain.Core.Utils;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.FinalAnalysis
{
    public class FinalAnalysisCalculation : IFinalAnalysisCalculation
    {
        /// <summary>
        /// Builds a new result on every call and only reads the parameters. Every CalculationResult
        /// member of the result must already exist, since AddStep is called on each without a null
        /// check.
        /// </summary>
        public FinalAnalysisResult Calculate(FinalAnalysisParameters parameters)
        {

            var result = new FinalAnalysisResult();

            CalculateEconomyResults(parameters, result);

            MakeAclAnalysis(parameters, result);

            MakeAcrAnalysis(parameters, result);

            return result;
        }



        private void MakeAcrAnalysis(FinalAnalysisParameters parameters, FinalAnalysisResult result)
        {
            CalculateItemForMwh(result.MwhAcrGrossCost, parameters.ACR_GrossCost, parameters.VolumeConsummed);
            CalculateItemForMwh(result.MwhAcrCostNetValue, parameters.ACR_NetCost, parameters.VolumeConsummed);
        }

        private void MakeAclAnalysis(FinalAnalysisParameters parameters, FinalAnalysisResult result)
        {
            CalculateItemForMwh(result.MwhAclGrossCost, parameters.ACL_GrossCost, parameters.VolumeConsummed);
            CalculateItemForMwh(result.MwhAclCostNetValue, parameters.ACL_NetCost, parameters.VolumeConsummed);
        }


        private void CalculateEconomyResults(FinalAnalysisParameters parameters, FinalAnalysisResult result)
        {
            result.EconomyGross.AddStep(CalculateEconomy(parameters.ACL_GrossCost, parameters.ACR_GrossCost));
            // Reads the gross economy just added on the previous line, so these two lines cannot
            // swap.
            result.EconomyGrossPercentage.AddStep(CalculateEconomyPercentage(result.EconomyGross.Result, parameters.ACR_GrossCost));

            CalculateItemForMwh(result.MwhEconomyGross, result.EconomyGross.Result, parameters.VolumeConsummed);

            result.EconomyNetValue.AddStep(CalculateEconomy(parameters.ACL_NetCost, parameters.ACR_NetCost));
            // Same ordering as the gross case: the net economy step must be added before its
            // percentage is taken.
            result.EconomyNetValuePercentage.AddStep(CalculateEconomyPercentage(result.EconomyNetValue.Result, parameters.ACR_NetCost));

            CalculateItemForMwh(result.MwhEconomyNetValue, result.EconomyNetValue.Result, parameters.VolumeConsummed);
        }
        /// <summary>
        /// Returns a fraction, not a value multiplied by 100: an economy of 200 on an ACR cost of
        /// 1000 gives 0.2. An ACR cost of zero gives 0 instead of a DivideByZeroException.
        /// </summary>
        private Step CalculateEconomyPercentage(decimal economyValue, decimal acrCost)
        {
            decimal economyPercentage = 0;

            if (acrCost != decimal.Zero)
            {
                economyPercentage = (economyValue / acrCost);
            }

            return new StepBuilder()
                .WithDescription("Calculando % da Economia Inicial")
                .WithFormula("p1/p2")
                .AddParameter("p1", "Valor da Economia", economyValue)
                .AddParameter("p2", "Custo total ACR", acrCost)
                .WithResult(economyPercentage)
                .Build();
        }

        /// <summary>
        /// Economy is ACR minus ACL, so it is positive when ACL is cheaper: ACR 1000 and ACL 800
        /// give 200. A costlier ACL gives a negative value.
        /// </summary>
        private Step CalculateEconomy(decimal aclCost, decimal acrCost)
        {
            decimal economy = acrCost - aclCost;

            return new StepBuilder()
                     .WithDescription("Calculando valor da Economia")
                     .WithFormula("p1-p2")
                     .AddParameter("p1", "Custo total ACR", acrCost)
                     .AddParameter("p2", "Custo total ACL", aclCost)
                     .WithResult(economy)
                     .Build();
        }
        
        /// <summary>
        /// Appends one step to the given result: the value divided by consumption, rounded to 3
        /// decimal places, so 250 over 40 MWh gives 6.25. Zero consumption adds a "no consumption"
        /// step with result 0 instead of dividing. Negative consumption is divided like any other
        /// value.
        /// </summary>
        private void CalculateItemForMwh(CalculationResult calculationResult, decimal value, decimal mwh)
        {
            if (mwh == decimal.Zero)
                calculationResult.AddStep(
                   new StepBuilder()
                       .WithDescription("Não há consumo.")
                       .WithResult(decimal.Zero).Build());

            else
            {
                var valuePerMwh = MathUtils.Round(value / mwh, 3);

                calculationResult.AddStep(
                    new StepBuilder()
                        .WithDescription("Valor por MWH")
                        .WithFormula("p1/p2)")
                        .AddParameter("p1", "Valor", value)
                        .AddParameter("p2", "Consumo (Mwh)", mwh)
                        .WithResultRounded(valuePerMwh, 3)
                    .Build());
            }
        }
    }
}
