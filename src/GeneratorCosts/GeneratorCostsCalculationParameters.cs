/*
 * Inputs for GeneratorCostsCalculation. A set CapacityPercentage wins over CapacityKW, and a null
 * CapacityKW counts as zero.
 */
namespace Brirelia.ServicesCalculator.DomainService.GeneratorCosts
{
    public class GeneratorCostsCalculationParameters
    {
        public bool UseGenerator { get; set; }
        public decimal PeakHoursAmmount { get; set; }
        public decimal Cost { get; set; }
        public decimal? CapacityKW { get; set; }
        public decimal? CapacityPercentage { get; set; }
        public decimal PeakConsume { get; set; }
    }
}
