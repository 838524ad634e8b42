/*
 * Describes one stage of a calculation: its description, formula, result, optional precision,
 * position index and input parameters.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    [DebuggerDisplay("Description = {Description}, Result = {Result}")]
    public class Step
    {
        public Step()
        {
            Parameters = new List<Parameter>();
        }

        /// <summary>
        /// Copies every field and builds new Parameter objects, so editing the copy's parameters
        /// leaves the source's untouched. The list created first is replaced by the copied one. The
        /// source must have a non-null Parameters list.
        /// </summary>
        public Step(Step b)
        {
            Parameters = new List<Parameter>();
            Index = b.Index;
            Description = b.Description;
            Formula = b.Formula;
            Result = b.Result;
            Precision = b.Precision;
            Parameters = b.Parameters.Select(x => new Parameter(x.Name, x.Description, x.Value)).ToList();
        }

        public int Index { get; set; }
        public string Description { get; set; }
        public string Formula { get; set; }
        public decimal Result { get; set; }
        /// <summary>
        /// Null when no precision was recorded. StepBuilder sets it only through WithResultRounded.
        /// </summary>
        public decimal? Precision { get; set; }
        public List<Parameter> Parameters { get; set; }
    }
}
