/*
 * Contract that turns ServiceRemunerationCostsCalculationParameters into
 * ServiceRemunerationCostsCalculationResults with a single Calculate call.
 */
namespace Brirelia.ServicesCalculator.DomainService.ServiceRemunerationCosts;

public interface IServiceRemunerationCostsCalculation
{
    ServiceRemunerationCostsCalculationResults Calculate(ServiceRemunerationCostsCalculationParameters parameters);
}
