/*
 * Wraps an integer reference. Each predicate casts one ApurationType member to int and passes it
 * to the base IsEqual, so the checks follow the enum's numeric values.
 */
using Brirelia.ServicesCalculator.Domain.Core.BaseClass;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects.ManagementDeal
{
    public class ApurationTypeReference : ValueObjectEnumReference
    {
        public ApurationTypeReference(int reference)
            : base(reference)
        {
        }

        public bool IsQuantity() => base.IsEqual((int)ApurationType.EnergyQuantity);
        public bool IsConsumption() => base.IsEqual((int)ApurationType.EnergyConsumption);
        public bool IsFixed() => base.IsEqual((int)ApurationType.BillingFixed);
        public bool IsVariable() => base.IsEqual((int)ApurationType.BillingVariable);
    }
}
