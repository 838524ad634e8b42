/*
 * Holds the contracted and final volume totals used when usage remuneration is priced by
 * contracted volume.
 */
namespace Brirelia.ServicesCalculator.DomainService.ServiceRemunerationCosts
{
    public class AclOperation
    {
        public decimal TotalContractedVolume { get; set; }
        public decimal TotalFinalVolume { get; set; }
    }
}
