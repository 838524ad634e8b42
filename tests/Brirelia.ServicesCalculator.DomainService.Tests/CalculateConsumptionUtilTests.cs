/*
 * Checks CalculateConsumptionUtil.Execute against a flexibility band of 100 with a 10 % floor and
 * a 20 % ceiling, so 90 to 120. Totals outside the band are scaled into it, keeping the
 * peak/off-peak split. The peak share is then raised to a minimum when one is given.
 */
using Brirelia.ServicesCalculator.DomainService.GuaranteedSavingsDomainServices;
using Brirelia.ServicesCalculator.DomainService.GuaranteedSavingsDomainServices.Dtos;
using Xunit;

namespace Brirelia.ServicesCalculator.DomainService.Tests
{
    public class CalculateConsumptionUtilTests
    {
        private static PeriodFlexibilityDto Band() => new PeriodFlexibilityDto
        {
            Code = "FLEX",
            VolumeMwh = 100m,
            BottomPercentage = 10m,
            TopPercentage = 20m
        };

        [Fact]
        public void Execute_RaisesToBandFloorThenToMinimumPeakShare()
        {
            var minimum = new MinimumVolumeDto { Code = "MIN", VolumePeakPercentage = 40m };

            var result = CalculateConsumptionUtil.Execute(minimum, Band(), 20m, 60m);

            // 80 is under the band floor of 90, so both periods scale by 90 / 80 to 22.5 and 67.5;
            // 40 % of 90 is 36, more than 22.5, so peak takes 36 and off-peak the remaining 54.
            Assert.Equal("MIN", result.Code);
            Assert.Equal(90m, result.ActiveConsumption);
            Assert.Equal(36m, result.PeakConsumption);
            Assert.Equal(54m, result.OffPeakConsumption);
            // The flag records that the minimum peak share changed the result.
            Assert.True(result.HasMinimumPeakConsumptionAdjustment);
        }

        [Fact]
        public void Execute_OverBandCeiling_ScalesDownKeepingTheSplit()
        {
            // 150 passes the 120 ceiling, so both periods scale by 120 / 150 = 0.8; with no
            // minimum, the band's code is kept.
            var result = CalculateConsumptionUtil.Execute(null, Band(), 50m, 100m);

            Assert.Equal("FLEX", result.Code);
            Assert.Equal(120m, result.ActiveConsumption);
            Assert.Equal(40m, result.PeakConsumption);
            Assert.Equal(80m, result.OffPeakConsumption);
            Assert.False(result.HasMinimumPeakConsumptionAdjustment);
        }

        [Fact]
        public void Execute_NoConsumptionOrNoCode_ReturnsNull()
        {
            // A null peak with zero off-peak, or no band and so no code, yields null.
            Assert.Null(CalculateConsumptionUtil.Execute(null, Band(), null, 0m));
            Assert.Null(CalculateConsumptionUtil.Execute(null, null, 10m, 20m));
        }
    }
}
