/*
 * Holds the EER and ESS forecasts. PrevisionPremisesCalculation.Calculate creates both before
 * appending steps.
 */
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.PrevisionPremises
{
    public class PrevisionPremisesCalculationResults
    {


        public CalculationResult EerPrevision { get; set; }
        public CalculationResult EssPrevision { get; set; }
    }
}
