/*
 * Same shape as EntryForCalcTypeReference, but with the two excluded codes swapped.
 */
using Brirelia.ServicesCalculator.Domain.Core.BaseClass;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class FiscalBenefitIncienceTypeReference : ValueObjectEnumReference
    {
        public FiscalBenefitIncienceTypeReference(int reference) : base(reference)
        {
        }
        /// <summary>
        /// Here a reference of 2 makes IsACL false and IsACR true. A reference of 1 does the
        /// reverse, and any other value makes both true.
        /// </summary>
        public bool IsACL()
        {
            return !IsEqual(2);
        }

        public bool IsACR()
        {
            return !IsEqual(1);
        }
    }
}
