/*
 * Names one input to a step, with a description and its decimal value, all three shown in the
 * debugger display.
 */
using System.Diagnostics;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    [DebuggerDisplay("Name = {Name}, Description = {Description}, Value = {Value}")]
    public class Parameter
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public decimal Value { get; set; }

        /// <summary>
        /// Stores the three values as given, with no checks, so a null name or description is kept.
        /// </summary>
        public Parameter(string name, string description, decimal value)
        {
            Name = name;
            Description = description;
            Value = value;
        }
    }
}
