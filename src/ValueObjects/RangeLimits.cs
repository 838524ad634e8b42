/*
 * Optional floor and ceiling bounds, used to test a value and to pull it back into range. A
 * missing bound is treated as open: IsBetween accepts anything on that side, and IsAbove or IsOver
 * returns false when its bound is unset. The two adjustment methods combine these checks.
 */
using System;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class RangeLimits
    {
        public decimal? Floor { get; set; }
        public decimal? Ceiling { get; set; }

        public bool HasDefinedValues()
        {
            return (this.Floor.HasValue && this.Ceiling.HasValue);
        }

        /// <summary>
        /// True only when a floor exists and the value is strictly below it; a value equal to the
        /// floor gives false.
        /// </summary>
        public bool IsAbove(decimal value)
        {
            if (!Floor.HasValue)
                return false;

            if (value < Floor.Value)
                return true;

            return false;
        }

        /// <summary>
        /// True only when a ceiling exists and the value is strictly greater than it.
        /// </summary>
        public bool IsOver(decimal value)
        {
            if (!Ceiling.HasValue)
                return false;

            if (value > Ceiling.Value)
                return true;

            return false;
        }

        /// <summary>
        /// Both bounds are inclusive. Example: with Floor 10 and Ceiling 20, both 10 and 20 pass,
        /// while 9 fails.
        /// </summary>
        public bool IsBetween(decimal value)
        {
            var result = true;

            if (Floor.HasValue && value < Floor.Value)
                result = false;

            if (Ceiling.HasValue && value > Ceiling.Value)
                result = false;

            return result;
        }

        /// <summary>
        /// Returns the factor that scales the value onto the bound it breaks. Floor 100 with value
        /// 80 gives 1.25, Ceiling 100 with value 125 gives 0.8, and an in-range value gives 1.
        /// </summary>
        public decimal CalculateProportionToAdjustment(decimal value)
        {
            if (IsBetween(value))
                return Decimal.One;

            if (IsAbove(value))
            {
                // Guards the division: a zero value would throw DivideByZeroException, and a zero
                // bound gives zero directly.
                if (Floor.Value == Decimal.Zero || value == Decimal.Zero)
                    return Decimal.Zero;

                return Floor.Value / value;
            }
            else if (IsOver(value))
            {
                if (Ceiling.Value == Decimal.Zero || value == Decimal.Zero)
                    return Decimal.Zero;

                return Ceiling.Value / value;
            }

            return Decimal.One;
        }

        /// <summary>
        /// Clamps the value into range: with Floor 10 and Ceiling 20, 25 becomes 20, 5 becomes 10
        /// and 15 stays. The floor is checked first, so when Floor exceeds Ceiling a value that
        /// fails both returns Floor.
        /// </summary>
        public decimal FindValueToUse(decimal value)
        {
            if (IsBetween(value))
                return value;

            if (IsAbove(value))
            {
                return Floor.Value;
            }
            else if (IsOver(value))
            {
                return Ceiling.Value;
            }

            return decimal.Zero;
        }
    }
}
