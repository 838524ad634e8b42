/*
 * Contract that turns PremisesApportionmentsCalculationParameters into
 * PremisesApportionmentsCalculationResults with a single Calculate call.
 */
namespace Brirelia.ServicesCalculator.DomainService.PremisesApportionments;

public interface IPremisesApportionmentsCalculation
{
    PremisesApportionmentsCalculationResults Calculate(PremisesApportionmentsCalculationParameters parameters);
}
