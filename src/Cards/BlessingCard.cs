/*
 * Base class for cards that grant a RoyalShield of one kind: picking the card equips the
 * subclass's ShieldKind, and removing it unequips that kind. Every blessing is tagged with one
 * shared category so grant checks can recognise it. CanReceiveBlessing refuses a blessing whose
 * shield kind the player already holds.
 */
using IxraVex.MonoBehaviors;
using System.Linq;
using CardChoiceSpawnUniqueCardPatch.CustomCategories;
using UnityEngine;
using UnboundLib.Cards;

namespace IxraVex.Cards
{
    internal abstract class BlessingCard : CustomCard
    {
        private static readonly CardCategory BlessingCategory =
            CustomCardCategories.instance.CardCategory("KM_RoyalBlessing");

        protected abstract RoyalShieldKind ShieldKind { get; }

        internal static bool IsBlessing(CardInfo card)
        {
            // Membership is decided by category, so any card carrying this category counts,
            // whether or not it derives from BlessingCard.
            return card != null && card.categories != null && System.Array.IndexOf(card.categories, BlessingCategory) >= 0;
        }

        internal static bool CanReceiveBlessing(Player player, CardInfo card)
        {
            BlessingCard blessing = card.GetComponent<BlessingCard>();
            // Owned cards without a BlessingCard component give a null kind, which never equals
            // the candidate's, so only a blessing of the same kind blocks it.
            return player != null && player.data != null && player.data.currentCards != null && blessing != null &&
                !player.data.currentCards.Any(owned => owned != null &&
                    owned.GetComponent<BlessingCard>()?.ShieldKind == blessing.ShieldKind);
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            cardInfo.allowMultiple = false;
            // Replaces the card's category list outright with just the blessing category.
            cardInfo.categories = new[] { BlessingCategory };
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            RoyalShield.Equip(player, ShieldKind);
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            RoyalShield.Unequip(player, ShieldKind);
        }

        protected override GameObject GetCardArt() => null;
        protected override CardInfoStat[] GetStats()
        {
            return new[] { RoyalShield.ShieldStat(ShieldKind) };
        }
        public override string GetModName() => "KM";
    }
}
