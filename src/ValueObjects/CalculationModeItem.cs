/*
 * Wraps a string reference kept by the base class and exposes one yes-or-no predicate per
 * recognised option. Each predicate compares the reference with a fixed Portuguese label through
 * the inherited IsEqual. Callers ask about an option by method rather than repeating the label
 * text, so editing a label here changes what every caller matches.
 */
using Brirelia.ServicesCalculator.Domain.Core.BaseClass;

namespace Brirelia.ServicesCalculator.DomainService.ValueObjects
{
    public class CalculationModeItem : ValueObjectStringReference
    {
        public CalculationModeItem(string reference) : base(reference)
        {
        }

        /// <summary>
        /// The two demand options. A reference matching neither label makes both predicates false.
        /// </summary>
        public bool IsContractedDemand()
        {
            return IsEqual("Demanda Contratada");
        }

        public bool IsUsedDemand()
        {
            return IsEqual("Demanda Medida");
        }


        /// <summary>
        /// The two ICMS cession options, one using the ceded contract price and one using the
        /// average purchase price.
        /// </summary>
        public bool IsICMSCessionUsingMainOperation()
        {
            return IsEqual("Usar preço do contrato cedido");
        }

        public bool IsICMSCessionUsingAvegare()
        {
            return IsEqual("Usar média do preço de compra");
        }

        /// <summary>
        /// The three options for the quantity an ICMS ST calculation is taken over. A given label
        /// matches at most one of them.
        /// </summary>
        public bool IsIcmsStCalclatinOverConsume()
        {
            return IsEqual("Energia Consumida");
        }

        public bool IsIcmsStCalclatinOverContractedEnergy()
        {
            return IsEqual("Energia Contratada");
        }

        public bool IsIcmsStCalclatinOverContractedEnergyIfGreaterThanConsumed()
        {
            return IsEqual("Energia Contratada se maior que a consumida");
        }

        public bool IsYes()
        {
            return IsEqual("Sim");
        }

        public bool IsNo()
        {
            return IsEqual("Não");
        }

        /// <summary>
        /// Accepts both the plain and the total-value yes label, so any item for which IsYes is
        /// true also passes this check.
        /// </summary>
        public bool IsYes_TotalValue()
        {
            return IsEqual("Sim") || IsEqual("Sim, Valor Integral");
        }

        public bool IsYes_OnlyWhereIcmsHasIncidence()
        {
            return IsEqual("Sim, Valor proporcional ao ICMS");
        }

        public bool IsYesWhenApplicable()
        {
            return IsEqual("Sim, quando aplicável");
        }

        /// <summary>
        /// Options that each name a single charge group: TUSD thread, TUSD charges or reactives.
        /// </summary>
        public bool IsOnlyTUSDThread()
        {
            return IsEqual("Apenas Tusd Fio");
        }

        public bool IsOnlyTUSDCharges()
        {
            return IsEqual("Apenas Tusd Encargos");
        }

        public bool IsOnlyReactive()
        {
            return IsEqual("Apenas nos Reativos");
        }
    }
}
