/*
 * Two PisCofins amounts, the total and the part where ICMS is included, both starting at zero.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class PisConfinsValue
    {
        public decimal TotalValue { get; set; } = 0;
        public decimal ValueWhereICMSIsIncluded { get; set; } = 0;
    }
}
