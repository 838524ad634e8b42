/*
 * Builds a Step through chained calls that each set one part and return the same builder, ending
 * with Build. The builder wraps a single Step created up front, so Build hands out that same
 * instance rather than a copy. Calling Build twice returns one object, and any builder call made
 * after Build still changes the step already returned.
 */
using System.Collections.Generic;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class StepBuilder
    {
        private readonly Step step;

        public StepBuilder()
        {
            step = new Step();
        }

        public StepBuilder WithDescription(string value)
        {
            step.Description = value;
            return this;
        }

        public StepBuilder WithFormula(string value)
        {
            step.Formula = value;
            return this;
        }

        /// <summary>
        /// Leaves in place any precision set earlier by WithResultRounded.
        /// </summary>
        public StepBuilder WithResult(decimal result)
        {
            step.Result = result;
            return this;
        }

        /// <summary>
        /// Stores the precision alongside the result but does no rounding: the result is kept
        /// exactly as passed in.
        /// </summary>
        public StepBuilder WithResultRounded(decimal result, decimal precision)
        {
            step.Result = result;
            step.Precision = precision;
            return this;
        }

        public StepBuilder AddParameter(string name, string description, decimal value)
        {
            step.Parameters.Add(new Parameter(name, description, value));
            return this;
        }

        /// <summary>
        /// Adds the parameter only when condition is true, so a call chain can include optional
        /// inputs without breaking into if statements.
        /// </summary>
        public StepBuilder AddParameterWithCondition(string name, string description, decimal value, bool condition)
        {
            if (condition) step.Parameters.Add(new Parameter(name, description, value));
            return this;
        }

        /// <summary>
        /// Appends the given Parameter objects themselves, not copies, so the step shares them with
        /// the caller's list.
        /// </summary>
        public StepBuilder AddParameters(List<Parameter> parameters)
        {
            step.Parameters.AddRange(parameters);
            return this;
        }

        public Step Build()
        {
            return step;
        }
    }
}
