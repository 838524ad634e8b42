/*
 * Pair of decimal prices, one for peak and one for off-peak.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects.ACL
{
    public class DevecIcmsPrices
    {
        public decimal Peak { get; set; }
        public decimal OffPeak { get; set; }
    }
}
