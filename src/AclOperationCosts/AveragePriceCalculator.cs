/*
 * Computes an average price by spreading the total cost of a price and volume over a consumption
 * figure.
 */
namespace Brirelia.ServicesCalculator.DomainService.AclOperationCosts;
public static class AveragePriceCalculator
{
    /// <summary>
    /// Multiplies before dividing. For example, price 200, volume 50 and consumption 40 give a
    /// total of 10000 and a price of 250. The result carries the consumption as its volume, not the
    /// input volume, and a consumption of zero throws DivideByZeroException.
    /// </summary>
    public static AveragePriceCalculationResult CalculateAveragPrice(decimal originalPrice, decimal apportionmentVolume, decimal apportionmentConsumption)
    {
        var totalCost = originalPrice * apportionmentVolume;
        var priceResult = totalCost / apportionmentConsumption;
        return new AveragePriceCalculationResult(priceResult, apportionmentConsumption);
    }

    /// <summary>
    /// Private setters mean the values can only be set through the constructor.
    /// </summary>
    public class AveragePriceCalculationResult
    {
        public decimal Price { get; private set; }
        public decimal Volume { get; private set; }

        public AveragePriceCalculationResult(decimal price, decimal volume)
        {
            Price = price;
            Volume = volume;
        }
    }
}
