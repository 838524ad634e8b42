/*
 * Checks AcrCostsCalculation on regulated-market bills. Energy, demand, charges and fare flag are
 * each multiplied by their fare, grossed up for PIS/COFINS and ICMS on their own, and summed.
 * Credits and a demand test are varied from test to test. The base fixture bills only 100 of peak
 * energy at 300, which the credit and demand-test cases build on.
 */
using Brirelia.ServicesCalculator.DomainService.AcrCosts;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Xunit;

namespace Brirelia.ServicesCalculator.DomainService.Tests
{
    public class AcrCostsCalculationTests
    {
        // ICMS 20 % and PIS/COFINS 5 %, each grossed up on its own; demand billed and taxed at the
        // contracted value unless exceeded.
        private static AcrCostsCalculationParameters Parameters()
        {
            var taxed = new TaxApplianceConfiguration("Sim", "Sim");
            return new AcrCostsCalculationParameters
            {
                ACR_TariffModality = new TariffModality("4"),
                Taxes = new Taxes { Icms = 0.2m, PisCofinsDistribuitor = 0.05m },
                ACR_ModalCalculation = new ACR_ModalCalculation
                {
                    EnergyTaxConfiguration = taxed,
                    TusdThreadTaxConfiguration = taxed,
                    TusdChargesTaxConfiguration = taxed,
                    FareFlagTaxConfiguration = taxed,
                    HasPisCofinsOverIcms = new CalculationModeItem("Não"),
                    HasIcmsOverPisCofins = new CalculationModeItem("Não"),
                    IncludePisCofinsValueInICMSBaseCalc = new CalculationModeItem("Não"),
                    IcmsWithBenefitFiscal = new CalculationModeItem("Sim"),
                    PisCofinsWithBenefitFiscal = new CalculationModeItem("Sim"),
                    IcmsBaseCalcWithReductionPercentage = new CalculationModeItem("Não"),
                    CalculateReactives = new CalculationModeItem("Não"),
                    DemandToBill = new CalculationModeItem("Demanda Contratada"),
                    DemandToIcms = new CalculationModeItem("Demanda Contratada"),
                    DemandToPisCofins = new CalculationModeItem("Demanda Contratada")
                },
                Ammount = new ACR_Ammount { EnergyConsumed_Peak = 100m },
                Fares = new ACR_Fares { TE_Peak = 300m }
            };
        }

        [Fact]
        public void Calculate_RegulatedBill_ItemsAndTotal()
        {
            var parameters = Parameters();
            // Replacing Ammount and Fares whole drops the fixture's values, so every item below is
            // set here.
            parameters.Ammount = new ACR_Ammount
            {
                EnergyConsumed_Peak = 100m, EnergyConsumed_OffPeak = 400m,
                TUSDThread_Peak = 450m, TUSDThread_OffPeak = 1100m,
                TUSDCharges_Peak = 100m, TUSDCharges_OffPeak = 400m,
                FareFlag_Peak = 100m, FareFlag_OffPeak = 400m
            };
            parameters.TusdThreadContracted = new TusdThreadContracted(500m, 1000m);
            parameters.Fares = new ACR_Fares
            {
                TE_Peak = 300m, TE_OffPeak = 200m,
                TUSDThread_Peak = 20m, TUSDThread_OffPeak = 10m,
                TUSDCharges_Peak = 50m, TUSDCharges_OffPeak = 25m,
                FareFlag = 10m
            };

            var result = new AcrCostsCalculation().Calculate(parameters);

            // 100 × 300 = 30000; PIS/COFINS 30000 / 0.95 × 0.05; ICMS 30000 / 0.8 × 0.2.
            Assert.Equal(30000m, result.Energy_Peak.Total.Result);
            // 30000 / 0.95 × 0.05 = 1578.947, rounded to 1578.95.
            Assert.Equal(1578.95m, result.Energy_Peak.PisCofins.Result);
            Assert.Equal(7500m, result.Energy_Peak.ICMS.Result);
            Assert.Equal(39078.95m, result.Energy_Peak.NetValue.Result);
            // Off-peak 400 × 200 = 80000, with 4210.53 of PIS/COFINS and 20000 of ICMS.
            Assert.Equal(104210.53m, result.Energy_OffPeak.NetValue.Result);
            // Peak demand under contract bills the 500 contracted; off-peak overrun bills the 1100 used.
            Assert.Equal(500m, result.TUSDThread_Peak.Volume.Result);
            // The 500 billed at 20 gives 10000, plus 526.32 and 2500.
            Assert.Equal(13026.32m, result.TUSDThread_Peak.NetValue.Result);
            Assert.Equal(1100m, result.TUSDThread_OffPeak.Volume.Result);
            Assert.Equal(14328.95m, result.TUSDThread_OffPeak.NetValue.Result);
            // Charges have no contract: 5000 and 10000 before tax, as in the free-market test.
            Assert.Equal(6513.16m, result.TUSDCharges_Peak.NetValue.Result);
            Assert.Equal(13026.32m, result.TUSDCharges_OffPeak.NetValue.Result);
            // The single flag fare of 10 applies to both periods. 100 × 10 = 1000, plus 52.63 and
            // 250; 400 × 10 = 4000, plus 210.53 and 1000.
            Assert.Equal(1302.63m, result.FareFlag_Peak.NetValue.Result);
            Assert.Equal(5210.53m, result.FareFlag_OffPeak.NetValue.Result);
            // 110000 of energy, 36000 of demand and charges and 5000 of flag. ICMS is 7500 + 20000
            // + 9000 + 250 + 1000 = 37750, and the net value is 151000 + 37750 + 7947.39.
            Assert.Equal(151000m, result.Total.Total.Result);
            Assert.Equal(37750m, result.Total.ICMS.Result);
            Assert.Equal(7947.39m, result.Total.PisCofins.Result);
            Assert.Equal(196697.39m, result.Total.NetValue.Result);
        }

        [Fact]
        public void Calculate_WithCredits_NetValueIsSubTotalLessCredits()
        {
            var parameters = Parameters();
            parameters.IndustrializationPercentage = 50m;
            parameters.IncludeIcmsCredit = true;
            parameters.IncludePisCofinsCredit = true;

            // Only the peak energy of the base fixture is billed, so the credits work on that item
            // alone.
            var result = new AcrCostsCalculation(calculateCredits: true).Calculate(parameters);

            // ICMS credit 7500 × 50 %; PIS/COFINS credit 9.25 % of (39078.95 - 7500).
            Assert.Equal(3750m, result.IcmsCredit.Result);
            Assert.Equal(2921.05m, result.PisCofinsCredit.Result);
            // 3750 + 2921.05.
            Assert.Equal(6671.05m, result.TotalCredits.Result);
            Assert.Equal(39078.95m, result.SubTotal.NetValue.Result);
            Assert.Equal(30000m, result.Total.Total.Result);
            // 39078.95 - 6671.05 = 32407.90; Total.Total keeps the 30000 before tax.
            Assert.Equal(32407.90m, result.Total.NetValue.Result);
        }

        [Fact]
        public void Calculate_PeakDemandTestOnIncrease_BillsThePreviousDemandWhenLarger()
        {
            var parameters = Parameters();
            // Going by PeakReasonTest, 5 is IncreaseGreaterThanFivePercent and 1 is NoTest.
            // EnergyUsageCalculationTests pairs the second argument with peak and the third with
            // off-peak.
            parameters.TusdThreadDemandTest = new TusdThreadDemandTest(true, 5, 1);
            parameters.TusdThreadDemandTest.SetPreviousPeak(520m);
            parameters.Ammount.TUSDThread_Peak = 480m;
            // The contract, 600, is above both the previous 520 and the 480 used, yet the bill
            // takes 520: here the test's reason decides, not the contract.
            parameters.TusdThreadContracted = new TusdThreadContracted(600m, 0m);
            parameters.Fares.TUSDThread_Peak = 20m;

            var result = new AcrCostsCalculation().Calculate(parameters);

            Assert.Equal(520m, result.TUSDThread_Peak.Volume.Result);
            // 520 × 20.
            Assert.Equal(10400m, result.TUSDThread_Peak.Total.Result);
        }
    }
}
