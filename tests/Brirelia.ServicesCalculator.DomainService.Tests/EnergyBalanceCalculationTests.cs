/*
 * Checks EnergyBalanceCalculation. Losses are a percentage of consumption, the balance is ACL
 * volume plus PROINFA less consumption and losses, and the settlement is the balance times PLD.
 */
using Brirelia.ServicesCalculator.DomainService.EnergyBalance;
using Xunit;

namespace Brirelia.ServicesCalculator.DomainService.Tests
{
    public class EnergyBalanceCalculationTests
    {
        [Fact]
        public void Calculate_ContractLosses_GiveBalanceAndSettlementAtPld()
        {
            // All three loss percentages are set, so the test fixes which one is used.
            var result = new EnergyBalanceCalculation().Calculate(new EnergyBalanceCalculationParameters
            {
                Consumption = 1000m,
                AclOperation_Losses = 3m,
                GravityCenter_Losses = 5m,
                Submarket_Losses = 7m,
                ProInfa = 10m,
                ACLVolume = 1100m,
                PLD = 200m
            });

            // The contract loss wins: 3 % of 1000 = 30; (1100 + 10) - (1000 + 30) = 80; 80 × 200.
            Assert.Equal(30m, result.Losses.Result);
            Assert.Equal(80m, result.EnergyBalance.Result);
            Assert.Equal(16000m, result.FinancialSettlementCalculation.Result);
        }

        [Fact]
        public void Calculate_OnlySubmarketLosses_ShortfallIsSettledNegative()
        {
            var result = new EnergyBalanceCalculation().Calculate(new EnergyBalanceCalculationParameters
            {
                Consumption = 1000m,
                Submarket_Losses = 7m,
                ProInfa = 0m,
                ACLVolume = 1000m,
                PLD = 100m
            });

            // 7 % of 1000, with no contract losses given.
            Assert.Equal(70m, result.Losses.Result);
            // (1000 + 0) - (1000 + 70) = -70, and -70 × 100 = -7000: a shortfall settles as a
            // negative amount.
            Assert.Equal(-70m, result.EnergyBalance.Result);
            Assert.Equal(-7000m, result.FinancialSettlementCalculation.Result);
        }
    }
}
