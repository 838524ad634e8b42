/*
 * Adds discount and pre-discount total results to an item calculation. Unlike the inherited
 * results, both stay null until assigned.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class ACL_ItemCalculation : ItemCalculation
    {
        public CalculationResult Discount { get; set; }

        public CalculationResult TotalBeforeDiscount { get; set; }
    }
    

}
