/*
 * Groups total, PIS/COFINS, ICMS and net results. None has an initializer, so each is null until
 * assigned.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class ItemCalculationTotal
    {
        public CalculationResult Total { get; set; }

        public CalculationResult PisCofins { get; set; }

        public CalculationResult ICMS { get; set; }

        public CalculationResult NetValue { get; set; }

    }
}
