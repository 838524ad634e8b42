/*
 * Inputs for PrevisionPremisesCalculation. A BusinessProfile of 4 zeroes ESS, and null behaves
 * like other profiles.
 */
namespace Brirelia.ServicesCalculator.DomainService.PrevisionPremises
{
    public class PrevisionPremisesCalculationParameters
    {
        public decimal TotalEnergyWithLosses { get; set; }
        public decimal EerPrevisionUnitValue { get; set; }
        public decimal EssPrevisionUnitValue { get; set; }
        public int? BusinessProfile { get; set; }


        
    }
}
