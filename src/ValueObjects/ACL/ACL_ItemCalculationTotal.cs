/*
 * Total of ACL items: the inherited amounts plus a Discount result, all written by the ACL
 * SumItems overload.
 */
using Brirelia.ServicesCalculator.DomainService.Shared;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects.ACL
{
    public class ACL_ItemCalculationTotal : ItemCalculationTotal
    {
        public CalculationResult Discount { get; set; }

        public ACL_ItemCalculationTotal()
        {
        }
    }
}
