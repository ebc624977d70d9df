/*
 * The frog cards: plain stat cards in the style of ArmsFrog and CorporalSalamander. SetupCard fills
 * the card's template stat components and GetStats shows the same numbers. Frog Merchant also
 * names the categories that random rewards leave out, and Poison Dart Frog carries the game's own
 * Toxic Cloud effect when it can be found.
 */
using System.Linq;
using CardChoiceSpawnUniqueCardPatch.CustomCategories;
using UnboundLib.Cards;
using UnityEngine;

namespace IxraVex.Cards
{
    /// <summary>
    /// Tiny Frog pairs a smaller body with faster movement. Like every frog card here, it changes
    /// only the stat template handed to SetupCard and adds no OnAddCard logic, so its whole effect
    /// is whatever the card framework applies from those fields.
    /// </summary>
    class TinyFrog : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            // The stat modifier fields hold multipliers, and GetStats writes each one as a
            // percentage change: 0.8 shows as -20% size and 1.1 as +10% speed. Changing a number
            // here means changing its label in GetStats by hand, because nothing ties the two
            // together.
            statModifiers.sizeMultiplier = 0.8f;
            statModifiers.movementSpeed = 1.1f;
        }

        /// <summary>
        /// UnboundLib's CustomCard uses the title as the card's cardName. Program's give command
        /// matches that name exactly, so "Tiny Frog" has to be typed with its space.
        /// </summary>
        protected override string GetTitle() => "Tiny Frog";
        protected override string GetDescription() => "A small frog is hard to hit.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Size", "-20%"), ClassStat.Show("Movement Speed", "+10%") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
        public override string GetModName() => "KM";
    }

    /// <summary>
    /// Tadpole has the largest plain speed bonus among the frog cards, 1.15 against the 1.1 of Tiny
    /// Frog and Frog, and gives up nothing for it.
    /// </summary>
    class Tadpole : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            statModifiers.movementSpeed = 1.15f;
        }

        protected override string GetTitle() => "Tadpole";
        protected override string GetDescription() => "Swims quickly out of trouble.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Movement Speed", "+15%") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
        public override string GetModName() => "KM";
    }

    /// <summary>
    /// Toad sets the same 1.3 health multiplier that Knight Toad uses. The two share the number
    /// only because the literal is repeated in both places.
    /// </summary>
    class Toad : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            statModifiers.health = 1.3f;
        }

        protected override string GetTitle() => "Toad";
        protected override string GetDescription() => "A thick-skinned toad.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Health", "+30%") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
        public override string GetModName() => "KM";
    }

    class KnightToad : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            statModifiers.health = 1.3f;
            // gun.damage is a multiplier as well, and 1.15 shows as +15%. Health and damage live
            // on different template objects, statModifiers and gun, and SetupCard receives them as
            // separate arguments.
            gun.damage = 1.15f;
        }

        protected override string GetTitle() => "Knight Toad";
        protected override string GetDescription() => "An armoured toad with a sword.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Health", "+30%"), ClassStat.Show("Damage", "+15%") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
        public override string GetModName() => "KM";
    }

    /// <summary>
    /// Frog shares the 1.1 speed multiplier with Tiny Frog, but in place of Tiny Frog's 0.8 size it
    /// has a 1.1 health multiplier.
    /// </summary>
    class Frog : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            statModifiers.health = 1.1f;
            statModifiers.movementSpeed = 1.1f;
        }

        protected override string GetTitle() => "Frog";
        protected override string GetDescription() => "Just a frog.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Health", "+10%"), ClassStat.Show("Movement Speed", "+10%") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
        public override string GetModName() => "KM";
    }

    /// <summary>
    /// Frog Mender is a single-stat health card at 1.4, between Toad's 1.3 and Tank Toad's 1.75.
    /// </summary>
    class FrogMender : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            statModifiers.health = 1.4f;
        }

        protected override string GetTitle() => "Frog Mender";
        protected override string GetDescription() => "A frog that patches you up.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Health", "+40%") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
        public override string GetModName() => "KM";
    }

    /// <summary>
    /// Tank Toad is the first of two frog cards with a drawback. Its movementSpeed is below 1, and
    /// 0.85 shows as -15%.
    /// </summary>
    class TankToad : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            statModifiers.health = 1.75f;
            statModifiers.movementSpeed = 0.85f;
        }

        protected override string GetTitle() => "Tank Toad";
        protected override string GetDescription() => "A heavy toad that takes a beating.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        /// <summary>
        /// The drawback stat is the one that gets false as the third argument to ClassStat.Show.
        /// Jester Toad does the same for its damage loss.
        /// </summary>
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Health", "+75%"), ClassStat.Show("Movement Speed", "-15%", false) };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
        public override string GetModName() => "KM";
    }

    /// <summary>
    /// Private Toad and Sergeant Newts form a rank pair with the same two stats: damage 1.1 and
    /// then 1.2, ammo +2 and then +3.
    /// </summary>
    class PrivateToad : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            gun.damage = 1.1f;
            // Ammo is a count, not a multiplier, so it is raised by adding to the template's value
            // instead of being overwritten. A template holding 0 ends at 2, which matches the +2
            // label.
            gun.ammo = gun.ammo + 2;
        }

        protected override string GetTitle() => "Private Toad";
        protected override string GetDescription() => "The lowest rank of the frog army.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Damage", "+10%"), ClassStat.Show("Ammo", "+2") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
        public override string GetModName() => "KM";
    }

    class Sergeantnewts : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            gun.damage = 1.2f;
            gun.ammo = gun.ammo + 3;
        }

        protected override string GetTitle() => "Sergeant Newts";
        protected override string GetDescription() => "A newt who outranks the corporal.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Damage", "+20%"), ClassStat.Show("Ammo", "+3") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
        public override string GetModName() => "KM";
    }

    /// <summary>
    /// Jester Toad trades damage for bullet speed: projectileSpeed 1.3 shows as +30% and damage 0.9
    /// shows as -10%.
    /// </summary>
    class JesterToad : CustomCard
    {
        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            gun.projectileSpeed = 1.3f;
            gun.damage = 0.9f;
        }

        protected override string GetTitle() => "Jester Toad";
        protected override string GetDescription() => "Juggles fast bullets that sting less.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Uncommon;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Bullet Speed", "+30%"), ClassStat.Show("Damage", "-10%", false) };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
        public override string GetModName() => "KM";
    }

    /// <summary>
    /// The category array is built by a static field initializer. CustomCardCategories.instance
    /// must therefore be set before FrogMerchant's statics initialize, at the latest when the field
    /// is first read, or the initializer throws. The card's own effect is only +3 ammo.
    /// </summary>
    class FrogMerchant : CustomCard
    {
        /// <summary>
        /// Cards in these categories are never handed out as random rewards.
        /// </summary>
        public static CardCategory[] noLotteryCategories =
        {
            CustomCardCategories.instance.CardCategory("CardManipulation"),
            CustomCardCategories.instance.CardCategory("NoRandom")
        };

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            gun.ammo = gun.ammo + 3;
        }

        protected override string GetTitle() => "Frog Merchant";
        protected override string GetDescription() => "Sells you a few extra rounds.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Common;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Ammo", "+3") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
        public override string GetModName() => "KM";
    }

    /// <summary>
    /// Poison Dart Frog borrows the game's own Toxic Cloud spawn list instead of building one, so
    /// its effect is whatever the vanilla card carries.
    /// </summary>
    class PoisonDartFrog : CustomCard
    {
        /// <summary>
        /// The effect the game's own Toxic Cloud card gives its bullets.
        /// </summary>
        private static ObjectsToSpawn[] toxicCloud;

        /// <summary>
        /// True when the game's Toxic Cloud card is found and carries its effect.
        /// </summary>
        internal static bool TryLoadToxicCloud()
        {
            // When CardChoice.instance is missing, the ?. chain yields null. Null entries in the
            // card list are skipped, and the first card titled exactly "Toxic Cloud" wins.
            CardInfo vanilla = CardChoice.instance?.cards.FirstOrDefault(card => card != null && card.cardName == "Toxic Cloud");
            // A card without a Gun, or a Gun without objectsToSpawn, leaves the field null, and
            // the next line reports that as false. An empty array is stored but is also reported
            // as false.
            toxicCloud = vanilla?.GetComponent<Gun>()?.objectsToSpawn;
            return toxicCloud != null && toxicCloud.Length > 0;
        }

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            // SetupCard stores the vanilla card's array reference itself, not a copy, and reads
            // the field at the moment it runs. TryLoadToxicCloud must therefore have succeeded
            // before the card is set up, or the card does not carry the effect.
            gun.objectsToSpawn = toxicCloud;
        }

        protected override string GetTitle() => "Poison Dart Frog";
        protected override string GetDescription() => "Your bullets leave a toxic cloud where they hit.";
        protected override GameObject GetCardArt() => null;
        protected override CardInfo.Rarity GetRarity() => CardInfo.Rarity.Rare;
        protected override CardInfoStat[] GetStats() => new[] { ClassStat.Show("Toxic Cloud", "On hit") };
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.PoisonGreen;
        public override string GetModName() => "KM";
    }
}
