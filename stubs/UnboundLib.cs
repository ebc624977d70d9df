/*
 * Stand-in for the UnboundLib modding framework (not the framework): CustomCard builds a card
 * object from a card class and lists it in CardManager; GameModeManager keeps the hooks mods add
 * and runs them when the host triggers a phase; NetworkingManager.RPC calls an [UnboundRPC]
 * method here, as every client of an offline game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnboundLib.Utils;
using UnityEngine;

namespace UnboundLib
{
    public static class ExtensionMethods
    {
        public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component =>
            gameObject.GetComponent<T>() ?? gameObject.AddComponent<T>();
    }
}

namespace UnboundLib.Cards
{
    public abstract class CustomCard : MonoBehaviour
    {
        public CardInfo cardInfo;
        public Gun gun;
        public ApplyCardStats cardStats;
        public CharacterStatModifiers statModifiers;
        public Block block;

        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers) { }
        public virtual void SetupCard(CardInfo cardInfo, Gun gun, ApplyCardStats cardStats, CharacterStatModifiers statModifiers, Block block) =>
            SetupCard(cardInfo, gun, cardStats, statModifiers);
        public virtual void OnAddCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) { }
        public virtual void OnRemoveCard() { }
        public virtual void OnRemoveCard(Player player, Gun gun, GunAmmo gunAmmo, CharacterData data, HealthHandler health, Gravity gravity, Block block, CharacterStatModifiers characterStats) =>
            OnRemoveCard();

        protected abstract string GetTitle();
        protected abstract string GetDescription();
        protected abstract GameObject GetCardArt();
        protected abstract CardInfo.Rarity GetRarity();
        protected abstract CardInfoStat[] GetStats();
        protected abstract CardThemeColor.CardThemeColorType GetTheme();
        public virtual string GetModName() => "Modded";

        /// <summary>Builds the card object for T, fills it from T's answers and lists it in CardManager.</summary>
        public static void BuildCard<T>(Action<CardInfo> callback = null) where T : CustomCard
        {
            var cardObject = new GameObject();
            var info = cardObject.AddComponent<CardInfo>();
            var gun = cardObject.AddComponent<Gun>();
            var stats = cardObject.AddComponent<ApplyCardStats>();
            var modifiers = cardObject.AddComponent<CharacterStatModifiers>();
            var block = cardObject.AddComponent<Block>();
            T card = cardObject.AddComponent<T>();
            card.cardInfo = info; card.gun = gun; card.cardStats = stats; card.statModifiers = modifiers; card.block = block;
            info.cardName = card.GetTitle();
            info.cardDestription = card.GetDescription();
            info.rarity = card.GetRarity();
            info.cardStats = card.GetStats() ?? new CardInfoStat[0];
            info.colorTheme = card.GetTheme();
            info.cardArt = card.GetCardArt();
            cardObject.name = $"__{card.GetModName()}__{info.cardName}";
            card.SetupCard(info, gun, stats, modifiers, block);
            CardManager.cards[cardObject.name] = new Card(card.GetModName(), info);
            callback?.Invoke(info);
        }
    }
}

namespace UnboundLib.Utils
{
    public class Card
    {
        public string category;
        public CardInfo cardInfo;
        public bool enabled = true;
        public Card(string category, CardInfo cardInfo) { this.category = category; this.cardInfo = cardInfo; }
    }

    public static class CardManager
    {
        public static Dictionary<string, Card> cards = new Dictionary<string, Card>();
    }
}


namespace UnboundLib.GameModes
{
    public interface IGameModeHandler
    {
        string Name { get; }
    }

    /// <summary>A named game mode; the host picks one before a match.</summary>
    public class GameModeHandler : IGameModeHandler
    {
        public string Name { get; }
        public GameModeHandler(string name) => Name = name;
    }

    public static class GameModeHooks
    {
        public const string HookGameStart = "GameStart", HookGameEnd = "GameEnd", HookPickStart = "PickStart",
            HookPickEnd = "PickEnd", HookPointStart = "PointStart", HookPointEnd = "PointEnd",
            HookRoundStart = "RoundStart", HookRoundEnd = "RoundEnd", HookBattleStart = "BattleStart";
    }

    public static class GameModeManager
    {
        private static readonly Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>> hooks =
            new Dictionary<string, List<Func<IGameModeHandler, IEnumerator>>>();

        public static IGameModeHandler CurrentHandler { get; private set; }
        public static string CurrentHandlerID { get; private set; }

        public static void SetGameMode(string id)
        {
            CurrentHandlerID = id;
            CurrentHandler = id == null ? null : new GameModeHandler(id);
        }

        public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> action)
        {
            key = key.ToLowerInvariant();
            if (!hooks.TryGetValue(key, out var list)) hooks[key] = list = new List<Func<IGameModeHandler, IEnumerator>>();
            list.Add(action);
        }

        /// <summary>Runs every hook added under key, one after the other, as the game mode does.</summary>
        public static IEnumerator TriggerHook(string key)
        {
            if (!hooks.TryGetValue(key.ToLowerInvariant(), out var list)) yield break;
            foreach (var hook in list.ToArray()) yield return hook(CurrentHandler);
        }
    }
}

namespace UnboundLib.Networking
{
    [AttributeUsage(AttributeTargets.Method)]
    public class UnboundRPC : Attribute { }

    public static class NetworkingManager
    {
        /// <summary>Calls the [UnboundRPC] method of that type here; an offline game has no other client.</summary>
        public static void RPC(Type targetType, string methodName, params object[] data)
        {
            MethodInfo method = targetType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == methodName && m.IsDefined(typeof(UnboundRPC)));
            if (method == null) throw new MissingMethodException(targetType.FullName, methodName);
            method.Invoke(null, data);
        }
    }
}
