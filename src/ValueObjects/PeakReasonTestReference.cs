/*
 * Wraps an integer peak test reason and exposes one property per PeakReasonTest member, each
 * checked by the base IsEqual. TusdThreadDemandTest builds it with 0 when the id is missing, so
 * the results then depend on which member equals 0.
 */
using Brirelia.ServicesCalculator.Domain.Core.BaseClass;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class PeakReasonTestReference : ValueObjectEnumReference
    {
        public PeakReasonTestReference(int reference)
            : base(reference)
        {
        }
        public bool IsStartEnergySupply => base.IsEqual((int)PeakReasonTest.StartEnergySupply);
        public bool IsChangeGroupA => base.IsEqual((int)PeakReasonTest.ChangeGroupA);
        public bool IsFramingModalityBlue => base.IsEqual((int)PeakReasonTest.FramingModalityBlue);
        public bool IsIncreaseGreaterThanFivePercent => base.IsEqual((int)PeakReasonTest.IncreaseGreaterThanFivePercent);
        public bool NoTest => base.IsEqual((int)PeakReasonTest.NoTest);
    }
}
