/*
 * Gives each owner holding a guard card one AI minion as a guard, tracks it by view id on every
 * client and marks it with ImperialGuardBot. Game-mode hooks drive the lifecycle: at each point
 * start, owners are walked in player-id order, guards are recruited or disbanded, and their minion
 * records are restored. At each battle start, the master client or an offline game gives each
 * guard the guard card if it holds no cards. The spawning client shares the guard's view id with
 * the others by RPC. A Harmony transpiler also clamps the size multiplier read in
 * ConfigureMassAndSize to at least 0.35.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using IxraVex.Cards;
using Photon.Pun;
using UnboundLib.GameModes;
using UnityEngine;

namespace IxraVex.MonoBehaviors
{
    /// <summary>
    /// Sits on an owner's view and spawns, tracks and equips the guard bot that the owner's guard card grants.
    /// </summary>
    internal sealed class ImperialGuardEffect : MonoBehaviour
    {
        /// <summary>
        /// Both delegates are bound by reflection in InstallHooks and stay null until it runs.
        /// </summary>
        private static Func<int> nextMinionId;

        /// <summary>
        /// The parameter list must match SpawnAI exactly, or MethodDelegate cannot bind it.
        /// </summary>
        private delegate Player SpawnMinion(
            int id, int ownerId, int teamId, int actorId, bool activeNow,
            ModdingUtils.AIMinion.AIMinionHandler.AISkill skill,
            ModdingUtils.AIMinion.AIMinionHandler.AIAggression aggression,
            ModdingUtils.AIMinion.AIMinionHandler.AI controller,
            ModdingUtils.AIMinion.AIMinionHandler.SpawnLocation location,
            float? maxHealth);
        private static SpawnMinion spawnMinion;

        /// <summary>
        /// Card granted to the guard. While it is null, no guard is spawned or equipped.
        /// </summary>
        internal static CardInfo RoyalGuardCard { private get; set; }

        private Player owner, guard;
        private PhotonView view;
        /// <summary>
        /// View id of the guard, shared by RPC. A value of 0 means no guard is known.
        /// </summary>
        private int guardViewId;

        private bool OwnsGuard => owner != null && owner.data.currentCards?.Any(
            ImperialGuard.IsGuard) == true;

        /// <summary>
        /// Only the client controlling the owner's view, or an offline game, spawns the guard.
        /// </summary>
        private bool OwnsView => PhotonNetwork.OfflineMode || view.IsMine;
        private static bool CanGrantCards => PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient;

        internal static void InstallHooks()
        {
            nextMinionId = AccessTools.MethodDelegate<Func<int>>(AccessTools.DeclaredMethod(
                typeof(ModdingUtils.AIMinion.AIMinionHandler), "GetNextMinionID"));
            spawnMinion = AccessTools.MethodDelegate<SpawnMinion>(AccessTools.DeclaredMethod(
                typeof(ModdingUtils.AIMinion.AIMinionHandler), "SpawnAI"));

            // Guards are prepared at each point start and given their card at each battle start.
            GameModeManager.AddHook(GameModeHooks.HookPointStart, PrepareGuards);
            GameModeManager.AddHook(GameModeHooks.HookBattleStart, EquipGuards);
        }

        internal static bool IsMinion(Player player) =>
            player.data != null && ModdingUtils.AIMinion.Extensions.CharacterDataExtension
                .GetAdditionalData(player.data).isAIMinion;

        internal static bool IsImperialGuard(Player player) => player.GetComponent<ImperialGuardBot>() != null;

        internal static ImperialGuardEffect Find(Player player) =>
            player.data.view == null ? null :
            player.data.view.GetComponent<ImperialGuardEffect>();

        /// <summary>
        /// Minions never get an effect, and an existing effect is reused. Refreshing the RPC cache
        /// lets the newly added component receive KM_TrackImperialGuard.
        /// </summary>
        internal static ImperialGuardEffect Attach(Player player)
        {
            var networkView = player.data.view;
            if (networkView == null || IsMinion(player)) return null;

            var effect = Find(player);
            if (effect == null)
            {
                effect = networkView.gameObject.AddComponent<ImperialGuardEffect>();
                effect.owner = player;
                effect.view = networkView;
                networkView.RefreshRpcMonoBehaviourCache();
            }
            return effect;
        }

        private static IEnumerator PrepareGuards(IGameModeHandler mode)
        {
            // Wait two frames before checking the owners.
            yield return null; yield return null;
            // Nothing is done outside a room or before the player manager exists.
            if (!PhotonNetwork.InRoom || PlayerManager.instance == null) yield break;

            // Sorting by player id gives the walk over owners a stable order.
            Player[] owners = PlayerManager.instance.players.Where(
                player => player != null && !IsMinion(player)).OrderBy(
                    player => player.playerID).ToArray();
            foreach (Player owner in owners)
            {
                // Stops if the game mode changed or the room was left during an earlier wait.
                if (GameModeManager.CurrentHandler != mode || !PhotonNetwork.InRoom) yield break;
                ImperialGuardEffect effect = Find(owner);
                // Owners who no longer hold the card lose their guard.
                if (owner.data.currentCards?.Any(ImperialGuard.IsGuard) != true)
                {
                    effect?.Disband(); continue;
                }
                if (effect == null) effect = Attach(owner);
                if (effect == null) continue;

                effect.Recruit();
                // Wait up to three seconds for the spawned guard to be found.
                float deadline = Time.unscaledTime + 3f;
                while (effect.guard == null && effect.OwnsGuard &&
                    GameModeManager.CurrentHandler == mode && Time.unscaledTime < deadline)
                {
                    effect.ResolveGuard(); yield return null;
                }
                // Runs after the wait even when no guard was found. RestoreRoster then does
                // nothing.
                effect.RestoreRoster();
            }
        }

        /// <summary>
        /// Spawns only when no guard or view id is known, this client controls the owner's view,
        /// and the card is set.
        /// </summary>
        private void Recruit()
        {
            ResolveGuard();
            // A guard disbanded at an earlier point start comes back into play.
            if (guard != null && !PlayerManager.instance.players.Contains(guard))
            {
                guard.gameObject.SetActive(true); guard.data.isPlaying = true; PlayerManager.instance.players.Add(guard);
            }
            // Forget a guard view that no longer exists.
            if (guard == null && guardViewId != 0 && PhotonView.Find(guardViewId) == null && OwnsView)
                guardViewId = 0;
            if (guard != null || guardViewId != 0 || !OwnsView || RoyalGuardCard == null) return;

            bool sandbox = ModdingUtils.AIMinion.AIMinionHandler.sandbox;
            Player spawned = spawnMinion(nextMinionId(), owner.playerID, owner.teamID, view.ControllerActorNr, sandbox,
                ModdingUtils.AIMinion.AIMinionHandler.AISkill.Expert,
                ModdingUtils.AIMinion.AIMinionHandler.AIAggression.None,
                ModdingUtils.AIMinion.AIMinionHandler.AI.None,
                ModdingUtils.AIMinion.AIMinionHandler.SpawnLocation.Center,
                null);

            // The id is stored before resolving, so ResolveGuard can find the new minion through
            // PhotonView.Find.
            guardViewId = spawned.data.view.ViewID;
            ResolveGuard();
            // Other clients learn the id by RPC. Offline, there are no other clients.
            if (!PhotonNetwork.OfflineMode)
                view.RPC(nameof(KM_TrackImperialGuard), RpcTarget.Others, guardViewId);
            if (sandbox)
            {
                // In the sandbox, place the guard beside the owner on the open side and activate it at once.
                float side = Physics2D.Linecast(owner.transform.position,
                    owner.transform.position + new Vector3(1.5f, 0.5f),
                    CourtMatch.TerrainMask).collider == null ? 1.5f : -1.5f;
                spawned.transform.position = owner.transform.position +
                    new Vector3(side, 0.5f);
                // Traverse sets playerVel's "simulated" field by reflection.
                spawned.data.isPlaying = true; Traverse.Create(spawned.data.playerVel)
                    .Field("simulated").SetValue(true);
                Equip();
            }
        }

        [PunRPC]
        private void KM_TrackImperialGuard(int botViewId, PhotonMessageInfo info)
        {
            // Accepts the id only from the actor that controls the owner's view, which is the one
            // that spawns the guard in Recruit.
            if (info.Sender != null && info.Sender.ActorNumber == view.ControllerActorNr)
            { guardViewId = botViewId; ResolveGuard(); Equip(); }
        }

        /// <summary>
        /// Called repeatedly while waiting, because the guard's view may not exist on this client
        /// yet. On success, it adds ImperialGuardBot if the player lacks it.
        /// </summary>
        private void ResolveGuard()
        {
            if (guard != null || guardViewId == 0) return;
            var guardView = PhotonView.Find(guardViewId);
            var data = guardView != null ? guardView.GetComponent<CharacterData>() : null;
            // Only accept a minion of this owner on the owner's team.
            if (data == null || data.player == null ||
                !ModdingUtils.AIMinion.Extensions.CharacterDataExtension.GetAdditionalData(data).isAIMinion ||
                ModdingUtils.AIMinion.Extensions.CharacterDataExtension.GetAdditionalData(data).spawner != owner ||
                data.player.teamID != owner.teamID ||
                !ModdingUtils.AIMinion.Extensions.CharacterDataExtension.GetAdditionalData(owner.data).minions.Contains(data.player))
                return;

            guard = data.player;
            if (!IsImperialGuard(guard)) guard.gameObject.AddComponent<ImperialGuardBot>();
        }

        /// <summary>
        /// Re-adds the guard to the owner's minion list and marks it again as this owner's minion.
        /// The guard is enabled only while the owner holds a guard card.
        /// </summary>
        private void RestoreRoster()
        {
            if (guard == null) return;
            var minions = ModdingUtils.AIMinion.Extensions.CharacterDataExtension.GetAdditionalData(
                owner.data).minions;
            if (!minions.Contains(guard)) minions.Add(guard);
            var data = ModdingUtils.AIMinion.Extensions.CharacterDataExtension.GetAdditionalData(guard.data);
            data.isAIMinion = true; data.spawner = owner; data.isEnabled = OwnsGuard;
        }

        /// <summary>
        /// Deactivates the guard and removes it from the player list. The guard and guardViewId
        /// fields are kept, so Recruit spawns no new guard while guard is set and brings this one
        /// back instead.
        /// </summary>
        internal void Disband()
        {
            if (guard != null)
            {
                // Disable the guard and take it out of play.
                RestoreRoster();
                var data = ModdingUtils.AIMinion.Extensions.CharacterDataExtension.GetAdditionalData(guard.data);
                data.isEnabled = false;
                RoyalGuardShield.Remove(guard); guard.data.isPlaying = false;
                guard.gameObject.SetActive(false); PlayerManager.instance?.players.Remove(guard);
            }
        }

        /// <summary>
        /// Only the master client or an offline game grants cards. The loop runs over a copy of the
        /// player list.
        /// </summary>
        private static IEnumerator EquipGuards(IGameModeHandler _)
        {
            if (CanGrantCards && PlayerManager.instance != null)
                foreach (Player player in PlayerManager.instance.players.ToArray())
                    if (player != null) Find(player)?.Equip();
            yield break;
        }

        /// <summary>
        /// The card goes only to an active guard that is still listed and holds no cards, so
        /// repeated calls add it at most once.
        /// </summary>
        private void Equip()
        {
            if (CanGrantCards && RoyalGuardCard != null && guard != null &&
                guard.gameObject.activeInHierarchy && PlayerManager.instance.players.Contains(guard) &&
                guard.data.currentCards.Count == 0)
                ModdingUtils.Utils.Cards.instance.AddCardToPlayer(guard, RoyalGuardCard, false, "", 0f, 0f, false);
        }

        /// <summary>
        /// In the sandbox, recruiting and roster restore run every frame while the owner plays and
        /// holds the card. For example, a card added mid-sandbox gets its guard on the next frame.
        /// </summary>
        private void Update()
        {
            if (ModdingUtils.AIMinion.AIMinionHandler.sandbox && PhotonNetwork.InRoom &&
                CourtMatch.IsPlaying(owner) && OwnsGuard)
            {
                Recruit(); RestoreRoster();
            }
        }
    }

    /// <summary>
    /// Keeps the applied size multiplier from going below a minimum.
    /// </summary>
    internal static class PlayerSizePatch
    {
        /// <summary>
        /// Lowest size multiplier that ConfigureMassAndSize applies after patching.
        /// </summary>
        internal const float MinimumMultiplier = 0.35f;

        internal static void Install(HarmonyLib.Harmony harmony) =>
            harmony.Patch(original: AccessTools.DeclaredMethod(typeof(CharacterStatModifiers),
                    "ConfigureMassAndSize"),
                transpiler: new HarmonyMethod(typeof(PlayerSizePatch),
                    nameof(ClampAppliedMultiplier)));

        /// <summary>
        /// After each load of the sizeMultiplier field value, inserts a call to LimitSize, which
        /// replaces the loaded value on the stack. For example, 0.2 becomes 0.35, while 1.5 stays
        /// 1.5.
        /// </summary>
        private static IEnumerable<HarmonyLib.CodeInstruction> ClampAppliedMultiplier(
            IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            var multiplier = AccessTools.Field(typeof(CharacterStatModifiers), nameof(CharacterStatModifiers.sizeMultiplier));
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.LoadsField(multiplier, false))
                    yield return HarmonyLib.CodeInstruction.Call(typeof(PlayerSizePatch), nameof(LimitSize));
            }
        }

        private static float LimitSize(float multiplier) =>
            Mathf.Max(MinimumMultiplier, multiplier);
    }
}
