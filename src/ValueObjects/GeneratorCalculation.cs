/*
 * Holds a volume, its total costs and two independent flags, so both or neither may be set. Values
 * start at zero and the flags at false.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class GeneratorCalculation
    {
        public decimal Volume { get; set; } = 0;
        public decimal TotalCosts { get; set; } = 0;
        public bool IsACL { get; set; } = false;
        public bool IsACR { get; set; } = false;
    }
}
