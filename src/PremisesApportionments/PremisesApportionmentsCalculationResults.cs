/*
 * Output of PremisesApportionmentsCalculation: one entry per asset, in input order. Each entry
 * holds its share of every supplied charge, and charges not supplied stay null.
 */
using System.Collections.Generic;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.PremisesApportionments
{
    public class PremisesApportionmentsCalculationResults 
    {
        public List<PremisesApportionment> premisesApportionments = new List<PremisesApportionment>();
    }


    public class PremisesApportionment
    {
        public string PhisycalAssetId { get; set; }
        public CalculationResult Eer { get; set; }
        public CalculationResult FinancialSettlementExpected { get; set; }
        public CalculationResult FinancialSettlementReal { get; set; }
        public CalculationResult FinancialGuarantee { get; set; }
        public CalculationResult AssociativeContributions { get; set; }
        public CalculationResult ChargeRepass { get; set; }
    }
}
