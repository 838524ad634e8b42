/*
 * Output of CalculateConsumptionUtil.Execute. The total and the adjustment flag can be set only
 * within this assembly.
 */
namespace Brirelia.ServicesCalculator.DomainService.GuaranteedSavingsDomainServices.Dtos
{
    public class ConsumptionDto
    {
        public string Code { get; set; }

        public decimal PeakConsumption { get; set; }

        public decimal OffPeakConsumption { get; set; }

        public decimal ActiveConsumption { get; internal set; }

        public bool HasMinimumPeakConsumptionAdjustment { get; internal set; }

        public ConsumptionDto(string code)
        {
            Code = code;
        }
    }
}
