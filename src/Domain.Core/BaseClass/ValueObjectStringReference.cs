namespace Brirelia.ServicesCalculator.Domain.Core.BaseClass
{
    /// <summary>
    /// Value object identified by a string reference, such as a Portuguese label or a modality code.
    /// </summary>
    public abstract class ValueObjectStringReference
    {
        protected ValueObjectStringReference(string reference)
        {
            Reference = reference;
        }

        public string Reference { get; }

        /// <summary>
        /// Exact, case-sensitive comparison with the reference.
        /// </summary>
        public bool IsEqual(string reference)
        {
            return Reference == reference;
        }
    }
}
