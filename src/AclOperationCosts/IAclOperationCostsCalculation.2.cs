namespace Brirelia.ServicesCalculator.DomainService.AclOperationCosts;

/// <summary>
/// Computes ACL operation costs from one parameter set into one result.
/// </summary>
public interface IAclOperationCostsCalculation
{
    AclOperationCostsCalculationResults Calculate(AclOperationCostsCalculationParameters parameters);
}
