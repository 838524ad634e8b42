using System;

namespace Brirelia.ServicesCalculator.Domain.Core.Utils
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// True when both dates fall in the same month of the same year, whatever the day and time.
        /// </summary>
        public static bool IsSameMonth(this DateTime date, DateTime other)
        {
            return date.Year == other.Year && date.Month == other.Month;
        }
    }
}
