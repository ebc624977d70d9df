// Starts the mod once for all tests through the example host's start, and gives each test new players.
using System.Linq;
using UnboundLib.GameModes;
using UnboundLib.Utils;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxraVex.Tests
{
    internal static class Game
    {
        internal static readonly global::IxraVex.IxraVex Plugin;

        static Game()
        {
            Plugin = Program.StartGame();
        }

        /// <summary>A player far from the others and from the map's centre, or x units beside one.</summary>
        internal static Player NewPlayer(int team = 0, float x = 0f, Player beside = null) => PlayerManager.instance.SpawnPlayer(team,
            beside != null ? (Vector2)beside.transform.position + new Vector2(x, 0f) : new Vector2(0f, -200f * (PlayerManager.instance.players.Count + 1)));

        internal static CardInfo Card(string title) => CardManager.cards.Values.Select(c => c.cardInfo).First(c => c.cardName == title);

        /// <summary>Grants through the card framework, as a pick or a reward does; false when refused.</summary>
        internal static bool Give(Player player, string title)
        {
            CardInfo card = Card(title);
            if (!ModdingUtils.Utils.Cards.instance.PlayerIsAllowedCard(player, card)) return false;
            int before = player.data.currentCards.Count;
            ModdingUtils.Utils.Cards.instance.AddCardToPlayer(player, card, false, "", 0f, 0f, true);
            return player.data.currentCards.Count > before;
        }

        internal static void Hook(string name)
        {
            Plugin.StartCoroutine(GameModeManager.TriggerHook(name));
            Frames(5);
        }

        internal static void Frames(int count)
        {
            for (int i = 0; i < count; i++) StandInLoop.Frame();
        }
    }
}
