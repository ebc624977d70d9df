/*
 * Adds a player-attached shield drawn above the head with its own health bar that absorbs incoming
 * damage before the player's health. Cards add and remove shield kinds through Equip and Unequip,
 * and SelectShield makes the kind with the largest capacity active. RoyalShieldPatches installs a
 * DoDamage prefix that cancels absorbed hits and a TakeDamage transpiler that zeroes the delay
 * field read while the shield holds. The patches also refill the shield at each point start and on
 * a full revive in the sandbox mode. LoadArt must run before any shield component is added, since
 * Awake reads the static sprites.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace IxraVex.MonoBehaviors
{
    /// <summary>
    /// Lives on the player object and stays enabled only while some equipped kind yields a positive
    /// capacity.
    /// </summary>
    internal sealed class RoyalShield : MonoBehaviour
    {
        private static readonly Color Gold = new Color32(255, 201, 67, 255);
        private static readonly Color Violet = new Color32(225, 157, 255, 255);
        private static readonly Color Blue = new Color32(116, 207, 255, 255);
        private static readonly Color Amber = new Color32(255, 156, 77, 255);
        /// <summary>
        /// Filled by LoadArt; a component created before LoadArt gets renderers with null sprites.
        /// </summary>
        private static Sprite kingSprite = null;
        private static Sprite queenSprite = null;
        private static Sprite blessingSprite = null;
        private static Sprite swordSprite = null;
        private static Sprite barSprite = null;
        /// <summary>
        /// Width of a full health fill in the visual's local units; the fill shrinks from this
        /// toward 0.
        /// </summary>
        private const float BarWidth = 1.15f;
        private const float BarOffset = -0.57f;
        internal const float EmperorsBlessingFraction = 0.025f;
        internal const float RoyalCrownFraction = 0.15f;
        /// <summary>
        /// Flat capacity that does not depend on the player's max health; it is also the bonus
        /// added to King and Empress when SelbeLia is equipped.
        /// </summary>
        private const float SelbeLiaCapacity = 50f;

        /// <summary>
        /// Duplicates are kept, and Unequip removes one occurrence, so a kind equipped twice needs
        /// two Unequip calls.
        /// </summary>
        private readonly List<RoyalShieldKind> equippedShields = new List<RoyalShieldKind>();
        private RoyalShieldKind activeShield;
        private float maxHealth;
        /// <summary>
        /// Counts up from 0 to maxHealth; the shield is intact while it stays below.
        /// </summary>
        private float absorbedDamage;
        private CharacterData data;
        private CrownPos anchor;
        private Transform visual;
        private SpriteRenderer shieldRenderer;
        private SpriteRenderer healthFill;

        /// <summary>
        /// With maxHealth 0 this is false, so an empty selection also counts as broken.
        /// </summary>
        internal bool IsIntact => this.absorbedDamage < this.maxHealth;

        internal static void LoadArt()
        {
            kingSprite = EmbeddedSprite.Load("KingCrown", BarWidth, 205, float.PositiveInfinity, false);
            queenSprite = EmbeddedSprite.Load("QueenCrown", BarWidth, 205, float.PositiveInfinity, false);
            blessingSprite = EmbeddedSprite.Load("BlessingShield", BarWidth, 180, 0.93f, false);
            swordSprite = EmbeddedSprite.Load("EmperorsSword", BarWidth, 205, 0.99f, false);
            barSprite = EmbeddedSprite.Square;
        }

        internal static void Equip(Player player, RoyalShieldKind kind)
        {
            // Shields are not attached until the patches exist, since nothing would absorb damage
            // otherwise.
            if (!RoyalShieldPatches.Installed)
            {
                return;
            }

            var shield = player.gameObject.GetOrAddComponent<RoyalShield>();
            shield.equippedShields.Add(kind);
            shield.SelectShield();
        }

        internal static void Unequip(Player player, RoyalShieldKind kind)
        {
            var shield = player.GetComponent<RoyalShield>();
            if (shield != null && shield.equippedShields.Remove(kind))
            {
                shield.SelectShield();
            }
        }

        /// <summary>
        /// Builds card text: Emperor shows "15% Max HP", EmperorsBlessing "2.5% Max HP", SelbeLia
        /// "50 HP" and KingsBlessing "25 HP". Blessings are labelled "Shield" and every other kind
        /// "Crown Shield".
        /// </summary>
        internal static CardInfoStat ShieldStat(RoyalShieldKind kind)
        {
            var fraction = MaxHealthFraction(kind);
            return new CardInfoStat
            {
                positive = true,
                stat = kind is RoyalShieldKind.KingsBlessing or RoyalShieldKind.EmperorsBlessing
                    ? "Shield"
                    : "Crown Shield",
                amount = fraction > 0f ? $"{fraction:0.#%} Max HP" : $"{ShieldCapacity(kind, 0f)} HP",
                simepleAmount = CardInfoStat.SimpleAmount.notAssigned,
            };
        }

        /// <summary>
        /// SelbeLia and KingsBlessing are flat amounts; every other kind scales with max health,
        /// and King scales by 0 from MaxHealthFraction.
        /// </summary>
        private static float ShieldCapacity(RoyalShieldKind kind, float playerMaxHealth) =>
            kind == RoyalShieldKind.SelbeLia ? SelbeLiaCapacity :
            kind == RoyalShieldKind.KingsBlessing ? 25f :
            playerMaxHealth * MaxHealthFraction(kind);

        private static float MaxHealthFraction(RoyalShieldKind kind) => kind switch
        {
            RoyalShieldKind.Emperor => RoyalCrownFraction,
            RoyalShieldKind.Empress => RoyalCrownFraction,
            RoyalShieldKind.EmperorsBlessing => EmperorsBlessingFraction,
            _ => 0f,
        };

        private void Awake()
        {
            // Awake also runs when GetOrAddComponent adds the component, so the player must
            // already have CharacterData.
            this.data = GetComponent<CharacterData>();
            this.anchor = GetComponentInChildren<CrownPos>(true);
            this.visual = new GameObject("Royal Shield").transform;
            this.visual.SetParent(transform, false);
            this.visual.gameObject.SetActive(false);

            var hpSprite = this.data.healthHandler.hpSprite;
            // Draws above the player's HP sprite, falling back to layer 0 and order 1 without one.
            var layer = hpSprite != null ? hpSprite.sortingLayerID : 0;
            var order = hpSprite != null ? hpSprite.sortingOrder + 1 : 1;
            this.shieldRenderer = AddSprite("Shield", kingSprite, Gold, layer, order);
            var trough = AddSprite("Shield HP", barSprite, new Color32(42, 28, 32, 255), layer, order);
            var troughTransform = trough.transform;
            troughTransform.localPosition = new Vector3(0f, BarOffset, 0f);
            // The trough is drawn larger than the fill (1.23 by 0.17 against 1.15 by 0.09), so a
            // dark border shows around it.
            troughTransform.localScale = new Vector3(1.23f, 0.17f, 1f);
            this.healthFill = AddSprite("Remaining HP", barSprite, Gold, layer, order + 1);
            UpdateAppearance();
            UpdateVisual();
        }

        /// <summary>
        /// Keeps the kind with the largest capacity, and the first wins a tie. At 100 max HP,
        /// Emperor (15) beats EmperorsBlessing (2.5). With SelbeLia and Empress, SelbeLia is
        /// skipped and Empress gets 15 + 50 = 65; with SelbeLia and King, both come to 50, so the
        /// earlier one stays.
        /// </summary>
        private void SelectShield()
        {
            var playerMaxHealth = GetComponent<CharacterData>().maxHealth;
            var hasCrown = this.equippedShields.Contains(RoyalShieldKind.Emperor)
                           || this.equippedShields.Contains(RoyalShieldKind.Empress);
            var includesSelbeLia = this.equippedShields.Contains(RoyalShieldKind.SelbeLia);
            this.maxHealth = 0f;
            foreach (var shield in this.equippedShields)
            {
                if (shield == RoyalShieldKind.SelbeLia && hasCrown)
                {
                    continue;
                }

                var capacity = ShieldCapacity(shield, playerMaxHealth);
                if (includesSelbeLia && (shield == RoyalShieldKind.King || shield == RoyalShieldKind.Empress))
                {
                    capacity += SelbeLiaCapacity;
                }

                if (capacity > this.maxHealth)
                {
                    this.activeShield = shield;
                    this.maxHealth = capacity;
                }
            }

            // Disabling stops LateUpdate, and UpdateVisual hides the visual because IsIntact is
            // false at 0.
            enabled = this.maxHealth > 0f;
            // Otherwise absorbed damage carries over when the selection changes; if the new
            // maximum is below it, the shield stays broken until Refill.
            if (this.maxHealth == 0f)
            {
                this.absorbedDamage = 0f;
            }

            UpdateAppearance();
            UpdateVisual();
        }

        internal void Refill()
        {
            this.absorbedDamage = 0f;
            SelectShield();
        }

        internal bool TryAbsorb(float damage, bool ignoreBlock)
        {
            // Refuses while broken, for non-positive damage, when not playing or dead, or while
            // blocking unless ignoreBlock. A block then handles the hit.
            if (!IsIntact || damage <= 0f || !this.data.isPlaying || this.data.dead
                || (!ignoreBlock && this.data.block.IsBlocking()))
            {
                return false;
            }

            // The whole hit counts as absorbed even past the remaining amount: with max 15,
            // absorbed 10 and a hit of 20, absorbed becomes 15 and all 20 are cancelled.
            this.absorbedDamage = Mathf.Min(this.maxHealth, this.absorbedDamage + damage);
            UpdateVisual();
            return true;
        }

        private void LateUpdate()
        {
            if (!IsIntact)
            {
                return;
            }

            // The 0.01 floor avoids dividing by zero, and the inverse scale keeps the shield the
            // same world size whatever the player's scale.
            var rootScale = Mathf.Max(0.01f, Mathf.Abs(transform.lossyScale.y));
            var anchorPosition = this.anchor != null
                ? this.anchor.transform.position + Vector3.up * this.anchor.GetOffset()
                : transform.position + Vector3.up * rootScale;
            // Bobs between 0.87 and 1.03 units above the anchor, one cycle about every 1.57
            // seconds.
            var bob = 0.95f + 0.08f * Mathf.Sin(Time.time * 4f);
            this.visual.SetPositionAndRotation(anchorPosition + Vector3.up * bob, Quaternion.identity);
            this.visual.localScale = Vector3.one / rootScale;
        }

        private void UpdateAppearance()
        {
            // Skips a call from SelectShield before Awake built the renderers, and skips an empty
            // selection so the last look stays.
            if (this.shieldRenderer == null || this.maxHealth == 0f)
            {
                return;
            }

            var (sprite, color) = this.activeShield switch
            {
                RoyalShieldKind.Empress => (queenSprite, Violet),
                RoyalShieldKind.KingsBlessing => (blessingSprite, Blue),
                RoyalShieldKind.EmperorsBlessing => (swordSprite, Amber),
                _ => (kingSprite, Gold),
            };
            this.shieldRenderer.sprite = sprite;
            this.shieldRenderer.color = color;
            // Only the sword sprite is tilted, by -33 degrees.
            this.shieldRenderer.transform.localRotation = this.activeShield == RoyalShieldKind.EmperorsBlessing
                ? Quaternion.Euler(0f, 0f, -33f)
                : Quaternion.identity;
            this.healthFill.color = color;
        }

        private void UpdateVisual()
        {
            if (this.visual == null)
            {
                return;
            }

            this.visual.gameObject.SetActive(IsIntact);
            // Fill width follows the share still left: max 15 with 6 absorbed gives 1.15 × 0.6 =
            // 0.69, shifted by (0.69 - 1.15) / 2 = -0.23, so it shrinks toward one side.
            var remaining = IsIntact ? BarWidth * (1f - this.absorbedDamage / this.maxHealth) : 0f;
            this.healthFill.transform.localScale = new Vector3(remaining, 0.09f, 1f);
            this.healthFill.transform.localPosition = new Vector3((remaining - BarWidth) * 0.5f, BarOffset, 0f);
        }

        private SpriteRenderer AddSprite(string name, Sprite sprite, Color color, int layer, int order)
        {
            var renderer = new GameObject(name).AddComponent<SpriteRenderer>();
            renderer.transform.SetParent(this.visual, false);
            renderer.sprite = sprite;
            renderer.color = color;
            renderer.sortingLayerID = layer;
            renderer.sortingOrder = order;
            return renderer;
        }
    }

    /// <summary>
    /// Hooks the game's damage path so a RoyalShield on the player is consulted first.
    /// </summary>
    internal static class RoyalShieldPatches
    {
        /// <summary>
        /// Set only after every patch and hook is in place; Equip checks it.
        /// </summary>
        internal static bool Installed { get; private set; }

        internal static void Install(Harmony harmony)
        {
            var takeDamage = FindDamageMethod("TakeDamage", typeof(Vector2), typeof(Vector2), typeof(Color),
                typeof(GameObject), typeof(Player), typeof(bool), typeof(bool));
            var doDamage = FindDamageMethod("DoDamage", typeof(Vector2), typeof(Vector2), typeof(Color),
                typeof(GameObject), typeof(Player), typeof(bool), typeof(bool), typeof(bool));

            // Priority.Last orders this prefix after other prefixes, and AbsorbDamage reads
            // __runOriginal so a hit an earlier prefix already cancelled is left alone.
            harmony.Patch(
                doDamage,
                prefix: new HarmonyMethod(typeof(RoyalShieldPatches), nameof(AbsorbDamage))
                    { priority = Priority.Last });
            harmony.Patch(takeDamage, transpiler: new HarmonyMethod(typeof(RoyalShieldPatches),
                nameof(RouteHitToShield)));
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(HealthHandler), nameof(HealthHandler.Revive), new[] { typeof(bool) }),
                prefix: new HarmonyMethod(typeof(RoyalShieldPatches), nameof(RefillOnSandboxRespawn)));
            GameModeManager.AddHook(GameModeHooks.HookPointStart, RefillAtPointStart);
            Installed = true;
        }

        private static MethodInfo FindDamageMethod(string name, params Type[] parameters)
        {
            var type = typeof(HealthHandler);
            // Prefers the overload that takes an extra DamageSource argument when that nested type
            // exists, falls back to the shorter signature, and throws if neither is found.
            var damageSourceType = AccessTools.Inner(type, "DamageSource");
            var damageSourceOverload = damageSourceType == null
                ? null
                : AccessTools.DeclaredMethod(type, name, parameters.Append(damageSourceType).ToArray());
            return damageSourceOverload
                   ?? AccessTools.DeclaredMethod(type, name, parameters)
                   ?? throw new MissingMethodException(type.FullName, name);
        }

        /// <summary>
        /// After each load of secondsToTakeDamageOver it pushes the handler (ldarg_0) and calls
        /// GetDamageDelay(delay, handler). That matches the stack order and leaves the replaced
        /// value where the original was.
        /// </summary>
        private static IEnumerable<CodeInstruction> RouteHitToShield(IEnumerable<CodeInstruction> instructions)
        {
            var delayField = AccessTools.Field(typeof(CharacterStatModifiers), nameof(CharacterStatModifiers.secondsToTakeDamageOver));
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (instruction.LoadsField(delayField))
                {
                    yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    yield return CodeInstruction.Call(typeof(RoyalShieldPatches), nameof(GetDamageDelay));
                }
            }
        }

        private static float GetDamageDelay(float delay, HealthHandler handler)
        {
            var shield = handler.GetComponent<RoyalShield>();
            // Zero while an intact shield exists; otherwise the original value passes through
            // unchanged.
            return shield != null && shield.IsIntact ? 0f : delay;
        }

        private static bool AbsorbDamage(HealthHandler __instance, bool __runOriginal, ref Vector2 damage, bool ignoreBlock)
        {
            // Leaves the hit alone if another prefix already skipped the original or the player is
            // respawning.
            if (!__runOriginal || __instance.isRespawning)
            {
                return true;
            }

            var shield = __instance.GetComponent<RoyalShield>();
            if (shield == null || !shield.TryAbsorb(damage.magnitude, ignoreBlock))
            {
                return true;
            }

            // An absorbed hit is zeroed and the original DoDamage is skipped.
            damage = Vector2.zero;
            return false;
        }

        private static IEnumerator RefillAtPointStart(UnboundLib.GameModes.IGameModeHandler _)
        {
            // Runs on every client for every player, since the shield's state lives on each local
            // component and is not synced.
            foreach (var player in PlayerManager.instance.players)
            {
                var shield = player.GetComponent<RoyalShield>();
                if (shield != null)
                {
                    shield.Refill();
                }
            }

            yield break;
        }

        private static void RefillOnSandboxRespawn(HealthHandler __instance, bool isFullRevive)
        {
            // Refills only on a full revive of a dead player while the sandbox mode is active; as
            // a prefix it runs before Revive, when dead still holds. Rounds use the point-start
            // hook instead.
            if (isFullRevive && GM_Test.instance != null && GM_Test.instance.isActiveAndEnabled
                && __instance.GetComponent<CharacterData>().dead)
            {
                var shield = __instance.GetComponent<RoyalShield>();
                if (shield != null)
                {
                    shield.Refill();
                }
            }
        }
    }
}
