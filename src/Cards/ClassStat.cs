/*
 * Builds one stat line for class cards from a label and amount, positive unless stated otherwise.
 */
using UnboundLib.Cards;

namespace IxraVex.Cards
{
    internal static class ClassStat
    {
        internal static CardInfoStat Show(string label, string amount, bool positive = true)
        {
            return new CardInfoStat { stat = label, amount = amount, positive = positive, simepleAmount = CardInfoStat.SimpleAmount.notAssigned };
        }
    }
}
