/*
 * Contract that maps AclCostsCalculationParameters to AclCostsCalculationResults in one call.
 */
namespace Brirelia.ServicesCalculator.DomainService.AclCosts;

public interface IAclCostsCalculation
{
    AclCostsCalculationResults Calculate(AclCostsCalculationParameters parameters);
}
