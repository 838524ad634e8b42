/*
 * Holds the outputs of IAclCostsCalculation.Calculate, with one property per cost line and
 * separate properties for the peak and off-peak parts of each item. Every line item, tax rate and
 * intermediate value is declared nullable, so the calculation may leave any of them unset. The
 * three totals at the end are not nullable.
 */
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Brirelia.ServicesCalculator.DomainService.ValueObjects.ACL;

namespace Brirelia.ServicesCalculator.DomainService.AclCosts;

public class AclCostsCalculationResults
{

    public ACL_ItemCalculation? TUSDThread_Peak { get; set; }
    public ACL_ItemCalculation? TUSDThread_OffPeak { get; set; }
    public ACL_ItemCalculation? TUSDCharges_Peak { get; set; }
    public ACL_ItemCalculation? TUSDCharges_OffPeak { get; set; }
    public ACL_ItemCalculation? TUSDChargesApr_Peak { get; set; }
    public ACL_ItemCalculation? TUSDChargesApr_OffPeak { get; set; }
    public ACL_ItemCalculation? TUSDThread_Penalities_Peak { get; set; }
    public ACL_ItemCalculation? TUSDThread_Penalities_OffPeak { get; set; }
    public ACL_ItemCalculation? ReactiveEnergy_Peak { get; set; }
    public ACL_ItemCalculation? ReactiveEnergy_OffPeak { get; set; }
    public ACL_ItemCalculation? ReactiveDemand_Peak { get; set; }
    public ACL_ItemCalculation? ReactiveDemand_OffPeak { get; set; }
    public ACL_ItemCalculation? ChargesConnection { get; set; }
    public ACL_ItemCalculation? GeneratorCosts { get; set; }
    public ACL_ItemCalculation? CovidTariff { get; set; }
    public ACL_ItemCalculation? WaterShortageTariff { get; set; }
    /// <summary>
    /// A single aggregated CalculationResult, while the parameters class carries ExtraEntries as a
    /// list of entries.
    /// </summary>
    public CalculationResult? ExtraEntries { get; set; }
    /// <summary>
    /// Both tax rates are stored as bare decimals, not as CalculationResult values like the credit
    /// amounts below.
    /// </summary>
    public decimal? IcmsAliquot { get; set; }
    public decimal? PisCofinsAliquot { get; set; }

    public CalculationResult? Eer { get; set; }
    public CalculationResult? Ess { get; set; }
    public CalculationResult? FinancialSettement { get; set; }
    public CalculationResult? ChargeRepass { get; set; }

    public CalculationResult? EesWitFinancialSettement { get; set; }
    public CalculationResult? RetusdAdjustment { get; set; }
    public CalculationResult? TusdDiscountAdjustment { get; set; }

    public CalculationResult? FinancialGuarantee { get; set; }


    public CalculationResult? AssociativeContribution { get; set; }


    /// <summary>
    /// Typed as ACL_ItemCalculation, not CalculationResult like its neighbours, so it has the same
    /// shape as the per-item lines above.
    /// </summary>
    public ACL_ItemCalculation? AdjustedTaxes { get; set; }

    public CalculationResult? IcmsCredit { get; set; }
    public CalculationResult? PisCofinsBaseCalcCredit { get; set; }
    public CalculationResult? PisCofinsCredit { get; set; }
    public CalculationResult? TotalCredits { get; set; }

    /// <summary>
    /// SubTotal, TotalDistribuitorInvoice and Total use ACL_ItemCalculationTotal and have no
    /// initializer, so each stays at its type's default until it is assigned.
    /// </summary>
    public ACL_ItemCalculationTotal SubTotal { get; set; }
    public ACL_ItemCalculationTotal TotalDistribuitorInvoice { get; set; }

    public ACL_ItemCalculationTotal Total { get; set; }


}
