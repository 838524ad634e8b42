/*
 * Checks PrevisionPremisesCalculation, which forecasts Eer and Ess as TotalEnergyWithLosses times
 * each unit value, with Ess depending on BusinessProfile.
 */
using Brirelia.ServicesCalculator.DomainService.PrevisionPremises;
using Xunit;

namespace Brirelia.ServicesCalculator.DomainService.Tests
{
    public class PrevisionPremisesCalculationTests
    {
        [Fact]
        public void Calculate_ForecastsEerAndEssFromEnergyWithLosses()
        {
            var result = new PrevisionPremisesCalculation().Calculate(new PrevisionPremisesCalculationParameters
            {
                TotalEnergyWithLosses = 120m,
                EerPrevisionUnitValue = 5m,
                EssPrevisionUnitValue = 2.5m,
                BusinessProfile = 1
            });

            // 120 × 5 = 600 and 120 × 2.5 = 300.
            Assert.Equal(600m, result.EerPrevision.Result);
            Assert.Equal(300m, result.EssPrevision.Result);
        }

        [Fact]
        public void Calculate_RetailProfile_HasNoEss()
        {
            // The inputs are the same as above except BusinessProfile 4. Eer stays at 600, while
            // Ess becomes zero.
            var result = new PrevisionPremisesCalculation().Calculate(new PrevisionPremisesCalculationParameters
            {
                TotalEnergyWithLosses = 120m,
                EerPrevisionUnitValue = 5m,
                EssPrevisionUnitValue = 2.5m,
                BusinessProfile = 4
            });

            Assert.Equal(600m, result.EerPrevision.Result);
            Assert.Equal(0m, result.EssPrevision.Result);
        }
    }
}
