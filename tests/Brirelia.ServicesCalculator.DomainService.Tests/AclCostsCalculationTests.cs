/*
 * Checks AclCostsCalculation against one hand-worked free-market bill. The distributor's demand
 * and charges are grossed up for PIS/COFINS and ICMS, and the energy bought and the EER are added
 * on top. Each test starts from a fresh Parameters() object and changes one or two inputs. It then
 * asserts only the figures that change, so every expected value traces back to the shared fixture.
 */
using Brirelia.ServicesCalculator.DomainService.AclCosts;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Xunit;

namespace Brirelia.ServicesCalculator.DomainService.Tests
{
    public class AclCostsCalculationTests
    {
        // Blue modality, ICMS 20 % and PIS/COFINS 5 % each grossed up on its own, demand billed and
        // taxed at the contracted value unless exceeded, energy bought at 50000 + 12500 ICMS, EER 1000.
        private static AclCostsCalculationParameters Parameters()
        {
            var taxed = new TaxApplianceConfiguration("Sim", "Sim");
            // RealPremises = { Eer = 1000m } is a nested initializer: it sets Eer on the object
            // the parameters already hold and builds none. The tests that write RetailPremises.Ess
            // rely on that object existing too.
            return new AclCostsCalculationParameters
            {
                ACL_TariffModality = new TariffModality("4"),
                Taxes = new Taxes { Icms = 0.2m, PisCofinsDistribuitor = 0.05m },
                ACL_ModalCalculation = new ACL_ModalCalculation
                {
                    TusdThreadTaxConfiguration = taxed,
                    TusdChargesTaxConfiguration = taxed,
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
                Ammount = new ACL_Ammount
                {
                    TUSDThread_Peak = 450m, TUSDThread_OffPeak = 1100m,
                    TUSDCharges_Peak = 100m, TUSDCharges_OffPeak = 400m
                },
                TusdThreadContracted = new TusdThreadContracted(500m, 1000m),
                Fares = new ACL_Fares
                {
                    TUSDThread_Peak = 20m, TUSDThread_OffPeak = 10m,
                    TUSDCharges_Peak = 50m, TUSDCharges_OffPeak = 25m
                },
                AclEnergyCosts = new ItemCalculationResults { Total = 50000m, ICMS = 12500m, NetValue = 62500m },
                DevecPeak = new ItemCalculationResults(),
                DevecOffPeak = new ItemCalculationResults(),
                RealPremises = { Eer = 1000m }
            };
        }

        [Fact]
        public void Calculate_FreeMarketBill_ItemsAndTotals()
        {
            var result = new AclCostsCalculation().Calculate(Parameters());

            // 500 × 20 = 10000; PIS/COFINS 10000 / 0.95 × 0.05 = 526.32; ICMS 10000 / 0.8 × 0.2 = 2500.
            Assert.Equal(500m, result.TUSDThread_Peak.Volume.Result);
            Assert.Equal(526.32m, result.TUSDThread_Peak.PisCofins.Result);
            Assert.Equal(2500m, result.TUSDThread_Peak.ICMS.Result);
            Assert.Equal(13026.32m, result.TUSDThread_Peak.NetValue.Result);
            // Off-peak 1100 passes the 1000 contracted, so the use is billed: 11000, plus 578.95
            // PIS/COFINS and 2750 ICMS, gives 14328.95.
            Assert.Equal(1100m, result.TUSDThread_OffPeak.Volume.Result);
            Assert.Equal(14328.95m, result.TUSDThread_OffPeak.NetValue.Result);
            // Charges have no contract: 100 × 50 = 5000 gives 6513.16, and 400 × 25 = 10000 gives
            // 13026.32.
            Assert.Equal(6513.16m, result.TUSDCharges_Peak.NetValue.Result);
            Assert.Equal(13026.32m, result.TUSDCharges_OffPeak.NetValue.Result);
            // The four distributor net values summed: 13026.32 + 14328.95 + 6513.16 + 13026.32.
            Assert.Equal(46894.75m, result.TotalDistribuitorInvoice.NetValue.Result);
            // The total is 36000 of distributor totals, 50000 of energy and the 1000 EER. ICMS
            // adds the energy's 12500 to 9000 from the distributor. The net value is 87000 + 21500
            // + 1894.75, so the EER carries no tax.
            Assert.Equal(87000m, result.Total.Total.Result);
            Assert.Equal(21500m, result.Total.ICMS.Result);
            Assert.Equal(1894.75m, result.Total.PisCofins.Result);
            Assert.Equal(110394.75m, result.Total.NetValue.Result);
            // The aliquot echoes Taxes.Icms.
            Assert.Equal(0.2m, result.IcmsAliquot);
        }

        [Fact]
        public void Calculate_WithCredits_NetValueIsSubTotalLessCredits()
        {
            var parameters = Parameters();
            parameters.IndustrializationPercentage = 40m;
            parameters.IncludeIcmsCredit = true;
            parameters.IncludePisCofinsCredit = true;

            var result = new AclCostsCalculation(calculateCredits: true).Calculate(parameters);

            // ICMS credit 40 % of 21500; PIS/COFINS credit 9.25 % of the net values less ICMS, 87894.75.
            Assert.Equal(8600m, result.IcmsCredit.Result);
            // The base is the distributor and energy net values, 46894.75 + 62500, less the 21500
            // ICMS; the 1000 EER stays out of it.
            Assert.Equal(87894.75m, result.PisCofinsBaseCalcCredit.Result);
            // 87894.75 × 0.0925 = 8130.264, rounded to 8130.26.
            Assert.Equal(8130.26m, result.PisCofinsCredit.Result);
            // SubTotal keeps the net value before credits, and Total.Total is untouched by them.
            Assert.Equal(110394.75m, result.SubTotal.NetValue.Result);
            Assert.Equal(87000m, result.Total.Total.Result);
            // 110394.75 - 8600 - 8130.26 = 93664.49.
            Assert.Equal(93664.49m, result.Total.NetValue.Result);
        }

        [Fact]
        public void Calculate_AprCharges_TakeTheAprDiscountNotTheTusdChargesDiscount()
        {
            var parameters = Parameters();
            parameters.Ammount.TUSDChargesApr_Peak = 100m;
            parameters.Fares.TUSDChargesApr_Peak = 10m;
            parameters.Fares.TUSDAprDiscount = 0.5m;
            // The ordinary charges get a different discount, 0.8, so an APR item that took it
            // would show ICMS 1000 / 0.8 × 0.8 × 0.2 = 200 instead of 125.
            parameters.Fares.TUSDChargesPeakDiscount = 0.8m;

            var result = new AclCostsCalculation().Calculate(parameters);

            // The discount scales the ICMS base: 1000 / 0.8 × 0.5 × 0.2 = 125 for APR; the ordinary
            // charges keep their own: 5000 / 0.8 × 0.8 × 0.2 = 1000.
            Assert.Equal(1000m, result.TUSDChargesApr_Peak.Total.Result);
            Assert.Equal(125m, result.TUSDChargesApr_Peak.ICMS.Result);
            Assert.Equal(1000m, result.TUSDCharges_Peak.ICMS.Result);
        }

        [Fact]
        public void Calculate_RetailEss_IsBilledWhetherOrNotDeductedFromSettlement()
        {
            var kept = Parameters();
            kept.RetailPremises.Ess = 30m;
            var deducted = Parameters();
            deducted.RetailPremises.Ess = 30m;
            deducted.RetailPremises.DeductEssFromFinancialSettlement = true;

            var keptResult = new AclCostsCalculation().Calculate(kept);
            var deductedResult = new AclCostsCalculation().Calculate(deducted);

            // Kept in the settlement, the 30 of ESS shows in EesWitFinancialSettement; deducted
            // from it, it shows in Ess instead.
            Assert.Equal(30m, keptResult.EesWitFinancialSettement.Result);
            Assert.Equal(30m, deductedResult.Ess.Result);
            // Either way the bill grows by the 30: 110394.75 + 30 = 110424.75.
            Assert.Equal(110424.75m, keptResult.Total.NetValue.Result);
            Assert.Equal(110424.75m, deductedResult.Total.NetValue.Result);
        }

        [Fact]
        public void Calculate_WithoutRetailPremises_BillsTheRealPremisesAlone()
        {
            var parameters = Parameters();
            // A null RetailPremises is accepted and counts as no ESS.
            parameters.RetailPremises = null;

            var result = new AclCostsCalculation().Calculate(parameters);

            Assert.Equal(0m, result.EesWitFinancialSettement.Result);
            // Same net value as the base fixture, whose retail premises carry no ESS.
            Assert.Equal(110394.75m, result.Total.NetValue.Result);
        }

        [Fact]
        public void Calculate_GreenModality_BillsOneDemandOffPeakAtTheLargerValues()
        {
            var parameters = Parameters();
            // Modality code 3, in place of the fixture's 4, selects the green rules.
            parameters.ACL_TariffModality = new TariffModality("3");
            parameters.Ammount.TUSDThread_Peak = 520m;
            parameters.Ammount.TUSDThread_OffPeak = 480m;
            // Both pairs make the peak value the larger one: 520 over 480 used, 500 over 450
            // contracted.
            parameters.TusdThreadContracted = new TusdThreadContracted(500m, 450m);

            var result = new AclCostsCalculation().Calculate(parameters);

            // No peak demand; off-peak compares the peak 520 used with the peak 500 contracted.
            Assert.Equal(0m, result.TUSDThread_Peak.NetValue.Result);
            Assert.Equal(520m, result.TUSDThread_OffPeak.Volume.Result);
            // 520 passes 500, so the use is billed at the off-peak fare: 520 × 10 = 5200.
            Assert.Equal(5200m, result.TUSDThread_OffPeak.Total.Result);
        }
    }
}
