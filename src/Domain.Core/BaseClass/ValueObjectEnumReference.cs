namespace Brirelia.ServicesCalculator.Domain.Core.BaseClass
{
    /// <summary>
    /// Value object identified by the integer value of an enum member.
    /// </summary>
    public abstract class ValueObjectEnumReference
    {
        protected ValueObjectEnumReference(int reference)
        {
            Reference = reference;
        }

        public int Reference { get; }

        public bool IsEqual(int reference)
        {
            return Reference == reference;
        }
    }
}
