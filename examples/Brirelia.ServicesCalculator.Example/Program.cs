/*
 * Builds one set of energy-balance inputs, runs EnergyBalanceCalculation on them once and writes
 * its three results to the console, each followed by its numbered steps and the parameters each
 * step used.
 */
using System;
using System.Globalization;
using Brirelia.ServicesCalculator.DomainService.EnergyBalance;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.Example
{
    /// <summary>
    /// Computes one month's energy balance of a free-market consumer and prints every result with
    /// the steps that led to it.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // Under the rule traced in EnergyBalanceCalculationTests, the 3 % contract losses give
            // 30, so the balance is (1000 + 10) - (1000 + 30) = -20 and the settlement is -20 ×
            // 150 = -3000.
            var parameters = new EnergyBalanceCalculationParameters
            {
                Consumption = 1000m,
                AclOperation_Losses = 3m,
                ProInfa = 10m,
                ACLVolume = 1000m,
                PLD = 150m
            };

            var result = new EnergyBalanceCalculation().Calculate(parameters);

            Print("Perdas", result.Losses);
            Print("Balanço Energético", result.EnergyBalance);
            Print("Liquidação Financeira", result.FinancialSettlementCalculation);
        }

        private static void Print(string name, CalculationResult calculation)
        {
            // InvariantCulture keeps the decimal point a dot whatever the machine's culture is.
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: {1}", name, calculation.Result));
            foreach (var step in calculation.CalculationSteps)
            {
                // Trim drops the stray space left when the description or the formula is empty or
                // null.
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "  step {0}: {1} = {2}", step.Index, (step.Description + " " + step.Formula).Trim(), step.Result));
                foreach (var parameter in step.Parameters)
                {
                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "    {0} ({1}) = {2}", parameter.Name, parameter.Description, parameter.Value));
                }
            }
        }
    }
}
