/*
 * Contract for computing an ACL operation cost breakdown from its parameters.
 */
namespace Brirelia.ServicesCalculator.DomainService.AclOperationCosts
{
    public interface IAclOperationCostsCalculation
    {
        AclOperationCostsCalculationResults Calculate(AclOperationCostsCalculationParameters parameters);
    }
}
