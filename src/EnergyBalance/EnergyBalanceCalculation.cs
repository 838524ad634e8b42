/*
 * Computes an energy balance in three dependent steps: losses as a percentage of consumption, then
 * the balance of ACL volume plus ProInfa against consumption plus losses, then a financial
 * settlement of that balance times PLD. Calculate creates one results object and passes it through
 * the steps in that order. Each later step reads the CalculationResult stored by the step before
 * it, so calling CalculateEnergyBalance before CalculateLosses, or CalculatePld before
 * CalculateEnergyBalance, reads a null property and throws NullReferenceException. Every step
 * stores its formula text, labeled parameters and value through StepBuilder, so the results carry
 * their own trace.
 */
using Brirelia.ServicesCalculator.Domain.Core.Utils;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.EnergyBalance
{
    public class EnergyBalanceCalculation : IEnergyBalanceCalculation
    {
        public EnergyBalanceCalculationResults Calculate(EnergyBalanceCalculationParameters parameters)
        {
            var result = new EnergyBalanceCalculationResults();
            CalculateLosses(result, parameters);

            CalculateEnergyBalance(result, parameters);
            CalculatePld(result, parameters);
            return result;
        }

        /// <summary>
        /// Passo 3: Efetua o cálculo das perdas
        /// </summary>
        /// <param name="result"></param>
        /// <param name="parameters"></param>
        public void CalculateLosses(EnergyBalanceCalculationResults result, EnergyBalanceCalculationParameters parameters)
        {
            decimal LossesValue;

            // Only one loss percentage is used, chosen by priority: the contract one if it has a
            // value, else the gravity center one, else the submarket one. A percentage set to 0
            // still wins over the later ones. Each branch computes through
            // MathUtils.GetValueFromPercent with 8 as the last argument and records the formula
            // consumption × percentage / 100.
            if (parameters.AclOperation_Losses.HasValue)
            {
                LossesValue = MathUtils.GetValueFromPercent(parameters.AclOperation_Losses.Value, parameters.Consumption, 8);
                result.Losses = new CalculationResult(new StepBuilder()
                .WithFormula("P1 * P2 / 100")
                .AddParameter("P1", "Consumo", parameters.Consumption)
                .AddParameter("P2", "Perda do Contrato", parameters.AclOperation_Losses.Value)
                .WithResult(LossesValue)
                .Build());
            }
            else if (parameters.GravityCenter_Losses.HasValue)
            {
                LossesValue = MathUtils.GetValueFromPercent(parameters.GravityCenter_Losses.Value, parameters.Consumption, 8);
                result.Losses = new CalculationResult(new StepBuilder()
                .WithFormula("P1 * P2 / 100")
                .AddParameter("P1", "Consumo", parameters.Consumption)
                .AddParameter("P2", "Perda Centro Gravidade", parameters.GravityCenter_Losses.Value)
                .WithResult(LossesValue)
                .Build());
            }
            else
            {
                // This is the fallback when neither other percentage has a value, so
                // Submarket_Losses must then be set: reading .Value of an empty nullable throws
                // InvalidOperationException.
                LossesValue = MathUtils.GetValueFromPercent(parameters.Submarket_Losses.Value, parameters.Consumption, 8);
                result.Losses = new CalculationResult(new StepBuilder()
                .WithFormula("P1 * P2 / 100")
                .AddParameter("P1", "Consumo", parameters.Consumption)
                .AddParameter("P2", "Perda Submercado", parameters.Submarket_Losses.Value)
                .WithResult(LossesValue)
                .Build());
            }
        }

        public void CalculateEnergyBalance(EnergyBalanceCalculationResults result, EnergyBalanceCalculationParameters parameters)
        {
            // Losses are added to the consumption side, and the total goes through MathUtils.Round
            // with 3 as the precision argument. Example: volume 500, ProInfa 20, consumption 480
            // and losses 12 give 520 - 492 = 28. A negative value means consumption plus losses
            // exceed the supply side.
            var energyBalance = MathUtils.Round(parameters.ACLVolume + parameters.ProInfa - (parameters.Consumption + result.Losses.Result), 3);
            result.EnergyBalance = new CalculationResult(new StepBuilder()
                .WithFormula("(P1 + P2) - (P3 + P4)")
                .AddParameter("P1", "Volume ACL (Contratos)", parameters.ACLVolume)
                .AddParameter("P2", "Proinfa", parameters.ProInfa)
                .AddParameter("P3", "Consumo", parameters.Consumption)
                .AddParameter("P4", "Perdas", result.Losses.Result)
                .WithResult(energyBalance).Build());
        }

        public void CalculatePld(EnergyBalanceCalculationResults result, EnergyBalanceCalculationParameters parameters)
        {
            // There is no rounding here, and the sign follows the balance: a balance of 28 at PLD
            // 100 gives 2800, and a balance of -10 gives -1000.
            var financialSettlement = result.EnergyBalance.Result * parameters.PLD;
            result.FinancialSettlementCalculation = new CalculationResult(new StepBuilder()
                .WithFormula("(p1*p2)")
                .AddParameter("P1", "Balanço Energético", result.EnergyBalance.Result)
                .AddParameter("P2", "PLD", parameters.PLD)
                .WithResult(financialSettlement)
                .Build());
        }
    }
}
