/*
 * Lets a RoyalShield component on a player stop incoming damage. Install patches three
 * HealthHandler methods and then registers game-mode hooks. DoDamage gets a prefix that can absorb
 * a hit, and TakeDamage gets a transpiler that drops the damage-over-time delay while the shield
 * is intact. Revive gets a prefix that refills the shield in the sandbox. The hooks refill each
 * player's shield at point start, count finished points, and reset that count and blessing growth
 * at game start and game end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace IxraVex.MonoBehaviors
{
    /// <summary>
    /// Hooks the Royal Shield into damage. The shield absorbs a hit before it
    /// lands, and damage over time is taken all at once while it is intact.
    /// Shields refill at each point start and on sandbox respawns.
    /// </summary>
    internal static class RoyalShieldPatches
    {
        /// <summary>
        /// Set only after every patch and hook has registered, so it stays false if
        /// FindDamageMethod throws.
        /// </summary>
        internal static bool Installed { get; private set; }

        /// <summary>
        /// Completed rounds in the current match. Counted at PointEnd and reset
        /// when a game starts or ends.
        /// </summary>
        internal static int CompletedPoints { get; private set; }

        internal static void Install(Harmony harmony)
        {
            // Both lookups go through FindDamageMethod, so they resolve whether or not the game's
            // damage methods take a trailing DamageSource argument.
            MethodInfo takeDamage = FindDamageMethod("TakeDamage", typeof(Vector2), typeof(Vector2),
                typeof(Color), typeof(GameObject), typeof(Player), typeof(bool), typeof(bool));
            MethodInfo doDamage = FindDamageMethod("DoDamage", typeof(Vector2), typeof(Vector2),
                typeof(Color), typeof(GameObject), typeof(Player), typeof(bool), typeof(bool), typeof(bool));

            // Priority.Last runs this prefix after any other DoDamage prefixes, so __runOriginal
            // shows whether one of them has already cancelled the hit.
            harmony.Patch(original: doDamage,
                prefix: new HarmonyMethod(typeof(RoyalShieldPatches), nameof(AbsorbDamage)) { priority = Priority.Last });

            // While the shield is intact, damage is not spread over time.
            harmony.Patch(original: takeDamage,
                transpiler: new HarmonyMethod(typeof(RoyalShieldPatches), nameof(RouteHitToShield)));

            harmony.Patch(original: AccessTools.DeclaredMethod(typeof(HealthHandler), nameof(HealthHandler.Revive), new[] { typeof(bool) }),
                prefix: new HarmonyMethod(typeof(RoyalShieldPatches), nameof(RefillOnSandboxRespawn)));

            // Game start and game end share ResetMatch, so CompletedPoints is zero both when a
            // match begins and after it finishes.
            GameModeManager.AddHook(GameModeHooks.HookGameStart, ResetMatch);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, CountCompletedPoint);
            GameModeManager.AddHook(GameModeHooks.HookPointStart, RefillAtPointStart);
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, ResetMatch);
            Installed = true;
        }

        // Newer game builds append a DamageSource parameter; older ones lack it.
        private static MethodInfo FindDamageMethod(string name, params Type[] parameters)
        {
            Type health = typeof(HealthHandler);
            Type source = AccessTools.Inner(health, "DamageSource");
            // Tries the signature with DamageSource appended first; for DoDamage that means the
            // eight listed types plus DamageSource. If that type or overload is absent, the plain
            // signature is used. If neither exists, a MissingMethodException stops Install before
            // Installed is set.
            MethodInfo method = source == null
                ? null
                : AccessTools.DeclaredMethod(health, name, parameters.Append(source).ToArray());
            return method ?? AccessTools.DeclaredMethod(health, name, parameters)
                ?? throw new MissingMethodException(health.FullName, name);
        }

        // Every read of CharacterStatModifiers.secondsToTakeDamageOver is passed
        // through GetDamageDelay, which returns zero while the shield is intact.
        private static IEnumerable<CodeInstruction> RouteHitToShield(IEnumerable<CodeInstruction> instructions)
        {
            FieldInfo delayField = AccessTools.Field(typeof(CharacterStatModifiers), nameof(CharacterStatModifiers.secondsToTakeDamageOver));
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                // After an instruction pushes secondsToTakeDamageOver, that float is on the stack.
                // Argument 0, the HealthHandler instance, is pushed next. GetDamageDelay takes
                // both in that parameter order and leaves the adjusted delay for the original code
                // to use.
                if (instruction.LoadsField(delayField))
                {
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(RoyalShieldPatches), nameof(GetDamageDelay));
                }
            }
        }

        /// <summary>
        /// Returns the original delay when the player has no shield or it is not intact, so only an
        /// intact shield changes the timing.
        /// </summary>
        private static float GetDamageDelay(float delay, HealthHandler handler)
        {
            RoyalShield shield = handler.GetComponent<RoyalShield>();
            return shield != null && shield.IsIntact ? 0f : delay;
        }

        /// <summary>
        /// Returning true lets DoDamage run, and returning false skips it. Hits are left alone if
        /// an earlier prefix already cancelled them or the player is respawning. TryAbsorb gets the
        /// hit's size as a vector length; for example, damage (3, 4) gives 5. When it accepts,
        /// damage is zeroed and the original is skipped.
        /// </summary>
        private static bool AbsorbDamage(HealthHandler __instance, bool __runOriginal, ref Vector2 damage, bool ignoreBlock)
        {
            if (!__runOriginal || __instance.isRespawning)
            {
                return true;
            }

            RoyalShield shield = __instance.GetComponent<RoyalShield>();
            if (shield == null || !shield.TryAbsorb(damage.magnitude, ignoreBlock))
            {
                return true;
            }

            damage = Vector2.zero;
            return false;
        }

        private static IEnumerator ResetMatch(IGameModeHandler _)
        {
            CompletedPoints = 0;
            foreach (RoyalShield shield in PlayerShields())
            {
                shield.ResetBlessingGrowth();
            }
            yield break;
        }

        private static IEnumerator CountCompletedPoint(IGameModeHandler _)
        {
            CompletedPoints++;
            yield break;
        }

        private static IEnumerator RefillAtPointStart(IGameModeHandler _)
        {
            foreach (RoyalShield shield in PlayerShields())
            {
                shield.Refill();
            }
            yield break;
        }

        /// <summary>
        /// Yields nothing when there is no PlayerManager, and skips null players and players
        /// without a shield, so callers need no null checks.
        /// </summary>
        private static IEnumerable<RoyalShield> PlayerShields()
        {
            if (PlayerManager.instance == null)
            {
                yield break;
            }

            foreach (Player player in PlayerManager.instance.players)
            {
                RoyalShield shield = player != null ? player.GetComponent<RoyalShield>() : null;
                if (shield != null)
                {
                    yield return shield;
                }
            }
        }

        private static void RefillOnSandboxRespawn(HealthHandler __instance, bool isFullRevive)
        {
            // Refills only on a full revive of a player who is still dead, while the GM_Test
            // sandbox mode is active. Being a prefix, it reads the dead flag before Revive runs.
            if (isFullRevive && GM_Test.instance != null && GM_Test.instance.isActiveAndEnabled
                    && __instance.GetComponent<CharacterData>().dead)
            {
                RoyalShield shield = __instance.GetComponent<RoyalShield>();
                if (shield != null)
                {
                    shield.Refill();
                }
            }
        }
    }
}
