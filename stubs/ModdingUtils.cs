/*
 * Stand-in for the ModdingUtils mod (not the mod): card grants and removals with the checks mods
 * add, hidden cards, extra data kept beside CardInfo and CharacterData, and AI minions spawned as
 * players driven by the game's bot input surface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnboundLib.Cards;
using UnboundLib.Utils;
using UnityEngine;

namespace ModdingUtils.Utils
{
    public class Cards
    {
        public static readonly Cards instance = new Cards();
        private readonly List<Func<Player, CardInfo, bool>> validations = new List<Func<Player, CardInfo, bool>>();
        private readonly List<Action<Player, CardInfo, int>> removeCallbacks = new List<Action<Player, CardInfo, int>>();
        private readonly List<CardInfo> hiddenCards = new List<CardInfo>();

        public void AddCardValidationFunction(Func<Player, CardInfo, bool> function) => validations.Add(function);
        public void AddOnRemoveCallback(Action<Player, CardInfo, int> callback) => removeCallbacks.Add(callback);
        public void AddHiddenCard(CardInfo card) { if (!hiddenCards.Contains(card)) hiddenCards.Add(card); }

        /// <summary>False for a card the player holds that allows no copies, or one a check refuses.</summary>
        public bool PlayerIsAllowedCard(Player player, CardInfo card)
        {
            if (player == null || card == null) return false;
            if (!card.allowMultiple && player.data.currentCards.Any(c => c != null && c.name == card.name)) return false;
            return validations.All(check => check(player, card));
        }

        public CardInfo GetCardWithObjectName(string name) =>
            CardManager.cards.Values.Select(c => c.cardInfo).Concat(hiddenCards).FirstOrDefault(c => c != null && c.name == name);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddCardToPlayer(Player player, CardInfo card, bool reassign = false, string twoLetterCode = "", float forceDisplay = 0f, float forceDisplayDelay = 0f, bool addToCardBar = true)
        {
            // The reassign, two-letter code, display and card-bar arguments are ignored here: the
            // card only joins currentCards and has its stats applied, with no card-bar entry or
            // display. Online, the method calls RPCA_AssignCard directly on this client instead of
            // sending it to every client as the mod does.
            if (PhotonNetwork.OfflineMode) ApplyTemplate(player, card);
            else RPCA_AssignCard(card.name, player.playerID, reassign, twoLetterCode, forceDisplay, forceDisplayDelay, addToCardBar);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RPCA_AssignCard(string cardObjectName, int playerID, bool reassign, string twoLetterCode, float forceDisplay, float forceDisplayDelay, bool addToCardBar)
        {
            Player player = PlayerManager.instance.GetPlayerWithID(playerID);
            CardInfo card = instance.GetCardWithObjectName(cardObjectName);
            if (player != null && card != null) ApplyTemplate(player, card);
        }

        /// <summary>Takes the card at that index from the player, undoes its stats and tells the callbacks.</summary>
        public void RemoveCardFromPlayer(Player player, int index)
        {
            CardInfo card = player.data.currentCards[index];
            player.data.currentCards.RemoveAt(index);
            Apply(player, card, -1);
            foreach (var callback in removeCallbacks.ToArray()) callback(player, card, index);
        }

        /// <summary>Adds the card to the player: its template stats, then its own OnAddCard.</summary>
        public static void ApplyTemplate(Player player, CardInfo card)
        {
            player.data.currentCards.Add(card);
            Apply(player, card, 1);
        }

        /// <summary>
        /// Only these gun, character and block fields are applied here, multiplied or added when
        /// the card is given and divided or subtracted when it is taken. This is only part of what
        /// the game's ApplyCardStats copies from a card.
        /// </summary>
        private static void Apply(Player player, CardInfo card, int sign)
        {
            CharacterData data = player.data;
            Gun gun = data.weaponHandlerGun, template = card.GetComponent<Gun>();
            Func<float, float> scale = m => sign > 0 ? m : 1f / m;
            if (template != null)
            {
                gun.damage *= scale(template.damage);
                gun.attackSpeed *= scale(template.attackSpeed);
                gun.projectileSpeed *= scale(template.projectileSpeed);
                gun.reloadTime *= scale(template.reloadTime);
                gun.reloadTimeAdd += sign * template.reloadTimeAdd;
                gun.ammo += sign * template.ammo;
                gun.numberOfProjectiles += sign * (template.numberOfProjectiles - 1);
                gun.bursts += sign * (template.bursts - 1);
                gun.objectsToSpawn = sign > 0 ? gun.objectsToSpawn.Concat(template.objectsToSpawn).ToArray()
                    : gun.objectsToSpawn.Except(template.objectsToSpawn).ToArray();
            }
            var stats = card.GetComponent<CharacterStatModifiers>();
            if (stats != null)
            {
                data.stats.movementSpeed *= scale(stats.movementSpeed);
                data.stats.sizeMultiplier *= scale(stats.sizeMultiplier);
                data.stats.respawns += sign * stats.respawns;
                data.maxHealth *= scale(stats.health);
                data.health = Mathf.Min(data.health * scale(stats.health), data.maxHealth);
                data.stats.ConfigureMassAndSize();
            }
            var blockTemplate = card.GetComponent<Block>();
            if (blockTemplate != null)
            {
                data.block.additionalBlocks += sign * blockTemplate.additionalBlocks;
                data.block.cdMultiplier *= scale(blockTemplate.cdMultiplier);
            }
            var custom = card.GetComponent<CustomCard>();
            if (custom == null) return;
            GunAmmo ammo = player.GetComponent<GunAmmo>();
            Gravity gravity = player.GetComponent<Gravity>();
            if (sign > 0) custom.OnAddCard(player, gun, ammo, data, data.healthHandler, gravity, data.block, data.stats);
            else custom.OnRemoveCard(player, gun, ammo, data, data.healthHandler, gravity, data.block, data.stats);
        }
    }

    public class CardBarUtils
    {
        public static readonly CardBarUtils instance = new CardBarUtils();
        /// <summary>Cards shown on the card bar at the end of the current phase.</summary>
        public readonly List<(Player player, CardInfo card)> shown = new List<(Player, CardInfo)>();
        public void ShowAtEndOfPhase(Player player, CardInfo card) => shown.Add((player, card));
    }
}

namespace ModdingUtils.Extensions
{
    public class CardInfoAdditionalData
    {
        public bool canBeReassigned = true;
    }

    public static class CardInfoExtension
    {
        private static readonly ConditionalWeakTable<CardInfo, CardInfoAdditionalData> data = new ConditionalWeakTable<CardInfo, CardInfoAdditionalData>();
        public static CardInfoAdditionalData GetAdditionalData(this CardInfo card) => data.GetOrCreateValue(card);
    }
}

namespace ModdingUtils.AIMinion
{
    public static class AIMinionHandler
    {
        public enum AISkill { None, Beginner, Normal, Expert }
        public enum AIAggression { None, Passive, Normal, Aggressive, Suicidal }
        public enum AI { None, Default }
        public enum SpawnLocation { Owner_Random, Owner_Front, Owner_Back, Enemy_Random, Enemy_Front, Enemy_Back, Center }

        /// <summary>True while the game runs in its sandbox mode.</summary>
        public static bool sandbox;
        private static int nextMinionId = 1000;

        public static int GetNextMinionID() => nextMinionId++;

        /// <summary>
        /// What this mod's own start does, before the mods that depend on it: at each battle start
        /// the enabled minions of playing owners take the field.
        /// </summary>
        public static void InstallHooks() => UnboundLib.GameModes.GameModeManager.AddHook(UnboundLib.GameModes.GameModeHooks.HookBattleStart, EnableMinions);

        private static System.Collections.IEnumerator EnableMinions(UnboundLib.GameModes.IGameModeHandler _)
        {
            foreach (Player owner in PlayerManager.instance.players.ToArray())
                foreach (Player minion in Extensions.CharacterDataExtension.GetAdditionalData(owner.data).minions)
                    if (minion != null && Extensions.CharacterDataExtension.GetAdditionalData(minion.data).isEnabled)
                    {
                        minion.gameObject.SetActive(true);
                        minion.data.isPlaying = true;
                    }
            yield break;
        }

        /// <summary>Spawns a minion player on the owner's team, driven by the game's bot input.</summary>
        public static Player SpawnAI(int newID, int spawnerID, int teamID, int actorID, bool activeNow, AISkill skill = AISkill.None,
            AIAggression aggression = AIAggression.None, AI AItype = AI.None, SpawnLocation spawnLocation = SpawnLocation.Owner_Random, float? maxHP = null)
        {
            Player spawner = PlayerManager.instance.GetPlayerWithID(spawnerID);
            // Center is the middle of the map, which the stand-in's map has at the origin; the
            // other locations put the minion on its spawner.
            Vector2 at = spawner != null && spawnLocation != SpawnLocation.Center ? (Vector2)spawner.transform.position : Vector2.zero;
            Player minion = PlayerManager.instance.SpawnPlayer(teamID, at, actorID);
            minion.playerID = newID;
            // As on the game's player prefab: the input surface on the player, the bot brain on a child.
            minion.gameObject.AddComponent<PlayerAPI>();
            new GameObject("AI").AddComponent<PlayerAIPhilip>().transform.SetParent(minion.transform, false);
            if (maxHP != null) minion.data.maxHealth = minion.data.health = maxHP.Value;
            var data = Extensions.CharacterDataExtension.GetAdditionalData(minion.data);
            data.isAIMinion = true;
            data.spawner = spawner;
            data.isEnabled = activeNow;
            if (spawner != null) Extensions.CharacterDataExtension.GetAdditionalData(spawner.data).minions.Add(minion);
            minion.gameObject.SetActive(activeNow);
            return minion;
        }
    }
}

namespace ModdingUtils.AIMinion.Extensions
{
    public class CharacterDataAdditionalData
    {
        public bool isAIMinion, isEnabled;
        public Player spawner;
        public List<Player> minions = new List<Player>();
    }

    public static class CharacterDataExtension
    {
        private static readonly ConditionalWeakTable<CharacterData, CharacterDataAdditionalData> data = new ConditionalWeakTable<CharacterData, CharacterDataAdditionalData>();
        public static CharacterDataAdditionalData GetAdditionalData(this CharacterData character) => data.GetOrCreateValue(character);
    }
}
