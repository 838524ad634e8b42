/*
 * Contract that maps PrevisionPremisesCalculationParameters to PrevisionPremisesCalculationResults
 * in one call.
 */
namespace Brirelia.ServicesCalculator.DomainService.PrevisionPremises;

public interface IPrevisionPremisesCalculation
{
    PrevisionPremisesCalculationResults Calculate(PrevisionPremisesCalculationParameters parameters);
}
