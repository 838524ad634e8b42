/*
 * Adds four calculation-mode switches to the shared modal settings. None has an initializer, so
 * each is null until set.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class ACR_ModalCalculation : BaseModalCalculation
    {
        public CalculationModeItem IcmsWithBenefitFiscal { get; set; }
        public CalculationModeItem PisCofinsWithBenefitFiscal { get; set; }

        public CalculationModeItem ApplyDiscountToTusdIcmsBaseValues { get; set; }
        public CalculationModeItem IcmsBaseCalcWithReductionPercentage { get; set; }
    }
}
