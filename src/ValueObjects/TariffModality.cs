/*
 * Wraps a string tariff modality and matches it, through the base IsEqual, against two fixed codes
 * checked by IsGreen and IsBlue.
 */
using Brirelia.ServicesCalculator.Domain.Core.BaseClass;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class TariffModality : ValueObjectStringReference
    {
        public TariffModality(string reference) : base(reference)
        {
        }

        public bool IsGreen() => base.IsEqual("3");
        public bool IsBlue() => base.IsEqual("4");
    }
}
