/*
 * Adds no members to the base item calculation and only gives it a distinct type.
 */
namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class ACR_ItemCalculation:ItemCalculation
    {
    }
}
