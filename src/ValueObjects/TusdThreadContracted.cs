/*
 * Peak and off-peak contracted TUSD values. Both start at zero, and the second constructor sets
 * them together.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class TusdThreadContracted
    {
        public decimal Peak { get; set; } = 0;
        public decimal OffPeak { get; set; } = 0;

        public TusdThreadContracted() { }
        public TusdThreadContracted(decimal peak, decimal offPeak)
        {
            this.Peak = peak;
            this.OffPeak = offPeak;
        }
    }
}
