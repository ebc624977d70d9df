/*
 * Keeps per-player Clone state on the player's PhotonView object: the object name of the card
 * chosen for copying and a generation counter that makes stale offers and RPCs ignorable. Static
 * game-mode hooks, installed once, offer a choice after picks and at point start, grant one more
 * copy at round end, and clear the choice at match start and end or when a Clone card is removed.
 * The local player chooses in a ClonePicker drawn from OnGUI. Non-host clients send the choice to
 * the master client, which checks it against GetOptions, records it, broadcasts a confirmation and
 * grants the first copy. A single static slot keeps only one picker open, and timeouts and bots
 * fall back to the highest-rarity option.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CardChoiceSpawnUniqueCardPatch.CustomCategories;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using IxraVex.Cards;
using IxraVex.UI;
using ModdingUtils.Utils;
using UnityEngine;

namespace IxraVex.MonoBehaviors;

/// <summary>
/// Clone copies one card the player already owns. It holds only the choice;
/// ModdingUtils adds the copied card to the player.
/// </summary>
internal sealed class CloneEffect : MonoBehaviour
{
    /// <summary>
    /// Measured in unscaled time, so changes to the time scale do not stretch the window.
    /// </summary>
    private const float ChoiceSeconds = 120f;
    /// <summary>
    /// After the host's default pick on timeout, other clients keep waiting this long for its
    /// confirmation.
    /// </summary>
    private const float ReplyGraceSeconds = 2f;
    private static readonly CardCategory CurseCategory =
        CustomCardCategories.instance.CardCategory("Curse");
    /// <summary>
    /// Matched ordinally by display name; IsLeanAndMeanPrompt also checks the source mod name, so
    /// same-named cards from other mods stay copyable.
    /// </summary>
    private static readonly HashSet<string> LeanAndMeanPrompts =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "Clone",
            "Duplicate",
            "Thief",
            "Sandbag Simulator",
            "Jar of Dirt",
            "Return to Sender",
        };
    /// <summary>
    /// Finds a bot manager by type name through reflection, so no compile-time reference is needed;
    /// if the type or its properties are absent, Contains returns false.
    /// </summary>
    private static class BotPlayers
    {
        private static readonly Type ManagerType = AccessTools.TypeByName("RoundsWithBots.Handlers.BotsManager");
        private static readonly PropertyInfo Instance = ManagerType?.GetProperty("Instance");
        private static readonly PropertyInfo BotList = ManagerType?.GetProperty("BotList");

        internal static bool Contains(Player candidate)
        {
            MonoBehaviour manager = Instance?.GetValue(null) as MonoBehaviour;
            return manager != null && BotList?.GetValue(manager) is IEnumerable<Player> bots && bots.Contains(candidate);
        }
    }
    private static bool HasAuthority => PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient;
    private bool IsLocal => PhotonNetwork.OfflineMode || view.IsMine;
    /// <summary>
    /// The one instance, among all players, whose picker is open; other offers return early while
    /// it is set.
    /// </summary>
    private static CloneEffect activeOffer;
    private static bool hooksInstalled;
    private Player player;
    private PhotonView view;
    private bool OwnsClone => PlayerOwnsClone(player);
    private bool NeedsChoice => copiedCardName == null && OwnsClone;
    private bool HasRoundReward => copiedCardName != null && OwnsClone;
    private string copiedCardName;
    /// <summary>
    /// Incremented by every ForgetChoice; offers, choose and confirm RPCs carry the generation they
    /// began with and are ignored once it has changed.
    /// </summary>
    private int generation;
    private float nextSandboxCheck;
    private ClonePicker picker;
    private float deadline;
    private bool submitted;

    internal static void InstallHooks()
    {
        // Attach calls this for every player, so the guard keeps each hook registered only once.
        if (hooksInstalled)
        {
            return;
        }

        ModdingUtils.Utils.Cards.instance.AddOnRemoveCallback(CardRemoved);
        GameModeManager.AddHook(GameModeHooks.HookGameStart, ResetMatch);
        GameModeManager.AddHook(GameModeHooks.HookGameEnd, ResetMatch);
        // Registered last so other handlers for the same transition run first.
        GameModeManager.AddHook(GameModeHooks.HookPickEnd, OfferAfterDraft, HookPriority.Last);
        GameModeManager.AddHook(GameModeHooks.HookPointStart, OfferAfterDraft, HookPriority.Last);
        GameModeManager.AddHook(GameModeHooks.HookRoundEnd, OnRoundEnd, HookPriority.Last);
        hooksInstalled = true;
    }

    internal static CloneEffect Attach(Player player)
    {
        PhotonView view = player.data.view;
        if (view == null)
        {
            return null;
        }

        InstallHooks();

        CloneEffect effect = view.GetComponent<CloneEffect>();
        if (effect == null)
        {
            effect = view.gameObject.AddComponent<CloneEffect>();
            effect.player = player;
            effect.view = view;
            // PUN caches a view's RPC targets, so the cache is refreshed after adding the
            // component for its KM_ methods to receive calls.
            view.RefreshRpcMonoBehaviourCache();
        }

        return effect;
    }

    private static CloneEffect Find(Player player)
    {
        PhotonView view = player.data.view;
        return view == null ? null : view.GetComponent<CloneEffect>();
    }

    private static Player[] Players()
    {
        // Sorted by playerID so every client walks the players in the same order.
        return PlayerManager.instance == null
            ? Array.Empty<Player>()
            : PlayerManager.instance.players.Where(player => player != null).OrderBy(player => player.playerID).ToArray();
    }

    private static bool PlayerOwnsClone(Player player)
    {
        return player != null && player.data != null && player.data.currentCards != null &&
            player.data.currentCards.Any(CloneCard.IsClone);
    }

    private static IEnumerator ResetMatch(IGameModeHandler _)
    {
        foreach (Player player in Players())
        {
            Find(player)?.ForgetChoice();
        }

        yield break;
    }

    private static void CardRemoved(Player player, CardInfo card, int index)
    {
        // Only the host reacts to removal; clients reset through KM_ResetClone.
        if (!HasAuthority || !CloneCard.IsClone(card))
        {
            return;
        }

        CloneEffect effect = Find(player);
        if (effect != null)
        {
            if (!PhotonNetwork.OfflineMode)
            {
                // Sends the generation before ForgetChoice increments it, so clients at the same
                // generation reset too.
                effect.view.RPC(nameof(KM_ResetClone), RpcTarget.Others, effect.generation);
            }

            effect.ForgetChoice();
        }
    }

    [PunRPC]
    private void KM_ResetClone(int previousGeneration, PhotonMessageInfo info)
    {
        // Requires the master client as sender and a matching generation, so a late or repeated
        // reset cannot bump the generation twice.
        if (info.Sender != null && info.Sender.IsMasterClient && previousGeneration == generation)
        {
            ForgetChoice();
        }
    }

    private void ForgetChoice()
    {
        copiedCardName = null;
        generation++;
    }

    private static IEnumerator OfferAfterDraft(IGameModeHandler mode)
    {
        // Clone's own card effect has finished. Give the game's pick-state patches a
        // frame to publish IsPicking without waiting for MapManager to complete.
        yield return null;
        yield return null;
        // Skips if a picker is already open, the mode changed during the wait, or a card pick is
        // in progress.
        if (activeOffer != null || GameModeManager.CurrentHandler != mode ||
            (CardChoice.instance != null && CardChoice.instance.IsPicking))
        {
            yield break;
        }

        foreach (Player candidate in Players())
        {
            if (GameModeManager.CurrentHandler != mode)
            {
                yield break;
            }

            if (!PlayerOwnsClone(candidate))
            {
                continue;
            }

            CloneEffect effect = Attach(candidate);
            if (effect == null || !effect.NeedsChoice)
            {
                continue;
            }

            CardInfo[] options = effect.GetOptions();
            if (options.Length > 0)
            {
                // Each offer is awaited before the next player, so pickers are shown one after
                // another.
                yield return effect.Offer(options);
            }
        }
    }

    private static IEnumerator OnRoundEnd(IGameModeHandler _)
    {
        if (!HasAuthority)
        {
            yield break;
        }

        // Rewards are collected before the frame wait; the loop below checks ownership and the
        // choice again.
        CloneEffect[] rewards = Players()
            .Select(Find)
            .Where(effect => effect != null && effect.HasRoundReward)
            .ToArray();
        if (rewards.Length == 0)
        {
            yield break;
        }

        // Let GM_ArmsRace.ChangeCards apply its 100ms token-card removal before
        // Clone adds the copied token. Otherwise one ownership check can remove
        // the reward it just granted in the same frame.
        yield return null;
        foreach (CloneEffect effect in rewards)
        {
            // The player may have lost Clone, or been reset, during the frame wait.
            if (effect != null && effect.OwnsClone && effect.copiedCardName != null)
            {
                effect.GrantCopy(effect.copiedCardName);
            }
        }
    }

    private static bool CanCopy(Player player, CardInfo card)
    {
        // Rejects null cards, cards that cannot be held twice, Clone itself, curses, cards whose
        // rarity is named Unique (case-insensitive), prompt cards, and cards ModdingUtils does not
        // allow this player.
        return card != null && card.allowMultiple && !CloneCard.IsClone(card) &&
            (card.categories == null || Array.IndexOf(card.categories, CurseCategory) < 0) &&
            !(RarityLib.Utils.RarityUtils.Rarities.TryGetValue((int)card.rarity, out RarityLib.Utils.Rarity rarity) &&
              string.Equals(rarity.name, "Unique", StringComparison.OrdinalIgnoreCase)) &&
            !IsLeanAndMeanPrompt(card) &&
            ModdingUtils.Utils.Cards.instance.PlayerIsAllowedCard(player, card);
    }

    private static bool IsLeanAndMeanPrompt(CardInfo card)
    {
        // Only LeanAndMeanCards implements these SF cards by replacing current
        // cards with canonical prompts. Preserve same-named cards from IxraVex,
        // BuzzerCard, and future extensions.
        return LeanAndMeanPrompts.Contains(card.cardName) &&
            card.GetComponent<CustomCard>()?.GetModName() == "LeanAndMeanCards";
    }

    /// <summary>
    /// Keeps the first card for each object name, maps it to the card registered under that name,
    /// and requires both the owned and the registered card to be copyable; the result is sorted
    /// case-insensitively by display name.
    /// </summary>
    private CardInfo[] GetOptions()
    {
        List<CardInfo> options = new List<CardInfo>();
        HashSet<string> seenNames = new HashSet<string>(StringComparer.Ordinal);

        foreach (CardInfo owned in player.data.currentCards)
        {
            if (owned == null || !seenNames.Add(owned.name))
            {
                continue;
            }

            CardInfo canonical = ModdingUtils.Utils.Cards.instance.GetCardWithObjectName(owned.name);
            if (canonical != null && CanCopy(player, owned) &&
                (canonical == owned || CanCopy(player, canonical)))
            {
                options.Add(canonical);
            }
        }

        return options.OrderBy(card => card.cardName, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    private void GrantCopy(string cardName)
    {
        // Checked again at grant time; a name with no registered card yields null, which CanCopy
        // rejects.
        CardInfo canonical = ModdingUtils.Utils.Cards.instance.GetCardWithObjectName(cardName);
        if (CanCopy(player, canonical))
        {
            ModdingUtils.Utils.Cards.instance.AddCardToPlayer(player, canonical, false);
        }
    }

    private void ApproveChoice(int offerGeneration, string cardName)
    {
        // Rejects a stale generation, a choice already recorded, and any name not among the
        // current options, so a client cannot pick a card it does not own.
        if (offerGeneration != generation || !NeedsChoice ||
            !GetOptions().Any(card => card.name == cardName))
        {
            return;
        }

        // The choice is recorded and broadcast before the first copy is granted.
        copiedCardName = cardName;
        if (!PhotonNetwork.OfflineMode)
        {
            view.RPC(nameof(KM_ConfirmClone), RpcTarget.Others, offerGeneration, cardName);
        }

        GrantCopy(cardName);
    }

    [PunRPC]
    private void KM_ChooseClone(int offerGeneration, string cardName, PhotonMessageInfo info)
    {
        // Accepts the choice only from the client that controls this player's view.
        if (HasAuthority && info.Sender != null && info.Sender.ActorNumber == view.ControllerActorNr)
        {
            ApproveChoice(offerGeneration, cardName);
        }
    }

    [PunRPC]
    private void KM_ConfirmClone(int offerGeneration, string cardName, PhotonMessageInfo info)
    {
        // Accepts confirmations only from the master client and for the current generation.
        if (info.Sender != null && info.Sender.IsMasterClient && offerGeneration == generation)
        {
            copiedCardName = cardName;
        }
    }

    private void Submit(CardInfo choice)
    {
        // Set first so OnGUI switches to the waiting banner and does not submit again.
        submitted = true;
        if (HasAuthority)
        {
            ApproveChoice(generation, choice.name);
        }
        else
        {
            view.RPC(nameof(KM_ChooseClone), RpcTarget.MasterClient, generation, choice.name);
        }
    }

    private void PickDefault()
    {
        // The highest rarity value wins; ties keep GetOptions' alphabetical order because the LINQ
        // sort is stable.
        CardInfo choice = GetOptions().OrderByDescending(card => card.rarity).FirstOrDefault();
        if (choice != null)
        {
            Submit(choice);
        }
    }

    private IEnumerator Offer(CardInfo[] choices)
    {
        // Only one picker is shown at a time.
        if (activeOffer != null)
        {
            yield break;
        }

        // Other callbacks in the same pick/point transition may already have
        // copied. Do not open a second picker for a card the player just won.
        if (!NeedsChoice)
        {
            yield break;
        }

        // Bots, and offline players controlled elsewhere, get an automatic choice.
        if (BotPlayers.Contains(player) ||
            (PhotonNetwork.OfflineMode && player.data.input != null && player.data.input.controlledElseWhere))
        {
            // Only the host makes the automatic choice; other clients simply skip the picker.
            if (HasAuthority)
            {
                PickDefault();
            }

            yield break;
        }

        // The slot is claimed before the first yield so a concurrent offer sees it and returns.
        activeOffer = this;
        picker = new ClonePicker(choices);
        submitted = false;
        deadline = Time.unscaledTime + ChoiceSeconds;
        IGameModeHandler mode = GameModeManager.CurrentHandler;
        // Captured so a reset or mode change during the wait ends this offer.
        int offerGeneration = generation;

        try
        {
            // Waits until a choice is recorded, the choice is reset, the mode changes or time runs
            // out.
            while (NeedsChoice && generation == offerGeneration && GameModeManager.CurrentHandler == mode &&
                   Time.unscaledTime < deadline)
            {
                yield return null;
            }

            // Reached on timeout with no choice; only the host falls back to the default.
            if (NeedsChoice && generation == offerGeneration && GameModeManager.CurrentHandler == mode && HasAuthority)
            {
                PickDefault();
            }

            // Online, keeps the picker state open a little longer for the host's confirmation to
            // arrive.
            while (NeedsChoice && generation == offerGeneration && GameModeManager.CurrentHandler == mode &&
                   !PhotonNetwork.OfflineMode && Time.unscaledTime < deadline + ReplyGraceSeconds)
            {
                yield return null;
            }
        }
        finally
        {
            // Runs when the loops end; OnDisable also calls CloseOffer.
            CloseOffer();
        }
    }

    private void Update()
    {
        // In offline Sandbox, check a few times a second so a Clone added outside
        // a pick boundary still gets its picker.
        if (activeOffer == null && PhotonNetwork.OfflineMode &&
            GameModeManager.CurrentHandlerID == "Sandbox" && NeedsChoice && Time.unscaledTime >= nextSandboxCheck)
        {
            // Throttles the check to four times a second.
            nextSandboxCheck = Time.unscaledTime + 0.25f;
            CardInfo[] options = GetOptions();
            if (options.Length > 0)
            {
                StartCoroutine(Offer(options));
            }
        }
    }

    private void CloseOffer()
    {
        picker?.Dispose();
        picker = null;
        // The slot is released only by the offer that holds it.
        if (activeOffer == this)
        {
            activeOffer = null;
        }
    }

    private void OnDisable()
    {
        CloseOffer();
    }

    private void LateUpdate()
    {
        // Renders previews after this frame's GUI so the shared render texture is read before
        // being reused.
        picker?.UpdatePreviews();
    }

    private void OnGUI()
    {
        // Only the active offer draws, and it disappears once a choice is recorded.
        if (activeOffer != this || picker == null || !NeedsChoice)
        {
            return;
        }

        string name = $"Player {player.playerID + 1}";
        // Other players' offers and already-submitted choices show a banner instead of the picker.
        if (!IsLocal || submitted)
        {
            float width = Mathf.Min(480f, Screen.width - 32f);
            GUI.Box(
                new Rect((Screen.width - width) * 0.5f, 48f, width, 30f),
                submitted ? "Applying Clone choice…" : $"{name} is choosing a Clone target");
            return;
        }

        // Rounded up and kept at zero or above: 4.2 seconds left shows 5.
        int seconds = Mathf.Max(0, Mathf.CeilToInt(deadline - Time.unscaledTime));
        // Returns a card only on the confirming frame; Submit then sets submitted so later frames
        // show the banner.
        CardInfo choice = picker.Draw(name, seconds);
        if (choice != null)
        {
            Submit(choice);
        }
    }
}
