/*
 * Checks the shared tax functions, which gross up PIS/COFINS and ICMS under different
 * TaxesAppliance settings, and the count check in ItemCalculationFunctions.SumItems.
 */
using System.Collections.Generic;
using Brirelia.ServicesCalculator.Domain.Core.Exceptions;
using Brirelia.ServicesCalculator.DomainService.Shared;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Brirelia.ServicesCalculator.DomainService.ValueObjects.ACR;
using Xunit;

namespace Brirelia.ServicesCalculator.DomainService.Tests
{
    public class SharedFunctionsTests
    {
        /// <summary>
        /// hasPisCofins turns PIS/COFINS on or off. taxOverTax feeds both the PIS/COFINS-over-ICMS
        /// and ICMS-over-PIS/COFINS settings. includePisCofins decides whether the PIS/COFINS value
        /// enters the ICMS base. The reduction percentage always stays off.
        /// </summary>
        private static TaxesAppliance Appliance(string hasPisCofins, string taxOverTax, string includePisCofins) => new TaxesAppliance
        {
            TaxApplianceConfiguration = new TaxApplianceConfiguration("Sim", hasPisCofins),
            HasPisCofinsOverIcms = new PisCofinsOverIcms(taxOverTax),
            HasIcmsOverPisCofins = new IcmsOverPisCofins(taxOverTax),
            IncludePisCofinsValueInICMSBaseCalcType = new CalculationModeItem(includePisCofins),
            ConsiderReductionPercentageInIcmsBaseCalc = new CalculationModeItem("Não")
        };

        [Fact]
        public void TaxesOverEachOther_AreGrossedUpTogether()
        {
            var taxes = new Taxes { Icms = 0.2m, PisCofinsDistribuitor = 0.05m };
            var both = Appliance("Sim", "Sim", "Não");
            var item = new ItemCalculation();

            // 30000 / (1 - 0.2 - 0.05) = 40000 for both bases.
            Assert.Equal(2000m, TaxesCalculationFunctions.CalculatePisCofins(item, taxes, both, 30000m));
            // 40000 × 0.2 = 8000. In the last case below, the base is 37500 + 1875 = 39375, and
            // 39375 × 0.2 = 7875.
            Assert.Equal(8000m, TaxesCalculationFunctions.CalculateIcms(item, 0m, taxes, both, 30000m, 2000m));
            // "When applicable" leaves PIS/COFINS out of the ICMS base when PIS/COFINS is off.
            Assert.Equal(7500m, TaxesCalculationFunctions.CalculateIcms(item, 0m, taxes, Appliance("Não", "Sim, quando aplicável", "Não"), 30000m, 0m));
            // Including the PIS/COFINS value adds 1500 / 0.8 to the base 37500.
            Assert.Equal(7875m, TaxesCalculationFunctions.CalculateIcms(item, 0m, taxes, Appliance("Sim", "Não", "Sim"), 30000m, 1500m));
        }

        [Fact]
        public void SumItems_DescriptionsAndItemsOfDifferentCounts_Throws()
        {
            // One description against an empty item list makes the counts differ, so SumItems must
            // throw ReportServiceException.
            Assert.Throws<ReportServiceException>(() =>
                ItemCalculationFunctions.SumItems(new ACR_ItemCalculationTotal(), new[] { "Energia" }, new List<ACR_ItemCalculation>()));
        }
    }
}
