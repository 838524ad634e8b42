namespace Brirelia.ServicesCalculator.DomainService.ServiceRemunerationCosts
{
    /// <summary>
    /// One entry per asset. CompanyAgentId groups assets for the agent fee split.
    /// </summary>
    public class PhysicalAssetInformation
    {
        public string CompanyId { get; set; }

        public string PhysicalAssetId { get; set; }

        public string CompanyAgentId { get; set; }

        /// <summary>
        /// Volume Consumido durante o período
        /// </summary>
        public decimal VolumeConsummed { get; set; }

        /// <summary>
        /// Volume Rateado no período (rateio)
        /// </summary>
        public decimal VolumeApported { get; set; }

        /// <summary>
        /// Custo total do Ativo Físico no ACL
        /// </summary>
        public decimal AclTotalCost { get; set; }
           
        /// <summary>
        /// Custo total do Ativo Físico no ACR
        /// </summary>
        public decimal AcrTotalCost { get; set; }
 

    }
}
