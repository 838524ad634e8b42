/*
 * Holds, for one year, adjustment values for the TE, TUSD energy and TUSD wired fares.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class FarePrevision
    {
        public int Year { get; set; }
        public decimal TeAdjustment { get; set; }
        public decimal TusdEnergyAdjustment { get; set; }
        public decimal TusdWiredAdjustment { get; set; }
    }
}
