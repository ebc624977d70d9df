/*
 * Declares an empty internal class that has only a parameterless constructor.
 */
using Ixravex.Cards;
using UnboundLib.Cards;
using UnityEngine;

namespace SelbeLia.Cards
{
    internal partial class ShieldCard
    {
        public ShieldCard()
        {
        }
    }
}
