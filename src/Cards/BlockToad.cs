/*
 * Defines an Uncommon stat card that shortens block cooldown, adds a block and raises damage, at
 * the cost of a slightly longer reload. It has no behaviour on pick or removal. SetupCard's
 * template values and the fixed GetStats text together make up the card.
 */
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;

namespace IxraVex.Cards
{
    class BlockToad : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            // The card shows 0.7 as a 30% shorter block cooldown.
            block.cdMultiplier = 0.7f;
            // Shown on the card as +30% Damage.
            gun.damage = 1.3f;
            // Set outright to 1, shown as Block +1.
            block.additionalBlocks = 1;
            // The card text presents 1.05 as a 5% longer reload.
            gun.reloadTime = 1.05f;
        }

        /// <summary>
        /// Nothing happens on pick beyond the template values above.
        /// </summary>
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {

        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
        }

        protected override string GetTitle() => "BlockToad";
        protected override string GetDescription() => "He's a toad that likes to block.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        /// <summary>
        /// Fixed display strings that are not computed from SetupCard, so both places must be
        /// edited together.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new CardInfoStat[]
        {
            new CardInfoStat
            {
                positive = true,
                stat = "Block CoolDown",
                amount = "-30%",
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned
            },
            new CardInfoStat
            {
                positive = true,
                stat = "Damage",
                amount = "+30%",
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned
            },
            new CardInfoStat
            {
                positive = true,
                stat = "Block",
                amount = "+1",
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned
            },
            new CardInfoStat
            {
                positive = false,
                stat = "Reload",
                amount = "+5%",
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned
            }
        };


        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
        public override string GetModName() => "KM";
    }
}
