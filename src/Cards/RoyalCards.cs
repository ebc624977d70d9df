/*
 * The royal cards. The crown cards and blessings equip a RoyalShield of their kind while held.
 * Royal Guard raises a guard shield on block (RoyalGuardShield) and is the only card an Imperial
 * Guard bot takes. The Emperor's treasure offers, once per match, a choice between the Princess,
 * the Prince, the Emperor's Blessing and an Imperial Guard; the Imperial Guard card gives its
 * holder a guard bot (ImperialGuardEffect).
 */
using System;
using System.Linq;
using IxraVex.MonoBehaviors;
using UnboundLib.Cards;
using UnityEngine;

namespace IxraVex.Cards
{
    /// <summary>
    /// A crown card: held once, it equips its shield kind on pick and unequips it on removal.
    /// </summary>
    internal abstract class CrownCard : CustomCard
    {
        /// <summary>
        /// Each crown card names one RoyalShieldKind, and that single value drives equip, unequip
        /// and the shown stat. A new crown therefore needs only this property, its text and its
        /// rarity.
        /// </summary>
        protected abstract RoyalShieldKind ShieldKind { get; }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            // Setting allowMultiple to false on the card info means each crown is held once, so
            // only one card equips a given shield kind.
            cardInfo.allowMultiple = false;
        }

        public override void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            // Equip runs when the card is granted, and Unequip runs in OnRemoveCard when it is
            // taken away. Both use the same ShieldKind, so they act on the same shield.
            RoyalShield.Equip(player, ShieldKind);
        }

        public override void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats)
        {
            RoyalShield.Unequip(player, ShieldKind);
        }

        protected override GameObject GetCardArt() => null;
        /// <summary>
        /// The stat line comes from RoyalShield.ShieldStat for the kind, so the card text and the
        /// shield's numbers come from one place.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[] { RoyalShield.ShieldStat(ShieldKind) };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
        public override string GetModName() => "KM";
    }

    /// <summary>
    /// SelbeLia, Emperor and Empress differ only in shield kind, text and rarity. All three are
    /// Rare and take the yellow theme from CrownCard.
    /// </summary>
    internal sealed class SelbeLia : CrownCard
    {
        protected override RoyalShieldKind ShieldKind => RoyalShieldKind.SelbeLia;
        protected override string GetTitle() => "SelbeLia";
        protected override string GetDescription() => "A crown shield that takes hits for you.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
    }

    internal sealed class Emperor : CrownCard
    {
        protected override RoyalShieldKind ShieldKind => RoyalShieldKind.Emperor;
        protected override string GetTitle() => "Emperor";
        protected override string GetDescription() => "The Emperor's crown shields you in proportion to your max health.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
    }

    internal sealed class Empress : CrownCard
    {
        protected override RoyalShieldKind ShieldKind => RoyalShieldKind.Empress;
        protected override string GetTitle() => "Empress";
        protected override string GetDescription() => "The Empress's crown shields you in proportion to your max health.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
    }

    /// <summary>
    /// King's Blessing and Emperor's Blessing derive from BlessingCard rather than CrownCard, and
    /// each picks its own theme colour.
    /// </summary>
    internal sealed class KingsBlessing : BlessingCard
    {
        protected override RoyalShieldKind ShieldKind => RoyalShieldKind.KingsBlessing;
        protected override string GetTitle() => "King's Blessing";
        protected override string GetDescription() => "A blessed shield that takes hits for you.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveBlue;
    }

    internal sealed class EmperorsBlessing : BlessingCard
    {
        protected override RoyalShieldKind ShieldKind => RoyalShieldKind.EmperorsBlessing;

        /// <summary>
        /// The check finds the blessing by its component on the card's object and returns false for
        /// null. IsTreasure and IsGuard use the same test.
        /// </summary>
        internal static bool IsEmperorsBlessing(CardInfo card) => card != null && card.GetComponent<EmperorsBlessing>() != null;

        protected override string GetTitle() => "Emperor's Blessing";
        protected override string GetDescription() => "The Emperor's sword shields you. Only granted from the Emperor's treasure.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
    }

    /// <summary>
    /// Blocking raises a guard shield in front of the holder. The card of the Imperial Guard bot.
    /// </summary>
    internal sealed class RoyalGuard : CustomCard
    {
        /// <summary>
        /// Royal Guard changes no stats in SetupCard beyond limiting itself to one copy. Its block
        /// shield comes from RoyalGuardShield.
        /// </summary>
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            cardInfo.allowMultiple = false;
        }

        protected override string GetTitle() => "Royal Guard";
        protected override string GetDescription() => "Blocking raises a shield in front of you that stops enemy shots.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        /// <summary>
        /// The "0.#%" format multiplies the fraction by 100 and keeps at most one decimal: 0.25
        /// shows as 25%, 0.125 as 12.5% and 0.1234 as 12.3%.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            ClassStat.Show("Guard Shield", $"{RoyalGuardShield.CapacityFraction:0.#%} Max HP")
        };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveBlue;
        public override string GetModName() => "KM";
    }

    /// <summary>
    /// Princess and Prince are the stat rewards among the treasure's choices: health 1.25 and
    /// damage 1.25, each shown as +25%.
    /// </summary>
    internal sealed class Princess : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            statModifiers.health = 1.25f;
        }

        protected override string GetTitle() => "Princess";
        protected override string GetDescription() => "A treasure of the Emperor.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Health", "+25%") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.MagicPink;
        public override string GetModName() => "KM";
    }

    internal sealed class Prince : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            gun.damage = 1.25f;
        }

        protected override string GetTitle() => "Prince";
        protected override string GetDescription() => "A treasure of the Emperor.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Damage", "+25%") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DestructiveRed;
        public override string GetModName() => "KM";
    }

    /// <summary>
    /// Held once per match. After the draft its holder chooses one reward (DraftRewardChoice).
    /// </summary>
    internal sealed class EmperorTreasure : CustomCard
    {
        /// <summary>
        /// These four references are filled outside this class. Rewards skips any that are still
        /// null, so an unset reward simply drops out of the choice.
        /// </summary>
        internal static CardInfo PrincessReward, PrinceReward, Blessing, Guard;

        internal static bool IsTreasure(CardInfo card) => card != null && card.GetComponent<EmperorTreasure>() != null;

        /// <summary>
        /// A player holds one treasure and claims it once a match; a reassigned treasure may follow
        /// its claim.
        /// </summary>
        internal static bool CanReceive(Player player, bool reassign) =>
            !player.data.currentCards.Any(IsTreasure) && (reassign || !DraftRewardChoice.HasClaimedTreasure(player));

        /// <summary>
        /// The rewards this player may take now, in a fixed order; the blessing is checked with the
        /// treasury exemption.
        /// </summary>
        internal static CardInfo[] Rewards(Player player)
        {
            var cards = ModdingUtils.Utils.Cards.instance;
            // The comparison with Blessing is by reference. For example, with Guard unset and the
            // player not allowed the Prince, the result is the Princess and then the Emperor's
            // Blessing, if both pass their checks. When nothing passes, the array is empty.
            return new[] { PrincessReward, PrinceReward, Blessing, Guard }.Where(card => card != null &&
                (card == Blessing ? CardGrantPatches.CanReceiveTreasuryBlessing(player, card) : cards.PlayerIsAllowedCard(player, card)))
                .ToArray();
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            // A single copy here, together with CanReceive's check of held cards, keeps a player
            // to one treasure.
            cardInfo.allowMultiple = false;
        }

        protected override string GetTitle() => "Emperor's Treasure";
        protected override string GetDescription() => "After the draft, choose the Princess, the Prince, the Emperor's Blessing or an Imperial Guard.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        /// <summary>
        /// The treasure shows no stats, because its value is the reward chosen after the draft.
        /// </summary>
        protected override CardInfoStat[] GetStats() => Array.Empty<CardInfoStat>();
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
        public override string GetModName() => "KM";
    }

    /// <summary>
    /// A hidden card: its holder is given an Imperial Guard bot at each point start.
    /// </summary>
    internal sealed class ImperialGuard : CustomCard
    {
        internal static bool IsGuard(CardInfo card) => card != null && card.GetComponent<ImperialGuard>() != null;

        /// <summary>
        /// One guard per player, and never for a minion.
        /// </summary>
        internal static bool CanReceive(Player player) =>
            !ImperialGuardEffect.IsMinion(player) && !player.data.currentCards.Any(IsGuard);

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            // Together with CanReceive's check of held cards, this keeps a player to one Imperial
            // Guard card.
            cardInfo.allowMultiple = false;
        }

        protected override string GetTitle() => "Imperial Guard";
        protected override string GetDescription() => "An Imperial Guard fights beside you from each point start.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardInfoStat[] GetStats() => Array.Empty<CardInfoStat>();
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.FirepowerYellow;
        public override string GetModName() => "KM";
    }
}
