namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    /// <summary>
    /// Objeto que representa a quantidade em reais a adicionar no cálculo
    /// </summary>
    public class ExtraEntry
    {
        public decimal Value { get; set; }
    }
}
