using System.Collections.Generic;

namespace Brirelia.ServicesCalculator.DomainService.ServiceRemunerationCosts
{
    public class ServiceRemunerationCostsCalculationParameters
    {
        /// <summary>
        /// The calculator indexes everything by these assets. PhysicalAssetId should be unique,
        /// because the per-asset lookups take the first match.
        /// </summary>
        public List<PhysicalAssetInformation> PhysicalAssetsInformation { get; set; } = new List<PhysicalAssetInformation>();

        /// <summary>
        /// Used only for the contracted-volume usage type, as the denominator and the multiplier of
        /// each asset's share.
        /// </summary>
        public AclOperation AclOperation { get; set; } = new AclOperation();

        #region Custos

        /// <summary>
        /// Custo Fixo por Agente, dividido entre seus Ativos Físicos (conforme Consumo ou Quantidade)
        /// </summary>
        public FixedRemunerationForAgent FixedRemunerationForAgent { get; set; } = null;

        /// <summary>
        /// Custo Fixo definido para cada Ativo Físico
        /// </summary>
        public List<FixedRemunerationForPhysicalAsset> FixedRemunerationForPhysicalAssets { get; set; } = null;

        /// <summary>
        /// Custo baseado em Consumo para os Ativos Físicos (conforme Contratado ou Rateado)
        /// </summary>
        public RemunerationBasedOnUsage RemunerationBasedOnUsage { get; set; } = null;

        /// <summary>
        /// Custo de outros serviços baseados na Economia 
        /// </summary>
        public RemunerationBasedOnEconomy RemunerationBasedOnEconomy { get; set; } = null;

        #endregion

        #region  Ajustes

        /// <summary>
        /// Ajuste para os custos de remuneracao por agente após o calculo inicial, caso preenchido, adicionará os ajustes na proporção dos custos de agente
        /// </summary>
        public decimal? AdjustedValueFixedRemunerationForAgent {get;set;}

        /// <summary>
        /// Ajuste para os custos dos serviços por ativo físico após o calculo inicial, caso preenchido, adicionará os ajustes na proporção dos custos de ativo físico
        /// </summary>
        public decimal? AdjustedValueFixedRemunerationForPhysicalAssets {get;set;}

        /// <summary>
        /// Ajuste para os custos dos serviços baseados em uso (consumo ou rateio) após o calculo inicial, caso preenchido, adicionará os ajustes na proporção dos custos de ativo físico
        /// </summary>
        public decimal? AdjustedValueForBasedOnUsage { get; set; }

        /// <summary>
        /// Ajuste para os custos dos serviços por economia após o calculo inicial, caso preenchido, adicionará os ajustes na proporção dos custos de ativo físico
        /// </summary>
        public decimal? AdjustedValueForBasedOnEconomy { get; set; }

        #endregion
    }
}
