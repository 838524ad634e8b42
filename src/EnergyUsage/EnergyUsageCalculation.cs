/*
 * Computes demand overtaking (used demand above contracted demand beyond an allowed margin) for
 * peak and off-peak, then a load factor for each. CalculateDemand chooses by tariff modality: only
 * blue computes a peak overtaking. Green folds peak into off-peak by taking the larger used demand
 * and the larger contracted demand. When a TUSD demand test is present, a reason-specific helper
 * computes the decision value (35% margin, or 5% of the previous demand plus 30% of the increase),
 * and CalculateOvertakingDemantTest records steps around it. Otherwise CalculateOvertaking applies
 * the optional percentage tolerance. Load factors read only the parameters, never the demand
 * results.
 */
using System;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Brirelia.ServicesCalculator.Domain.Core.Utils;

namespace Brirelia.ServicesCalculator.DomainService.EnergyUsage
{
    public class EnergyUsageCalculation : IEnergyUsageCalculation
    {
        public EnergyUsageCalculationResults Calculate(EnergyUsageCalculationParameters parameters)
        {
            var result = new EnergyUsageCalculationResults();

            // The two steps share only the results object and neither reads the other's output, so
            // their order does not change any value.
            CalculateDemand(parameters, result);
            CalculateChargeFactor(parameters, result);

            return result;
        }

        private void CalculateChargeFactor(EnergyUsageCalculationParameters parameters, EnergyUsageCalculationResults result)
        {
            // Both periods go through the same helper with their own consumption, contracted
            // demand and hours; the label only goes into the step description.
            result.ChargeFactorPeak = CalculateChargeFactor(parameters.PeakConsumption, parameters.ContractedPeakDemand, parameters.PeakHours, "Ponta");
            result.ChargeFactorOffPeak = CalculateChargeFactor(parameters.OffPeakConsumption, parameters.ContractedOffPeakDemand, parameters.OffPeakHours, "Fora Ponta");            
        }

        /// <summary>
        /// Passo 1: Consiste em efetuar o cálculo da ultrapassagem de demanda Ponta e Fora Ponta. 
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="result"></param>
        public void CalculateDemand(EnergyUsageCalculationParameters parameters, EnergyUsageCalculationResults result)
        {
            // Only the blue modality gets a peak overtaking calculation. Any other modality gets a
            // single zero-valued step whose description says no peak demand calculation applies.
            if (parameters.ACL_TariffModality.IsBlue())
            {

                // With a demand test the decision value comes from the peak test reason; without
                // one the peak percentage tolerance applies.
                if (parameters.TusdThreadDemandTest.HasTest)
                {
                    result.OvertakingDemandAmmountPeak = CalculateOvertakingDemandPeak(parameters.ContractedPeakDemand,
                        parameters.PeakDemand, parameters.PeakPercentageTolerance, parameters.TusdThreadDemandTest);
                }
                else
                {
                    result.OvertakingDemandAmmountPeak = CalculateOvertaking(parameters.ContractedPeakDemand, parameters.PeakDemand,
                                parameters.PeakPercentageTolerance);
                }
            }
            else
            {
                result.OvertakingDemandAmmountPeak = new CalculationResult(new StepBuilder()
                    .WithDescription("Modalidade informada não possui cálculo de Demanda Ponta")
                    .WithResult(decimal.Zero)
                    .Build());
            }

            // These are local copies, so the green adjustment below changes only what this method
            // uses and leaves the caller's parameters as they were.
            var offPeakDemand = parameters.OffPeakDemand;
            var contractedOffPeakDemand = parameters.ContractedOffPeakDemand;

            // For green, the off-peak comparison uses the larger of the peak and off-peak values,
            // with the two maxima taken independently. Example: peak demand 120 and off-peak
            // demand 100 give 120 used. Contracted peak 90 and off-peak 100 keep 100 contracted,
            // so the overtaking is 20.
            if (parameters.ACL_TariffModality.IsGreen())
            {
                if (parameters.PeakDemand > parameters.OffPeakDemand)
                    offPeakDemand = parameters.PeakDemand;

                if (parameters.ContractedPeakDemand > parameters.ContractedOffPeakDemand)
                    contractedOffPeakDemand = parameters.ContractedPeakDemand;
            }

            // Off-peak overtaking is computed for every modality, with the same choice between a
            // test-based and a tolerance-based decision as the peak.
            if (parameters.TusdThreadDemandTest.HasTest)
            {
                result.OvertakingDemandAmmountOffPeak = CalculateOvertakingDemandOffPeak(contractedOffPeakDemand,
                    offPeakDemand, parameters.OffPeakPercentageTolerance, parameters.TusdThreadDemandTest);
            }
            else
            {
                result.OvertakingDemandAmmountOffPeak = CalculateOvertaking(contractedOffPeakDemand, offPeakDemand,
                    parameters.OffPeakPercentageTolerance);
            }
        }


        /// <summary>
        /// The peak test variant first gets the decision value from the peak reason, then records
        /// steps around it with the shared test recorder.
        /// </summary>
        private CalculationResult CalculateOvertakingDemandPeak(decimal contractedDemand, decimal usedDemand,
            decimal? tolerancePercentual, TusdThreadDemandTest tusdThreadDemandTest)
        {
            var overtakingContractedDemandPeak =
                CalculeOvertakingContractedDemandPeak(usedDemand, contractedDemand, tolerancePercentual, tusdThreadDemandTest);

            return CalculateOvertakingDemantTest(contractedDemand, usedDemand, tolerancePercentual,
                overtakingContractedDemandPeak);
        }

        /// <summary>
        /// This is the off-peak counterpart of the peak test variant; only the reason checks in the
        /// off-peak dispatcher differ.
        /// </summary>
        private CalculationResult CalculateOvertakingDemandOffPeak(decimal contractedDemand, decimal usedDemand,
            decimal? tolerancePercentual, TusdThreadDemandTest tusdThreadDemandTest)
        {
            var overtakingContractedDemandOffPeak =
                CalculeOvertakingContractedDemandOffPeak(usedDemand, contractedDemand, tolerancePercentual, tusdThreadDemandTest);

            return CalculateOvertakingDemantTest(contractedDemand, usedDemand, tolerancePercentual,
                overtakingContractedDemandOffPeak);
        }

        /// <summary>
        /// Builds the overtaking trace with the percentage tolerance. Used demand below contract
        /// yields one zero step. Equal demand falls through and ends with a zero step as long as
        /// the tolerance is not negative.
        /// </summary>
        private CalculationResult CalculateOvertaking(decimal contractedDemand, decimal usedDemand,
            decimal? tolerancePercentual)
        {
            var calculation = new CalculationResult();

            if (usedDemand < contractedDemand)
            {
                calculation.AddStep(new StepBuilder()
                    .WithDescription("Avaliando se ouve ultrapassagem de demanda")
                    .WithFormula("p1 > p2")
                    .AddParameter("p1", "Demanda Utilizada", usedDemand)
                    .AddParameter("p2", "Demanda Contratada", contractedDemand)
                    .WithResult(0)
                    .Build());

                return calculation;
            }

            var overtaking = usedDemand - contractedDemand;

            calculation.AddStep(new StepBuilder()
                .WithDescription("Calculando ultrapassagem de demanda")
                .WithFormula("p1 - p2")
                .AddParameter("p1", "Demanda Utilizada", usedDemand)
                .AddParameter("p2", "Demanda Contratada", contractedDemand)
                .WithResult(overtaking)
                .Build());

            // Multiplication binds tighter than ??, so the product is taken first, and a null
            // tolerance makes the subtracted margin 0. The tolerance is a fraction: contracted
            // 100, used 110 and tolerance 0.05 give overtaking 10, margin 5 and value 5.
            var calcOvetaking = overtaking - (contractedDemand * tolerancePercentual ?? 0);

            calculation.AddStep(new StepBuilder()
                .WithDescription("Avaliando se a ultrapassagem ultrapassou a Tolerância")
                .WithFormula("p1 - ( p2 * p3)")
                .AddParameter("p1", "Ultrapassagem da Demanda", overtaking)
                .AddParameter("p2", "Demanda Contratada", contractedDemand)
                .AddParameter("p3", "Tolerância", tolerancePercentual ?? 0)
                .WithResult(calcOvetaking)
                .Build());

            // Past the tolerance the whole overtaking is recorded, not only the part above the
            // margin: 10 rather than 5 in the example above. A value of exactly 0 counts as within
            // tolerance.
            if (calcOvetaking > 0)
            {
                calculation.AddStep(new StepBuilder().
                    WithDescription("Valor acima da tolerancia")
                    .WithResult(overtaking)
                    .Build()
                    );
            }
            else
            {
                calculation.AddStep(new StepBuilder()
                    .WithDescription("Valor abaixo da tolerancia")
                    .WithResult(0)
                    .Build());
            }

            return calculation;
        }

        /// <summary>
        /// Uses the same step layout as CalculateOvertaking, but the tolerance decision rests on
        /// the overtaking argument precomputed by a reason-specific helper; the tolerance parameter
        /// is only listed in the third step.
        /// </summary>
        private CalculationResult CalculateOvertakingDemantTest(decimal contractedDemand, decimal usedDemand,
            decimal? tolerancePercentual, decimal overtaking)
        {
            var calculation = new CalculationResult();

            if (usedDemand < contractedDemand)
            {
                calculation.AddStep(new StepBuilder()
                    .WithDescription("Avaliando se ouve ultrapassagem de demanda")
                    .WithFormula("p1 > p2")
                    .AddParameter("p1", "Demanda Utilizada", usedDemand)
                    .AddParameter("p2", "Demanda Contratada", contractedDemand)
                    .WithResult(0)
                    .Build());

                return calculation;
            }

            var calculatedOvertaking = usedDemand - contractedDemand;

            calculation.AddStep(new StepBuilder()
                .WithDescription("Calculando ultrapassagem de demanda")
                .WithFormula("p1 - p2")
                .AddParameter("p1", "Demanda Utilizada", usedDemand)
                .AddParameter("p2", "Demanda Contratada", contractedDemand)
                .WithResult(calculatedOvertaking)
                .Build());           

            calculation.AddStep(new StepBuilder()
                .WithDescription("Avaliando se a ultrapassagem ultrapassou a Tolerância")
                .WithFormula("p1 - ( p2 * p3)")
                .AddParameter("p1", "Ultrapassagem da Demanda", calculatedOvertaking)
                .AddParameter("p2", "Demanda Contratada", contractedDemand)
                .AddParameter("p3", "Tolerância", tolerancePercentual ?? 0)
                .WithResult(overtaking)
                .Build());

            // Example with a 35% reason: contracted 100 and used 140 give a decision value of 140
            // - 135 = 5, so the full 40 is recorded. Used 130 gives -5 and a zero step.
            if (overtaking > 0)
            {
                calculation.AddStep(new StepBuilder().
                    WithDescription("Valor acima da tolerancia")
                    .WithResult(calculatedOvertaking)
                    .Build()
                    );
            }
            else
            {
                calculation.AddStep(new StepBuilder()
                    .WithDescription("Valor abaixo da tolerancia")
                    .WithResult(0)
                    .Build());
            }

            return calculation;
        }

        /// <summary>
        /// Maps the peak test reason to a decision value that is positive when demand is beyond the
        /// allowed limit. No test, or a NoTest reason, uses the percentage tolerance. Starting
        /// supply, a change to group A or framing in blue allow 35% over contract. An increase
        /// above five percent uses the previous peak. Any other reason returns 0, which the
        /// recorder treats as within tolerance.
        /// </summary>
        private static decimal CalculeOvertakingContractedDemandPeak(decimal usedDemand, decimal contractedDemand, decimal? tolerancePercentual, TusdThreadDemandTest tusdThreadDemandTest)
        {
            if (!tusdThreadDemandTest.HasTest || tusdThreadDemandTest.PeakReasonTest.NoTest)
            {
                return CalculateOvertakingWithoutTest(usedDemand, contractedDemand, tolerancePercentual);
            }
            else if (tusdThreadDemandTest.PeakReasonTest.IsStartEnergySupply
                      || tusdThreadDemandTest.PeakReasonTest.IsChangeGroupA
                      || tusdThreadDemandTest.PeakReasonTest.IsFramingModalityBlue)
            {
                return CalculateThe35PercentToleranceOvertaking(usedDemand, contractedDemand);
            }
            else if (tusdThreadDemandTest.PeakReasonTest.IsIncreaseGreaterThanFivePercent)
            {
                // A missing previous peak counts as 0, which leaves the 30% share of the whole
                // contracted demand as the only margin.
                return CalculateIncreaseGreaterThanFivePercentOvertaking(usedDemand, contractedDemand, tusdThreadDemandTest.PreviousPeak ?? 0);
            }

            return decimal.Zero;
        }

        /// <summary>
        /// This is the off-peak counterpart of the peak dispatcher. Here framing in blue uses the
        /// percentage tolerance instead of the 35% margin.
        /// </summary>
        private static decimal CalculeOvertakingContractedDemandOffPeak(decimal usedDemand, decimal contractedDemand,
            decimal? tolerancePercentual, TusdThreadDemandTest tusdThreadDemandTest)
        {
            if (!tusdThreadDemandTest.HasTest || tusdThreadDemandTest.OffPeakReasonTest.NoTest
                || tusdThreadDemandTest.OffPeakReasonTest.IsFramingModalityBlue)
            {
                return CalculateOvertakingWithoutTest(usedDemand, contractedDemand, tolerancePercentual);
            }
            else if (tusdThreadDemandTest.OffPeakReasonTest.IsStartEnergySupply
                      || tusdThreadDemandTest.OffPeakReasonTest.IsChangeGroupA)
            {
                return CalculateThe35PercentToleranceOvertaking(usedDemand, contractedDemand);
            }
            else if (tusdThreadDemandTest.OffPeakReasonTest.IsIncreaseGreaterThanFivePercent)
            {
                // A missing previous off-peak demand counts as 0.
                return CalculateIncreaseGreaterThanFivePercentOvertaking(usedDemand, contractedDemand, tusdThreadDemandTest.PreviousOffPeak ?? 0);
            }


            return decimal.Zero;
        }

        /// <summary>
        /// Gives the decision value for the percentage tolerance without recording steps. It can be
        /// negative, and a null tolerance counts as 0. Contracted 100, used 110 and tolerance 0.05
        /// give 5.
        /// </summary>
        private static decimal CalculateOvertakingWithoutTest(decimal usedDemand, decimal contractedDemand, decimal? tolerancePercentual)
        {            
            var overtaking = usedDemand - contractedDemand;            
            var calcOvetaking = overtaking - (contractedDemand * tolerancePercentual ?? 0);

            return calcOvetaking;
        }

        /// <summary>
        /// The limit is the contract plus 35%: contracted 200 gives 270, so used 300 returns 30 and
        /// used 250 returns -20.
        /// </summary>
        private static decimal CalculateThe35PercentToleranceOvertaking(decimal usedDemand, decimal contractedDemand)
        {
            decimal tolerancePercentualAdditionalDemand = 0.35m;
            decimal maxContractDemand = contractedDemand + (contractedDemand * tolerancePercentualAdditionalDemand);
            var overtaking = usedDemand - maxContractDemand;

            return overtaking;
        }

        /// <summary>
        /// The limit is contracted demand plus 5% of the previous demand plus 30% of the increase
        /// from previous to contracted. Example: contracted 200 and previous 150 give 7.5 + 15 =
        /// 22.5 and a limit of 222.5, so used 230 returns 7.5.
        /// </summary>
        private static decimal CalculateIncreaseGreaterThanFivePercentOvertaking(decimal usedDemand,
            decimal contractedDemand,
            decimal previousPeakOffPeak)
        {
            var tolerancePercentualPreviousPeakOffPeak =
                CalculateTolerancePercentualPreviousPeakOffPeak(previousPeakOffPeak);

            var tolerancePercentualAdditionalDemand =
                CalculeTolerancePercentualAdditionalDemand(contractedDemand, previousPeakOffPeak);

            decimal maxContratedDemand = contractedDemand + tolerancePercentualPreviousPeakOffPeak + tolerancePercentualAdditionalDemand;
                      
            decimal overtaking = usedDemand - maxContratedDemand;

            return overtaking;
        }

        private static decimal CalculateTolerancePercentualPreviousPeakOffPeak(decimal previousPeakOffPeak)
        {
            decimal tolerancePercentualBase = 0.05m;
            var tolerancePercentualPreviousPeakOffPeak = previousPeakOffPeak * tolerancePercentualBase;
            return tolerancePercentualPreviousPeakOffPeak;
        }

        private static decimal CalculeTolerancePercentualAdditionalDemand(decimal contractedDemand, decimal previousPeakOffPeak)
        {
            decimal tolerancePercentualBase = 0.30m;

            // When the previous demand is above the contract there is no increase to share, so
            // only the 5% part remains; equal values also give 0 through the formula.
            if (previousPeakOffPeak > contractedDemand)
            {
                return decimal.Zero;
            }

            var tolerancePercentualAdditionalDemand = tolerancePercentualBase * (contractedDemand - previousPeakOffPeak);
            return tolerancePercentualAdditionalDemand;
        }

        /// <summary>
        /// Passo 2: Este passo consiste em efetuar o cálculo do Fator de Carga da ACL nos postos horários Ponta e Fora Ponta quando o consumo registrado no posto for maior que 0, caso contrário o Fator de Carga receberárá valor 0.
        /// </summary>
        /// <param name="consumption"></param>
        /// <param name="contractedDemand"></param>
        /// <param name="hours"></param>
        /// <param name="description"></param>
        /// <returns></returns>
        private CalculationResult CalculateChargeFactor(decimal consumption, decimal contractedDemand, decimal hours, string description)
        {
            // The guard is on contracted demand, not consumption, and keeps the division below
            // from dividing by zero. Zero consumption with nonzero demand simply yields 0. Zero
            // hours are not guarded, and decimal division by zero throws DivideByZeroException.
            if (contractedDemand.Equals(decimal.Zero))
            {
                return new CalculationResult(new StepBuilder()
                         .WithDescription($"Não há demanda Contratada")
                         .WithResult(decimal.Zero)
                         .Build());
            }
                      
            // Demand is divided by 1000 and multiplied by hours; consumption over that product is
            // scaled by 100 and rounded with 2 as the precision argument. Example: consumption 60,
            // contracted demand 500 and 200 hours give 500 / 1000 × 200 = 100, and 60 / 100 × 100
            // = 60.
            var calcToChargeFactor = MathUtils.Round(
               consumption / (contractedDemand / 1000 * hours) * 100, 2); //fator_carga = (consumo/(demanda/1000*quantidadehoras))*100                

            return new CalculationResult(new StepBuilder()
                .WithDescription($"Calculando fator de Carga {description}")
                .WithFormula("(p1 / (p2 / 1000 * p3)) *100 ")
                .AddParameter("p1", "Consumo", consumption)
                .AddParameter("p2", "Demanda Contratada", contractedDemand)
                .AddParameter("p3", "Quantidade de Horas", hours)
                .WithResultRounded(calcToChargeFactor, 2)
                .Build());
        }
    }
}
