/*
 * Adds class-card combat effects by patching the game's gun, block and hit code with Harmony. When
 * a class card holder fires, the gun's burst coroutine is wrapped so that every bullet it creates
 * is tagged with a shot id, and the first such bullet after a block charge is marked radiant. On a
 * hit by such a bullet, the owner's client boosts its damage for that one hit, then restores the
 * multiplier and applies heals, pushes, slows or a splash. Per-player mark and charge state lives
 * in a CourtCombat component, which is reset at the start of each point.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using IxraVex.Cards;
using Photon.Pun;
using UnboundLib;
using UnboundLib.GameModes;
using UnboundLib.Networking;
using UnityEngine;

namespace IxraVex.MonoBehaviors;

/// <summary>
/// Per-player state holding at most one mark at a time and a single boolean charge; the patches
/// attach it on demand with GetOrAddComponent.
/// </summary>
internal sealed class CourtCombat : MonoBehaviour
{
    /// <summary>
    /// A mark lasts 3 seconds but a new one may only be placed 4 seconds after the last, so there
    /// is at least a 1 second gap between marks.
    /// </summary>
    private const float MarkDuration = 3.0f;
    private const float MarkCooldown = 4.0f;

    /// <summary>
    /// Id of the shot that placed the mark, so other bullets of that same burst cannot cash it in.
    /// </summary>
    private Player? markedPlayer;
    private GameObject? marker;
    private int markShot;
    private float markEnds;
    private float nextMark;
    private bool charged;

    /// <summary>
    /// A plain flag, so blocking several times before firing still yields only one charge.
    /// </summary>
    internal void Charge() => charged = true;

    /// <summary>
    /// Returns true once per charge; TagBullet calls this for each bullet it tags, so only the
    /// first bullet fired after a charge becomes radiant.
    /// </summary>
    internal bool SpendCharge()
    {
        if (!charged)
            return false;

        charged = false;
        return true;
    }

    /// <summary>
    /// Returns true only when an unexpired mark on this same target is hit by a different shot,
    /// which clears it; otherwise, once the cooldown has passed, it places a new mark on the target
    /// and returns false. Example: a hit at t=10 places a mark ending at 13 with the next allowed
    /// at 14 (false); another shot at 11.5 consumes it (true); a shot at 12 finds no mark and is
    /// still on cooldown (false).
    /// </summary>
    internal bool TryConsumeMark(Player? target, int shot)
    {
        var now = Time.time;
        if (markedPlayer == target && now < markEnds && shot != markShot)
        {
            ClearMark();
            return true;
        }

        if (now >= nextMark)
        {
            ClearMark();
            markedPlayer = target;
            markShot = shot;
            markEnds = now + MarkDuration;
            nextMark = now + MarkCooldown;

            // The marker is a free-standing object rather than a child of the target, so
            // LateUpdate has to move it every frame.
            marker = new GameObject("Dusk Mark");
            var renderer = marker.AddComponent<SpriteRenderer>();
            renderer.sprite = EmbeddedSprite.Square;
            renderer.color = new Color32(225, 133, 255, 255);
            renderer.sortingOrder = 20;
            // A square rotated 45 degrees and scaled to 0.22 units, drawn as a small diamond.
            marker.transform.rotation = Quaternion.Euler(0.0f, 0.0f, 45.0f);
            marker.transform.localScale = Vector3.one * 0.22f;
            MoveMarker();
        }

        return false;
    }

    /// <summary>
    /// Runs after movement so the marker follows the target's final position; it drops the mark on
    /// expiry or when the target stops playing.
    /// </summary>
    private void LateUpdate()
    {
        if (marker == null)
            return;

        if (Time.time >= markEnds || !CourtMatch.IsPlaying(markedPlayer))
            ClearMark();
        else
            MoveMarker();
    }

    private void MoveMarker()
    {
        if (markedPlayer != null && marker != null)
        {
            var bounds = markedPlayer.data.mainCol.bounds;
            // Places the marker 1.2 units above the top of the target's collider.
            marker.transform.position = bounds.center + Vector3.up * (bounds.extents.y + 1.2f);
        }
    }

    private void ClearMark()
    {
        if (marker != null)
        {
            Destroy(marker);
            marker = null;
        }

        markedPlayer = null;
    }

    /// <summary>
    /// Setting nextMark to zero lets the first qualifying hit of a new point place a mark straight
    /// away.
    /// </summary>
    internal void ResetForPoint()
    {
        ClearMark();
        charged = false;
        nextMark = 0.0f;
    }

    private void OnDisable() => ResetForPoint();
}

/// <summary>
/// Shot is 0 on untagged bullets; BeforeHit ignores those.
/// </summary>
internal sealed class CourtBullet : MonoBehaviour
{
    internal int Shot;
    internal bool Radiant;
}

internal static class CourtCombatPatches
{
    /// <summary>
    /// Multiplied into the bullet's multiplier before the hit and divided back out after it.
    /// </summary>
    private const float DamageBoost = 1.2f;
    private const float BurstRadius = 3.0f;

    /// <summary>
    /// Incremented before use, so ids start at 1 and 0 stays free to mean untagged.
    /// </summary>
    private static int nextShot;
    /// <summary>
    /// Non-null only while a wrapped burst is executing a step, which is when the game calls
    /// BulletInit.
    /// </summary>
    private static FiringShot? firing;
    /// <summary>
    /// Bound in Install to NetworkingManager.RPC(Type, string, object[]), so Install must run
    /// before any heal or slow is sent.
    /// </summary>
    private static Action<Type, string, object[]> sendRpc = null!;

    internal static void Install(Harmony harmony)
    {
        sendRpc = AccessTools.MethodDelegate<Action<Type, string, object[]>>(
            AccessTools.DeclaredMethod(typeof(NetworkingManager), "RPC", new[] { typeof(Type), typeof(string), typeof(object[]) })
        )!;

        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(Gun), "FireBurst"),
            postfix: new(typeof(CourtCombatPatches), nameof(WrapShot))
        );
        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(Gun), "BulletInit"),
            postfix: new(typeof(CourtCombatPatches), nameof(TagBullet))
        );
        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(Block), "blocked"),
            prefix: new(typeof(CourtCombatPatches), nameof(ChargeOnBlock))
        );
        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(ProjectileHit), "RPCA_DoHit"),
            prefix: new(typeof(CourtCombatPatches), nameof(BeforeHit)),
            finalizer: new(typeof(CourtCombatPatches), nameof(AfterHit))
        );
    }

    internal static void InstallSummons(Harmony harmony)
    {
        harmony.Patch(
            AccessTools.DeclaredMethod(typeof(Block), "RPCA_DoBlock"),
            postfix: new(typeof(CourtCombatPatches), nameof(SummonOnBlock))
        );
        GameModeManager.AddHook(GameModeHooks.HookPointEnd, ClearSummons);
        GameModeManager.AddHook(GameModeHooks.HookGameEnd, ClearSummons);
    }

    internal static void RegisterCombatReset()
    {
        GameModeManager.AddHook(GameModeHooks.HookPointStart, ResetCombat);
    }

    private static System.Collections.IEnumerator ClearSummons(IGameModeHandler _)
    {
        GhoulMinion.ClearSummons();
        yield break;
    }

    private static System.Collections.IEnumerator ResetCombat(IGameModeHandler _)
    {
        foreach (var player in PlayerManager.instance.players)
        {
            var combat = player.GetComponent<CourtCombat>();
            if (combat != null)
                combat.ResetForPoint();
        }

        yield break;
    }

    /// <summary>
    /// Acts only on a real first block of the default trigger type that sets the cooldown, and only
    /// on the blocking player's own client while in a room.
    /// </summary>
    private static void SummonOnBlock(Block __instance,
        bool firstBlock, bool dontSetCD, BlockTrigger.BlockTriggerType triggerType, bool onlyBlockEffects)
    {
        if (!firstBlock || dontSetCD || onlyBlockEffects || triggerType != BlockTrigger.BlockTriggerType.Default)
            return;

        var player = __instance.GetComponent<Player>();
        if (player == null || !CourtMatch.IsPlaying(player) || !player.data.view.IsMine || !PhotonNetwork.InRoom)
            return;

        // Lich adds a Wrath summon only when NecromancerApprentice is also held.
        if (RoyalClassCard.Has<NecromancerApprentice>(player))
        {
            GhoulMinion.Summon(player, SummonKind.Ghoul);
            if (RoyalClassCard.Has<Lich>(player))
                GhoulMinion.Summon(player, SummonKind.Wrath);
        }
    }

    /// <summary>
    /// Replaces the coroutine FireBurst returned with a wrapper, so every call gets a fresh shot
    /// id; it applies only on the owner's client and only to holders of DuskAcolyte or DawnGuard.
    /// </summary>
    private static void WrapShot(Gun __instance, ref System.Collections.IEnumerator __result)
    {
        var player = __instance.player != null ? __instance.player : __instance.GetComponentInParent<Player>();
        if (player == null || !CourtMatch.IsPlaying(player) || !player.data.view.IsMine)
            return;
        if (!RoyalClassCard.Has<DuskAcolyte>(player) && !RoyalClassCard.Has<DawnGuard>(player))
            return;

        __result = TrackShot(__result, new FiringShot(__instance));
    }

    /// <summary>
    /// Sets the firing shot only for the duration of one MoveNext and then restores the previous
    /// value, so bullets initialised during that step see it and nested bursts do not overwrite
    /// each other.
    /// </summary>
    private static bool ResumeShot(System.Collections.IEnumerator burst, FiringShot shot)
    {
        var previous = firing;
        firing = shot;
        try
        {
            return burst.MoveNext();
        }
        finally
        {
            firing = previous;
        }
    }

    private static void TagBullet(Gun __instance, GameObject bullet)
    {
        var tag = bullet.GetComponent<CourtBullet>();

        // The gun check keeps bullets from a different gun, initialised during the same step,
        // untagged; an existing tag on such a bullet is zeroed so it cannot trigger effects.
        if (firing == null || firing.Gun != __instance)
        {
            if (tag != null)
            {
                tag.Shot = 0;
                tag.Radiant = false;
            }

            return;
        }

        if (tag == null)
            tag = bullet.AddComponent<CourtBullet>();

        tag.Shot = firing.Id;

        var owner = __instance.player != null ? __instance.player : __instance.GetComponentInParent<Player>();
        var combat = owner != null ? owner.GetComponent<CourtCombat>() : null;
        tag.Radiant = combat != null && combat.SpendCharge();
    }

    /// <summary>
    /// Prefix on Block.blocked: only an enemy's projectile blocked by a DawnGuard holder on their
    /// own client grants a charge.
    /// </summary>
    private static void ChargeOnBlock(Block __instance, GameObject projectile)
    {
        var player = __instance.GetComponent<Player>();
        var hit = projectile != null ? projectile.GetComponent<ProjectileHit>() : null;
        if (player == null || hit == null || !CourtMatch.IsPlaying(player) || !player.data.view.IsMine
            || !CourtMatch.IsEnemy(player, hit.ownPlayer) || !RoyalClassCard.Has<DawnGuard>(player))
            return;

        player.gameObject.GetOrAddComponent<CourtCombat>().Charge();
    }

    private sealed class FiringShot
    {
        internal Gun Gun { get; }
        internal int Id { get; }

        internal FiringShot(Gun gun)
        {
            Gun = gun;
            Id = ++nextShot;
        }
    }

    /// <summary>
    /// Carries the hit details from the BeforeHit prefix to the AfterHit finalizer through
    /// Harmony's __state.
    /// </summary>
    private sealed class ClassImpact
    {
        internal Player Attacker { get; }
        internal Player Target { get; }
        internal Vector2 Position { get; }
        internal float ShotDamage { get; }
        internal bool Radiant { get; }

        internal ClassImpact(Player attacker, Player target, Vector2 position, float shotDamage, bool radiant)
        {
            Attacker = attacker;
            Target = target;
            Position = position;
            ShotDamage = shotDamage;
            Radiant = radiant;
        }
    }

    /// <summary>
    /// Lazy wrapper: the original burst advances only when the game iterates this enumerator, and
    /// each step goes through ResumeShot.
    /// </summary>
    private static System.Collections.IEnumerator TrackShot(System.Collections.IEnumerator burst, FiringShot shot)
    {
        while (ResumeShot(burst, shot))
            yield return burst.Current;
    }

    /// <summary>
    /// Runs on the bullet owner's client for tagged, unblocked hits on an enemy player's view. A
    /// radiant bullet takes priority and neither places nor consumes a mark; otherwise the
    /// DuskAcolyte mark decides whether the hit is boosted.
    /// </summary>
    private static void BeforeHit(ProjectileHit __instance,
        Vector2 hitPoint, int viewID, bool wasBlocked, out ClassImpact? __state)
    {
        __state = null;

        var tag = __instance.GetComponent<CourtBullet>();
        if (tag == null || tag.Shot == 0 || wasBlocked || viewID < 0)
            return;

        var attacker = __instance.ownPlayer;
        if (attacker == null || !CourtMatch.IsPlaying(attacker) || !__instance.view.IsMine || !__instance.bulletCanDealDeamage)
            return;

        var networkView = PhotonNetwork.GetPhotonView(viewID);
        var target = networkView != null ? networkView.GetComponent<Player>() : null;
        // Captured before the boost, so the splash uses the unboosted value; for example, damage
        // 50 with multiplier 1 is recorded as 50 while the hit deals 60.
        var shotDamage = __instance.damage * __instance.dealDamageMultiplierr;
        if (target == null || !CourtMatch.IsEnemy(attacker, target) || shotDamage <= 0.0f)
            return;

        var radiant = tag.Radiant && RoyalClassCard.Has<DawnGuard>(attacker);
        // Clearing the flag keeps one bullet from being radiant on a second hit.
        if (radiant)
            tag.Radiant = false;
        else if (!RoyalClassCard.Has<DuskAcolyte>(attacker)
            || !attacker.gameObject.GetOrAddComponent<CourtCombat>().TryConsumeMark(target, tag.Shot))
            return;

        __state = new ClassImpact(attacker, target, hitPoint, shotDamage, radiant);
        __instance.dealDamageMultiplierr *= DamageBoost;
    }

    /// <summary>
    /// A finalizer runs even if RPCA_DoHit throws, so the boost is always undone; bonuses apply
    /// only when the hit succeeded, and the exception is returned unchanged so it still propagates.
    /// </summary>
    private static Exception? AfterHit(ProjectileHit __instance, ClassImpact? __state, Exception? __exception)
    {
        if (__state == null)
            return __exception;

        __instance.dealDamageMultiplierr /= DamageBoost;

        if (__exception == null)
            ApplyBonuses(__state);

        return __exception;
    }

    /// <summary>
    /// The radiant branch heals 8, pushes the target with an impulse of 450 (700 with
    /// RadiantRegent) and, with RadiantRegent, pushes nearby foes; the mark branch heals 10, slows
    /// the target and, with HollowRegent, splashes damage.
    /// </summary>
    private static void ApplyBonuses(ClassImpact hit)
    {
        var attacker = hit.Attacker;
        if (hit.Radiant)
        {
            var master = RoyalClassCard.Has<RadiantRegent>(attacker);
            if (RoyalClassCard.Has<LotusWard>(attacker))
                Heal(attacker, 8.0f);
            if (RoyalClassCard.Has<Sunflare>(attacker) && CourtMatch.IsPlaying(hit.Target))
            {
                var direction = CourtMatch.Direction(attacker.transform.position, hit.Target.transform.position);
                hit.Target.data.healthHandler.CallTakeForce(direction * (master ? 700.0f : 450.0f), ForceMode2D.Impulse);
            }

            if (master)
                Burst(hit, true);
        }
        else
        {
            if (RoyalClassCard.Has<LeechingHex>(attacker))
                Heal(attacker, 10.0f);
            if (RoyalClassCard.Has<WitheringHex>(attacker) && CourtMatch.IsPlaying(hit.Target))
                sendRpc(typeof(CourtCombatPatches), nameof(SlowTarget), new object[] { hit.Target.playerID });
            if (RoyalClassCard.Has<HollowRegent>(attacker))
                Burst(hit, false);
        }
    }

    /// <summary>
    /// Hits living enemies within 3 units of the impact point that have terrain line of sight to
    /// it. The push skips the direct target, which the radiant branch can already push, but the
    /// damage splash includes it. The damage vector is 15% of the unboosted shot damage, so 50
    /// gives 7.5.
    /// </summary>
    private static void Burst(ClassImpact hit, bool push)
    {
        foreach (var player in PlayerManager.instance.players)
        {
            if (!CourtMatch.IsEnemy(hit.Attacker, player) || (push && player == hit.Target))
                continue;

            var position = (Vector2)player.transform.position;
            // Compares squared distances (9) so no square root is needed.
            if ((position - hit.Position).sqrMagnitude > BurstRadius * BurstRadius
                || !CourtMatch.HasLineOfSight(hit.Position, position))
                continue;

            var direction = CourtMatch.Direction(hit.Position, position);
            if (push)
                player.data.healthHandler.CallTakeForce(direction * 450.0f, ForceMode2D.Impulse);
            else
                player.data.healthHandler.CallTakeDamage(direction * hit.ShotDamage * 0.15f,
                    position, null, hit.Attacker);
        }
    }

    private static void Heal(Player player, float amount)
    {
        sendRpc(typeof(CourtCombatPatches), nameof(HealPlayer), new object[] { player.playerID, amount });
    }

    /// <summary>
    /// Runs on each client that receives the RPC and re-checks that the player is still alive and
    /// playing before healing.
    /// </summary>
    [UnboundRPC]
    private static void HealPlayer(int playerId, float amount)
    {
        var player = CourtMatch.FindPlayer(playerId);
        if (player != null && CourtMatch.IsPlaying(player))
            player.data.healthHandler.Heal(amount);
    }

    [UnboundRPC]
    private static void SlowTarget(int playerId)
    {
        var player = CourtMatch.FindPlayer(playerId);
        if (player != null && CourtMatch.IsPlaying(player))
            player.data.stats.RPCA_AddSlow(0.2f, false);
    }
}

internal static class CourtMatch
{
    internal static int TerrainMask => LayerMask.GetMask("Default", "IgnorePlayer");

    /// <summary>
    /// True only for an active, playing, non-dead player; false for null.
    /// </summary>
    internal static bool IsPlaying(Player? player) => player != null
        && player.gameObject.activeInHierarchy
        && player.data != null
        && player.data.isPlaying
        && !player.data.dead;

    /// <summary>
    /// Excludes null, the owner itself and teammates, and requires the other player to be playing.
    /// </summary>
    internal static bool IsEnemy(Player owner, Player? player) => player != null
        && player != owner
        && player.teamID != owner.teamID
        && IsPlaying(player);

    internal static Player? FindPlayer(int playerId)
    {
        if (PlayerManager.instance == null)
            return null;

        return PlayerManager.instance.players.Find(player => player != null && player.playerID == playerId);
    }

    internal static bool HasLineOfSight(Vector2 from, Vector2 to)
    {
        // Line of sight is blocked only by colliders on the Default or IgnorePlayer layers.
        return Physics2D.Linecast(from, to, TerrainMask).collider == null;
    }

    internal static Vector2 Direction(Vector2 from, Vector2 to)
    {
        var direction = to - from;
        // Falls back to straight up when the points are closer than about 0.03 units, which avoids
        // normalising a near-zero vector.
        return direction.sqrMagnitude > 1.0E-3f ? direction.normalized : Vector2.up;
    }
}
