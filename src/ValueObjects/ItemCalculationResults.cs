/*
 * Flat decimal counterpart of an item calculation that keeps only the final numbers, including a
 * discount, with no steps.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class ItemCalculationResults
    {
        public decimal Volume { get; set; }
        
        public decimal Total { get; set; }

        public decimal PisCofins { get; set; }

        public decimal ICMS { get; set; }

        public decimal Discount { get; set; }

        public decimal NetValue { get; set; }
    }
}
