/*
 * Declares the light class tree as RoyalClassCard subclasses that share one theme colour. Dawn
 * Guard is the starter, Lotus Ward and Sunflare each require it, and Radiant Regent requires all
 * three. Each card here supplies only its title, text, rarity, stat lines and prerequisite types.
 * The charged-shot behaviour in the descriptions has no code in these classes.
 */
using IxraVex.MonoBehaviors;
using System;
using UnityEngine;
using UnboundLib.Cards;

namespace IxraVex.Cards
{
    /// <summary>
    /// Light tree: blocking an enemy projectile charges the next bullet.
    /// Sunflare pushes the struck player back, Lotus Ward heals, and Radiant
    /// Regent pushes farther and shoves nearby enemies.
    /// </summary>
    internal abstract class DawnCourtCard : RoyalClassCard
    {
        /// <summary>
        /// Every card in the tree inherits this theme colour.
        /// </summary>
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.DefensiveBlue;
    }

    internal sealed class DawnGuard : DawnCourtCard
    {
        protected override string GetTitle() => "Dawn Guard";
        protected override string GetDescription() => "Light class starter. Blocking an enemy projectile charges your next bullet.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Charged Bullet", "+20% DMG") };
    }

    internal sealed class LotusWard : DawnCourtCard
    {
        /// <summary>
        /// Static, so Prerequisites returns the same array on every call instead of allocating a
        /// new one.
        /// </summary>
        private static readonly Type[] Requirements = { typeof(DawnGuard) };

        protected override Type[] Prerequisites => Requirements;

        protected override string GetTitle() => "Lotus Ward";
        protected override string GetDescription() => "Landing your charged shot heals you. Requires Dawn Guard.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        /// <summary>
        /// Built with ClassStat.Show, which marks the line positive by default.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Heal on Charged Hit", "+8 HP") };
    }

    internal sealed class Sunflare : DawnCourtCard
    {
        private static readonly Type[] Requirements = { typeof(DawnGuard) };

        protected override Type[] Prerequisites => Requirements;

        protected override string GetTitle() => "Sunflare";
        protected override string GetDescription() => "Charged hits push the target back. Requires Dawn Guard.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
    }

    internal sealed class RadiantRegent : DawnCourtCard
    {
        /// <summary>
        /// Lists Dawn Guard as well as Lotus Ward and Sunflare, the two cards named in the
        /// description.
        /// </summary>
        private static readonly Type[] Requirements = { typeof(DawnGuard), typeof(LotusWard), typeof(Sunflare) };

        protected override Type[] Prerequisites => Requirements;

        protected override string GetTitle() => "Radiant Regent";
        protected override string GetDescription() => "Charged hits push farther and shove nearby enemies away. Requires Lotus Ward and Sunflare.";
        /// <summary>
        /// Rare, above the Uncommon middle cards and the Common starter.
        /// </summary>
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
    }
}
