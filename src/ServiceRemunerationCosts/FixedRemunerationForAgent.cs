using Brirelia.ServicesCalculator.DomainService.ValueObjects.ManagementDeal;

namespace Brirelia.ServicesCalculator.DomainService.ServiceRemunerationCosts
{
    /// <remarks>Caso o valor a ser rateado for null, será atribuido zero aos serviços</remarks>
    public class FixedRemunerationForAgent
    {
        /// <summary>
        /// A null Value is treated as 0, which gives every asset a 0.00 portion.
        /// </summary>
        public decimal? Value { get; set; }

        public ApurationTypeReference ApurationTypeReference { get; set; }
    }
}
