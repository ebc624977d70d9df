/*
 * Raises a network-instantiated shield in front of a player who does a real block while holding
 * the RoyalGuard card, and keeps at most one shield per player ID in the static Active map.
 * Install must run first: it registers the prefab, patches the block RPC and adds the point and
 * game hooks. The owning client aims the shield each frame and streams facing, capacity and
 * remaining to the others, who only place it from the received values. A projectile touching the
 * trigger collider is stopped by RoyalGuardShieldSurface only when it is an enemy shot moving
 * against the facing. Damage is applied on the owner's client, either directly or through an RPC
 * sent from the attacker's client.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnboundLib;
using UnboundLib.GameModes;
using UnityEngine;

namespace IxraVex.MonoBehaviors
{
    /// <summary>
    /// Derives from Damagable so hits arrive through TakeDamage, and implements IPunObservable so
    /// OnPhotonSerializeView carries its state; the shield is only usable while IsIntact holds.
    /// </summary>
    internal sealed class RoyalGuardShield : Damagable, IPunInstantiateMagicCallback, IPunObservable
    {
        /// <summary>
        /// Capacity is the owner's max health times this, so 100 max HP gives a shield of 2.5
        /// points; both spawning and Refill use it.
        /// </summary>
        internal const float CapacityFraction = 0.025f;

        /// <summary>
        /// The same key registers the pool template and is passed to PhotonNetwork.Instantiate, so
        /// the two must stay equal.
        /// </summary>
        private const string PrefabName = "IxraVex.RoyalGuardShield";
        /// <summary>
        /// Written in OnPhotonInstantiate on every client; an entry leaves only through OnDisable,
        /// and only when it still points at the disabling instance.
        /// </summary>
        private static readonly Dictionary<int, RoyalGuardShield> Active = new Dictionary<int, RoyalGuardShield>();
        /// <summary>
        /// Collider points in local space; UpdatePosition scales them by the per-frame size, so
        /// they are not world units.
        /// </summary>
        private static readonly Vector2[] ShieldOutline = new[]
        {
            new Vector2(-0.11f, 0.42f), new Vector2(-0.08f, 0.43f), new Vector2(0.02f, 0.31f), new Vector2(0.08f, 0.17f),
            new Vector2(0.105f, 0f), new Vector2(0.08f, -0.17f), new Vector2(0.02f, -0.31f), new Vector2(-0.08f, -0.43f),
            new Vector2(-0.11f, -0.42f), new Vector2(-0.036f, -0.31f), new Vector2(0.031f, -0.17f), new Vector2(0.061f, 0f),
            new Vector2(0.031f, 0.17f), new Vector2(-0.036f, 0.31f),
        };

        private Player owner;
        private int ownerId;
        private Vector2 facing = Vector2.right;
        private PhotonView view;
        private PolygonCollider2D hurtbox;
        private SpriteRenderer plate;
        private float capacity;
        private float remaining;
        /// <summary>
        /// Cleared by the point-end hook and set again at spawn, Refill and point start, so a
        /// shield is hidden between points.
        /// </summary>
        private bool pointActive;
        /// <summary>
        /// Set once by Despawn and reset only by a fresh OnPhotonInstantiate, which keeps a
        /// despawning object hidden until it is destroyed.
        /// </summary>
        private bool removed;

        /// <summary>
        /// Single gate for showing the sprite, enabling the collider, stopping projectiles and
        /// taking damage.
        /// </summary>
        private bool IsIntact => this.pointActive && !this.removed && this.remaining > 0f && CourtMatch.IsPlaying(this.owner) && !this.owner.data.healthHandler.isRespawning;

        internal static void Install(Harmony harmony)
        {
            // The template must be registered before RaiseOnBlock can instantiate it by name.
            RegisterPrefab();
            // The postfix runs after the block RPC on every client; RaiseOnBlock narrows it to the
            // owning client.
            harmony.Patch(
                AccessTools.DeclaredMethod(typeof(Block), "RPCA_DoBlock"),
                postfix: new HarmonyMethod(typeof(RoyalGuardShield), nameof(RaiseOnBlock)));
            GameModeManager.AddHook(GameModeHooks.HookPointStart, RefillAtPointStart);
            GameModeManager.AddHook(GameModeHooks.HookPointEnd, LowerAtPointEnd);
            GameModeManager.AddHook(GameModeHooks.HookGameEnd, RemoveAtGameEnd);
        }

        private static void RegisterPrefab()
        {
            var sprite = EmbeddedSprite.Load("RoyalGuardShield", float.PositiveInfinity, 205, 1f, true);
            var prefab = new GameObject(PrefabName);
            // An inactive template does not run Awake or LateUpdate itself, and DontDestroyOnLoad
            // keeps it across scene changes.
            prefab.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(prefab);

            var networkView = prefab.AddComponent<PhotonView>();
            var shield = prefab.AddComponent<RoyalGuardShield>();
            // UnreliableOnChange sends updates only when the serialized values change.
            networkView.Synchronization = ViewSynchronization.UnreliableOnChange;
            networkView.ObservedComponents = new List<Component> { shield };

            var outline = prefab.AddComponent<PolygonCollider2D>();
            outline.SetPath(0, ShieldOutline);
            // Trigger only, and disabled until UpdateVisibility enables it for an intact shield.
            outline.isTrigger = true;
            outline.enabled = false;
            prefab.AddComponent<RoyalGuardShieldSurface>();

            // Awake finds this child by the name "Shield Arc", so renaming it breaks every spawned
            // shield.
            var artObject = new GameObject("Shield Arc");
            var art = artObject.AddComponent<SpriteRenderer>();
            artObject.transform.SetParent(prefab.transform, false);
            art.sprite = sprite;
            art.sortingOrder = 4;
            PhotonNetwork.PrefabPool.RegisterPrefab(PrefabName, prefab);
        }

        private static void RaiseOnBlock(Block __instance, bool firstBlock, bool dontSetCD,
            BlockTrigger.BlockTriggerType triggerType, bool onlyBlockEffects)
        {
            // Only a first, default-triggered block that sets a cooldown and does more than
            // effects counts, and only while in a Photon room.
            if (!firstBlock || dontSetCD || onlyBlockEffects || triggerType != BlockTrigger.BlockTriggerType.Default
                || !PhotonNetwork.InRoom)
            {
                return;
            }

            var player = __instance.GetComponent<Player>();
            // Only the client that owns the player spawns, so one network object exists per player
            // rather than one per client.
            if (!CourtMatch.IsPlaying(player) || !player.data.view.IsMine || !player.data.currentCards.Any(card =>
                    card != null && card.GetComponent<Cards.RoyalGuard>() != null))
            {
                return;
            }

            // An existing, not-despawned shield is refilled in place instead of spawning a second
            // object for the same player ID.
            if (Active.TryGetValue(player.playerID, out var existing) && existing != null && !existing.removed)
            {
                existing.Refill(player);
                return;
            }

            var data = player.data;
            var facing = ReadAim(player, Vector2.right);
            // Instantiation data order is player ID, collider layer, capacity, facing;
            // OnPhotonInstantiate reads it by these indexes, so both must change together.
            PhotonNetwork.Instantiate(PrefabName, data.mainCol.bounds.center, Quaternion.identity, 0, new object[]
            {
                player.playerID, data.mainCol.gameObject.layer, data.maxHealth * CapacityFraction, facing
            });
        }

        /// <summary>
        /// Only the owner network-destroys; on other clients in a room this just hides the shield.
        /// </summary>
        internal static void Remove(Player player)
        {
            if (Active.TryGetValue(player.playerID, out var shield) && shield != null)
            {
                shield.Despawn();
            }
        }

        private static IEnumerator RefillAtPointStart(IGameModeHandler _)
        {
            foreach (var shield in Active.Values)
            {
                shield.pointActive = true;
                // pointActive is set on every client, but only the owner refills, and the others
                // receive the new values through the stream.
                if (shield.view.IsMine && shield.owner != null)
                {
                    shield.Refill(shield.owner);
                }
            }

            yield break;
        }

        private static IEnumerator LowerAtPointEnd(IGameModeHandler _)
        {
            foreach (var shield in Active.Values)
            {
                shield.pointActive = false;
                shield.UpdateVisibility();
            }

            yield break;
        }

        private static IEnumerator RemoveAtGameEnd(IGameModeHandler _)
        {
            // Copying to an array is needed because Despawn can destroy objects whose OnDisable
            // removes Active entries during the loop.
            foreach (var shield in Active.Values.ToArray())
            {
                shield.Despawn();
            }

            yield break;
        }

        private void Awake()
        {
            this.view = GetComponent<PhotonView>();
            this.hurtbox = GetComponent<PolygonCollider2D>();
            // Throws if the "Shield Arc" child is missing.
            this.plate = transform.Find("Shield Arc").GetComponent<SpriteRenderer>();
        }

        public void OnPhotonInstantiate(PhotonMessageInfo info)
        {
            var data = info.photonView.InstantiationData;
            this.ownerId = (int)data[0];
            // The player may not be found yet; LateUpdate keeps retrying while owner is null.
            this.owner = CourtMatch.FindPlayer(this.ownerId);
            gameObject.layer = (int)data[1];
            // A shield starts full: with 2.5 capacity, remaining is also 2.5.
            this.remaining = this.capacity = (float)data[2];
            this.facing = (Vector2)data[3];
            this.pointActive = true;
            this.removed = false;
            Active[this.ownerId] = this;
            UpdatePosition();
        }

        private void Refill(Player player)
        {
            this.owner = player;
            // Capacity follows the current max health, so raising max HP from 100 to 200 refills
            // to 5.
            this.remaining = this.capacity = player.data.maxHealth * CapacityFraction;
            this.pointActive = true;
            UpdatePosition();
        }

        private void LateUpdate()
        {
            if (this.owner == null)
            {
                this.owner = CourtMatch.FindPlayer(this.ownerId);
            }

            UpdatePosition();
        }

        /// <summary>
        /// Moves and tints the shield only while intact, but always resyncs collider and sprite
        /// visibility.
        /// </summary>
        private void UpdatePosition()
        {
            if (this.IsIntact)
            {
                if (this.view.IsMine)
                {
                    // Only the owner reads aim; other clients keep the facing from the stream.
                    this.facing = ReadAim(this.owner, this.facing);
                }

                var bounds = this.owner.data.mainCol.bounds;
                // Example: extents (0.5, 0.6) give radius 0.6, size Clamp(1.45, 1.1, 3.4) = 1.45,
                // and a center 0.88 units out along facing.
                var ownerRadius = Mathf.Max(bounds.extents.x, bounds.extents.y);
                var size = Mathf.Clamp(ownerRadius * 2f + 0.25f, 1.1f, 3.4f);
                var center = (Vector2)bounds.center + this.facing * (ownerRadius + 0.28f);
                var angle = Mathf.Atan2(this.facing.y, this.facing.x) * Mathf.Rad2Deg;
                transform.SetPositionAndRotation(center, Quaternion.Euler(0f, 0f, angle));
                transform.localScale = new Vector3(size, size, 1f);
                // Opacity runs from 0.55 when empty to 1 when full; remaining 1.25 of 2.5 gives
                // 0.775.
                var strength = Mathf.Clamp01(this.remaining / this.capacity);
                this.plate.color = new Color(1f, 1f, 1f, 0.55f + 0.45f * strength);
            }

            UpdateVisibility();
        }

        private void UpdateVisibility()
        {
            var intact = IsIntact;
            this.hurtbox.enabled = intact;
            this.plate.enabled = intact;
        }

        private static Vector2 ReadAim(Player player, Vector2 fallback)
        {
            var aim = player.data.aimDirection;
            // A squared length of 0.01 means aim shorter than 0.1 is treated as no aim, so the
            // previous facing is kept.
            return aim.sqrMagnitude > 0.01f ? aim.normalized : fallback;
        }

        /// <summary>
        /// Stops only enemy projectiles moving toward the front: with facing (1, 0), velocity (-5,
        /// 0) gives a dot of -5 and is stopped, while (5, 0) from behind passes. Without
        /// MoveTransform, transform.forward stands in for velocity.
        /// </summary>
        internal bool Intercepts(GameObject bullet)
        {
            var hit = bullet.GetComponent<ProjectileHit>();
            if (!IsIntact || hit == null || IsFriendly(hit.ownPlayer))
            {
                return false;
            }

            var motion = bullet.GetComponent<MoveTransform>();
            var velocity = motion != null ? (Vector2)motion.velocity : (Vector2)bullet.transform.forward;
            return Vector2.Dot(velocity, this.facing) < 0f;
        }

        /// <summary>
        /// An unknown attacker or owner is never treated as friendly.
        /// </summary>
        private bool IsFriendly(Player attacker) =>
            attacker != null && this.owner != null && attacker.teamID == this.owner.teamID;

        public override void CallTakeDamage(Vector2 damage, Vector2 damagePosition, GameObject damagingWeapon = null,
            Player damagingPlayer = null, bool lethal = true)
        {
            TakeDamage(damage, damagePosition, damagingWeapon, damagingPlayer, lethal, false);
        }

        public override void TakeDamage(Vector2 damage, Vector2 damagePosition, GameObject damagingWeapon = null,
            Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false)
        {
            // In a room a hit counts only on the attacker's own client (or when the attacker is
            // null), so each shot is applied once and not by every client that sees it.
            if (!IsIntact || IsFriendly(damagingPlayer) || (!PhotonNetwork.OfflineMode && damagingPlayer != null &&
                                                            !damagingPlayer.data.view.IsMine))
            {
                return;
            }

            var amount = damage.magnitude;
            // The owner applies damage directly; any other client forwards the amount to the
            // shield's controller. If the attacker is null, the hit is dropped on non-owner
            // clients.
            if (this.view.IsMine || PhotonNetwork.OfflineMode)
            {
                ApplyDamage(amount);
            }
            else if (damagingPlayer != null && this.view.Controller != null)
            {
                this.view.RPC(nameof(KM_HitRoyalGuardShield), this.view.Controller, amount, damagingPlayer.playerID);
            }
        }

        public override void TakeDamage(Vector2 damage, Vector2 damagePosition, Color dmgColor,
            GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true,
            bool ignoreBlock = false)
        {
            TakeDamage(damage, damagePosition, damagingWeapon, damagingPlayer, lethal, ignoreBlock);
        }

        [PunRPC]
        private void KM_HitRoyalGuardShield(float amount, int attackerId, PhotonMessageInfo info)
        {
            var attacker = CourtMatch.FindPlayer(attackerId);
            // The owner accepts the RPC only when the sender controls the named attacker and that
            // attacker is on another team.
            if (!this.view.IsMine || attacker == null || info.Sender == null ||
                attacker.data.view.ControllerActorNr != info.Sender.ActorNumber || IsFriendly(attacker))
            {
                return;
            }

            ApplyDamage(amount);
        }

        private void ApplyDamage(float amount)
        {
            // Zero, negative and infinite amounts are ignored, and remaining floors at 0: 2.5 hit
            // by 4 becomes 0, which disables the collider.
            if (!IsIntact || amount <= 0f || float.IsInfinity(amount))
            {
                return;
            }

            this.remaining = Mathf.Max(0f, this.remaining - amount);
            // Refreshes tint and visibility here; other clients get the new remaining through
            // serialization.
            UpdatePosition();
        }

        /// <summary>
        /// Hides the shield at once on every client. The owner in a room network-destroys it,
        /// offline play destroys it locally, and non-owners in a room wait for the owner's destroy.
        /// </summary>
        private void Despawn()
        {
            this.removed = true;
            UpdateVisibility();
            if (this.view.IsMine && PhotonNetwork.InRoom)
            {
                PhotonNetwork.Destroy(gameObject);
            }
            else if (!PhotonNetwork.InRoom)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
        }

        private void OnDisable()
        {
            // The reference check keeps a newer shield registered for the same player from being
            // removed by an old one.
            if (Active.TryGetValue(this.ownerId, out var shield) && ReferenceEquals(shield, this))
            {
                Active.Remove(this.ownerId);
            }
        }

        /// <summary>
        /// ReceiveNext must read in the exact order SendNext writes: facing, capacity, remaining.
        /// </summary>
        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo _)
        {
            if (stream.IsWriting)
            {
                stream.SendNext(this.facing);
                stream.SendNext(this.capacity);
                stream.SendNext(this.remaining);
            }
            else
            {
                this.facing = (Vector2)stream.ReceiveNext();
                this.capacity = (float)stream.ReceiveNext();
                this.remaining = (float)stream.ReceiveNext();
                UpdatePosition();
            }
        }
    }

    /// <summary>
    /// Sits on the same prefab as RoyalGuardShield and hands each projectile contact to it.
    /// </summary>
    internal sealed class RoyalGuardShieldSurface : ProjectileHitSurface
    {
        private RoyalGuardShield shield;

        private void Awake()
        {
            this.shield = GetComponent<RoyalGuardShield>();
        }

        public override HasToStop HitSurface(HitInfo hit, GameObject projectile)
        {
            // A projectile that does not need to stop passes through the shield.
            return this.shield.Intercepts(projectile) ? HasToStop.HasToStop : HasToStop.DoesNotHaveToStop;
        }
    }
}
