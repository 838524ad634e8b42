/*
 * Holds the generator volume and cost calculations, each assigned whole by
 * GeneratorCostsCalculation.
 */
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.GeneratorCosts
{
    public class GeneratorCostsCalculationResults
    {
        public CalculationResult GeneratedVolumeMWh { get; set; }
        public CalculationResult GeneratorCosts { get; set; }
    }
}
