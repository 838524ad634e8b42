/*
 * Collects the step-traced results for one item: volume and total, the PIS/COFINS and ICMS bases
 * and values, and the net value.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class ItemCalculation
    {
        /// <summary>
        /// Each result starts as an empty CalculationResult, so steps can be added to any of them
        /// without creating it first.
        /// </summary>
        public CalculationResult Volume { get; set; } = new CalculationResult();
        
        public CalculationResult Total { get; set; } = new CalculationResult();

        public CalculationResult PisCofinsBaseCalc { get; set; } = new CalculationResult();

        public CalculationResult PisCofins { get; set; } = new CalculationResult();

        public CalculationResult ICMSBaseCalc { get; set; } = new CalculationResult();

        public CalculationResult ICMS { get; set; } = new CalculationResult();

        public CalculationResult NetValue { get; set; } = new CalculationResult();

    }
}
