/*
 * Declares the dark class tree as RoyalClassCard subclasses that share one theme colour. Dusk
 * Acolyte is the starter, Leeching Hex and Withering Hex each require it, and Hollow Regent
 * requires all three. The mark and its bonuses live in CourtCombat.
 */
using System;

namespace IxraVex.Cards
{
    /// <summary>
    /// Dark tree: a hit marks an enemy, and a later shot that hits the mark within 3 s deals 20%
    /// more. Leeching Hex heals, Withering Hex slows, and Hollow Regent bursts on nearby enemies.
    /// </summary>
    internal abstract class DuskCourtCard : RoyalClassCard
    {
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.EvilPurple;
    }

    internal sealed class DuskAcolyte : DuskCourtCard
    {
        protected override string GetTitle() => "Dusk Acolyte";
        protected override string GetDescription() => "Dark class starter. Your hits mark an enemy; hitting the mark with another shot within 3 s cashes it in.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Marked Hit", "+20% DMG") };
    }

    internal sealed class LeechingHex : DuskCourtCard
    {
        private static readonly Type[] Requirements = { typeof(DuskAcolyte) };

        protected override Type[] Prerequisites => Requirements;

        protected override string GetTitle() => "Leeching Hex";
        protected override string GetDescription() => "Cashing in a mark heals you. Requires Dusk Acolyte.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Heal on Marked Hit", "+10 HP") };
    }

    internal sealed class WitheringHex : DuskCourtCard
    {
        private static readonly Type[] Requirements = { typeof(DuskAcolyte) };

        protected override Type[] Prerequisites => Requirements;

        protected override string GetTitle() => "Withering Hex";
        protected override string GetDescription() => "Cashing in a mark slows the target. Requires Dusk Acolyte.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Slow on Marked Hit", "20%") };
    }

    internal sealed class HollowRegent : DuskCourtCard
    {
        private static readonly Type[] Requirements = { typeof(DuskAcolyte), typeof(LeechingHex), typeof(WitheringHex) };

        protected override Type[] Prerequisites => Requirements;

        protected override string GetTitle() => "Hollow Regent";
        protected override string GetDescription() => "Cashing in a mark also hurts enemies within 3 units of the hit. Requires Leeching Hex and Withering Hex.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Burst Damage", "15% of shot") };
    }
}
