/*
 * Returns null when the total consumption is zero or no setting supplies a code. Otherwise it
 * first scales peak and off-peak by one shared factor to fit the flexibility band. It then raises
 * peak to the minimum share of that total, taking the difference from off-peak.
 */
using System.Collections.Generic;
using Brirelia.ServicesCalculator.DomainService.GuaranteedSavingsDomainServices.Dtos;

namespace Brirelia.ServicesCalculator.DomainService.GuaranteedSavingsDomainServices
{
    /// <summary>
    /// Calculates the peak and off-peak consumption depending on the minimum volume setting and the flexibility setting
    /// </summary>
    public static class CalculateConsumptionUtil
    {
        public static ConsumptionDto Execute(MinimumVolumeDto minimumVolumeSetting, PeriodFlexibilityDto flexibility, decimal? peakConsumption, decimal? offPeakConsumption)
        {
            const int flexibilityValue = 1;

            const int flexibilityPercentageConversion = 100;

            // Null inputs count as zero. Opposite-signed values summing to zero also produce null.
            var totalAmountMwh = peakConsumption.GetValueOrDefault() + offPeakConsumption.GetValueOrDefault();

            if (totalAmountMwh == decimal.Zero)
                return null;

            var hasMinimumPeakConsumptionAdjustment = false;

            // The code comes from the minimum volume setting first and falls back to flexibility.
            // If both are null or the code is empty, the method returns null.
            var consumption = new ConsumptionDto(minimumVolumeSetting?.Code ?? flexibility?.Code)
            {
                PeakConsumption = peakConsumption.GetValueOrDefault(),

                OffPeakConsumption = offPeakConsumption.GetValueOrDefault()
            };

            if (string.IsNullOrEmpty(consumption.Code))
                return null;

            if(flexibility != null)
            {
                decimal proportion = decimal.One;

                // Example band: a volume of 100 with bottom 10 and top 5 gives min 90 and max 105.
                // A null VolumeMwh or percentage makes the bound null, both comparisons false, and
                // the proportion stays 1.
                var minValue = flexibility.VolumeMwh * (flexibilityValue - flexibility.BottomPercentage / flexibilityPercentageConversion);

                var maxValue = flexibility.VolumeMwh * (flexibilityValue + flexibility.TopPercentage / flexibilityPercentageConversion);


                if (totalAmountMwh < minValue)
                {
                    // A total of 80 below a minimum of 90 gives a proportion of 1.125, so the
                    // scaled peak and off-peak sum to 90.
                    proportion = minValue.GetValueOrDefault() / totalAmountMwh;
                    totalAmountMwh = minValue.GetValueOrDefault();
                }
                else if(totalAmountMwh >= maxValue && totalAmountMwh > 0)
                {
                    proportion = maxValue.GetValueOrDefault() / totalAmountMwh;
                    totalAmountMwh = maxValue.GetValueOrDefault();
                }

                consumption.PeakConsumption *= proportion;
                
                consumption.OffPeakConsumption *= proportion;
            }


            if(minimumVolumeSetting != null && minimumVolumeSetting.VolumePeakPercentage > decimal.Zero)
            {
                // Example: a total of 90 at 30% demands a peak of 27. A peak of 20 becomes 27 and
                // off-peak becomes 63. A peak already at or above the demand is left alone.
                var demandPeakVolume = totalAmountMwh * minimumVolumeSetting.VolumePeakPercentage / 100;

                if (consumption.PeakConsumption < demandPeakVolume)
                {
                    consumption.PeakConsumption = demandPeakVolume;

                    consumption.OffPeakConsumption = totalAmountMwh - demandPeakVolume;

                    hasMinimumPeakConsumptionAdjustment = true;
                }
            }

            // The total after flexibility clamping, or the raw sum when no flexibility is given.
            consumption.ActiveConsumption = totalAmountMwh;

            consumption.HasMinimumPeakConsumptionAdjustment = hasMinimumPeakConsumptionAdjustment;

            return consumption;
        }
    }
}
