/*
 * Offers each player who holds a clone card or a treasure card a timed on-screen choice once
 * drafting ends, and applies the result. For a clone it records the chosen card name so a copy can
 * be granted again at each round end; for a treasure it grants one card and marks the treasury as
 * claimed. The master client (or an offline game) has authority: it approves picks, grants cards
 * and tells the other clients what to record through PUN RPCs. A per-player generation counter
 * stamps every offer and message so stale ones are dropped, and the static activeOffer lets only
 * one picker be open at a time. A separate helper loads embedded PNG art as cropped white
 * silhouettes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using IxraVex.Cards;
using IxraVex.UI;
using Photon.Pun;
using UnboundLib;
using UnboundLib.Cards;
using UnboundLib.GameModes;
using UnityEngine;

namespace IxraVex.MonoBehaviors
{
    internal sealed class DraftRewardChoice : MonoBehaviour
    {
        /// <summary>
        /// Backed by a byte so the kind can travel as an RPC argument and be range-checked on
        /// arrival.
        /// </summary>
        private enum RewardKind : byte { Clone, Treasure }
        private static readonly CardCategory CurseCategory =
            CardChoiceSpawnUniqueCardPatch.CustomCategories.CustomCardCategories.instance.CardCategory("Curse");
        /// <summary>
        /// Names are matched exactly, and a card is only excluded when IsLeanAndMeanPrompt also
        /// confirms the card's mod name.
        /// </summary>
        private static readonly HashSet<string> LeanAndMeanPrompts = new(StringComparer.Ordinal)
        {
            "Clone", "Duplicate", "Thief", "Sandbag Simulator", "Jar of Dirt", "Return to Sender"
        };
        /// <summary>
        /// Found by reflection, so if that bot type is not loaded the lookups stay null and
        /// Contains returns false for everyone.
        /// </summary>
        private static class BotPlayers
        {
            private static readonly Type ManagerType = AccessTools.TypeByName("RoundsWithBots.Handlers.BotsManager");
            private static readonly PropertyInfo Instance = ManagerType?.GetProperty("Instance");
            private static readonly PropertyInfo BotList = ManagerType?.GetProperty("BotList");
            internal static bool Contains(Player candidate)
            {
                if (Instance?.GetValue(null) is MonoBehaviour manager && manager != null &&
                    BotList?.GetValue(manager) is IEnumerable<Player> bots)
                {
                    return bots.Contains(candidate);
                }

                return false;
            }
        }
        private const float ChoiceSeconds = 120f;
        /// <summary>
        /// After the timeout's default pick, an online offer stays open this much longer so the
        /// master's confirmation can arrive.
        /// </summary>
        private const float ReplyGraceSeconds = 2f;
        /// <summary>
        /// Shared by all players; Offer, Update and OfferAfterDraft check it so a second picker
        /// never opens over the first.
        /// </summary>
        private static DraftRewardChoice activeOffer;
        private static bool hooksInstalled;

        private Player player;
        private PhotonView view;
        private string copiedCardName;
        private bool treasuryClaimed;
        private bool treasuryBlessingClaimed;
        /// <summary>
        /// Bumped by ForgetClone; offers and RPCs carry the value they started with, and any
        /// mismatch is ignored.
        /// </summary>
        private int generation;
        /// <summary>
        /// Throttles the Sandbox polling in Update.
        /// </summary>
        private float nextSandboxCheck;

        private static bool HasAuthority => PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient;

        /// <summary>
        /// True when this client drives the player's picker; other clients only see a status
        /// banner.
        /// </summary>
        private bool IsLocal => PhotonNetwork.OfflineMode || view.IsMine;
        private bool OwnsClone => HasCard(player, CloneCard.IsClone);
        private bool HasRoundReward => copiedCardName != null && OwnsClone;
        /// <summary>
        /// A clone needs a choice only while no target is recorded and the player still owns a
        /// clone; a treasure needs one until treasuryClaimed is set, which only ResetMatch clears.
        /// </summary>
        private bool NeedsChoice(RewardKind kind)
        {
            return kind switch
            {
                RewardKind.Clone => copiedCardName == null && OwnsClone,
                RewardKind.Treasure => !treasuryClaimed && HasCard(player, EmperorTreasure.IsTreasure),
                _ => false
            };
        }

        /// <summary>
        /// The static flag stops repeated Attach calls from registering the hooks twice. Game start
        /// and end both reset, and pick end and point start both try to offer, whichever runs
        /// first.
        /// </summary>
        internal static void InstallHooks()
        {
            if (hooksInstalled) return;
            ModdingUtils.Utils.Cards.instance.AddOnRemoveCallback(CardRemoved);
            GameModeManager.AddHook(GameModeHooks.HookGameStart, ResetMatch);
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, ResetMatch);
            GameModeManager.AddHook(GameModeHooks.HookPickEnd, OfferAfterDraft);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, OfferAfterDraft);
            GameModeManager.AddHook(GameModeHooks.HookRoundEnd, OnRoundEnd);
            hooksInstalled = true;
        }

        /// <summary>
        /// Returns null when the player has no PhotonView. The component is reused if present;
        /// after adding it, refreshing the RPC cache lets PUN find this class's PunRPC methods.
        /// </summary>
        internal static DraftRewardChoice Attach(Player player)
        {
            PhotonView view = player.data.view;
            if (view == null) return null;
            InstallHooks();
            DraftRewardChoice effect = view.GetComponent<DraftRewardChoice>();
            if (effect == null)
            {
                effect = view.gameObject.AddComponent<DraftRewardChoice>();
                effect.player = player;
                effect.view = view;
                view.RefreshRpcMonoBehaviourCache();
            }
            return effect;
        }

        private static DraftRewardChoice Find(Player player)
        {
            PhotonView view = player.data.view;
            return view ? view.GetComponent<DraftRewardChoice>() : null;
        }

        internal static bool HasClaimedTreasure(Player player) => Find(player)?.treasuryClaimed == true;

        internal static bool HasClaimedTreasuryBlessing(Player player) =>
            Find(player)?.treasuryBlessingClaimed == true;

        /// <summary>
        /// Sorted by playerID so every client walks players in the same order.
        /// </summary>
        private static Player[] Players()
        {
            return PlayerManager.instance == null
                ? Array.Empty<Player>()
                : PlayerManager.instance.players.Where(player => player != null).OrderBy(player => player.playerID).ToArray();
        }
        private static bool HasCard(Player player, Func<CardInfo, bool> matches)
        {
            return player != null && player.data != null && player.data.currentCards != null &&
                   player.data.currentCards.Any(matches);
        }

        /// <summary>
        /// Clears both treasury flags and the clone target; ForgetClone also bumps generation,
        /// which cancels any offer still waiting.
        /// </summary>
        private static IEnumerator ResetMatch(IGameModeHandler _)
        {
            foreach (Player player in Players())
            {
                DraftRewardChoice effect = Find(player);
                if (effect != null) { effect.treasuryClaimed = false; effect.treasuryBlessingClaimed = false; effect.ForgetClone(); }
            }
            yield break;
        }

        /// <summary>
        /// Only the authority reacts. It sends the current generation before bumping its own, so a
        /// client at the same value accepts. With generation 3, the RPC carries 3 and the master
        /// moves to 4; a client at 3 resets to 4, and one already at 4 ignores it.
        /// </summary>
        private static void CardRemoved(Player player, CardInfo card, int _)
        {
            if (!HasAuthority || !CloneCard.IsClone(card)) return;
            DraftRewardChoice effect = Find(player);
            if (effect != null)
            {
                if (!PhotonNetwork.OfflineMode)
                    effect.view.RPC(nameof(KM_ResetClone), RpcTarget.Others, effect.generation);
                effect.ForgetClone();
            }
        }

        [PunRPC]
        private void KM_ResetClone(int previousGeneration, PhotonMessageInfo info)
        {
            // Requiring the master as sender and a matching generation keeps a late or repeated
            // reset from bumping twice.
            if (info.Sender != null && info.Sender.IsMasterClient && previousGeneration == generation)
                ForgetClone();
        }

        private void ForgetClone() { copiedCardName = null; generation++; }

        /// <summary>
        /// Runs two frames after the hook fires, then gives up if an offer is open, the mode
        /// changed or a card pick is still running.
        /// </summary>
        private static IEnumerator OfferAfterDraft(IGameModeHandler mode)
        {
            yield return null;
            yield return null;
            if (activeOffer != null || GameModeManager.CurrentHandler != mode ||
                (CardChoice.instance != null && CardChoice.instance.IsPicking)) yield break;

            foreach (Player player in Players())
            {
                if (GameModeManager.CurrentHandler != mode) yield break;
                if (ImperialGuardEffect.IsMinion(player)) continue;
                if (!HasCard(player, CloneCard.IsClone) && !HasCard(player, EmperorTreasure.IsTreasure)) continue;
                DraftRewardChoice effect = Attach(player);
                // Each player's offers are awaited in turn, so players choose one after another
                // rather than at once.
                if (effect != null) yield return effect.OfferPendingChoices();
            }
        }

        /// <summary>
        /// Authority only. The list is snapshotted and one frame passes, so ownership and the
        /// target are checked again before each copy is granted.
        /// </summary>
        private static IEnumerator OnRoundEnd(IGameModeHandler _)
        {
            if (!HasAuthority) yield break;
            DraftRewardChoice[] rewards = Players().Select(Find)
                .Where(effect => effect != null && effect.HasRoundReward).ToArray();
            if (rewards.Length == 0) yield break;
            yield return null;
            foreach (DraftRewardChoice effect in rewards)
            {
                if (effect != null && effect.OwnsClone && effect.copiedCardName != null)
                    effect.GrantCopy(effect.copiedCardName);
            }
        }

        /// <summary>
        /// A card is copyable only if it allows multiples, is not itself a clone, is not a curse,
        /// has no rarity named Unique, is not one of the excluded prompts, and ModdingUtils allows
        /// it for this player.
        /// </summary>
        private static bool CanCopy(Player player, CardInfo card)
        {
            if (card == null || !card.allowMultiple || CloneCard.IsClone(card)) return false;
            if (card.categories != null && Array.IndexOf(card.categories, CurseCategory) >= 0) return false;
            if (RarityLib.Utils.RarityUtils.Rarities.TryGetValue((int)card.rarity, out RarityLib.Utils.Rarity rarity) &&
                string.Equals(rarity.name, "Unique", StringComparison.OrdinalIgnoreCase))
                return false;
            return !IsLeanAndMeanPrompt(card) && ModdingUtils.Utils.Cards.instance.PlayerIsAllowedCard(player, card);
        }

        private static bool IsLeanAndMeanPrompt(CardInfo card)
        {
            return LeanAndMeanPrompts.Contains(card.cardName) &&
                   card.GetComponent<CustomCard>()?.GetModName() == "LeanAndMeanCards";
        }

        /// <summary>
        /// Held cards are deduplicated by object name and resolved to the registered card of that
        /// name. When the held instance differs from the registered one, both must pass CanCopy.
        /// Sorting by display name gives every client the same list.
        /// </summary>
        private CardInfo[] GetOptions(RewardKind kind)
        {
            if (kind == RewardKind.Treasure) return EmperorTreasure.Rewards(player);
            List<CardInfo> options = new();
            HashSet<string> seenNames = new(StringComparer.Ordinal);
            foreach (CardInfo held in player.data.currentCards)
            {
                if (held == null || !seenNames.Add(held.name)) continue;
                CardInfo current = ModdingUtils.Utils.Cards.instance.GetCardWithObjectName(held.name);
                if (current != null && CanCopy(player, held) && (current == held || CanCopy(player, current)))
                    options.Add(current);
            }
            return options.OrderBy(card => card.cardName, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        private void GrantCopy(string cardName)
        {
            CardInfo card = ModdingUtils.Utils.Cards.instance.GetCardWithObjectName(cardName);
            if (CanCopy(player, card))
                ModdingUtils.Utils.Cards.instance.AddCardToPlayer(player, card, false);
        }

        /// <summary>
        /// Runs on the authority. Looking the name up in freshly built options means only a card
        /// that is still on offer can be granted. A blessing is sent to all clients, the sender
        /// included, and is then claimed by each one. Any other pick is recorded, granted here, and
        /// then confirmed to the others.
        /// </summary>
        private void ApproveChoice(RewardKind kind, int offerGeneration, string cardName)
        {
            if (offerGeneration != generation || !NeedsChoice(kind)) return;
            CardInfo card = GetOptions(kind).FirstOrDefault(option => option.name == cardName);
            if (card == null) return;
            if (kind == RewardKind.Treasure && EmperorsBlessing.IsEmperorsBlessing(card))
            {
                if (PhotonNetwork.OfflineMode)
                    ClaimTreasuryBlessing(card);
                else
                    view.RPC(nameof(KM_ClaimTreasuryBlessing), RpcTarget.All,
                        offerGeneration, card.name);
                return;
            }
            RecordChoice(kind, cardName);
            ModdingUtils.Utils.Cards.instance.AddCardToPlayer(player, card, false);
            if (!PhotonNetwork.OfflineMode)
                view.RPC(nameof(KM_ConfirmDraftReward), RpcTarget.Others, (byte)kind, offerGeneration, cardName);
        }

        private void RecordChoice(RewardKind kind, string cardName)
        {
            if (kind == RewardKind.Clone) copiedCardName = cardName;
            else if (kind == RewardKind.Treasure) treasuryClaimed = true;
        }

        [PunRPC]
        private void KM_ClaimTreasuryBlessing(int offerGeneration, string cardName, PhotonMessageInfo info)
        {
            // Accepted only from the master and for the current offer, and only while the treasure
            // choice is still open.
            if (info.Sender == null || !info.Sender.IsMasterClient ||
                offerGeneration != generation || !NeedsChoice(RewardKind.Treasure)) return;
            CardInfo card = ModdingUtils.Utils.Cards.instance.GetCardWithObjectName(cardName);
            if (card != null && EmperorsBlessing.IsEmperorsBlessing(card) &&
                BlessingCard.CanReceiveBlessing(player, card))
            {
                ClaimTreasuryBlessing(card);
            }
        }
        private void ClaimTreasuryBlessing(CardInfo reward)
        {
            treasuryBlessingClaimed = true;
            RecordChoice(RewardKind.Treasure, reward.name);
            CardGrantPatches.GrantTreasuryBlessing(player, reward);
        }

        /// <summary>
        /// Unknown kind bytes are dropped. Only the authority approves, and only when the sender
        /// controls this player's view.
        /// </summary>
        [PunRPC]
        private void KM_ChooseDraftReward(byte kind, int offerGeneration, string cardName, PhotonMessageInfo info)
        {
            if (kind is not (byte)RewardKind.Clone and not (byte)RewardKind.Treasure) return;
            if (HasAuthority && info.Sender != null && info.Sender.ActorNumber == view.ControllerActorNr)
                ApproveChoice((RewardKind)kind, offerGeneration, cardName);
        }

        /// <summary>
        /// Only records the choice here; this handler adds no card.
        /// </summary>
        [PunRPC]
        private void KM_ConfirmDraftReward(byte kind, int offerGeneration, string cardName, PhotonMessageInfo info)
        {
            if (info.Sender != null && info.Sender.IsMasterClient && offerGeneration == generation)
                RecordChoice((RewardKind)kind, cardName);
        }

        /// <summary>
        /// Setting submitted switches OnGUI to the waiting banner right away. A non-authority sends
        /// its request with its own generation for the master to check.
        /// </summary>
        private void Submit(RewardKind kind, CardInfo choice)
        {
            submitted = true;
            if (HasAuthority) ApproveChoice(kind, generation, choice.name);
            else view.RPC(nameof(KM_ChooseDraftReward), RpcTarget.MasterClient,
                (byte)kind, generation, choice.name);
        }

        /// <summary>
        /// A treasure prefers an Imperial Guard option, falling back to the first one. A clone
        /// takes the highest rarity; because OrderByDescending is stable, ties keep the name order,
        /// so among equal rarities the alphabetically first card wins.
        /// </summary>
        private void PickDefault(RewardKind kind)
        {
            CardInfo[] options = GetOptions(kind);
            CardInfo choice = kind == RewardKind.Treasure
                ? options.FirstOrDefault(ImperialGuard.IsGuard) ?? options.FirstOrDefault()
                : options.OrderByDescending(card => card.rarity).FirstOrDefault();
            if (choice != null) Submit(kind, choice);
        }

        /// <summary>
        /// Treasure first, and the clone offer only if the game mode is still the same afterward.
        /// </summary>
        private IEnumerator OfferPendingChoices()
        {
            IGameModeHandler mode = GameModeManager.CurrentHandler;
            yield return Offer(RewardKind.Treasure);
            if (GameModeManager.CurrentHandler == mode)
                yield return Offer(RewardKind.Clone);
        }

        private IEnumerator Offer(RewardKind kind)
        {
            if (activeOffer != null || !NeedsChoice(kind)) yield break;
            CardInfo[] options = GetOptions(kind);
            if (options.Length == 0) yield break;
            // Bots, and offline players controlled elsewhere, get no picker; the authority picks a
            // default for them at once.
            if (BotPlayers.Contains(player) || (PhotonNetwork.OfflineMode &&
                player.data.input != null && player.data.input.controlledElseWhere))
            {
                if (HasAuthority) PickDefault(kind);
                yield break;
            }

            activeOffer = this;
            offeredKind = kind;
            picker = kind == RewardKind.Treasure
                ? new CardRewardPicker(options, "Imperial Treasury", "Choose one reward", "Claim")
                : new CardRewardPicker(options, "Clone", "Choose a card you own", "Clone");
            submitted = false;
            deadline = Time.unscaledTime + ChoiceSeconds;
            IGameModeHandler mode = GameModeManager.CurrentHandler;
            int offerGeneration = generation;
            try
            {
                // Waits until the choice is recorded, the generation changes, the mode changes or
                // the deadline passes.
                while (NeedsChoice(kind) && generation == offerGeneration &&
                       GameModeManager.CurrentHandler == mode &&
                       Time.unscaledTime < deadline)
                    yield return null;
                // On timeout the authority picks the default so the reward is never skipped.
                if (NeedsChoice(kind) && generation == offerGeneration && GameModeManager.CurrentHandler == mode && HasAuthority)
                    PickDefault(kind);
                // Online only, because offline approval applies at once.
                while (NeedsChoice(kind) && generation == offerGeneration &&
                       GameModeManager.CurrentHandler == mode &&
                       !PhotonNetwork.OfflineMode &&
                       Time.unscaledTime < deadline + ReplyGraceSeconds)
                    yield return null;
            }
            finally
            {
                // Releases the picker and the static slot however the loop ends; OnDisable does
                // the same if the component is disabled.
                CloseOffer();
            }
        }

        /// <summary>
        /// In offline Sandbox the offer is polled from here, at most every 0.25 s, instead of
        /// relying on the draft hooks.
        /// </summary>
        private void Update()
        {
            if (activeOffer != null || !PhotonNetwork.OfflineMode ||
                GameModeManager.CurrentHandlerID != "Sandbox") return;
            if (!NeedsChoice(RewardKind.Clone) && !NeedsChoice(RewardKind.Treasure)) return;
            if (Time.unscaledTime < nextSandboxCheck) return;
            nextSandboxCheck = Time.unscaledTime + .25f;
            StartCoroutine(OfferPendingChoices());
        }

        private CardRewardPicker picker;
        private RewardKind offeredKind;
        private float deadline;
        private bool submitted;

        /// <summary>
        /// The static slot is cleared only if this instance still holds it, so another player's
        /// open offer is not cleared.
        /// </summary>
        private void CloseOffer()
        {
            picker?.Dispose();
            picker = null;
            if (activeOffer == this) activeOffer = null;
        }
        private void OnDisable() => CloseOffer();

        private void LateUpdate() => picker?.UpdatePreviews();

        /// <summary>
        /// The local chooser draws the picker; everyone else, or the chooser after submitting, sees
        /// a centered banner.
        /// </summary>
        private void OnGUI()
        {
            if (activeOffer != this || picker == null || !NeedsChoice(offeredKind)) return;
            // playerID is zero-based, so ID 0 shows as Player 1.
            string name = $"Player {player.playerID + 1}";
            if (!IsLocal || submitted)
            {
                // Capped at 480 pixels, with a 16-pixel margin on each side on narrow screens.
                float width = Mathf.Min(480f, Screen.width - 32f);
                string title = offeredKind == RewardKind.Treasure
                    ? "an Imperial Treasury reward" : "a Clone target";
                GUI.Box(new Rect((Screen.width - width) * .5f, 48f, width, 30f),
                    submitted ? "Applying choice…" : $"{name} is choosing {title}");
                return;
            }

            // Rounded up and floored at zero, so 119.2 seconds left shows 120, and past the
            // deadline it shows 0.
            int seconds = Mathf.Max(0, Mathf.CeilToInt(deadline - Time.unscaledTime));
            CardInfo reward = picker.Draw(name, seconds);
            if (reward != null) Submit(offeredKind, reward);
        }

    }
    internal static class EmbeddedSprite
    {
        private static Sprite square;

        /// <summary>
        /// Created lazily: a 1×1 white sprite with one pixel per unit, so it is one unit square.
        /// </summary>
        internal static Sprite Square => square ??= Sprite.Create(Texture2D.whiteTexture,
            new Rect(0, 0, 1, 1), new Vector2(.5f, .5f), 1f);

        /// <summary>
        /// Reads the embedded resource IxraVex.Art.{name}.png and throws if it is missing or cannot
        /// be decoded.
        /// </summary>
        internal static Sprite Load(string name, float maxWidth, int backgroundCutoff = 205,
            float maxHeight = float.PositiveInfinity, bool preserveColor = false)
        {
            using Stream stream = typeof(EmbeddedSprite).Assembly.GetManifestResourceStream(
                $"IxraVex.Art.{name}.png") ?? throw new InvalidOperationException($"Missing sprite {name}.");
            using MemoryStream buffer = new();
            stream.CopyTo(buffer);
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the image.
            Texture2D texture = new(2, 2, TextureFormat.RGBA32, true)
            {
                name = name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            if (!ImageConversion.LoadImage(texture, buffer.ToArray()))
            {
                UnityEngine.Object.Destroy(texture);
                throw new InvalidOperationException($"Could not load sprite {name}.");
            }

            // Unless preserveColor is set, each pixel becomes white and its alpha comes from the
            // red channel. Meanwhile the bounding box of non-transparent pixels is tracked, with
            // row index i / width.
            Color32[] pixels = texture.GetPixels32();
            int minX = texture.width, minY = texture.height, maxX = -1, maxY = -1;
            for (int i = 0; i < pixels.Length; i++)
            {
                Color32 pixel = pixels[i];
                byte alpha = pixel.a;
                if (!preserveColor)
                {
                    // Darker pixels become more opaque. With a cutoff of 205, red 0 gives alpha
                    // 255, red 102 gives 103*255/205 = 128, and red 205 or above gives 0.
                    alpha = (byte)Math.Max(0, (backgroundCutoff - pixel.r) * 255 / backgroundCutoff);
                    pixels[i] = new Color32(255, 255, 255, alpha);
                }

                if (alpha == 0) continue;
                int x = i % texture.width, y = i / texture.width;
                minX = Math.Min(minX, x);
                minY = Math.Min(minY, y);
                maxX = Math.Max(maxX, x);
                maxY = Math.Max(maxY, y);
            }
            // maxX stays -1 when no pixel is visible.
            if (maxX < minX)
            {
                UnityEngine.Object.Destroy(texture);
                throw new InvalidOperationException($"Sprite {name} has no visible silhouette.");
            }
            if (!preserveColor) texture.SetPixels32(pixels);
            // Builds mipmaps and drops the CPU-side pixel copy, which makes the texture
            // non-readable afterward.
            texture.Apply(true, true);
            Rect crop = new(minX, minY, maxX - minX + 1, maxY - minY + 1);
            // Passed to Sprite.Create as the pixels-per-unit value, so the sprite fits within
            // maxWidth by maxHeight units. A crop 400 pixels wide with maxWidth 2 gives 200, which
            // makes the sprite 2 units wide.
            float pixelsPerUnit = Mathf.Max(crop.width / maxWidth, crop.height / maxHeight);
            return Sprite.Create(texture, crop, new Vector2(.5f, .5f), pixelsPerUnit);
        }
    }
}
