/*
 * Two numbered volume kinds, contracted and apportionment, starting at 1.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects.ManagementDeal
{
    public enum EnergyType
    {
        contractedVolume = 1,
        apportionmentVolume = 2
    }
}
