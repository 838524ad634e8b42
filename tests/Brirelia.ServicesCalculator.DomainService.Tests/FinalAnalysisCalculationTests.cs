/*
 * Checks FinalAnalysisCalculation, which compares ACL costs with ACR costs. The saving is the ACR
 * cost minus the ACL cost, its percentage is taken over the ACR cost, and each per-MWh value
 * divides by VolumeConsummed.
 */
using Brirelia.ServicesCalculator.DomainService.FinalAnalysis;
using Xunit;

namespace Brirelia.ServicesCalculator.DomainService.Tests
{
    public class FinalAnalysisCalculationTests
    {
        [Fact]
        public void Calculate_GivesSavingsPercentagesAndPerMwhValues()
        {
            var result = new FinalAnalysisCalculation().Calculate(new FinalAnalysisParameters
            {
                VolumeConsummed = 10m,
                ACL_GrossCost = 800m,
                ACL_NetCost = 900m,
                ACR_GrossCost = 1000m,
                ACR_NetCost = 1200m
            });

            // 1000 − 800 = 200 gross saving, then 200 / 1000 = 0.2 and 200 / 10 MWh = 20.
            Assert.Equal(200m, result.EconomyGross.Result);
            Assert.Equal(0.2m, result.EconomyGrossPercentage.Result);
            Assert.Equal(20m, result.MwhEconomyGross.Result);
            // 1200 − 900 = 300. The net percentage divides by the ACR net cost, 300 / 1200 = 0.25,
            // and per MWh it is 300 / 10 = 30.
            Assert.Equal(300m, result.EconomyNetValue.Result);
            Assert.Equal(0.25m, result.EconomyNetValuePercentage.Result);
            Assert.Equal(30m, result.MwhEconomyNetValue.Result);
            // Each cost over the 10 MWh consumed: 800 / 10, 900 / 10, 1000 / 10 and 1200 / 10.
            Assert.Equal(80m, result.MwhAclGrossCost.Result);
            Assert.Equal(90m, result.MwhAclCostNetValue.Result);
            Assert.Equal(100m, result.MwhAcrGrossCost.Result);
            Assert.Equal(120m, result.MwhAcrCostNetValue.Result);
        }

        [Fact]
        public void Calculate_NoConsumptionAndNoAcrCost_GiveZeroInsteadOfDividing()
        {
            var result = new FinalAnalysisCalculation().Calculate(new FinalAnalysisParameters
            {
                VolumeConsummed = 0m,
                ACL_GrossCost = 800m,
                ACL_NetCost = 800m
            });

            // ACR costs keep their default of zero, so the saving is 0 − 800, a loss. The
            // percentage and per-MWh values, which would divide by a zero ACR cost or a zero
            // volume, are expected as 0.
            Assert.Equal(-800m, result.EconomyGross.Result);
            Assert.Equal(0m, result.EconomyGrossPercentage.Result);
            Assert.Equal(0m, result.MwhEconomyGross.Result);
            Assert.Equal(0m, result.MwhAclGrossCost.Result);
        }
    }
}
