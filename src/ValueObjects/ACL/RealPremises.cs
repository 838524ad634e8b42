/*
 * Actual values for an ACL calculation. Every amount is a nullable decimal that may be unset, and
 * DeductEssFromFinancialSettlement is false unless it is assigned.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects.ACL
{
    public class RealPremises
    {
        public decimal? Eer { get; set; }
        public decimal? Ess { get; set; }
        public bool DeductEssFromFinancialSettlement { get; set; }
        public decimal? FinancialSettementExpected { get; set; }
        public decimal? FinancialSettementReal { get; set; }
        public decimal? FinancialGuarantee { get; set; }
        public decimal? AssociativeContributions { get; set; }
        public decimal? ChargeRepass { get; set; }
    }
}
