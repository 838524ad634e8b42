/*
 * Extends the base amount set with a peak and an off-peak TUSD charge value, both starting at
 * zero.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class ACL_Ammount : Ammount
    {
        public decimal TUSDChargesApr_Peak { get; set; } = decimal.Zero;
        public decimal TUSDChargesApr_OffPeak { get; set; } = decimal.Zero;

    }
}
