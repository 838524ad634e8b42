/*
 * Describes remuneration tied to economy, with an optional list of value bands. RangeValue tests a
 * value against one band's lower and upper bounds.
 */
using System.Collections.Generic;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Brirelia.ServicesCalculator.DomainService.ValueObjects.ManagementDeal;

namespace Brirelia.ServicesCalculator.DomainService.ServiceRemunerationCosts
{
    public class RemunerationBasedOnEconomy
    {
        public bool IsValueConsideredInValue { get; set; }

        public RemunerationTypeReference RemunerationTypeRef { get; set; }

        public bool HasValueRange { get; set; }

        public List<RangeValue> ValueRange { get; set; } = new List<RangeValue>();

        public RangeLimits RangeLimits { get; set; }

        public class RangeValue
        {
            public decimal? MinValue { get; set; }
            public decimal? MaxValue { get; set; }
            public decimal ReferenceValue { get; set; }
            /// <summary>
            /// IsAbove, IsOver and IsBetween read the bounds with .Value, which throws
            /// InvalidOperationException when a bound is null, so check this first.
            /// </summary>
            public bool HasDefinedValues()
            {
                return MinValue.HasValue && MaxValue.HasValue;
            }

            /// <summary>
            /// True when the value is below MinValue: with a minimum of 10, a value of 5 gives
            /// true.
            /// </summary>
            public bool IsAbove(decimal value)
            {
                if (value < MinValue.Value)
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// True only when the value exceeds MaxValue, so the maximum itself returns false.
            /// </summary>
            public bool IsOver(decimal value)
            {
                if (value > MaxValue.Value)
                {
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Both bounds count as inside: for a band of 10 to 20, both 10 and 20 give true.
            /// </summary>
            public bool IsBetween(decimal value)
            {
                return !IsAbove(value) && !IsOver(value);
            }

        }
    }
}
