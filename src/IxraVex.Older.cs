/*
 * Plugin entry point: Start installs each group of Harmony patches under its own Harmony ID, then
 * registers the card classes tied to those groups. Every group sits in its own try block, so a
 * failing install unpatches only that group, logs the error and lets the rest of Start continue.
 * The card rules are the one exception: if they fail, Start returns and the blessing, court and
 * necromancer cards are never built. Court and necromancer cards are also built only when their
 * own patches succeed, and the two blessings only when RoyalShieldPatches reports that it is
 * installed.
 */
using BepInEx;
using UnboundLib;
using UnboundLib.Cards;
using HarmonyLib;
using IxraVex.Cards;
using UnityEngine;
// Prevents game crashes when UnityEngine.UI isn't imported
using UnityEngine.UI;
// When used with the TMP package (from the Asset Store)
using TMPro;
using ModdingUtils.Extensions;
using System;
using IxraVex.MonoBehaviors;
using ModdingUtils.Utils;

namespace IxraVex
{
    /// <summary>
    /// These are hard dependencies, so BepInEx won't load this plugin unless all four listed
    /// plugins are present.
    /// </summary>
    [BepInDependency("root.rarity.lib", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.willis.rounds.unbound", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("pykess.rounds.plugins.moddingutils", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("pykess.rounds.plugins.cardchoicespawnuniquecardpatch", BepInDependency.DependencyFlags.HardDependency)]
    // Declares our mod to Bepin
    [BepInPlugin(ModId, ModName, Version)]
    // The game our mod is associated with
    [BepInProcess("Rounds.exe")]
    public class IxraVex : BaseUnityPlugin
    {
        private const string ModId = "SelbeLia1";
        private const string ModName = "IxraVexs";
        public const string Version = "3.0.5";
        public const string ModInitials = "KM";
        /// <summary>
        /// Assigned at the top of Start and null until then.
        /// </summary>
        public static IxraVex instance { get; private set; }
        void Start()
        {
            instance = this;
            Logger.LogInfo($"King's Mod {Version} loaded from {Info.Location}");
            // This first group uses the plugin ID itself; UnpatchSelf in the catch removes only
            // patches made through this Harmony instance.
            var harmony = new Harmony(ModId);
            try
            {
                // Art is loaded before the patches are installed, and an exception from either
                // step lands in the same catch.
                RoyalShield.LoadArt();
                RoyalShieldPatches.Install(harmony);
            }
            catch (Exception error)
            {
                harmony.UnpatchSelf();
                Logger.LogError($"Could not install the royal shields: {error}");
            }

            // A separate ID for each group keeps every UnpatchSelf limited to that group's own
            // patches.
            var guardShieldHarmony = new Harmony("SelbeLia1.RoyalGuardShield");
            try
            {
                RoyalGuardShield.Install(guardShieldHarmony);
            }
            catch (Exception error)
            {
                guardShieldHarmony.UnpatchSelf();
                Logger.LogError($"Could not install the Royal Guard shield: {error}");
            }

            var playerSizeHarmony = new Harmony("SelbeLia1.PlayerSize");
            try
            {
                PlayerSizePatch.Install(playerSizeHarmony);
            }
            catch (Exception error)
            {
                playerSizeHarmony.UnpatchSelf();
                Logger.LogError($"Could not install the minimum player size: {error}");
            }

            CustomCard.BuildCard<Cards.SelbeLia>();
            CustomCard.BuildCard<RoyalGuard>();
            CustomCard.BuildCard<Princess>();
            CustomCard.BuildCard<Prince>();
            CustomCard.BuildCard<TinyFrog>();
            CustomCard.BuildCard<Tadpole>();
            CustomCard.BuildCard<Toad>();
            CustomCard.BuildCard<KnightToad>();
            CustomCard.BuildCard<Frog>();
            CustomCard.BuildCard<FrogMender>();
            CustomCard.BuildCard<TankToad>();
            CustomCard.BuildCard<PrivateToad>();
            CustomCard.BuildCard<CorporalSalamander>();
            CustomCard.BuildCard<Sergeantnewts>();
            CustomCard.BuildCard<Emperor>();
            CustomCard.BuildCard<Empress>();
            CustomCard.BuildCard<JesterToad>();
            CustomCard.BuildCard<ArmsFrog>();
            CustomCard.BuildCard<BlockToad>();
            CustomCard.BuildCard<FrogMerchant>();
            CustomCard.BuildCard<Ixravex.Cards.FrogsRiskyDeal>();
            // Clone handles its own exceptions, so a failure there is logged without stopping the
            // cards that follow.
            RegisterClone();
            try
            {
                // Poison Dart Frog is built only when the toxic cloud loads; a false result logs a
                // warning instead of throwing.
                if (PoisonDartFrog.TryLoadToxicCloud())
                    CustomCard.BuildCard<PoisonDartFrog>();
                else
                    Logger.LogWarning("Poison Dart Frog could not load the vanilla Toxic Cloud effect.");
            }
            catch (Exception error)
            {
                Logger.LogError($"Could not prepare the Poison Dart Frog effects: {error}");
            }

            var cardHarmony = new Harmony("SelbeLia1.CardRules");
            try
            {
                CardGrantPatches.Install(cardHarmony);
                // Registers RoyalClassCard.CanReceive through the ModdingUtils card validation
                // hook; if this throws, the catch still unpatches the card-rule patches installed
                // just before.
                ModdingUtils.Utils.Cards.instance.AddCardValidationFunction(RoyalClassCard.CanReceive);
            }
            catch (Exception error)
            {
                cardHarmony.UnpatchSelf();
                Logger.LogError($"Could not install card prerequisites: {error}");
                // Returning here also skips the blessings, court cards and necromancer cards
                // registered below.
                return;
            }

            // Installed is read after the royal shield block above, so when that install failed
            // the two blessing cards are never built.
            if (RoyalShieldPatches.Installed)
            {
                CustomCard.BuildCard<KingsBlessing>();
                CustomCard.BuildCard<EmperorsBlessing>();
            }
            RegisterCourtCards();
            RegisterNecromancerCards();
        }

        void RegisterClone()
        {
            try
            {
                // Hooks are installed before the card is built, so if InstallHooks throws, Clone
                // is never built.
                CloneEffect.InstallHooks();
                // The callback receives the built CardInfo and checks that UnboundLib's card
                // registry holds it under its name; it only logs and never undoes the build.
                CustomCard.BuildCard<CloneCard>(card =>
                {
                    if (card != null && UnboundLib.Utils.CardManager.cards.ContainsKey(card.name))
                        Logger.LogInfo($"Clone registered in KM as {card.name}");
                    else
                        Logger.LogError("UnboundLib did not add Clone to the KM card list.");
                });
            }
            catch (Exception error)
            {
                Logger.LogError($"Could not initialize Clone: {error}");
            }
        }

        void RegisterCourtCards()
        {
            var harmony = new Harmony("SelbeLia1.CourtCombat");
            try
            {
                // Both the patches and the combat reset must succeed; an exception from either
                // unpatches this group and returns before any court card is built.
                CourtCombatPatches.Install(harmony);
                CourtCombatPatches.RegisterCombatReset();
            }
            catch (Exception error)
            {
                harmony.UnpatchSelf();
                Logger.LogError($"Could not install the Royal Courts combat effects: {error}");
                return;
            }

            CustomCard.BuildCard<DuskAcolyte>();
            CustomCard.BuildCard<LeechingHex>();
            CustomCard.BuildCard<WitheringHex>();
            CustomCard.BuildCard<HollowRegent>();
            CustomCard.BuildCard<DawnGuard>();
            CustomCard.BuildCard<LotusWard>();
            CustomCard.BuildCard<Sunflare>();
            CustomCard.BuildCard<RadiantRegent>();
        }

        void RegisterNecromancerCards()
        {
            var harmony = new Harmony("SelbeLia1.GhoulSummons");
            try
            {
                // The ghoul prefab is registered before the summon patches, which come from
                // CourtCombatPatches but sit under their own Harmony ID, so a failure here
                // unpatches only the summon patches.
                GhoulMinion.RegisterPrefab();
                CourtCombatPatches.InstallSummons(harmony);
            }
            catch (Exception error)
            {
                harmony.UnpatchSelf();
                Logger.LogError($"Could not install the ghoul summons: {error}");
                return;
            }

            // Reached only when the prefab and the summon patches both installed.
            CustomCard.BuildCard<NecromancerApprentice>();
            CustomCard.BuildCard<StitchedFlesh>();
            CustomCard.BuildCard<GraveClaws>();
            CustomCard.BuildCard<Necromancer>();
            CustomCard.BuildCard<DreadNecromancer>();
            CustomCard.BuildCard<Lich>();
            CustomCard.BuildCard<SoulRend>();
            CustomCard.BuildCard<UndyingFlesh>();
        }
    }
}
