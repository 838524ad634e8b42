/*
 * Groups the values an item calculation works on. Energy, TUSD thread, thread penalties, TUSD
 * charges and reactive demand and energy each come as a peak and off-peak pair, plus single values
 * for the COVID and water-shortage tariffs.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class Ammount
    {
        /// <summary>
        /// Every value starts at zero, so a field a caller never sets reads as zero rather than
        /// needing a null check.
        /// </summary>
        public decimal EnergyConsumed_Peak { get; set; } = decimal.Zero;
        public decimal EnergyConsumed_OffPeak { get; set; } = decimal.Zero;
        public decimal TUSDThread_Peak { get; set; } = decimal.Zero;
        public decimal TUSDThread_OffPeak { get; set; } = decimal.Zero;
        public decimal TUSDThreadPenalities_Peak { get; set; } = decimal.Zero;
        public decimal TUSDThreadPenalities_OffPeak { get; set; } = decimal.Zero;
        public decimal TUSDCharges_Peak { get; set; } = decimal.Zero;
        public decimal TUSDCharges_OffPeak { get; set; } = decimal.Zero;
        public decimal ReactiveDemand_Peak { get; set; } = decimal.Zero;
        public decimal ReactiveDemand_OffPeak { get; set; } = decimal.Zero;
        public decimal ReactiveEnergy_Peak { get; set; } = decimal.Zero;
        public decimal ReactiveEnergy_OffPeak { get; set; } = decimal.Zero;
        /// <summary>
        /// These two tariffs have no peak and off-peak split, unlike every other value here.
        /// </summary>
        public decimal CovidTariff { get; set; } = decimal.Zero;
        public decimal WaterShortageTariff { get; set; } = decimal.Zero;
    }
}
