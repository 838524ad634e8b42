/*
 * Wraps an integer reference and answers whether it denotes ACL or ACR, each test excluding one
 * code.
 */
using Brirelia.ServicesCalculator.Domain.Core.BaseClass;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class EntryForCalcTypeReference : ValueObjectEnumReference
    {
        public EntryForCalcTypeReference(int reference) : base(reference)
        {
        }
        /// <summary>
        /// A reference of 1 makes IsACL false and IsACR true. A reference of 2 does the reverse,
        /// and any other value makes both true.
        /// </summary>
        public bool IsACL()
        {
            return !IsEqual(1);
        }

        public bool IsACR()
        {
            return !IsEqual(2);
        }
    }
}
