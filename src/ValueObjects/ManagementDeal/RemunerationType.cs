/*
 * Two numbered remuneration kinds, a fixed value or a percentage.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects.ManagementDeal
{
    public enum RemunerationType
    {
        FixedValue = 1,
        Percentage = 2
    }
}
