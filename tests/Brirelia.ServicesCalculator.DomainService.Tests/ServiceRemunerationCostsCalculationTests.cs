/*
 * Checks ServiceRemunerationCostsCalculation, which turns a list of physical assets into per-asset
 * fees. These are a fixed fee per asset, an agent fee split across the agent's assets by
 * consumption or evenly, a usage fee priced per apportioned volume and held within range limits,
 * and a savings fee taken as a share of what each asset saves once the other fees are counted.
 * Each test calls Calculate once and reads per-asset lists in the order of the input assets.
 */
using System.Collections.Generic;
using Brirelia.ServicesCalculator.DomainService.ServiceRemunerationCosts;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Brirelia.ServicesCalculator.DomainService.ValueObjects.ManagementDeal;
using Xunit;

namespace Brirelia.ServicesCalculator.DomainService.Tests
{
    public class ServiceRemunerationCostsCalculationTests
    {
        /// <summary>
        /// Two assets under the same agent X, with consumption 30 and 70, apportioned volumes 10
        /// and 20, and ACR costs above ACL costs, so both save.
        /// </summary>
        private static List<PhysicalAssetInformation> TwoAssets() => new List<PhysicalAssetInformation>
        {
            new PhysicalAssetInformation { PhysicalAssetId = "A", CompanyAgentId = "X", VolumeConsummed = 30m, VolumeApported = 10m, AclTotalCost = 1000m, AcrTotalCost = 1500m },
            new PhysicalAssetInformation { PhysicalAssetId = "B", CompanyAgentId = "X", VolumeConsummed = 70m, VolumeApported = 20m, AclTotalCost = 2000m, AcrTotalCost = 3000m }
        };

        /// <summary>
        /// The usage fee is priced at 10 per unit of apportioned volume. The limits passed in
        /// decide whether it is scaled.
        /// </summary>
        private static RemunerationBasedOnUsage Usage(RangeLimits limits) => new RemunerationBasedOnUsage
        {
            EnergyTypeReference = new EnergyTypeReference((int)EnergyType.apportionmentVolume),
            UnitPrice = 10m,
            RangeLimits = limits
        };

        [Fact]
        public void Calculate_FixedAgentUsageAndSavingsFees()
        {
            var result = new ServiceRemunerationCostsCalculation().Calculate(new ServiceRemunerationCostsCalculationParameters
            {
                PhysicalAssetsInformation = TwoAssets(),
                FixedRemunerationForPhysicalAssets = new List<FixedRemunerationForPhysicalAsset>
                {
                    new FixedRemunerationForPhysicalAsset { PhysicalAssetId = "A", ValueForPhysicalAsset = 100m }
                },
                FixedRemunerationForAgent = new FixedRemunerationForAgent
                {
                    Value = 200m,
                    ApurationTypeReference = new ApurationTypeReference((int)ApurationType.EnergyConsumption)
                },
                RemunerationBasedOnUsage = Usage(new RangeLimits()),
                RemunerationBasedOnEconomy = new RemunerationBasedOnEconomy
                {
                    RemunerationTypeRef = new RemunerationTypeReference((int)RemunerationType.Percentage),
                    ValueRange = new List<RemunerationBasedOnEconomy.RangeValue> { new RemunerationBasedOnEconomy.RangeValue { ReferenceValue = 10m } },
                    RangeLimits = new RangeLimits()
                }
            });

            // Only A has a fixed fee, so B gets 0 instead of being left out of the list.
            Assert.Equal(new[] { 100m, 0m }, new[] { result.FixedForPhisicalAsset[0].Value.Result, result.FixedForPhisicalAsset[1].Value.Result });
            // The agent fee of 200 is split by consumption, 30 : 70, under the EnergyConsumption
            // basis.
            Assert.Equal(new[] { 60m, 140m }, new[] { result.FixedForAgent[0].Value.Result, result.FixedForAgent[1].Value.Result });
            // 10 × 10 and 20 × 10 of apportioned volume. EnergyUsageVolume is the summed volume 10
            // + 20.
            Assert.Equal(new[] { 100m, 200m }, new[] { result.EnergyUsage[0].Value.Result, result.EnergyUsage[1].Value.Result });
            Assert.Equal(30m, result.EnergyUsageVolume);
            // Savings: 4500 ACR - (3000 ACL + 600 fees) = 900, 20 % of the ACR cost.
            Assert.Equal(900m, result.EconomyCalculation.CalculationSteps[0].Result);
            // 900 / 4500 of ACR cost gives the 0.2 reported as EconomyCalculation's Result.
            Assert.Equal(0.2m, result.EconomyCalculation.Result);
            // A: 1500 - (1000 + 260) = 240 saved, 10 % is 24; B: 3000 - (2000 + 340) = 660, 66.
            Assert.Equal("A", result.Economy[0].PhyscialAssetId);
            // 24 is 10 % of A's 240, because the Percentage type reads ReferenceValue 10 as a
            // percentage of each asset's saving.
            Assert.Equal(24m, result.Economy[0].Value.Result);
            Assert.Equal(66m, result.Economy[1].Value.Result);
        }

        [Fact]
        public void Calculate_UsageFeeOutsideRangeLimits_IsBroughtToTheLimit()
        {
            var assets = TwoAssets();
            // Unlimited, the fees would be 100 and 200, so the 300 total is over the ceiling of
            // 150.
            var overCeiling = new ServiceRemunerationCostsCalculation().Calculate(new ServiceRemunerationCostsCalculationParameters
            {
                PhysicalAssetsInformation = assets,
                RemunerationBasedOnUsage = Usage(new RangeLimits { Floor = 50m, Ceiling = 150m })
            });
            // The same list is reused. Zeroing its apportioned volumes after the first run makes
            // every raw usage fee 0 for the second run.
            assets.ForEach(x => x.VolumeApported = 0m);
            var zeroUnderFloor = new ServiceRemunerationCostsCalculation().Calculate(new ServiceRemunerationCostsCalculationParameters
            {
                PhysicalAssetsInformation = assets,
                RemunerationBasedOnUsage = Usage(new RangeLimits { Floor = 90m, Ceiling = 150m })
            });

            // 300 in all against a ceiling of 150 halves each fee; a zero total shares the floor evenly.
            Assert.Equal(50m, overCeiling.EnergyUsage[0].Value.Result);
            Assert.Equal(100m, overCeiling.EnergyUsage[1].Value.Result);
            // The zero total is below the floor of 90, and with no volume to weight by, each of
            // the two assets gets 90 / 2.
            Assert.Equal(45m, zeroUnderFloor.EnergyUsage[0].Value.Result);
            Assert.Equal(45m, zeroUnderFloor.EnergyUsage[1].Value.Result);
        }

        [Fact]
        public void Calculate_AgentFeeByQuantity_LastAssetTakesTheRoundingRest()
        {
            var assets = TwoAssets();
            // C has no volumes at all, yet the quantity basis still counts it as one of three
            // assets.
            assets.Add(new PhysicalAssetInformation { PhysicalAssetId = "C", CompanyAgentId = "X" });

            var result = new ServiceRemunerationCostsCalculation().Calculate(new ServiceRemunerationCostsCalculationParameters
            {
                PhysicalAssetsInformation = assets,
                FixedRemunerationForAgent = new FixedRemunerationForAgent
                {
                    Value = 100m,
                    ApurationTypeReference = new ApurationTypeReference((int)ApurationType.EnergyQuantity)
                }
            });

            // 100 / 3 rounded to two places gives 33.33 for the first two assets. The last gets
            // 100 − 66.66 = 33.34, so the shares add back to 100.
            Assert.Equal(33.33m, result.FixedForAgent[0].Value.Result);
            Assert.Equal(33.33m, result.FixedForAgent[1].Value.Result);
            Assert.Equal(33.34m, result.FixedForAgent[2].Value.Result);
        }
    }
}
