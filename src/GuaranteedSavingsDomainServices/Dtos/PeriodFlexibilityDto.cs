/*
 * Band around a contracted volume, with percentages below and above VolumeMwh. A null VolumeMwh
 * leaves consumption unscaled.
 */
using System;

namespace Brirelia.ServicesCalculator.DomainService.GuaranteedSavingsDomainServices.Dtos
{
    public class PeriodFlexibilityDto
    {
        public string Code { get; set; }

        public DateTime Reference { get; set; }

        public decimal? VolumeMwh { get; set; }

        public decimal? BottomPercentage { get; set; }

        public decimal? TopPercentage { get; set; }
    }
}
