/*
 * Defines an Uncommon stat card that raises movement speed, ammo, health, damage and bullet speed,
 * removes bullet gravity and adds reload time. SetupCard writes values onto the card's template
 * stat components, which the game applies when the card is picked. The card adds no behaviour on
 * pick or removal, and its display lines come from GetStats, not from those values.
 */
using UnboundLib;
using UnboundLib.Cards;
using UnityEngine;

namespace IxraVex.Cards
{
    class ArmsFrog : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            statModifiers.movementSpeed = 1.35f;
            // Ammo is raised by adding to the template's current value, while the other fields
            // here are set outright.
            gun.ammo = gun.ammo + 4;
            statModifiers.health = 1.25f;
            // The card text presents this 0.6 as +40% attack speed.
            gun.attackSpeed = 0.6f;
            gun.damage = 1.25f;
            gun.reloadTime = 1.3f;
            gun.projectileSpeed = 1.35f;
            // Zero bullet gravity appears on the card as Bullet Gravity 0, listed as a positive
            // line.
            gun.gravity = 0f;
        }

        /// <summary>
        /// Left empty: the template values set in SetupCard are the card's whole effect.
        /// </summary>
        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
        }

        protected override string GetTitle() => "Arms Frog";
        protected override string GetDescription() => "A millitary armed frog is ready for combat with his weaponry.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        /// <summary>
        /// These lines are display text only, with fixed strings, so changing a value in SetupCard
        /// needs a matching edit here.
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
                amount = "+40%",
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned
            },
            new CardInfoStat
            {
                positive = true,
                stat = "Bullet Speed",
                amount = "+35%",
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned
            },
            new CardInfoStat
            {
                positive = true,
                stat = "Bullet Gravity",
                amount = "0",
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned
            },
            new CardInfoStat
            {
                positive = true,
                stat = "DMG",
                amount = "+25%",
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned
            },
            new CardInfoStat
            {
                positive = false,
                stat = "Reload Time",
                amount = "+30%",
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned
            }
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
        public override string GetModName() => "KM";
    }
}
