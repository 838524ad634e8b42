/*
 * Contract that turns EnergyBalanceCalculationParameters into EnergyBalanceCalculationResults in
 * one call.
 */
namespace Brirelia.ServicesCalculator.DomainService.EnergyBalance;

public interface IEnergyBalanceCalculation
{
    EnergyBalanceCalculationResults Calculate(EnergyBalanceCalculationParameters parameters);
}
