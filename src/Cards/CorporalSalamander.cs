/*
 * Defines an Uncommon stat card that trades a quarter of health for more ammo, attack speed,
 * damage and movement speed. SetupCard fills the card's template stat components, and the card has
 * no behaviour on pick or removal. The display lines in GetStats are fixed strings kept apart from
 * those values.
 */
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;

namespace IxraVex.Cards
{
    class CorporalSalamander : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            // Shown on the card as +35% Movement Speed.
            statModifiers.movementSpeed = 1.35f;
            // Ammo is raised by adding to the template value, while the other fields are set
            // outright.
            gun.ammo = gun.ammo + 4;
            // 0.75 keeps three quarters of health, which the card lists as its only negative line,
            // -25%.
            statModifiers.health = 0.75f;
            // The card text presents 0.75 as +25% attack speed.
            gun.attackSpeed = 0.75f;
            // Shown on the card as +35% DMG.
            gun.damage = 1.35f;
        }

        /// <summary>
        /// Nothing happens on pick beyond the template values.
        /// </summary>
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
        }

        protected override string GetTitle() => "Corporal Salamander";
        protected override string GetDescription() => "A noncommissioned officer in the armed services with a low rank who is ready for combat.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        /// <summary>
        /// Display only: editing SetupCard does not update these strings.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new CardInfoStat[]
        {
            new CardInfoStat
            {
                positive = true,
                stat = "Ammo",
                amount = "+4",
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned
            },
            new CardInfoStat
            {
                positive = true,
                stat = "Attack Speed",
                amount = "+25%",
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned
            },
            new CardInfoStat
            {
                positive = true,
                stat = "DMG",
                amount = "+35%",
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned
            },
            new CardInfoStat
            {
                positive = true,
                stat = "Movement Speed",
                amount = "+35%",
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned
            },
            new CardInfoStat
            {
                positive = false,
                stat = "Health",
                amount = "-25%",
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned
            }
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;
        public override string GetModName() => "KM";
    }
}
