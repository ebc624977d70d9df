/*
 * At startup the plugin stores itself as the shared instance, then installs groups of Harmony
 * patches, each under its own Harmony id; if a group's install throws, that group's patches are
 * removed and an error is logged. Card building follows: the base cards, Clone, the Poison Dart
 * Frog only when its toxic cloud effect loads, and then the card-grant rules, whose failure makes
 * Start return before anything later is registered. The blessings and the Emperor's treasure are
 * built only when the royal shield patches report Installed. The court and necromancer cards are
 * each built only after their own patches install. Several build callbacks store the built card in
 * static fields of other classes.
 */
using System.Linq;
using BepInEx;
using HarmonyLib;
using SelbeLia.Cards;
using Ixravex.Cards;
using IxraVex.Cards;
using IxraVex.MonoBehaviors;
using UnboundLib;
using UnboundLib.Cards;
using System;
using ModdingUtils.Extensions;
using ModdingUtils.Utils;
using UnboundLib.Utils;
using UnityEngine;


namespace IxraVex
{
    [BepInDependency("root.rarity.lib")]
    [BepInDependency("com.willis.rounds.unbound")]
    [BepInDependency("pykess.rounds.plugins.moddingutils")]
    [BepInDependency("pykess.rounds.plugins.cardchoicespawnuniquecardpatch")]
    [BepInPlugin(ModId, ModName, Version)]
    [BepInProcess("Rounds.exe")]
    public class IxraVex : BaseUnityPlugin
    {
        private const string ModId = "SelbeLia1";
        private const string ModName = "IxraVexs";
        public const string Version = "3.0.10";
        public const string ModInitials = "KM";

        /// <summary>
        /// Assigned at the start of Start, so it stays null until the plugin has started.
        /// </summary>
        public static IxraVex instance { get; private set; }

        
        
        void Start()
        {
            instance = this;
            Logger.LogInfo($"King's Mod {Version} loaded from {Info.Location}");

            // UnpatchSelf removes only the patches made under this instance's id, so a failure
            // here leaves other groups' patches alone.
            var harmony = new Harmony(ModId);
            try
            {
                // The art is loaded before the patches are installed; a throw from either step
                // lands in the catch, which removes any shield patches already applied.
                RoyalShield.LoadArt();
                RoyalShieldPatches.Install(harmony);
            }
            catch (Exception exception)
            {
                harmony.UnpatchSelf();
                Logger.LogError($"Could not install the royal shields: {exception}");
            }

            // A separate id keeps a guard-shield failure from removing the royal shield patches
            // installed above, and the reverse.
            var guardHarmony = new Harmony($"{ModId}.RoyalGuardShield");
            try
            {
                RoyalGuardShield.Install(guardHarmony);
            }
            catch (Exception exception)
            {
                guardHarmony.UnpatchSelf();
                Logger.LogError($"Could not install the Royal Guard shield: {exception}");
            }

            var sizeHarmony = new Harmony($"{ModId}.PlayerSize");
            try
            {
                PlayerSizePatch.Install(sizeHarmony);
            }
            catch (Exception exception)
            {
                sizeHarmony.UnpatchSelf();
                Logger.LogError($"Could not install the minimum player size: {exception}");
            }

            CustomCard.BuildCard<Cards.SelbeLia>();
            // The callback receives the built CardInfo and stores it in a static field of another
            // class, so that class can refer to this exact card instance.
            CustomCard.BuildCard<RoyalGuard>(card => ImperialGuardEffect.RoyalGuardCard = card);
            CustomCard.BuildCard<Princess>(card => EmperorTreasure.PrincessReward = card);
            CustomCard.BuildCard<Prince>(card => EmperorTreasure.PrinceReward = card);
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
            CustomCard.BuildCard<FrogsRiskyDeal>();
            // RegisterClone catches its own exceptions, so a Clone failure only logs and the
            // registrations after it still run.
            RegisterClone();
            try
            {
                // The card is built only when TryLoadToxicCloud returns true; false logs a warning
                // and skips the card, while an exception logs an error and also skips it.
                if (PoisonDartFrog.TryLoadToxicCloud())
                    CustomCard.BuildCard<PoisonDartFrog>();
                else
                    Logger.LogWarning("Poison Dart Frog could not load the vanilla Toxic Cloud effect.");
            }
            catch (Exception exception)
            {
                Logger.LogError($"Could not prepare the Poison Dart Frog effects: {exception}");
            }

            var cardHarmony = new Harmony($"{ModId}.CardRules");
            try
            {
                // The patches are installed first and CanReceive is then added to ModdingUtils'
                // card validation functions; if either step throws, both the patches and the rest
                // of Start are abandoned.
                CardGrantPatches.Install(cardHarmony);
                ModdingUtils.Utils.Cards.instance
                    .AddCardValidationFunction(CardGrantPatches.CanReceive);
            }
            catch (Exception exception)
            {
                cardHarmony.UnpatchSelf();
                Logger.LogError($"Could not install card prerequisites: {exception}");
                // Returning here skips the blessings, the treasure, the court cards and the
                // necromancer cards, because those steps follow in this method.
                return;
            }

            // The blessings and the treasure depend on the royal shield patches, so they are built
            // only when the shield install above succeeded.
            if (RoyalShieldPatches.Installed)
            {
                CustomCard.BuildCard<KingsBlessing>();
                CustomCard.BuildCard<EmperorsBlessing>(card =>
                {
                    // The blessing is registered as a hidden card with ModdingUtils and is also
                    // kept as EmperorTreasure.Blessing for the treasure card to use.
                    ModdingUtils.Utils.Cards.instance.AddHiddenCard(card);
                    EmperorTreasure.Blessing = card;
                });
                RegisterEmperorTreasure();
            }
            RegisterCourtCards();
            RegisterNecromancerCards();
        }

        /// <summary>
        /// The hooks are installed and the Imperial Guard is built before the treasure card; an
        /// exception logs an error and skips the remaining steps, but cards built before it stay
        /// registered.
        /// </summary>
        private void RegisterEmperorTreasure()
        {
            try
            {
                DraftRewardChoice.InstallHooks();
                ImperialGuardEffect.InstallHooks();
                CustomCard.BuildCard<ImperialGuard>(card =>
                {
                    ModdingUtils.Utils.Cards.instance.AddHiddenCard(card);
                    EmperorTreasure.Guard = card;
                });
                CustomCard.BuildCard<EmperorTreasure>();
            }
            catch (Exception exception)
            {
                Logger.LogError($"Could not register Imperial Treasury: {exception}");
            }
        }

        /// <summary>
        /// The callback checks that UnboundLib's CardManager lists the built card by name and logs
        /// either the registration or an error.
        /// </summary>
        private void RegisterClone()
        {
            try
            {
                DraftRewardChoice.InstallHooks();
                CustomCard.BuildCard<CloneCard>(card =>
                {
                    if (card != null && CardManager.cards.ContainsKey(card.name))
                        Logger.LogInfo($"Clone registered in {IxraVex.ModInitials} as {card.name}");
                    else
                        Logger.LogError("UnboundLib did not add Clone to the KM card list.");
                });
            }
            catch (Exception exception)
            {
                Logger.LogError($"Could not initialize Clone: {exception}");
            }
        }

        /// <summary>
        /// The court cards are built only when both the combat patches and the combat reset
        /// registration succeed; a failure removes this group's patches and returns before any card
        /// is built.
        /// </summary>
        private void RegisterCourtCards()
        {
            var harmony = new Harmony($"{ModId}.CourtCombat");
            try
            {
                CourtCombatPatches.Install(harmony);
                CourtCombatPatches.RegisterCombatReset();
            }
            catch (Exception exception)
            {
                harmony.UnpatchSelf();
                Logger.LogError($"Could not install the Royal Courts combat effects: {exception}");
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

        /// <summary>
        /// The ghoul prefab is registered before the summon patches; if either step throws, the
        /// patches are removed and none of the necromancer cards are built.
        /// </summary>
        private void RegisterNecromancerCards()
        {
            var harmony = new Harmony($"{ModId}.GhoulSummons");
            try
            {
                GhoulMinion.RegisterPrefab();
                CourtCombatPatches.InstallSummons(harmony);
            }
            catch (Exception exception)
            {
                harmony.UnpatchSelf();
                Logger.LogError($"Could not install the ghoul summons: {exception}");
                return;
            }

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
