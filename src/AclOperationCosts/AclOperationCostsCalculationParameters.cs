/*
 * Gathers the inputs for an ACL operation cost calculation into one mutable object: peak and
 * off-peak energy consumed and fares, losses, bought and ceded operation lists, ICMS and company
 * tax details, and a set of switches and mode selectors. Lists and nested information objects
 * start as new empty instances, so they can be read or enumerated without null checks unless a
 * caller assigns null. The energy, fare and loss properties wrap private backing fields, and their
 * setters only store the value, with no validation or rounding.
 */
using System.Collections.Generic;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
namespace Brirelia.ServicesCalculator.DomainService.AclOperationCosts;

public class AclOperationCostsCalculationParameters
{
    private decimal energyConsumed_Peak;

    private decimal energyConsumed_OffPeak;

    private decimal energyFare_Peak;

    private decimal energyFare_OffPeak;

    private decimal _losses;

    /// <summary>
    /// This and SameStateIcmsInformation are nullable and stay null by default, unlike the other
    /// reference members, which are created here.
    /// </summary>
    public TaxApplianceConfiguration? AclEnergyTaxConfiguration { get; set; 
}
    public IcmsInformation IcmsInformation { get; set; } = new IcmsInformation();

    public CompanyInformation CompanyInformation { get; set; } = new CompanyInformation();

    public List<Operation> BuyedOperations { get; set; } = new List<Operation>();

    public List<CessionOperation> CessionOperations { get; set; } = new List<CessionOperation>();
    
    public decimal DistributionPisCofinsAliquot { get; set; }

    public decimal EnergyConsumed_Peak
    {
        get => energyConsumed_Peak;
        set
        {
            energyConsumed_Peak = value;
        }
    }

    public decimal EnergyConsumed_OffPeak
    {
        get => energyConsumed_OffPeak;
        set
        {
            energyConsumed_OffPeak = value;
        }
    }

    public decimal EnergyFare_Peak
    {
        get => energyFare_Peak;
        set
        {
            energyFare_Peak = value;
        }
    }

    public decimal EnergyFare_OffPeak
    {
        get => energyFare_OffPeak;
        set
        {
            energyFare_OffPeak = value;
        }
    }

    /// <summary>
    /// Any decimal is accepted, including zero or a negative value, because the setter performs no
    /// range check.
    /// </summary>
    public decimal Losses
    {
        get => _losses;
        set
        {
            _losses = value;         
        }
    }

    public SameStateIcmsInformation? SameStateIcmsInformation { get; set; }

    public bool EnableSameStateIcmsCalculation { get; set; }

    public bool EnableAveragePriceRule { get; set; }

    public bool EnableFinancialSettlementBaseIcmsCalculation { get; set; }

    /// <summary>
    /// Null means no value was supplied. Setting it does not change
    /// EnableFinancialSettlementBaseIcmsCalculation, which defaults to false.
    /// </summary>
    public decimal? FinancialSettlementBaseIcms { get; set; }

    /// <summary>
    /// These mode selectors are public fields rather than properties. Each is built with an empty
    /// string, so a mode that is never set still holds an instance and is not null.
    /// </summary>
    public CalculationModeItem IcmsCessionType = new CalculationModeItem(string.Empty);

    public CalculationModeItem IcmsStCalculationType = new CalculationModeItem(string.Empty);

    public CalculationModeItem DetachPIsCofinsOnAclPrice = new CalculationModeItem(string.Empty);

    public CalculationModeItem CalculatePisCofinsOverST = new CalculationModeItem(string.Empty);

    public CalculationModeItem IcmsBaseIncludesPisCofins = new CalculationModeItem(string.Empty);

    public AdjustedTaxes AdjustedTaxes { get; set; } = new AdjustedTaxes();

    /// <summary>
    /// Unlike the selectors above, this mode is a plain string and defaults to empty.
    /// </summary>
    public string IcmsStWithoutDevecCalculationMode = string.Empty;
}
