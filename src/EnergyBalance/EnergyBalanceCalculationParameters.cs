/*
 * Inputs for the energy balance: consumption, and three optional loss percentages used in
 * contract, gravity center, submarket priority. It also holds ProInfa and ACL volume on the supply
 * side, and the PLD factor that turns the balance into a settlement.
 */
namespace Brirelia.ServicesCalculator.DomainService.EnergyBalance
{
    public class EnergyBalanceCalculationParameters
    {
        public decimal Consumption { get; set; }
        public decimal? Submarket_Losses { get; set; }
        public decimal? GravityCenter_Losses { get; set; }
        public decimal? AclOperation_Losses { get; set; }
        public decimal ProInfa { get; set; }
        public decimal ACLVolume { get; set; }
        public decimal PLD { get; set; }
    }
}
