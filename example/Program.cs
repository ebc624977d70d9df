/*
 * Example host: does the mod loader's and the game's part around the stand-ins. It makes the
 * managers and two players, lists the game's Toxic Cloud card, creates the plug-in so its Start
 * runs on the first frame, then reads commands from standard input:
 *   list                  the registered cards
 *   give <player> <card>  grant a card by title, through the card framework's checks
 *   cards <player>        the cards and stats a player holds
 *   block <player>        a normal block
 *   shoot <player>        fire the player's gun along its aim
 *   aim <player> <x> <y>  set the player's aim direction, as the game's input does
 *   hook <name>           run a game-mode hook (GameStart, PickEnd, PointStart, BattleStart, ...)
 *   key <key>             press a key for the draft reward picker (Home, LeftArrow, RightArrow, Return)
 *   frames <n>            advance n frames
 */
using System;
using System.Linq;
using ModdingUtils.Utils;
using UnboundLib.GameModes;
using UnboundLib.Utils;
using UnityEngine;

public static class Program
{
    /// <summary>The loader's and the game's start: the managers, the game's Toxic Cloud card, ModdingUtils' hooks, then the plug-in and its Start.</summary>
    public static IxraVex.IxraVex StartGame()
    {
        PlayerManager.instance = new GameObject("PlayerManager").AddComponent<PlayerManager>();
        CardChoice.instance = new GameObject("CardChoice").AddComponent<CardChoice>();
        var toxicCloud = new GameObject("Toxic Cloud");
        toxicCloud.AddComponent<CardInfo>().cardName = "Toxic Cloud";
        toxicCloud.AddComponent<Gun>().objectsToSpawn = new[] { new ObjectsToSpawn { effect = new GameObject("ToxicCloudEffect") } };
        CardChoice.instance.cards = new[] { toxicCloud.GetComponent<CardInfo>() };
        GameModeManager.SetGameMode("Deathmatch");
        ModdingUtils.AIMinion.AIMinionHandler.InstallHooks();
        var plugin = new GameObject("BepInEx_Manager").AddComponent<IxraVex.IxraVex>();
        StandInLoop.Frame();
        return plugin;
    }

    private static void Main()
    {
        IxraVex.IxraVex plugin = StartGame();
        PlayerManager.instance.SpawnPlayer(0, new Vector2(-5f, 0f), 1);
        PlayerManager.instance.SpawnPlayer(1, new Vector2(5f, 0f), 2);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            Player player = words.Length > 1 && int.TryParse(words[1], out int id) ? PlayerManager.instance.GetPlayerWithID(id) : null;
            switch (words[0])
            {
                case "list":
                    foreach (var card in CardManager.cards.Values) Console.WriteLine($"{card.cardInfo.cardName} ({card.cardInfo.rarity})");
                    break;
                case "give":
                    CardInfo info = CardManager.cards.Values.Select(c => c.cardInfo).FirstOrDefault(c => c.cardName == words[2]);
                    bool allowed = Cards.instance.PlayerIsAllowedCard(player, info);
                    if (allowed) Cards.instance.AddCardToPlayer(player, info, false, "", 0f, 0f, true);
                    Console.WriteLine(allowed ? $"Player {player.playerID} takes {info.cardName}" : $"Player {player.playerID} may not take {words[2]}");
                    break;
                case "cards":
                    CharacterData data = player.data;
                    Console.WriteLine($"Player {player.playerID}: {string.Join(", ", data.currentCards.Select(c => c.cardName))}");
                    Console.WriteLine($"  health {data.health}/{data.maxHealth}, damage x{data.weaponHandlerGun.damage}, ammo +{data.weaponHandlerGun.ammo}, reload x{data.weaponHandlerGun.reloadTime}, speed x{data.stats.movementSpeed}");
                    break;
                case "block":
                    player.data.block.TryBlock();
                    StandInLoop.Frame();
                    break;
                case "shoot":
                    player.data.weaponHandlerGun.Attack();
                    StandInLoop.Frame();
                    break;
                case "aim":
                    float[] xy = words[2].Split(' ').Select(float.Parse).ToArray();
                    player.data.aimDirection = new Vector2(xy[0], xy[1]).normalized;
                    break;
                case "hook":
                    plugin.StartCoroutine(GameModeManager.TriggerHook(words[1]));
                    for (int i = 0; i < 5; i++) StandInLoop.Frame();
                    break;
                case "key":
                    StandInLoop.Gui(EventType.KeyDown, Enum.Parse<KeyCode>(words[1]));
                    StandInLoop.Frame();
                    break;
                case "frames":
                    for (int i = int.Parse(words[1]); i > 0; i--) StandInLoop.Frame();
                    break;
                default:
                    Console.WriteLine($"Unknown command {words[0]}");
                    break;
            }
        }
        Console.WriteLine($"{UnityEngine.Object.FindObjectsOfType<Photon.Pun.PhotonView>().Count(v => v.name == "IxraVex.Ghoul")} ghouls in play");
    }
}
