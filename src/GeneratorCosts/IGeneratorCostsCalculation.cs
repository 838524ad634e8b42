/*
 * Contract that maps GeneratorCostsCalculationParameters to GeneratorCostsCalculationResults in
 * one call.
 */
namespace Brirelia.ServicesCalculator.DomainService.GeneratorCosts;

public interface IGeneratorCostsCalculation
{
    GeneratorCostsCalculationResults Calculate(GeneratorCostsCalculationParameters parameters);
}
