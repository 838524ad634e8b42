namespace Brirelia.ServicesCalculator.DomainService.ServiceRemunerationCosts
{
    /// <remarks>Caso o valor de um ativo específico for null, será atribuido zero aos serviços</remarks>
    public class FixedRemunerationForPhysicalAsset
    {
       public string PhysicalAssetId { get;set; }
       /// <summary>
       /// A null value yields 0 for that asset. It still produces an entry in the results.
       /// </summary>
       public decimal? ValueForPhysicalAsset { get; set;}
    }
}
