/*
 * Wraps an integer reference and reports, through the base IsEqual, whether it matches the
 * contractedVolume or the apportionmentVolume member of EnergyType.
 */
using Brirelia.ServicesCalculator.Domain.Core.BaseClass;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects.ManagementDeal
{
    public class EnergyTypeReference : ValueObjectEnumReference
    {
        public EnergyTypeReference(int reference)
            : base(reference)
        {
        }
        public bool IscontractedVolume() => base.IsEqual((int)EnergyType.contractedVolume);
        public bool IsApportionmentVolume() => base.IsEqual((int)EnergyType.apportionmentVolume);
    }
}
