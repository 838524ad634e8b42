/*
 * Defined and calculated TUSD discount values, both starting null.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects.ACL
{
    public class TUSDDiscount
    {
        public decimal? Defined { get; set; } = null;
        public decimal? Calculated { get; set; } = null;
    }
}
