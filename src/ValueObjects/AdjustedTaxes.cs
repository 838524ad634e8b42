/*
 * Carries optional adjusted ICMS and PIS/COFINS values, where null means that value has no
 * adjustment.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class AdjustedTaxes
    {
        public AdjustedTaxes()
        {

        }

        public AdjustedTaxes(decimal? icmsAjustedValue, decimal? pisCofinsAjustedValue)
        {
            IcmsAjustedValue = icmsAjustedValue;
            PisCofinsAjustedValue = pisCofinsAjustedValue;
        }

        /// <summary>
        /// True when either value is present. Zero still counts as present, so new
        /// AdjustedTaxes(null, 0m) reports an adjustment through HasPisCofinsAjustedValue.
        /// </summary>
        public bool HasAdjustedValue => HasIcmsAdjustedValue || HasPisCofinsAjustedValue;
        public bool HasIcmsAdjustedValue => IcmsAjustedValue.HasValue;
        public bool HasPisCofinsAjustedValue => PisCofinsAjustedValue.HasValue;
        public decimal? IcmsAjustedValue { get; set; } = null;
        public decimal? PisCofinsAjustedValue { get; set; } = null;
    }
}
