/*
 * Demand test state for the peak and off-peak periods. Each nullable reason id is stored alongside
 * a reason reference built from it, and a null id yields a reference with value 0, which matches
 * the initializer defaults. The three-argument constructor routes through the setters, while the
 * previous peak and off-peak values are set separately.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class TusdThreadDemandTest
    {
        public bool HasTest { get; set; }
        public PeakReasonTestReference PeakReasonTest{ get; set; }  = new PeakReasonTestReference(0);
        public OffPeakReasonTestReference OffPeakReasonTest { get; set; } = new OffPeakReasonTestReference(0);
        public int? PeakReasonTestId { get; set; }
        public int? OffPeakReasonTestId { get; set; }
        public decimal? PreviousPeak { get; set; }
        public decimal? PreviousOffPeak { get; set; }

        public TusdThreadDemandTest() { }
        public TusdThreadDemandTest(bool hasTest, int? peakReasonTestId, int? offPeakReasonTestId)
        {
            this.SetHasTest(hasTest);
            this.SetPeakReasonTestId(peakReasonTestId);
            this.SetOffPeakReasonTestId(offPeakReasonTestId);
        }
        public void SetHasTest(bool hasTest)
        {
            this.HasTest = hasTest;
        }

        /// <summary>
        /// Replaces the id and its reference together so the two stay consistent. Because both
        /// properties also have public setters, assigning either one directly bypasses this
        /// pairing.
        /// </summary>
        public void SetPeakReasonTestId(int? peakReasonTestId)
        {
            this.PeakReasonTestId = peakReasonTestId;
            this.PeakReasonTest = new PeakReasonTestReference(peakReasonTestId ?? 0);
        }

        public void SetOffPeakReasonTestId(int? offPeakReasonTestId)
        {
            this.OffPeakReasonTestId = offPeakReasonTestId;
            this.OffPeakReasonTest = new OffPeakReasonTestReference(offPeakReasonTestId ?? 0);
        }

        public void SetPreviousPeak(decimal? previousPeak)
        {
            this.PreviousPeak = previousPeak;
        }

        public void SetPreviousOffPeak(decimal? previousOffPeak)
        {
            this.PreviousOffPeak = previousOffPeak;
        }
    }
}
