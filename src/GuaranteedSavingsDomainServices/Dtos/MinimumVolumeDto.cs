/*
 * Minimum peak share, in percent. Zero or less turns the adjustment off.
 */
namespace Brirelia.ServicesCalculator.DomainService.GuaranteedSavingsDomainServices.Dtos
{
    public class MinimumVolumeDto
    {
        public string Code { get; set; }

        public decimal VolumePeakPercentage { get; set; }
    }
}
