/*
 * Checks AclOperationCostsCalculation on a fixture of two bought operations and one cession. The
 * cession is tied to the second operation by MainOperationId and MainOperationSequence. Each test
 * changes the ICMS setup, the contributor status, tax substitution or the same-state rules. It
 * asserts how cost, PIS/COFINS and ICMS are built from the prices and shared between energy and
 * losses.
 */
using System.Collections.Generic;
using Brirelia.ServicesCalculator.DomainService.AclOperationCosts;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Xunit;

namespace Brirelia.ServicesCalculator.DomainService.Tests
{
    public class AclOperationCostsCalculationTests
    {
        // Two bought operations, one cession of the second, 20 of losses: 60 + 50 - 10 = 100 traded.
        private static AclOperationCostsCalculationParameters Parameters() => new AclOperationCostsCalculationParameters
        {
            AclEnergyTaxConfiguration = new TaxApplianceConfiguration("Sim", "Sim"),
            DetachPIsCofinsOnAclPrice = new CalculationModeItem("Sim"),
            IcmsInformation = new IcmsInformation { Aliquot = 0.2m },
            Losses = 20m,
            BuyedOperations = new List<Operation>
            {
                new Operation { Id = "1", Sequence = "1", Code = "OP1", PhysicalAssetRatedVolume = 60m, Price = 200m, PisCofinsAliquot = 0.1m, TusdDiscountPercentage = 50m, TotalAdjustedVolume = 120m, TotalContractedVolume = 100m },
                new Operation { Id = "2", Sequence = "1", Code = "OP2", PhysicalAssetRatedVolume = 50m, Price = 100m, PisCofinsAliquot = 0.1m, TusdDiscountPercentage = 100m }
            },
            CessionOperations = new List<CessionOperation>
            {
                new CessionOperation { Code = "CS1", MainOperationId = "2", MainOperationSequence = "1", PhysicalAssetRatedVolume = 10m, Price = 150m, PisCofinsAliquot = 0.1m }
            }
        };

        [Fact]
        public void Calculate_SplitsCostAndTaxesBetweenEnergyAndLosses()
        {
            // Default fixture: ICMS 20 % grossed up, PIS/COFINS taken out of the prices, and the
            // company not an ICMS contributor.
            var result = new AclOperationCostsCalculation().Calculate(Parameters());

            // 100 traded, less the 20 of losses, leaves 80 of energy; that 80 / 20 gives the 0.8 /
            // 0.2 split used for every amount below.
            Assert.Equal(80m, result.Energy.Volume.Result);
            Assert.Equal(20m, result.Losses.Volume.Result);
            // Net of PIS/COFINS: 60 × 180 + 50 × 90 - 10 × 135 = 13950, split 0.8 / 0.2.
            Assert.Equal(11160m, result.Energy.Total.Result);
            Assert.Equal(2790m, result.Losses.Total.Result);
            // PIS/COFINS in the prices: 1200 + 500 - 150 = 1550.
            Assert.Equal(1240m, result.Energy.PisCofins.Result);
            Assert.Equal(310m, result.Losses.PisCofins.Result);
            // ICMS grossed up on the bought cost: 17000 / 0.8 × 0.2 = 4250.
            Assert.Equal(3400m, result.Energy.ICMS.Result);
            Assert.Equal(850m, result.Losses.ICMS.Result);
            // Each net value adds its three parts: 11160 + 1240 + 3400 and 2790 + 310 + 850.
            Assert.Equal(15800m, result.Energy.NetValue.Result);
            Assert.Equal(3950m, result.Losses.NetValue.Result);
            // (60 × 50 + 50 × 100 - 10 × 100) / 100.
            Assert.Equal(70m, result.TusdDiscountCalculated.Result);
            // Prices net of PIS/COFINS, averaged over the volume bought: (60 × 180 + 50 × 90) /
            // 110 = 139.09.
            Assert.Equal(139.09m, result.AveragePriceBuyed.Result);
            // Equal to the 60 + 50 of rated volume bought.
            Assert.Equal(110m, result.AdjustedVolumeBuyed.Result);
            // 60 of 120 adjusted gives half of 100 contracted; the second operation has none.
            Assert.Equal(50m, result.ContractedVolumeBuyed.Result);
            // The cession's 150, net of its 10 % PIS/COFINS.
            Assert.Equal(135m, result.AveragePriceCession.Result);
        }

        [Fact]
        public void Calculate_IcmsContributor_DeductsTheCededIcms()
        {
            var parameters = Parameters();
            // CompanyInformation already holds an object on a fresh fixture, or this assignment
            // would throw.
            parameters.CompanyInformation.IsCompanyIcmsContributor = true;

            var result = new AclOperationCostsCalculation().Calculate(parameters);

            // 4250 less 10 × 150 / 0.8 × 0.2 = 375.
            Assert.Equal(3100m, result.Energy.ICMS.Result);
            Assert.Equal(775m, result.Losses.ICMS.Result);
        }

        [Fact]
        public void Calculate_TaxSubstitutionOnConsumption_TaxesConsumptionAtTheAveragePrice()
        {
            var parameters = Parameters();
            parameters.IcmsInformation.IsTributeSubstitution = true;
            parameters.IcmsStCalculationType = new CalculationModeItem("Energia Consumida");
            // The cession type chosen here values the ceded volume at its main operation's price,
            // 100, and not at its own 150.
            parameters.IcmsCessionType = new CalculationModeItem("Usar preço do contrato cedido");
            parameters.EnergyConsumed_Peak = 30m;
            // The 30 + 70 consumed, 100, is the volume taxed by substitution.
            parameters.EnergyConsumed_OffPeak = 70m;

            var result = new AclOperationCostsCalculation().Calculate(parameters);

            // Cost net of PIS/COFINS 15300, less the cession at its main price 10 × 100 = 14300,
            // over 100 consumed is 143; 100 × 143 / 0.8 × 0.2 = 3575, all on energy.
            Assert.Equal(3575m, result.Energy.ICMS.Result);
            Assert.Equal(0m, result.Losses.ICMS.Result);
        }

        [Fact]
        public void Calculate_TaxSubstitutionWithRegularVolumeAboveConsumption_AddsNoNegativeStIcms()
        {
            var parameters = Parameters();
            parameters.EnableSameStateIcmsCalculation = true;
            parameters.IcmsInformation.IsTributeSubstitution = true;
            parameters.SameStateIcmsInformation = new SameStateIcmsInformation { Aliquot = 0.2m };
            // Only the first operation is marked same state, so it alone is taxed as regular: 2400
            // + 600 is its 3000.
            parameters.BuyedOperations[0].IsPhysicalAssetSameStateAsCounterparty = true;
            parameters.EnergyConsumed_Peak = 30m;
            // With 50 consumed against 60 taxed as regular, the difference would be negative. The
            // assertions show it is dropped rather than subtracted.
            parameters.EnergyConsumed_OffPeak = 20m;

            var result = new AclOperationCostsCalculation().Calculate(parameters);

            // The regular 60 × 200 / 0.8 × 0.2 = 3000 splits 0.8 / 0.2; the 60 taxed as regular
            // cover the 50 consumed, so no ST tax is added.
            Assert.Equal(2400m, result.Energy.ICMS.Result);
            Assert.Equal(600m, result.Losses.ICMS.Result);
        }
    }
}
