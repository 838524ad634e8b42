/*
 * Checks PremisesApportionmentsCalculation, which splits the Eer and FinancialGuarantee charges
 * among physical assets by each asset's share of total consumption. It returns one apportionment
 * per asset, in input order, carrying that asset's id.
 */
using System.Collections.Generic;
using Brirelia.ServicesCalculator.DomainService.PremisesApportionments;
using Xunit;
using Consumption = Brirelia.ServicesCalculator.DomainService.PremisesApportionments.PremisesApportionmentsCalculationParameters.PhisiycalAssetsConsumption;

namespace Brirelia.ServicesCalculator.DomainService.Tests
{
    public class PremisesApportionmentsCalculationTests
    {
        /// <summary>
        /// Fixes the charges at 1000 Eer and 250 guarantee, so each test varies only the
        /// consumptions.
        /// </summary>
        private static PremisesApportionmentsCalculationParameters Parameters(params Consumption[] consumptions)
        {
            return new PremisesApportionmentsCalculationParameters
            {
                Eer = 1000m,
                FinancialGuarantee = 250m,
                PhisiycalAssetsConsumptions = new List<Consumption>(consumptions)
            };
        }

        [Fact]
        public void Calculate_SplitsChargesByShareOfConsumption()
        {
            // The shares are 30 / 100 and 70 / 100. A gets 1000 × 0.3 = 300 and 250 × 0.3 = 75; B
            // gets 700 and 175.
            var result = new PremisesApportionmentsCalculation().Calculate(Parameters(
                new Consumption { PhisicalAssetId = "A", TotalConsumption = 30m },
                new Consumption { PhisicalAssetId = "B", TotalConsumption = 70m }));

            var a = result.premisesApportionments[0];
            var b = result.premisesApportionments[1];
            Assert.Equal("A", a.PhisycalAssetId);
            Assert.Equal(300m, a.Eer.Result);
            Assert.Equal(75m, a.FinancialGuarantee.Result);
            Assert.Equal(700m, b.Eer.Result);
            Assert.Equal(175m, b.FinancialGuarantee.Result);
            // The helper never sets ChargeRepass, and the result leaves it null.
            Assert.Null(a.ChargeRepass);
        }

        [Fact]
        public void Calculate_NoConsumption_SingleAssetBearsAllAndSeveralAssetsNothing()
        {
            // With a zero total there is no share to compute. A lone asset still takes the whole
            // 1000, while two assets both get 0, so the charge is then not apportioned to anyone.
            var single = new PremisesApportionmentsCalculation().Calculate(Parameters(
                new Consumption { PhisicalAssetId = "A", TotalConsumption = 0m }));
            var several = new PremisesApportionmentsCalculation().Calculate(Parameters(
                new Consumption { PhisicalAssetId = "A", TotalConsumption = 0m },
                new Consumption { PhisicalAssetId = "B", TotalConsumption = 0m }));

            Assert.Equal(1000m, single.premisesApportionments[0].Eer.Result);
            Assert.Equal(0m, several.premisesApportionments[0].Eer.Result);
            Assert.Equal(0m, several.premisesApportionments[1].Eer.Result);
        }
    }
}
