/*
 * Contract that turns EnergyUsageCalculationParameters into EnergyUsageCalculationResults in one
 * call.
 */
namespace Brirelia.ServicesCalculator.DomainService.EnergyUsage;

public interface IEnergyUsageCalculation
{
    EnergyUsageCalculationResults Calculate(EnergyUsageCalculationParameters parameters);
}
