/*
 * Holds the three step results of the energy balance, filled in order as losses, balance and
 * settlement; each stays null until its step runs.
 */
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.EnergyBalance
{
    public class EnergyBalanceCalculationResults
    {
        public CalculationResult Losses { get; set; }
        public CalculationResult EnergyBalance { get; set; }
        public CalculationResult FinancialSettlementCalculation { get; set; }
    }
}
