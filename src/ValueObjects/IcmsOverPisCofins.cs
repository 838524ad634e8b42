/*
 * Wraps a string reference and tests it against three yes/no labels through the inherited IsEqual.
 * Unlike CalculationModeItem.IsYes_TotalValue, IsYes here matches only the plain yes label.
 */
using Brirelia.ServicesCalculator.Domain.Core.BaseClass;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class IcmsOverPisCofins : ValueObjectStringReference
    {
        public IcmsOverPisCofins(string reference) : base(reference)
        {
        }
        public bool IsYes()
        {
            return IsEqual("Sim");
        }

        public bool IsNo()
        {
            return IsEqual("Não");
        }

        public bool IsYesWhenApplicable()
        {
            return IsEqual("Sim, quando aplicável");
        }
    }
}
