/*
 * Guards each route by which a card reaches a player: local picks, networked picks, direct
 * ModdingUtils grants and their networked form. Each route runs CanGrant, which applies the
 * Imperial Guard, treasure, Emperor's Blessing and per-kind blessing rules, then the class-card
 * check. The pick filters shrink the recipient list, and the grant prefixes return false to cancel
 * a grant. treasuryRecipient is a temporary exemption, set only around the two treasury methods.
 */
using HarmonyLib;
using IxraVex.MonoBehaviors;
using Photon.Pun;
using System;
using System.Linq;
using ModdingUtils.Utils;
using UnboundLib;

namespace IxraVex.Cards
{
    /// <summary>
    /// Keeps restricted cards (blessings, class cards, the Imperial Guard and
    /// treasures) away from players who may not hold them, on local picks,
    /// network picks and direct grants. An Imperial Guard player only takes
    /// the Royal Guard card, and the Emperor's Blessing only goes to the
    /// treasury recipient or a reassignment of an already claimed blessing.
    /// </summary>
    internal static class CardGrantPatches
    {
        /// <summary>
        /// Bound once in Install to PlayerManager lookup methods; the manager is passed as the
        /// first argument.
        /// </summary>
        private static Func<PlayerManager, int, Player> getPlayerWithActorId;
        private static Func<PlayerManager, int, Player> getPlayerWithId;
        private static Action<string, int, bool, string, float, float, bool> assignNetworkCard;
        /// <summary>
        /// Null except while a treasury method runs. Each such method saves the old value and
        /// restores it in finally, so nested calls and exceptions leave it as it was.
        /// </summary>
        private static Player treasuryRecipient;

        internal static void Install(Harmony harmony)
        {
            getPlayerWithActorId = AccessTools.MethodDelegate<Func<PlayerManager, int, Player>>(
                AccessTools.DeclaredMethod(typeof(PlayerManager), "GetPlayerWithActorID", new[] { typeof(int) }));
            getPlayerWithId = AccessTools.MethodDelegate<Func<PlayerManager, int, Player>>(
                AccessTools.DeclaredMethod(typeof(PlayerManager), "GetPlayerWithID", new[] { typeof(int) }));

            harmony.Patch(original: AccessTools.DeclaredMethod(typeof(ApplyCardStats), "OFFLINE_Pick", new[] { typeof(Player[]) }),
                prefix: new HarmonyMethod(typeof(CardGrantPatches), nameof(FilterLocalPick)));
            harmony.Patch(original: AccessTools.DeclaredMethod(typeof(ApplyCardStats), "RPCA_Pick", new[] { typeof(int[]) }),
                prefix: new HarmonyMethod(typeof(CardGrantPatches), nameof(FilterNetworkPick)));
            harmony.Patch(original: AccessTools.DeclaredMethod(typeof(ModdingUtils.Utils.Cards), "AddCardToPlayer",
                    new[] { typeof(Player), typeof(CardInfo), typeof(bool), typeof(string), typeof(float), typeof(float), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(CardGrantPatches), nameof(CheckCardGrant)));
            // This MethodInfo is both the patch target and the source of assignNetworkCard, so
            // grants made through that delegate still pass CheckNetworkCardGrant.
            var networkGrant = AccessTools.DeclaredMethod(typeof(ModdingUtils.Utils.Cards), "RPCA_AssignCard",
                new[] { typeof(string), typeof(int), typeof(bool), typeof(string), typeof(float), typeof(float), typeof(bool) });
            harmony.Patch(original: networkGrant,
                prefix: new HarmonyMethod(typeof(CardGrantPatches), nameof(CheckNetworkCardGrant)));
            assignNetworkCard = AccessTools.MethodDelegate<Action<string, int, bool, string, float, float, bool>>(networkGrant);
        }

        internal static bool CanReceiveTreasuryBlessing(Player player, CardInfo card)
        {
            Player previous = treasuryRecipient;
            treasuryRecipient = player;
            try
            {
                // PlayerIsAllowedCard runs while the player counts as the treasury recipient, so
                // any grant check it reaches sees the exemption.
                return ModdingUtils.Utils.Cards.instance.PlayerIsAllowedCard(player, card);
            }
            finally
            {
                treasuryRecipient = previous;
            }
        }

        internal static void GrantTreasuryBlessing(Player player, CardInfo card)
        {
            Player previous = treasuryRecipient;
            treasuryRecipient = player;
            try
            {
                // Offline, the grant goes through AddCardToPlayer; online, the networked method is
                // called with the player ID. Either way this class's prefixes run with the
                // exemption still set.
                if (PhotonNetwork.OfflineMode)
                {
                    ModdingUtils.Utils.Cards.instance.AddCardToPlayer(player, card, false, "", 0f, 0f, true);
                }
                else
                {
                    assignNetworkCard(card.name, player.playerID, false, "", 0f, 0f, true);
                }
            }
            finally
            {
                treasuryRecipient = previous;
            }
        }

        private static CardInfo GetCard(ApplyCardStats stats)
        {
            CardInfo card = stats.GetComponent<CardInfo>();
            // The checks use the source card when one is set, so a copied card is judged like the
            // card it came from.
            return card != null && card.sourceCard != null ? card.sourceCard : card;
        }

        private static bool IsRestricted(CardInfo card)
        {
            return BlessingCard.IsBlessing(card) || RoyalClassCard.IsClassCard(card)
                || ImperialGuard.IsGuard(card) || EmperorTreasure.IsTreasure(card);
        }

        internal static bool CanReceive(Player player, CardInfo card)
        {
            return CanGrant(player, card, false);
        }

        private static bool CanGrant(Player player, CardInfo card, bool reassign)
        {
            if (player != null && ImperialGuardEffect.IsImperialGuard(player))
            {
                // An Imperial Guard player only takes the Royal Guard card, and
                // only while holding no cards.
                return card != null && card.GetComponent<RoyalGuard>() != null && player.data.currentCards.Count == 0;
            }
            if (ImperialGuard.IsGuard(card))
            {
                return player != null && ImperialGuard.CanReceive(player);
            }
            if (EmperorTreasure.IsTreasure(card))
            {
                return player != null && EmperorTreasure.CanReceive(player, reassign);
            }
            // Refused unless the player is the current treasury recipient, or the call is a
            // reassignment to a player who has already claimed a treasury blessing. For example,
            // reassign false with no exemption returns false, while reassign true with a prior
            // claim falls through to the blessing check.
            if (EmperorsBlessing.IsEmperorsBlessing(card) && treasuryRecipient != player
                    && (!reassign || player == null || !DraftRewardChoice.HasClaimedTreasuryBlessing(player)))
            {
                return false;
            }
            // Blessings use the per-kind rule; every other card, restricted or not, is left to
            // RoyalClassCard.CanReceive.
            return BlessingCard.IsBlessing(card) ? BlessingCard.CanReceiveBlessing(player, card)
                : RoyalClassCard.CanReceive(player, card);
        }

        private static void FilterLocalPick(ApplyCardStats __instance, ref Player[] players)
        {
            CardInfo card = GetCard(__instance);
            // A guard among the recipients forces filtering even for an unrestricted card, because
            // a guard may only take Royal Guard.
            bool guard = players.Any(player => player != null && ImperialGuardEffect.IsImperialGuard(player));
            if (!IsRestricted(card) && !guard)
            {
                return;
            }
            // Duplicates are removed: [A, A, Guard] for an ordinary card becomes [A], since the
            // guard fails CanReceive and A appears only once.
            players = players.Where(player => CanReceive(player, card)).Distinct().ToArray();
        }

        private static void FilterNetworkPick(ApplyCardStats __instance, ref int[] actorIDs)
        {
            CardInfo card = GetCard(__instance);
            // As in the local filter, a guard among the recipients forces filtering.
            bool guard = actorIDs.Select(actorId => getPlayerWithActorId(PlayerManager.instance, actorId))
                .Any(player => player != null && ImperialGuardEffect.IsImperialGuard(player));
            if (!IsRestricted(card) && !guard)
            {
                return;
            }
            // An actor ID that finds no player is judged as a null player.
            actorIDs = actorIDs.Distinct()
                .Where(actorId => CanReceive(getPlayerWithActorId(PlayerManager.instance, actorId), card)).ToArray();
        }

        /// <summary>
        /// Harmony binds these parameters by name. Returning false skips AddCardToPlayer, so the
        /// card is never added.
        /// </summary>
        private static bool CheckCardGrant(Player player, CardInfo card, bool reassign)
        {
            return CanGrant(player, card, reassign);
        }

        private static bool CheckNetworkCardGrant(string cardObjectName, int playerID, bool reassign)
        {
            // Turns the object name back into a card and checks the player found by ID, the same
            // way as a direct grant.
            CardInfo card = ModdingUtils.Utils.Cards.instance.GetCardWithObjectName(cardObjectName);
            return CanGrant(getPlayerWithId(PlayerManager.instance, playerID), card, reassign);
        }
    }
}
