/*
 * Numbered kinds of apuration for a management deal, starting at 1.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects.ManagementDeal
{
    public enum ApurationType
    {
        EnergyQuantity = 1,
        EnergyConsumption = 2,
        BillingFixed = 3,
        BillingVariable = 4
    }
}
