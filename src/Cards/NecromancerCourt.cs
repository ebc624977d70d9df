/*
 * Declares the necromancer class tree as RoyalClassCard subclasses that share one theme colour.
 * Necromancer Apprentice is the starter: a normal block summons a ghoul. Stitched Flesh and Grave
 * Claws raise the ghoul, Necromancer and Dread Necromancer build on them, and Lich adds a wrath to
 * each summon, with Soul Rend and Undying Flesh counting per copy. The numbers are those of
 * SummonStats and GhoulMinion.
 */
using System;
using IxraVex.MonoBehaviors;

namespace IxraVex.Cards
{
    /// <summary>
    /// Only the theme is shared at this level. Prerequisites, multiples and stats are left to each
    /// card and to RoyalClassCard.
    /// </summary>
    internal abstract class NecromancerCourtCard : RoyalClassCard
    {
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.NatureBrown;
    }

    /// <summary>
    /// The starter is the only card in this tree that declares no Prerequisites, so every other
    /// card's chain leads back to it.
    /// </summary>
    internal sealed class NecromancerApprentice : NecromancerCourtCard
    {
        protected override string GetTitle() => "Necromancer Apprentice";
        protected override string GetDescription() => "Necromancer class starter. Blocking summons a ghoul that hunts your enemies. Up to 3 ghouls.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        /// <summary>
        /// The shown numbers are read from SummonStats each time the array is built, so changing a
        /// constant there changes the card text without editing this file.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[]
        {
            ClassStat.Show("Ghoul Health", $"{SummonStats.GhoulHealth}"),
            ClassStat.Show("Ghoul Damage", $"{SummonStats.GhoulDamage}"),
            ClassStat.Show("Ghoul Lifetime", $"{SummonStats.BaseLifetime}s")
        };
    }

    internal sealed class StitchedFlesh : NecromancerCourtCard
    {
        /// <summary>
        /// Each card keeps its requirement list in a static readonly array, so Prerequisites
        /// returns the same array on every read instead of building a new one.
        /// </summary>
        private static readonly Type[] Requirements = { typeof(NecromancerApprentice) };

        protected override Type[] Prerequisites => Requirements;

        protected override string GetTitle() => "Stitched Flesh";
        protected override string GetDescription() => "Your ghouls are sturdier. Requires Necromancer Apprentice.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Ghoul Health", $"+{SummonStats.FleshHealth}") };
    }

    internal sealed class GraveClaws : NecromancerCourtCard
    {
        private static readonly Type[] Requirements = { typeof(NecromancerApprentice) };

        protected override Type[] Prerequisites => Requirements;

        protected override string GetTitle() => "Grave Claws";
        protected override string GetDescription() => "Your ghouls hit harder. Requires Necromancer Apprentice.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Ghoul Damage", $"+{SummonStats.ClawDamage}") };
    }

    internal sealed class Necromancer : NecromancerCourtCard
    {
        /// <summary>
        /// Necromancer's list names the Apprentice next to the two middle cards, even though each
        /// middle card already requires it.
        /// </summary>
        private static readonly Type[] Requirements = { typeof(NecromancerApprentice), typeof(StitchedFlesh), typeof(GraveClaws) };

        protected override Type[] Prerequisites => Requirements;

        protected override string GetTitle() => "Necromancer";
        /// <summary>
        /// The ghoul cap is interpolated from GhoulMinion.NecromancerLimit, so the description
        /// follows that constant.
        /// </summary>
        protected override string GetDescription() => $"Stronger, longer-lived ghouls, up to {GhoulMinion.NecromancerLimit} at once. Requires Stitched Flesh and Grave Claws.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardInfoStat[] GetStats() => new[]
        {
            ClassStat.Show("Ghoul Health", $"+{SummonStats.NecromancerHealth}"),
            ClassStat.Show("Ghoul Damage", $"+{SummonStats.NecromancerDamage}"),
            ClassStat.Show("Ghoul Lifetime", $"+{SummonStats.NecromancerLifetime}s")
        };
    }

    internal sealed class DreadNecromancer : NecromancerCourtCard
    {
        /// <summary>
        /// Dread Necromancer lists only Necromancer. The lower cards come in through Necromancer's
        /// own list and are not repeated here.
        /// </summary>
        private static readonly Type[] Requirements = { typeof(Necromancer) };

        protected override Type[] Prerequisites => Requirements;

        protected override string GetTitle() => "Dread Necromancer";
        protected override string GetDescription() => "Your ghouls grow fiercer still. Requires Necromancer.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardInfoStat[] GetStats() => new[]
        {
            ClassStat.Show("Ghoul Health", $"+{SummonStats.DreadHealth}"),
            ClassStat.Show("Ghoul Damage", $"+{SummonStats.DreadDamage}")
        };
    }

    internal sealed class Lich : NecromancerCourtCard
    {
        /// <summary>
        /// Lich names both Necromancer and Dread Necromancer, while its description mentions only
        /// Dread Necromancer.
        /// </summary>
        private static readonly Type[] Requirements = { typeof(Necromancer), typeof(DreadNecromancer) };

        protected override Type[] Prerequisites => Requirements;

        protected override string GetTitle() => "Lich";
        /// <summary>
        /// The cap in this text is read from GhoulMinion.LichLimit, in the same way that
        /// Necromancer reads NecromancerLimit.
        /// </summary>
        protected override string GetDescription() => $"Each block also summons a wrath, and all your summons are stronger, up to {GhoulMinion.LichLimit} at once. Requires Dread Necromancer.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardInfoStat[] GetStats() => new[]
        {
            ClassStat.Show("Summon Health", $"+{SummonStats.LichHealth}"),
            ClassStat.Show("Summon Damage", $"+{SummonStats.LichDamage}")
        };
    }

    internal sealed class SoulRend : NecromancerCourtCard
    {
        private static readonly Type[] Requirements = { typeof(Lich) };

        protected override Type[] Prerequisites => Requirements;
        /// <summary>
        /// Soul Rend and Undying Flesh are the only cards in this file that set AllowMultiple to
        /// true. Both require only Lich.
        /// </summary>
        protected override bool AllowMultiple => true;

        protected override string GetTitle() => "Soul Rend";
        protected override string GetDescription() => "Your summons deal more damage for each copy. Requires Lich.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        /// <summary>
        /// The label shows the bonus of a single copy, SummonStats.SoulRendDamage.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Summon Damage", $"+{SummonStats.SoulRendDamage}") };
    }

    internal sealed class UndyingFlesh : NecromancerCourtCard
    {
        private static readonly Type[] Requirements = { typeof(Lich) };

        protected override Type[] Prerequisites => Requirements;
        protected override bool AllowMultiple => true;

        protected override string GetTitle() => "Undying Flesh";
        protected override string GetDescription() => "Your summons gain health for each copy. Requires Lich.";
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        /// <summary>
        /// As with Soul Rend, the label shows the bonus of a single copy, here
        /// SummonStats.UndyingFleshHealth.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Summon Health", $"+{SummonStats.UndyingFleshHealth}") };
    }
}
