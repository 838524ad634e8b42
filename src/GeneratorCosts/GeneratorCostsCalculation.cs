/*
 * Estimates the volume a generator yields in peak hours and what it costs, recording each formula
 * as a Step. When the generator is off, Calculate fills both results with zero steps and returns
 * early. Otherwise CalculateVolume must run before CalculateCosts, because the cost multiplies the
 * unit cost by GeneratedVolumeMWh.Result set by the volume step. The volume comes either from a
 * percentage of peak consumption or from capacity in kW times peak hours. The capacity route adds
 * a second step holding the smaller of the two volumes.
 */
using System;
using System.Collections.Generic;
using Brirelia.ServicesCalculator.Domain.Core.Utils;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.GeneratorCosts
{
    public class GeneratorCostsCalculation : IGeneratorCostsCalculation
    {
        public GeneratorCostsCalculationResults Calculate(GeneratorCostsCalculationParameters parameters)
        {
            var results = new GeneratorCostsCalculationResults();

            // With the generator off, none of the volume or cost inputs are read.
            if (parameters.UseGenerator == false)
            {
                GenetorNotUsed(parameters, results);
                return results;
            }
            CalculateVolume(parameters, results);
            CalculateCosts(parameters, results);

            return results;
        }

        public void CalculateVolume(GeneratorCostsCalculationParameters p, GeneratorCostsCalculationResults result)
        {
            // A set CapacityPercentage takes precedence, so CapacityKW is ignored whenever both
            // are given.
            if (p.CapacityPercentage != null)
            {
                // Example: a peak consumption of 50 MWh at 20% gives 50 * 0.2 = 10 MWh.
                var generatedVolumeMWh = p.PeakConsume * (p.CapacityPercentage.GetValueOrDefault() / 100);

                result.GeneratedVolumeMWh = new CalculationResult(
                                            new StepBuilder().WithDescription("Calculando volume baseado no % de Utilziação de Hora Ponta")
                                                                .WithFormula("P1  * (P2 / 100)")
                                            .AddParameter("P1", "Consumo Ponta (MWh)", p.PeakConsume)
                                            .AddParameter("P2", "Capacidade (%)", p.CapacityPercentage.GetValueOrDefault())
                                            .WithResult(generatedVolumeMWh)
                                            .Build());
            }
            else
            {
                // Dividing kW by 1000 gives MW, and multiplying by hours gives MWh: 500 kW over 66
                // peak hours gives 33 MWh. A null CapacityKW counts as 0.
                var generatedVolumeMWh = p.PeakHoursAmmount * ((p.CapacityKW.GetValueOrDefault()) / 1000);

                result.GeneratedVolumeMWh = new CalculationResult(
                                         new StepBuilder().WithDescription("Calculando volume baseado na Capacidade")
                                                             .WithFormula("P1  * (P2 / 1000)")
                                         .AddParameter("P1", "Quant. de Horas Ponta", p.PeakHoursAmmount)
                                         .AddParameter("P2", "Capacidade (KWh)", p.CapacityKW.GetValueOrDefault())
                                         .WithResult(generatedVolumeMWh)
                                         .Build());

                // Keeps the smaller of the generation capacity and the peak consumption: 33 MWh
                // against 20 MWh gives 20. The "P1 > P2" formula text only labels the comparison.
                var verify = Math.Min(generatedVolumeMWh, p.PeakConsume);

                result.GeneratedVolumeMWh.AddStep(new StepBuilder()
                                         .WithDescription("Comparando Capacidade de Geração com Consumo")
                                                             .WithFormula("P1  > P2 ")
                                         .AddParameter("P1", "Capacidade", generatedVolumeMWh)
                                         .AddParameter("P2", "Consumo Ponta", p.PeakConsume)
                                         .WithResult(verify)
                                         .Build());
            }
        }
        /// <summary>
        /// Requires GeneratedVolumeMWh to be set already, or reading Result throws a
        /// NullReferenceException. A cost of 300 per MWh on 20 MWh gives 6000.
        /// </summary>
        public void CalculateCosts(GeneratorCostsCalculationParameters p, GeneratorCostsCalculationResults result)
        {
            var cost = p.Cost * result.GeneratedVolumeMWh.Result;

            result.GeneratorCosts = new CalculationResult(
                                     new StepBuilder().WithDescription("Calculando Custo")
                                                         .WithFormula("P1  * P2")
                                     .AddParameter("P1", "Custo por MWh", p.Cost)
                                     .AddParameter("P2", "Volume Gerado", result.GeneratedVolumeMWh.Result)
                                     .WithResult(cost)
                                     .Build());
        }


        /// <summary>
        /// Replaces both results with single zero steps and ignores the parameters.
        /// </summary>
        public void GenetorNotUsed(GeneratorCostsCalculationParameters p, GeneratorCostsCalculationResults result)
        {

            result.GeneratedVolumeMWh = new CalculationResult(
                                 new StepBuilder().WithDescription("Gerador desabilitado")
                                 .WithResult(0)
                                 .Build());

            result.GeneratorCosts = new CalculationResult(
                                         new StepBuilder().WithDescription("Gerador desabilitado")
                                         .WithResult(0).Build());
        }


    }
}
