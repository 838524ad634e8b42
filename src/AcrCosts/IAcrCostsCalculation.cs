/*
 * Contract that maps AcrCostsCalculationParameters to AcrCostsCalculationResults in one call.
 */
namespace Brirelia.ServicesCalculator.DomainService.AcrCosts;

public interface IAcrCostsCalculation
{
    AcrCostsCalculationResults Calculate(AcrCostsCalculationParameters parameters);
}
