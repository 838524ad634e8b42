/*
 * Wraps a string setting. IsYes, IsNo and IsYesWhenApplicable each compare it, through the base
 * IsEqual, with one fixed text.
 */
using Brirelia.ServicesCalculator.Domain.Core.BaseClass;


namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class PisCofinsOverIcms : ValueObjectStringReference
    {
        public PisCofinsOverIcms(string reference) : base(reference)
        {
        }

        public bool IsYes() => base.IsEqual("Sim");
        public bool IsNo() => base.IsEqual("Não");
        public bool IsYesWhenApplicable() => base.IsEqual("Sim, quando aplicável");
    }
}
