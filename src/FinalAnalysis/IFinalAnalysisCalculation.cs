/*
 * Contract that maps FinalAnalysisParameters to one FinalAnalysisResult per call.
 */
namespace Brirelia.ServicesCalculator.DomainService.FinalAnalysis;

public interface IFinalAnalysisCalculation
{
    FinalAnalysisResult Calculate(FinalAnalysisParameters parameters);
}
