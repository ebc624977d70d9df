/*
 * The royal shields a card can equip: the crowns and the two blessings. RoyalShield picks its
 * capacity and art by kind.
 */
namespace IxraVex.MonoBehaviors
{
    internal enum RoyalShieldKind
    {
        SelbeLia,
        King,
        Emperor,
        Empress,
        KingsBlessing,
        EmperorsBlessing
    }
}
