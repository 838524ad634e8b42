/*
 * Inputs for PremisesApportionmentsCalculation: six optional company-level charges, the per-asset
 * consumptions that weight them, and a string-keyed dictionary of per-asset fee apportionments.
 */
using System.Collections.Generic;

namespace Brirelia.ServicesCalculator.DomainService.PremisesApportionments
{
    public class PremisesApportionmentsCalculationParameters
    {
        public decimal? Eer { get; set; }
        public decimal? FinancialSettlementExpected { get; set; }
        public decimal? FinalcialSettlementReal { get; set; }
        public decimal? FinancialGuarantee { get; set; }
        public decimal? AssociativeContributions { get; set; }
        public decimal? ChargeRepass { get; set; }
        /// <summary>
        /// Starts empty so Calculate can sum and count it directly. Assigning null would make
        /// Calculate throw.
        /// </summary>
        public List<PhisiycalAssetsConsumption> PhisiycalAssetsConsumptions { get; set; } = new List<PhisiycalAssetsConsumption>();

        public Dictionary<string, CalculatedFeePhysicalAssetApportionments> CalculatedFeePhysicalAssetApportionments { get; set; }
        public class PhisiycalAssetsConsumption
        {
            public string PhisicalAssetId { get; set; }
            /// <summary>
            /// Weight of this asset: its share is this value divided by the sum over all assets.
            /// </summary>
            public decimal TotalConsumption { get; set; }
        }
    }


    public class CalculatedFeePhysicalAssetApportionments
    {
        public decimal? EER { get; set; }
        public decimal? ESS { get; set; }
        public decimal? FinancialSettlement { get; set; }
        public decimal? AssociativeContribution { get; set; }
        public decimal? FinancialGuarantee { get; set; }
        public decimal? ChargeRepass { get; set; }
    }
}
