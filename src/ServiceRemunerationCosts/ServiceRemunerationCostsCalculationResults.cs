/*
 * Collects service remuneration per physical asset in four categories: fixed per asset, fixed per
 * agent, energy usage and economy. Each category is kept both before and after adjustment,
 * alongside the economy calculation and the energy usage volume. Every list starts empty so
 * callers can add entries without null checks. EnergyUsageVolume can be set only within this
 * assembly.
 */
using System.Collections.Generic;
using Brirelia.ServicesCalculator.DomainService.ValueObjects;

namespace Brirelia.ServicesCalculator.DomainService.ServiceRemunerationCosts
{
    public class ServiceRemunerationCostsCalculationResults
    {
        public List<ServiceRemuneration> FixedForPhisicalAsset { get; set; } = new List<ServiceRemuneration>();
        public List<ServiceRemuneration> FixedForAgent { get; set; } = new List<ServiceRemuneration>();
        public List<ServiceRemuneration> EnergyUsage { get; set; } = new List<ServiceRemuneration>();
        public List<ServiceRemuneration> Economy { get; set; } = new List<ServiceRemuneration>();
        public CalculationResult EconomyCalculation { get; set; }


        public List<ServiceRemuneration> FixedForPhisicalAssetAfterAdjustment { get; set; } = new List<ServiceRemuneration>();
        public List<ServiceRemuneration> FixedForAgentAfterAdjustment { get; set; } = new List<ServiceRemuneration>();
        public List<ServiceRemuneration> EnergyUsageAfterAdjustment { get; set; } = new List<ServiceRemuneration>();
        public List<ServiceRemuneration> EconomyAfterAdjustment { get; set; } = new List<ServiceRemuneration>();

        public decimal EnergyUsageVolume { get; internal set; }
    }


    /// <summary>
    /// Pairs one asset id, fixed at construction, with its calculation. Value stays null until
    /// assigned.
    /// </summary>
    public class ServiceRemuneration
    {
        public string PhyscialAssetId { get; set; }
        public CalculationResult Value { get; set; }
        public ServiceRemuneration(string physcialAssetId)
        {
            PhyscialAssetId = physcialAssetId;
        }

    }
}
