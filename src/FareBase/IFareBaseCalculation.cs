/*
 * Contract that maps FareBaseCalculationParameters to one FareBaseCalculationResult per call.
 */
namespace Brirelia.ServicesCalculator.DomainService.FareBase;

public interface IFareBaseCalculation
{
    FareBaseCalculationResult Calculate(FareBaseCalculationParameters parameters);
}
