/*
 * Company tax traits, where a null aliquot means no rate was given.
 */
namespace Brirelia.ServicesCalculator.DomainService.AclOperationCosts;
public class CompanyInformation
{
    public decimal? Aliquot { get; set; }
    public decimal? SameStateAliquot { get; set; }
    public bool IsCompanyIcmsContributor { get; set; }
}
