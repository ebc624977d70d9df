/*
 * Base of the class cards. A class card names the card types a player must already hold before it
 * is offered or granted, and is held once unless it allows copies. The static helpers answer which
 * class cards a player holds, for the grant checks and the combat and summon effects.
 */
using System;
using System.Linq;
using UnityEngine;
using UnboundLib.Cards;

namespace IxraVex.Cards
{
    internal abstract class RoyalClassCard : CustomCard
    {
        /// <summary>
        /// Card types the player must hold first. Starters need none.
        /// </summary>
        protected virtual Type[] Prerequisites => Type.EmptyTypes;

        /// <summary>
        /// Cards whose bonus counts per copy allow more than one.
        /// </summary>
        protected virtual bool AllowMultiple => false;

        public override void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block)
        {
            cardInfo.allowMultiple = AllowMultiple;
        }

        protected override GameObject GetCardArt() => null;
        protected override CardInfoStat[] GetStats() => Array.Empty<CardInfoStat>();
        protected override CardThemeColor.CardThemeColorType GetTheme() => CardThemeColor.CardThemeColorType.TechWhite;
        public override string GetModName() => "KM";

        internal static bool IsClassCard(CardInfo card) => card != null && card.GetComponent<RoyalClassCard>() != null;

        /// <summary>
        /// A class card needs every prerequisite held and, unless it allows copies, not to be held
        /// already. Any other card is allowed.
        /// </summary>
        internal static bool CanReceive(Player player, CardInfo card)
        {
            RoyalClassCard classCard = card != null ? card.GetComponent<RoyalClassCard>() : null;
            if (classCard == null) return true;
            if (player == null) return false;
            if (!card.allowMultiple && Count(player, classCard.GetType()) > 0) return false;
            return classCard.Prerequisites.All(type => Count(player, type) > 0);
        }

        internal static bool Has<T>(Player player) where T : RoyalClassCard => Count<T>(player) > 0;

        internal static int Count<T>(Player player) where T : RoyalClassCard => Count(player, typeof(T));

        private static int Count(Player player, Type type) =>
            player?.data?.currentCards?.Count(card => card != null && card.GetComponent(type) != null) ?? 0;
    }
}
