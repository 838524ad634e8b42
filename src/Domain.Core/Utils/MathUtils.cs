using System;

namespace Brirelia.ServicesCalculator.Domain.Core.Utils
{
    /// <summary>
    /// Rounding and proportion helpers shared by the calculators. Every result is rounded half away
    /// from zero, as money is.
    /// </summary>
    public static class MathUtils
    {
        public static decimal Round(decimal value, int decimals)
        {
            return Math.Round(value, decimals, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The share of a value that a proportion (0 to 1) gives.
        /// </summary>
        public static decimal ApplyProportion(decimal proportion, decimal value, int decimals)
        {
            return Round(proportion * value, decimals);
        }

        /// <summary>
        /// The proportion (0 to 1) that a part is of its total.
        /// </summary>
        public static decimal CalculateProporcion(decimal part, decimal total, int decimals)
        {
            return Round(part / total, decimals);
        }

        /// <summary>
        /// The amount that a percentage (0 to 100) of a value gives.
        /// </summary>
        public static decimal GetValueFromPercent(decimal percent, decimal value, int decimals)
        {
            return Round(value * percent / 100, decimals);
        }
    }
}
