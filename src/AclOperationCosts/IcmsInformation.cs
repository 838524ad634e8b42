/*
 * ICMS data for a state, with flags for tax substitution and for whether DEVEC is needed and
 * filled.
 */
namespace Brirelia.ServicesCalculator.DomainService.AclOperationCosts;

public class IcmsInformation
{
    public bool IsTributeSubstitution { get; set; }
    public bool IsDevecNeeded { get; set; }
    public decimal Aliquot { get; set; }
    public bool IsDevecFilled { get; set; }
    public string State { get; set; }
}
