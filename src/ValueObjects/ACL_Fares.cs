/*
 * Adds TUSD charge prices, a TUSD discount, and two extra tariffs with their discounts to the base
 * fare set. Every value starts at zero.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class ACL_Fares : Fares
    {
        public decimal TUSDChargesApr_Peak { get; set; } = decimal.Zero;
        public decimal TUSDChargesApr_OffPeak { get; set; } = decimal.Zero;
        public decimal TUSDAprDiscount { get; set; } = decimal.Zero;
        /// <summary>
        /// These two are nullable but start at zero, so they read as null only if a caller sets
        /// them to null.
        /// </summary>
        public decimal? CovidTariff { get; set; } = decimal.Zero;
        public decimal? WaterShortageTariff { get; set; } = decimal.Zero;
        public decimal CovidTariffDiscount { get; set; } = decimal.Zero;
        public decimal WaterShortageTariffDiscount { get; set; } = decimal.Zero;
    }
}
