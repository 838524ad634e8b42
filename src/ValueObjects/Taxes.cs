/*
 * Tax inputs: Icms and PisCofinsDistribuitor default to zero, the two percentages stay null until
 * set, and AdjustedTaxes starts as a fresh instance.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class Taxes
    {
        public decimal Icms { get; set; } = 0m;
        public decimal PisCofinsDistribuitor { get; set; } = 0m;
        public decimal? PercRelationPayedOrdered { get; set; } = null;
        public decimal? PercReductionCalculationBase { get; set; } = null;
        public AdjustedTaxes AdjustedTaxes { get; set; } = new AdjustedTaxes();
    }
}
