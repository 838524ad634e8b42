/*
 * Describes one ceded energy operation: its identifiers, rated volume, price, PIS/COFINS rate and
 * adjusted and contracted totals, plus the Id and sequence of a main operation, referenced by
 * string.
 */
namespace Brirelia.ServicesCalculator.DomainService.AclOperationCosts;
public class CessionOperation
{
    public string Id { get; set; }
    public string Code { get; set; }
    public decimal PhysicalAssetRatedVolume { get; set; }
    public decimal Price { get; set; }
    public decimal PisCofinsAliquot { get; set; }
    public string MainOperationId { get; set; }
    public string MainOperationSequence { get; set; }
    public decimal TotalAdjustedVolume { get; set; }
    public decimal TotalContractedVolume { get; set; }
}
