/*
 * Defines a Legendary card that attaches DraftRewardChoice to its holder when picked. IsClone
 * recognises the card, or any copy of it, by its CloneCard component.
 */
using IxraVex.MonoBehaviors;
using RarityLib.Utils;
using System;
using UnityEngine;
using UnboundLib.Cards;

namespace IxraVex.Cards
{
    internal sealed class CloneCard : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            // Only one copy of this card is allowed per player.
            cardInfo.allowMultiple = false;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            DraftRewardChoice.Attach(player);
        }

        internal static bool IsClone(CardInfo card)
        {
            return card != null && card.GetComponent<CloneCard>() != null;
        }

        protected override string GetTitle() => "Clone";
        protected override string GetDescription() => "After drafting, select a stackable card you own and press Clone. Gain a copy right away and after each round.";
        /// <summary>
        /// The rarity is looked up by name through RarityLib instead of the built-in rarity enum.
        /// </summary>
        protected override CardInfo.Rarity GetRarity() => RarityLib.Utils.RarityUtils.GetRarity("Legendary");
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.ColdBlue;
        protected override GameObject GetCardArt() => null;
        /// <summary>
        /// No stat lines; the description carries all of the card's text.
        /// </summary>
        protected override CardInfoStat[] GetStats() => Array.Empty<CardInfoStat>();
        public override string GetModName() => "KM";
    }
}
