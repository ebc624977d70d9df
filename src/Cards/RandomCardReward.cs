/*
 * Draws one random card for a reward from the registered cards that the player may take and that
 * meet the caller's condition.
 */
using System;
using System.Linq;
using UnboundLib.Utils;

namespace IxraVex.Cards
{
    internal static class RandomCardReward
    {
        /// <summary>
        /// Null when no registered card passes both checks.
        /// </summary>
        internal static CardInfo Draw(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats,
            Func<CardInfo, Player, Gun, GunAmmo, CharacterData, HealthHandler, Gravity, Block, CharacterStatModifiers, bool> condition)
        {
            CardInfo[] pool = CardManager.cards.Values.Where(card => card.enabled && card.cardInfo != null).Select(card => card.cardInfo)
                .Where(card => ModdingUtils.Utils.Cards.instance.PlayerIsAllowedCard(player, card) &&
                    condition(card, player, gun, gunAmmo, data, health, gravity, block, characterStats))
                .ToArray();
            return pool.Length == 0 ? null : pool[UnityEngine.Random.Range(0, pool.Length)];
        }
    }
}
