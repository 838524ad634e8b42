/*
 * Adds a single fare flag price, starting at zero, to the base fares.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class ACR_Fares: Fares
    {
        public decimal FareFlag { get; set; } = decimal.Zero;
    }
}
