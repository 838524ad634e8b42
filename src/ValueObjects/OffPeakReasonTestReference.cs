/*
 * Wraps an integer reference and exposes one flag for each code from 1 to 5.
 */
using Brirelia.ServicesCalculator.Domain.Core.BaseClass;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class OffPeakReasonTestReference: ValueObjectEnumReference
    {
        public OffPeakReasonTestReference(int reference) : base(reference)
        {
        }

        /// <summary>
        /// Each flag compares the reference with its own code, so a code outside 1 to 5 leaves all
        /// five false.
        /// </summary>
        public bool NoTest => IsEqual(1);
        public bool IsStartEnergySupply => IsEqual(2);
        public bool IsChangeGroupA => IsEqual(3);
        public bool IsFramingModalityBlue => IsEqual(4);
        public bool IsIncreaseGreaterThanFivePercent => IsEqual(5);
    }
}
