/*
 * Forecasts EER and ESS amounts as total energy with losses times a unit value per MWh, one step
 * each, unrounded. Calculate creates both CalculationResult objects before calling the two
 * methods. Those methods only append steps, so they throw if called on results whose properties
 * are null. A business profile of 4 sets ESS to zero.
 */
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.PrevisionPremises
{
    public class PrevisionPremisesCalculation : IPrevisionPremisesCalculation
    {
        public PrevisionPremisesCalculationResults Calculate(PrevisionPremisesCalculationParameters parameters)
        {
            var results = new PrevisionPremisesCalculationResults()
            {
                EerPrevision = new CalculationResult(),
                EssPrevision = new CalculationResult()
            };

            CalculateEerPrevision(parameters, results);
            CalculateEssPrevision(parameters, results);

            return results;
        }

        public void CalculateEerPrevision(PrevisionPremisesCalculationParameters parameters, PrevisionPremisesCalculationResults results)
        {
            // Example: 1200 MWh at 10 per MWh gives 12000.
            results.EerPrevision.AddStep(new StepBuilder()
                .WithDescription("Calculando previsão")
                .WithFormula("p1*p2")
                .AddParameter("p1", "Energia total (com perdas)", parameters.TotalEnergyWithLosses)
                .AddParameter("p2", "Valor EER previsto por MWh", parameters.EerPrevisionUnitValue)
                .WithResult(parameters.TotalEnergyWithLosses * parameters.EerPrevisionUnitValue)
                .Build());



        }

        public void CalculateEssPrevision(PrevisionPremisesCalculationParameters parameters, PrevisionPremisesCalculationResults results)
        {
            // A null profile is not equal to 4, so ESS is then computed normally: 1200 MWh at 5
            // gives 6000.
            if (parameters.BusinessProfile == 4)
            {
                results.EssPrevision.AddStep(new StepBuilder()
                .WithDescription("Cliente varejista sem ESS")
                .WithResult(decimal.Zero)
                .Build());

            }
            else
                results.EssPrevision.AddStep(new StepBuilder()
                .WithDescription("Calculando previsão")
                .WithFormula("p1*p2")
                .AddParameter("p1", "Energia total (com perdas)", parameters.TotalEnergyWithLosses)
                .AddParameter("p2", "Valor Ess previsto por MWh", parameters.EssPrevisionUnitValue)
                .WithResult(parameters.TotalEnergyWithLosses * parameters.EssPrevisionUnitValue)
                .Build());



        }
    }
}
