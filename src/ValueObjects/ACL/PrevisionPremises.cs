/*
 * Two nullable decimals, EerPrevision and EssPrevision, each of which may be unset.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects.ACL
{
    public class PrevisionPremises
    {
        public decimal? EerPrevision { get; set; }
        public decimal? EssPrevision { get; set; }
    }
}
