/*
 * Wraps an integer reference and tests it against the FixedValue and Percentage members of
 * RemunerationType, so callers don't compare raw numbers.
 */
using Brirelia.ServicesCalculator.Domain.Core.BaseClass;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects.ManagementDeal
{
    public class RemunerationTypeReference : ValueObjectEnumReference
    {
        public RemunerationTypeReference(int reference)
            : base(reference)
        {
        }

        public bool IsFixedValue() => base.IsEqual((int)RemunerationType.FixedValue);

        public bool IsPercentage() => base.IsEqual((int)RemunerationType.Percentage);
    }
}
