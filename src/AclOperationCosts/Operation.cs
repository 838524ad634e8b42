/*
 * Describes one bought energy operation. Beside its identity, price, PIS/COFINS rate and totals,
 * it holds rated and consumed asset volumes, a flag for billing by consumption, a same-state flag
 * and a TUSD discount percentage.
 */
namespace Brirelia.ServicesCalculator.DomainService.AclOperationCosts;
public class Operation
{
    public string Id { get; set; }
    public string Sequence { get; set; }
    public string Code { get; set; }
    public decimal PhysicalAssetRatedVolume { get; set; }
    public decimal PhysicalAssetConsumedVolume { get; set; }
    public bool IsPhysicalAssetBillingByConsumption { get; set; }
    public bool IsPhysicalAssetSameStateAsCounterparty { get; set; }
    public decimal Price { get; set; }
    public decimal PisCofinsAliquot { get; set; }
    public decimal TusdDiscountPercentage { get; set; }
    public decimal TotalAdjustedVolume { get; set; }
    public decimal TotalContractedVolume { get; set; }
}
