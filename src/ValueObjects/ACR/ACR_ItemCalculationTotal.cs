/*
 * Total of ACR items; it adds nothing to its base and is filled by the ACR SumItems overload.
 */
using Brirelia.ServicesCalculator.DomainService.Shared;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects.ACR
{
    public class ACR_ItemCalculationTotal : ItemCalculationTotal
    {

        public ACR_ItemCalculationTotal()
        {
        }
    }
}
