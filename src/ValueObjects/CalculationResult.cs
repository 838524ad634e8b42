/*
 * Records a computed decimal together with the ordered steps that produced it. AddStep numbers
 * each step by its position and makes that step's result the current Result. After a series of
 * calls, Result equals the last step added unless it is then set directly. Copy rebuilds a result
 * by replaying the steps through AddStep.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    [DebuggerDisplay("StepsCount = {CalculationSteps.Count}, Result = {Result}")]
    public class CalculationResult
    {
        public CalculationResult()
        {
            CalculationSteps = new List<Step>();
        }

        /// <summary>
        /// This constructor does not call this(), but the property initializer still gives it an
        /// empty step list, with the value held in Result alone.
        /// </summary>
        public CalculationResult(decimal result)
        {           
            Result = result;
        }

        public CalculationResult(Step step): this()
        {
            // A result already holding two steps gives the new step Index 2.
            step.Index = CalculationSteps.Count;
            CalculationSteps.Add(step);
            Result = step.Result;
        }

        public decimal Result { get; set; }

        public List<Step> CalculationSteps { get; set; } = new List<Step>();

        public void AddStep(Step step)
        {
            step.Index = CalculationSteps.Count;
            CalculationSteps.Add(step);
            Result = step.Result;
        }


        /// <summary>
        /// Copy creates new Step objects but assigns each old Parameters list as is, so the copy
        /// and the original share parameter lists. Step's copy constructor clones them instead.
        /// </summary>
        public CalculationResult Copy()
        {
            CalculationResult newCalculationResult = new CalculationResult();
            CalculationSteps.ForEach(oldstep =>
            {
                // AddStep overwrites the Index copied here with the step's position, so the copy's
                // steps are renumbered 0, 1, 2 and its Result becomes the last step's result.
                newCalculationResult.AddStep(new Step
                {
                    Description = oldstep.Description,
                    Formula = oldstep.Formula,
                    Index = oldstep.Index,
                    Parameters = oldstep.Parameters,
                    Precision = oldstep.Precision,
                    Result = oldstep.Result
                });
            });
            // With no steps the loop never sets Result, so the stored value is carried over. A
            // result built from a plain decimal therefore keeps its number.
            if (!CalculationSteps.Any())
            {
                newCalculationResult.Result = Result;
            }

            return newCalculationResult;
        }
    }
}
