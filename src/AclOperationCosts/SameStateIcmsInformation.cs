/*
 * ICMS data for a same-state case: state, aliquot, trading aliquot and tax substitution flag.
 */
namespace Brirelia.ServicesCalculator.DomainService.AclOperationCosts;

public class SameStateIcmsInformation
{
    public string State { get; set; }
    public decimal Aliquot { get; set; }
    public decimal TradingAliquot { get; set; }

    public bool IsTributeSUbstitution { get; set; }
}
