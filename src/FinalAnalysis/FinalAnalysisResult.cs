using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.FinalAnalysis
{
    /// <summary>
    /// Contains the final calculation values.
    /// </summary>
    public class FinalAnalysisResult
    {
        #region Results

        /// <summary>
        /// % Economy Net Value.
        /// </summary>
        public CalculationResult EconomyNetValuePercentage { get; set; } = new CalculationResult();

        /// <summary>
        /// R$ Economy Net Value.
        /// </summary>
        public CalculationResult EconomyNetValue { get; set; } = new CalculationResult();

        /// <summary>
        /// R$/MWh Economy Net Value.
        /// </summary>
        public CalculationResult MwhEconomyNetValue { get; set; } = new CalculationResult();

        /// <summary>
        /// % Economy Gross.
        /// </summary>
        public CalculationResult EconomyGrossPercentage { get; set; } = new CalculationResult();

        /// <summary>
        /// R$ Economy Gross.
        /// </summary>
        public CalculationResult EconomyGross { get; set; } = new CalculationResult();

        /// <summary>
        /// R$/MWh Economy Gross.
        /// </summary>
        public CalculationResult MwhEconomyGross { get; set; } = new CalculationResult();

        /// <summary>
        /// R$/MWh ACR Gross Cost.
        /// </summary>
        public CalculationResult MwhAcrGrossCost { get; set; } = new CalculationResult();

        /// <summary>
        /// R$/MWh ACR Cost - Net Value.
        /// </summary>
        public CalculationResult MwhAcrCostNetValue { get; set; } = new CalculationResult();

        /// <summary>
        /// R$/MWh ACL Gross Cost.
        /// </summary>
        public CalculationResult MwhAclGrossCost { get; set; } = new CalculationResult();

        /// <summary>
        /// R$/MWh ACL Cost - Net Value.
        /// </summary>
        public CalculationResult MwhAclCostNetValue { get; set; } = new CalculationResult();

        #endregion
    }
}
