/*
 * Checks GeneratorCostsCalculation. The generated volume comes either from CapacityPercentage of
 * PeakConsume, or from PeakHoursAmmount times CapacityKW capped at PeakConsume. The cost is that
 * volume times Cost, and UseGenerator false zeroes both.
 */
using Brirelia.ServicesCalculator.DomainService.GeneratorCosts;
using Xunit;

namespace Brirelia.ServicesCalculator.DomainService.Tests
{
    public class GeneratorCostsCalculationTests
    {
        [Fact]
        public void Calculate_CapacityPercentage_TakesThatShareOfPeakConsumption()
        {
            // CapacityKW is set very high to show that, once CapacityPercentage is given, the kW
            // route does not set the volume: 30 % of 100 = 30 MWh, and 30 × 200 = 6000.
            var result = new GeneratorCostsCalculation().Calculate(new GeneratorCostsCalculationParameters
            {
                UseGenerator = true,
                PeakConsume = 100m,
                CapacityPercentage = 30m,
                CapacityKW = 9999m,
                Cost = 200m
            });

            Assert.Equal(30m, result.GeneratedVolumeMWh.Result);
            Assert.Equal(6000m, result.GeneratorCosts.Result);
        }

        [Fact]
        public void Calculate_CapacityKW_IsCappedAtPeakConsumption()
        {
            var result = new GeneratorCostsCalculation().Calculate(new GeneratorCostsCalculationParameters
            {
                UseGenerator = true,
                PeakHoursAmmount = 66m,
                CapacityKW = 500m,
                PeakConsume = 20m,
                Cost = 200m
            });

            // 66 h × 0.5 MW = 33 MWh, more than the 20 MWh consumed at peak.
            Assert.Equal(33m, result.GeneratedVolumeMWh.CalculationSteps[0].Result);
            // The cap brings the volume down to PeakConsume, and the cost uses the capped figure:
            // 20 × 200 = 4000.
            Assert.Equal(20m, result.GeneratedVolumeMWh.Result);
            Assert.Equal(4000m, result.GeneratorCosts.Result);
        }

        [Fact]
        public void Calculate_DisabledGenerator_CostsNothing()
        {
            // The inputs match the first test except for the flag, so the flag alone accounts for
            // the zero volume and cost.
            var result = new GeneratorCostsCalculation().Calculate(new GeneratorCostsCalculationParameters
            {
                UseGenerator = false,
                PeakConsume = 100m,
                CapacityPercentage = 30m,
                Cost = 200m
            });

            Assert.Equal(0m, result.GeneratedVolumeMWh.Result);
            Assert.Equal(0m, result.GeneratorCosts.Result);
        }
    }
}
