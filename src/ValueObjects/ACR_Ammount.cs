/*
 * Adds peak and off-peak fare flag amounts to the base amounts.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class ACR_Ammount : Ammount
    {
        public decimal FareFlag_Peak { get; set; }
        public decimal FareFlag_OffPeak { get; set; }
    }
}
