/*
 * Collects every input of an ACL cost calculation into one object that is passed to
 * IAclCostsCalculation.Calculate. The nullable decimals and booleans are values the caller may
 * leave unset. CanCalculateCovidTariff and CanCalculateWaterShortageTariff start as false. Every
 * member from ACL_ModalCalculation onward is created with a new instance, so it is not null unless
 * a caller assigns null.
 */
using System;
using System.Collections.Generic;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;
using Brirelia.ServicesCalculator.DomainService.ValueObjects.ACL;

namespace Brirelia.ServicesCalculator.DomainService.AclCosts;

public class AclCostsCalculationParameters
{
    /// <summary>
    /// Unlike the members below, the three ItemCalculationResults properties have no initializer,
    /// so each keeps its default until the caller sets it.
    /// </summary>
    public ItemCalculationResults AclEnergyCosts { get; set; }
    public ItemCalculationResults DevecPeak { get; set; }
    public ItemCalculationResults DevecOffPeak { get; set; }
    public decimal? ChargesConnection { get; set; }
    public decimal? RetusdAdjustment { get; set; }
    public decimal? TusdDiscountAdjustment { get; set; }
    public decimal? FinancialSettlemntInternalCalculated { get; set; }
    public bool CanCalculateCovidTariff { get; set; } = false;
    public DateTime? CovidTariffDateRequest { get; set; }
    public bool CanCalculateWaterShortageTariff { get; set; } = false;
    public decimal? IndustrializationPercentage { get; set; }
    public bool? IncludeIcmsCredit { get; set; }
    public bool? IncludePisCofinsCredit { get; set; }
    /// <summary>
    /// Identifica se o perfil da empresa é de concessionaria
    /// </summary>
    public bool IsRetailerCompanyProfile { get; set; }

    public ACL_ModalCalculation ACL_ModalCalculation { get; set; } = new();
    public TariffModality ACL_TariffModality { get; set; } = new TariffModality("");
    public ACL_Ammount Ammount { get; set; } = new ACL_Ammount();
    public ACL_Fares Fares { get; set; } = new ACL_Fares();
    public Taxes Taxes { get; set; } = new Taxes();
    public TusdThreadContracted TusdThreadContracted { get; set; } = new TusdThreadContracted();
    public TUSDDiscount TUSDDiscount { get; set; } = new TUSDDiscount();
    /// <summary>
    /// The type is qualified here because, inside this namespace, the plain name PrevisionPremises
    /// would resolve to the sibling namespace of that name.
    /// </summary>
    public ValueObjects.ACL.PrevisionPremises PrevisionPremises { get; set; } = new ValueObjects.ACL.PrevisionPremises();
    public RealPremises RealPremises { get; set; } = new RealPremises();
    /// <summary>
    /// This uses the same RealPremises type as the property above, so retail and real premises have
    /// one shape but are stored separately.
    /// </summary>
    public RealPremises RetailPremises { get; set; } = new RealPremises();
    public List<ExtraEntry> ExtraEntries { get; set; } = new List<ExtraEntry>();
    public GeneratorCalculation GeneratorCalculation { get; set; } = new GeneratorCalculation();
    public TusdThreadDemandTest TusdThreadDemandTest { get; set; } = new TusdThreadDemandTest();

}
