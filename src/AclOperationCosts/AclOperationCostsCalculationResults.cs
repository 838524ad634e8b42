/*
 * Holds the outputs of an ACL operation cost calculation. These include item results for energy,
 * losses and peak and off-peak DEVEC, a TUSD discount result, an optional ICMS settlement base,
 * and contracted, adjusted and average-price results for bought and ceded volumes.
 */
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
namespace Brirelia.ServicesCalculator.DomainService.AclOperationCosts;
public class AclOperationCostsCalculationResults
{
    /// <summary>
    /// Energy, Losses, TusdDiscountCalculated and both DEVEC items have no initializer and stay
    /// null until assigned. The six volume and price results start as new instances.
    /// </summary>
    public ItemCalculation Energy { get; set; }
    public ItemCalculation Losses { get; set; }

    public CalculationResult TusdDiscountCalculated { get; set; }
    public ItemCalculation DevecPeak { get; set; }
    public ItemCalculation DevecOffPeak { get; set; }
    public decimal? FinancialSettlementBaseIcms { get; set; }
    public CalculationResult AveragePriceBuyed { get; set; } = new CalculationResult();
    public CalculationResult AdjustedVolumeBuyed { get; set; } = new CalculationResult();
    public CalculationResult ContractedVolumeBuyed { get; set; } = new CalculationResult();
    public CalculationResult AdjustedVolumeCession { get; set; } = new CalculationResult();
    public CalculationResult ContractedVolumeCession { get; set; } = new CalculationResult();
    public CalculationResult AveragePriceCession { get; set; } = new CalculationResult();
}
