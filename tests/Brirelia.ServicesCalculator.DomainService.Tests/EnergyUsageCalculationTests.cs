/*
 * Checks EnergyUsageCalculation on demand overrun and load factor. The amount over contract is
 * billed only once it passes the allowed tolerance. A demand test or the green modality changes
 * which values are compared.
 */
using Brirelia.ServicesCalculator.DomainService.EnergyUsage;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Xunit;

namespace Brirelia.ServicesCalculator.DomainService.Tests
{
    public class EnergyUsageCalculationTests
    {
        [Fact]
        public void Calculate_BlueModality_BillsOverrunPastToleranceAndLoadFactor()
        {
            var result = new EnergyUsageCalculation().Calculate(new EnergyUsageCalculationParameters
            {
                ACL_TariffModality = new TariffModality("4"),
                ContractedPeakDemand = 500m,
                PeakDemand = 530m,
                PeakPercentageTolerance = 0.05m,
                ContractedOffPeakDemand = 1000m,
                OffPeakDemand = 1040m,
                OffPeakPercentageTolerance = 0.05m,
                PeakConsumption = 33m,
                PeakHours = 66m,
                OffPeakConsumption = 396m,
                OffPeakHours = 660m
            });

            // Peak: 30 over, beyond 5 % of 500 (25), so all 30 is billed; off-peak: 40 is within 50.
            Assert.Equal(30m, result.OvertakingDemandAmmountPeak.Result);
            // Staying inside the tolerance bills nothing at all of the 40 over.
            Assert.Equal(0m, result.OvertakingDemandAmmountOffPeak.Result);
            // 33 / (500 / 1000 × 66) × 100 and 396 / (1000 / 1000 × 660) × 100.
            Assert.Equal(100m, result.ChargeFactorPeak.Result);
            Assert.Equal(60m, result.ChargeFactorOffPeak.Result);
        }

        [Fact]
        public void Calculate_DemandTest_UsesTheRuleOfEachReason()
        {
            // The second argument, 2, is StartEnergySupply for peak; the third, 5, is
            // IncreaseGreaterThanFivePercent for off-peak, going by PeakReasonTest.
            var demandTest = new TusdThreadDemandTest(true, 2, 5);
            // The previous off-peak of 150 feeds the increase rule traced below.
            demandTest.SetPreviousPeak(0m);
            demandTest.SetPreviousOffPeak(150m);

            var result = new EnergyUsageCalculation().Calculate(new EnergyUsageCalculationParameters
            {
                ACL_TariffModality = new TariffModality("4"),
                TusdThreadDemandTest = demandTest,
                ContractedPeakDemand = 100m,
                PeakDemand = 140m,
                ContractedOffPeakDemand = 200m,
                OffPeakDemand = 240m,
                OffPeakPercentageTolerance = 0.05m,
                PeakHours = 66m,
                OffPeakHours = 660m,
                PeakConsumption = 10m,
                OffPeakConsumption = 100m
            });

            // Start of supply allows 35 %: 140 passes 135, so the 40 over contract is billed.
            Assert.Equal(40m, result.OvertakingDemandAmmountPeak.Result);
            // Increase over 5 %: 200 + 5 % of 150 + 30 % of (200 - 150) = 222.5 < 240, so 40.
            Assert.Equal(40m, result.OvertakingDemandAmmountOffPeak.Result);
        }

        [Fact]
        public void Calculate_GreenModality_BillsOneDemandOffPeakAtTheLargerValues()
        {
            // Modality code 3 selects the green rules.
            var result = new EnergyUsageCalculation().Calculate(new EnergyUsageCalculationParameters
            {
                ACL_TariffModality = new TariffModality("3"),
                ContractedPeakDemand = 500m,
                PeakDemand = 520m,
                ContractedOffPeakDemand = 450m,
                OffPeakDemand = 480m,
                OffPeakPercentageTolerance = 0.01m,
                PeakHours = 66m,
                OffPeakHours = 660m,
                OffPeakConsumption = 100m
            });

            // 520 against 500 is 20 over, past 1 % of 500.
            Assert.Equal(0m, result.OvertakingDemandAmmountPeak.Result);
            // The off-peak check takes the larger used value, 520 of 520 and 480, against the
            // larger contract, 500 of 500 and 450. 1 % of 500 is 5 and 20 passes it, so all 20 is
            // billed.
            Assert.Equal(20m, result.OvertakingDemandAmmountOffPeak.Result);
        }
    }
}
