/*
 * Sums per-item amounts into totals and records each sum as a traceable calculation step. Each
 * overload pairs the i-th description with the i-th value, names it p1, p2 and so on, adds it to a
 * decimal total, and joins the names with '+' into a formula. The two void overloads build one
 * step per amount with StepBuilder and overwrite the matching properties of the response they are
 * given. The third overload returns these pieces as a SumResult instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brirelia.ServicesCalculator.Domain.Core.Exceptions;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Brirelia.ServicesCalculator.DomainService.ValueObjects.ACL;
using Brirelia.ServicesCalculator.DomainService.ValueObjects.ACR;

namespace Brirelia.ServicesCalculator.DomainService.Shared
{
    public static class ItemCalculationFunctions
    {
        /// <summary>
        /// Totals the Total, ICMS, PisCofins and NetValue results of each ACR item. Each amount
        /// gets its own parameter list, but all four steps share one formula. Example: two items
        /// with Total results 10 and 15 give formula "p1+p2", parameters p1=10 and p2=15, and a
        /// Total result of 25.
        /// </summary>
        public static void SumItems(ACR_ItemCalculationTotal response, string[] itemsDescription, List<ACR_ItemCalculation> calculations)
        {
            // Descriptions and calculations are matched by index, so their counts must agree. The
            // check runs before any response property is written, so a mismatch leaves the
            // response untouched.
            if (calculations.Count() != itemsDescription.Count())
                throw new Domain.Core.Exceptions.ReportServiceException("Quantidade de parametros fornecedidos é imcompatível.");

            decimal total = 0;
            decimal icms = 0;
            decimal pisCofins = 0;
            decimal netValue = 0;

            var totalParameters = new List<Parameter>();
            var icmsParameters = new List<Parameter>();
            var pisCofinsParameters = new List<Parameter>();
            var netValueParameters = new List<Parameter>();

            var variables = new List<string>();

            // With an empty list the loop never runs, so the formula has no terms and every total
            // is zero.
            for (int i = 0; i < calculations.Count(); i++)
            {
                var description = itemsDescription[i];
                var calculation = calculations[i];

                // The same pN name is used in the formula and in every parameter list, which ties
                // each formula term back to its item and value.
                variables.Add($"p{i + 1}");

                totalParameters.Add(new Parameter($"p{i + 1}", description, calculation.Total.Result));
                icmsParameters.Add(new Parameter($"p{i + 1}", description, calculation.ICMS.Result));
                pisCofinsParameters.Add(new Parameter($"p{i + 1}", description, calculation.PisCofins.Result));
                netValueParameters.Add(new Parameter($"p{i + 1}", description, calculation.NetValue.Result));

                // Decimal addition throws OverflowException rather than wrapping if a running sum
                // leaves the decimal range.
                total += calculation.Total.Result;
                icms += calculation.ICMS.Result;
                pisCofins += calculation.PisCofins.Result;
                netValue += calculation.NetValue.Result;
            }

            var formula = string.Join('+', variables);

            // Each assignment replaces whatever the response held for that amount.
            response.Total = new ValueObjects.CalculationResult(new StepBuilder().WithDescription("Soma dos Valores").WithFormula(formula).AddParameters(totalParameters).WithResult(total).Build());
            response.ICMS = new ValueObjects.CalculationResult(new StepBuilder().WithDescription("Soma dos Valores").WithFormula(formula).AddParameters(icmsParameters).WithResult(icms).Build());
            response.PisCofins = new ValueObjects.CalculationResult(new StepBuilder().WithDescription("Soma dos Valores").WithFormula(formula).AddParameters(pisCofinsParameters).WithResult(pisCofins).Build());
            response.NetValue = new ValueObjects.CalculationResult(new StepBuilder().WithDescription("Soma dos Valores").WithFormula(formula).AddParameters(netValueParameters).WithResult(netValue).Build());
                                         
        }

        /// <summary>
        /// Same procedure as the ACR overload, except that items expose plain decimals rather than
        /// results, and a fifth amount, Discount, is also summed and written to the ACL response.
        /// </summary>
        public static void SumItems(ACL_ItemCalculationTotal response, string[] itemsDescription, List<ItemCalculationResults> calculations)
        {
            if (calculations.Count() != itemsDescription.Count())
                throw new Domain.Core.Exceptions.ReportServiceException("Quantidade de parametros fornecedidos é imcompatível.");

            decimal total = 0;
            decimal icms = 0;
            decimal pisCofins = 0;
            decimal discount = 0;
            decimal netValue = 0;

            var totalParameters = new List<Parameter>();
            var icmsParameters = new List<Parameter>();
            var pisCofinsParameters = new List<Parameter>();
            var discountParameters = new List<Parameter>();
            var netValueParameters = new List<Parameter>();
            var variables = new List<string>();

            for (int i = 0; i < calculations.Count(); i++)
            {
                var description = itemsDescription[i];
                var calculation = calculations[i];

                variables.Add($"p{i + 1}");

                totalParameters.Add(new Parameter($"p{i + 1}", description, calculation.Total));
                icmsParameters.Add(new Parameter($"p{i + 1}", description, calculation.ICMS));
                pisCofinsParameters.Add(new Parameter($"p{i + 1}", description, calculation.PisCofins));
                discountParameters.Add(new Parameter($"p{i + 1}", description, calculation.Discount));
                netValueParameters.Add(new Parameter($"p{i + 1}", description, calculation.NetValue));

                total += calculation.Total;
                icms += calculation.ICMS;
                pisCofins += calculation.PisCofins;
                discount += calculation.Discount;
                netValue += calculation.NetValue;
            }
            var formula = string.Join('+', variables);

            response.Total = new ValueObjects.CalculationResult(new StepBuilder().WithDescription("Soma dos Valores").WithFormula(formula).AddParameters(totalParameters).WithResult(total).Build());
            response.ICMS = new ValueObjects.CalculationResult(new StepBuilder().WithDescription("Soma dos Valores").WithFormula(formula).AddParameters(icmsParameters).WithResult(icms).Build());
            response.PisCofins = new ValueObjects.CalculationResult(new StepBuilder().WithDescription("Soma dos Valores").WithFormula(formula).AddParameters(pisCofinsParameters).WithResult(pisCofins).Build());
            response.Discount = new ValueObjects.CalculationResult(new StepBuilder().WithDescription("Soma dos Valores").WithFormula(formula).AddParameters(discountParameters).WithResult(discount).Build());
            response.NetValue = new ValueObjects.CalculationResult(new StepBuilder().WithDescription("Soma dos Valores").WithFormula(formula).AddParameters(netValueParameters).WithResult(netValue).Build());
        }

        /// <summary>
        /// Sums a list of decimals and returns the formula, parameters and total without building a
        /// step, leaving the caller to record them. Example: values 3 and 4 with descriptions A and
        /// B give "p1+p2", two parameters and a total of 7.
        /// </summary>
        public static SumResult SumItems(IEnumerable<string> descriptions, List<decimal> values)
        {
            if (values.Count() != descriptions.Count())
                throw new Domain.Core.Exceptions.ReportServiceException("Quantidade de parametros fornecedidos é imcompatível.");

            decimal total = 0;

            var parameters = new List<Parameter>();
            var variables = new List<string>();

            for (int i = 0; i < values.Count(); i++)
            {
                // Unless the description sequence supports indexing, ElementAt walks it from the
                // start on each call. A lazy sequence is therefore enumerated repeatedly and must
                // yield the same items every time.
                var description = descriptions.ElementAt(i);
                var value = values[i];

                variables.Add($"p{i + 1}");

                parameters.Add(new Parameter($"p{i + 1}", description, value));

                total += value;
            }
            var formula = string.Join('+', variables);

            return new SumResult(formula, parameters, total);
        }

        /// <summary>
        /// Carries the outcome of the list overload. Parameters is the very list built there, and
        /// every property stays settable.
        /// </summary>
        public class SumResult
        {
            public SumResult(string formula, List<Parameter> parameters, decimal total)
            {
                this.Formula = formula;
                this.Parameters = parameters;
                this.Total = total;
            }
            public string Formula { get; set; }
            public List<Parameter> Parameters { get; set; }
            public decimal Total { get; set; }
        }
    }
}
