/*
 * Adds class-card combat effects to local shots and blocks. Harmony patches wrap a gun's burst
 * coroutine so bullets spawned during it carry a shot id, let blocking an enemy bullet charge one
 * bullet, and wrap each projectile hit: a prefix decides whether the hit earns a bonus and raises
 * the damage multiplier by 1.2, and a finalizer undoes that and applies heals, knockback, slows or
 * area bursts. Per-player CourtCombat holds the Dusk mark and the Dawn charge, reset at each point
 * start. Blocking can also summon minions, cleared at point and game end. CourtMatch supplies
 * shared player and geometry checks.
 */
using System.Collections;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnboundLib;
using UnboundLib.Networking;
using UnboundLib.GameModes;
using IxraVex.Cards;
namespace IxraVex.MonoBehaviors
{
    /// <summary>
    /// Per-player state: a mark on one enemy that a later shot can cash in, and a one-bullet charge
    /// earned by blocking.
    /// </summary>
    internal sealed class CourtCombat : MonoBehaviour
    {
        /// <summary>
        /// As the cooldown exceeds the duration, a new mark can never be placed while the old one
        /// is still live.
        /// </summary>
        private const float MarkDuration = 3f;
        private const float MarkCooldown = 4f;
        private Player markedPlayer;
        private GameObject marker;
        private int markShot;
        private float markEnds;
        private float nextMark;
        private bool charged;
        internal void Charge()
        {
            charged = true;
        }

        /// <summary>
        /// True at most once per Charge, so one block powers one bullet.
        /// </summary>
        internal bool SpendCharge()
        {
            if (!charged)
                return false;
            charged = false;
            return true;
        }

        /// <summary>
        /// True only when the marked target is hit within 3 s by a different shot than the one that
        /// marked it. Otherwise, once the cooldown has passed, this hit places a fresh mark and
        /// still returns false. Example: shot 5 marks A at t=10; shot 6 hitting A at t=11 returns
        /// true; another bullet of shot 5 would not, and no new mark comes before t=14.
        /// </summary>
        internal bool TryConsumeMark(Player target, int shot)
        {
            float now = Time.time;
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
                marker = new GameObject("Dusk Mark");
                SpriteRenderer renderer = marker.AddComponent<SpriteRenderer>();
                renderer.sprite = EmbeddedSprite.Square;
                renderer.color = new Color32(225, 133, 255, 255);
                renderer.sortingOrder = 20;
                // A small square turned 45 degrees shows as a diamond.
                marker.transform.rotation = Quaternion.Euler(0f, 0f, 45f);
                marker.transform.localScale = Vector3.one * .22f;
                MoveMarker();
            }
            return false;
        }

        private void LateUpdate()
        {
            if (marker == null) return;
            // The mark also ends when its target stops playing.
            if (Time.time >= markEnds || !CourtMatch.IsPlaying(markedPlayer))
            {
                ClearMark();
                return;
            }
            MoveMarker();
        }

        private void MoveMarker()
        {
            if (markedPlayer != null && marker != null)
            {
                Bounds bounds = markedPlayer.data.mainCol.bounds;
                // The marker rides 1.2 units above the top of the target's collider.
                marker.transform.position = bounds.center + Vector3.up *
                    (bounds.extents.y + 1.2f);
            }
        }

        private void ClearMark()
        {
            if (marker != null)
            {
                Destroy(marker);
                marker = null;
            }
            // markShot is left as is; with no marked player it can never match.
            markedPlayer = null;
        }

        internal void ResetForPoint()
        {
            ClearMark();
            charged = false;
            // Zero lets the first hit of a new point place a mark at once.
            nextMark = 0f;
        }

        private void OnDisable()
        {
            ResetForPoint();
        }
    }

    internal sealed class CourtBullet : MonoBehaviour
    {
        /// <summary>
        /// Shot 0 means the bullet came from no tracked burst and earns no bonus.
        /// </summary>
        internal int Shot;
        internal bool Radiant;
    }

    internal static class CourtCombatPatches
    {
        /// <summary>
        /// Burst ids count from 1, keeping 0 for untagged bullets.
        /// </summary>
        private static int nextShot;
        /// <summary>
        /// The burst whose coroutine step is running now; BulletInit runs inside that step, which
        /// is how TagBullet ties a bullet to its burst.
        /// </summary>
        private static FiringShot firing;
        private const float DamageBoost = 1.2f;
        private const float BurstRadius = 3f;
        /// <summary>
        /// NetworkingManager.RPC bound by reflection, used to send HealPlayer and SlowTarget as
        /// RPCs.
        /// </summary>
        private static System.Action<System.Type, string, object[]> sendRpc;

        internal static void Install(Harmony harmony)
        {
            sendRpc = AccessTools.MethodDelegate<
                System.Action<System.Type, string, object[]>>(AccessTools.DeclaredMethod(
                typeof(NetworkingManager), "RPC", new[] { typeof(System.Type),
                typeof(string), typeof(object[]) }));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Gun), "FireBurst"),
                postfix: new HarmonyMethod(typeof(CourtCombatPatches),
                nameof(WrapShot)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Gun), "BulletInit"),
                postfix: new HarmonyMethod(typeof(CourtCombatPatches),
                nameof(TagBullet)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Block), "blocked"),
                prefix: new HarmonyMethod(typeof(CourtCombatPatches),
                nameof(ChargeOnBlock)));
            // The finalizer runs whether or not the hit throws, so the prefix's damage boost is
            // undone either way.
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ProjectileHit), "RPCA_DoHit"),
                prefix: new HarmonyMethod(typeof(CourtCombatPatches),
                nameof(BeforeHit)), finalizer: new HarmonyMethod(typeof(CourtCombatPatches),
                nameof(AfterHit)));
        }

        internal static void InstallSummons(Harmony harmony)
        {
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Block), "RPCA_DoBlock"),
                postfix: new HarmonyMethod(typeof(CourtCombatPatches),
                nameof(SummonOnBlock)));
            GameModeManager.AddHook("PointEnd", ClearSummons);
            GameModeManager.AddHook("GameEnd", ClearSummons);
        }

        internal static void RegisterCombatReset()
        {
            GameModeManager.AddHook("PointStart", ResetCombat);
        }

        private static IEnumerator ClearSummons(IGameModeHandler gameMode)
        {
            GhoulMinion.ClearSummons();
            yield break;
        }

        private static IEnumerator ResetCombat(IGameModeHandler gameMode)
        {
            foreach (Player player in PlayerManager.instance.players)
            {
                CourtCombat combat = player.GetComponent<CourtCombat>();
                if (combat != null)
                    combat.ResetForPoint();
            }
            yield break;
        }

        private static void SummonOnBlock(Block __instance, bool firstBlock,
            bool dontSetCD, BlockTrigger.BlockTriggerType triggerType,
            bool onlyBlockEffects)
        {
            // Only a first block counts; dontSetCD, onlyBlockEffects or any trigger type other
            // than Default (a normal block) means no summon.
            if (!firstBlock || dontSetCD || onlyBlockEffects ||
                triggerType != BlockTrigger.BlockTriggerType.Default)
                return;
            Player owner = __instance.GetComponent<Player>();
            // Only the owner's own client, in a room, summons.
            if (owner != null && CourtMatch.IsPlaying(owner) &&
                owner.data.view.IsMine && PhotonNetwork.InRoom &&
                RoyalClassCard.Has<NecromancerApprentice>(owner))
            {
                GhoulMinion.Summon(owner, SummonKind.Ghoul);
                if (RoyalClassCard.Has<Lich>(owner))
                    GhoulMinion.Summon(owner, SummonKind.Wrath);
            }
        }

        private static void WrapShot(Gun __instance,
            ref IEnumerator __result)
        {
            Player owner = __instance.player != null ? __instance.player :
                __instance.GetComponentInParent<Player>();
            // Only the local owner's bursts with Dusk Acolyte or Dawn Guard are wrapped; other
            // bursts leave their bullets untagged.
            if (owner == null || !CourtMatch.IsPlaying(owner) ||
                !owner.data.view.IsMine)
                return;
            if (RoyalClassCard.Has<DuskAcolyte>(owner) ||
                RoyalClassCard.Has<DawnGuard>(owner))
                __result = TrackShot(__result, new FiringShot(__instance));
        }

        private static bool ResumeShot(IEnumerator burst, FiringShot shot)
        {
            // Restoring the previous value in finally keeps firing correct for nested bursts and
            // for a step that throws.
            FiringShot previous = firing;
            firing = shot;
            try { return burst.MoveNext(); }
            finally { firing = previous; }
        }

        private static void TagBullet(Gun __instance, GameObject bullet)
        {
            CourtBullet tag = bullet.GetComponent<CourtBullet>();
            // A bullet made outside this gun's tracked step has any earlier tag cleared, so it
            // carries no stale shot id or charge.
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
            Player owner = __instance.player != null ? __instance.player :
                __instance.GetComponentInParent<Player>();
            CourtCombat combat = owner != null ? owner.GetComponent<CourtCombat>() :
                null;
            // The charge goes to the first bullet tagged after the block; later bullets stay
            // plain.
            tag.Radiant = combat != null && combat.SpendCharge();
        }
        private static void ChargeOnBlock(Block __instance,
            GameObject projectile)
        {
            Player defender = __instance.GetComponent<Player>();
            ProjectileHit hit = projectile != null ? projectile.GetComponent<ProjectileHit>() : null;
            // Only enemy bullets, on the defender's own client, charge a Dawn Guard; the state
            // component is created on first use.
            if (defender != null && hit != null &&
                CourtMatch.IsPlaying(defender) && defender.data.view.IsMine &&
                CourtMatch.IsEnemy(defender, hit.ownPlayer) &&
                RoyalClassCard.Has<DawnGuard>(defender))
                defender.gameObject.GetOrAddComponent<CourtCombat>().Charge();
        }

        /// <summary>
        /// Passed from BeforeHit to AfterHit through Harmony's __state.
        /// </summary>
        private sealed class ClassImpact
        {
            internal Player Attacker { get; }
            internal Player Target { get; }
            internal Vector2 Position { get; }
            internal float ShotDamage { get; }
            internal bool Radiant { get; }
            internal ClassImpact(Player attacker, Player target, Vector2 position,
                float shotDamage, bool radiant)
            {
                Attacker = attacker;
                Target = target;
                Position = position;
                ShotDamage = shotDamage;
                Radiant = radiant;
            }
        }

        private static void BeforeHit(ProjectileHit __instance,
            Vector2 hitPoint, int viewID, bool wasBlocked, out ClassImpact __state)
        {
            __state = null;
            CourtBullet tagged = __instance.GetComponent<CourtBullet>();
            Player attacker = __instance.ownPlayer;
            // Decided only on the client owning the projectile, for an unblocked, damaging, tagged
            // bullet that struck a networked object.
            if (tagged == null || tagged.Shot == 0 || wasBlocked ||
                viewID < 0 || attacker == null || !CourtMatch.IsPlaying(attacker) ||
                !__instance.view.IsMine || !__instance.bulletCanDealDeamage)
                return;
            PhotonView view = PhotonNetwork.GetPhotonView(viewID);
            Player target = view != null ? view.GetComponent<Player>() : null;
            // Unboosted damage, kept for the area burst.
            float shotDamage = __instance.damage *
                __instance.dealDamageMultiplierr;
            if (target == null || !CourtMatch.IsEnemy(attacker, target) ||
                shotDamage <= 0f)
                return;
            // A radiant hit takes precedence over the mark and clears the bullet's flag, so
            // further hits by that bullet are not radiant.
            bool radiant = tagged.Radiant &&
                RoyalClassCard.Has<DawnGuard>(attacker);
            if (radiant)
                tagged.Radiant = false;
            else
            {
                bool marked = RoyalClassCard.Has<DuskAcolyte>(attacker) &&
                    attacker.gameObject.GetOrAddComponent<CourtCombat>()
                    .TryConsumeMark(target, tagged.Shot);
                // A hit that only places a mark, or finds none to cash in, gets no bonus.
                if (!marked)
                    return;
            }
            __state = new ClassImpact(attacker, target, hitPoint,
                shotDamage, radiant);
            // A multiplier of 1 becomes 1.2 for the original hit; AfterHit divides it back to 1.
            __instance.dealDamageMultiplierr *= DamageBoost;
        }

        private static System.Exception AfterHit(ProjectileHit __instance,
            ClassImpact __state, System.Exception __exception)
        {
            if (__state == null)
                return __exception;
            __instance.dealDamageMultiplierr /= DamageBoost;
            // Bonuses follow only a hit that finished without error; the exception is returned so
            // Harmony rethrows it.
            if (__exception == null)
                ApplyBonuses(__state);
            return __exception;
        }

        private static void ApplyBonuses(ClassImpact hit)
        {
            Player attacker = hit.Attacker;
            if (hit.Radiant)
            {
                // Radiant Regent lifts Sunflare's knockback from 450 to 700 and adds a push burst.
                bool advanced = RoyalClassCard.Has<RadiantRegent>(attacker);
                if (RoyalClassCard.Has<LotusWard>(attacker))
                    Heal(attacker, 8f);
                if (RoyalClassCard.Has<Sunflare>(attacker) &&
                    CourtMatch.IsPlaying(hit.Target))
                    hit.Target.data.healthHandler.CallTakeForce(
                        CourtMatch.Direction(attacker.transform.position,
                        hit.Target.transform.position) * (advanced ? 700f : 450f),
                        ForceMode2D.Impulse);
                if (advanced)
                    Burst(hit, true);
            }
            else
            {
                if (RoyalClassCard.Has<LeechingHex>(attacker))
                    Heal(attacker, 10f);
                if (RoyalClassCard.Has<WitheringHex>(attacker) &&
                    CourtMatch.IsPlaying(hit.Target))
                    sendRpc(typeof(CourtCombatPatches),
                        nameof(SlowTarget), new object[] { hit.Target.playerID });
                if (RoyalClassCard.Has<HollowRegent>(attacker))
                    Burst(hit, false);
            }
        }

        private static void Burst(ClassImpact hit, bool push)
        {
            // Hits each enemy of the attacker within 3 units of the hit point with clear terrain
            // line of sight; a push burst skips the struck target.
            foreach (Player enemy in PlayerManager.instance.players)
            {
                if (!CourtMatch.IsEnemy(hit.Attacker, enemy) ||
                    (push && enemy == hit.Target))
                    continue;
                Vector2 position = enemy.transform.position;
                // Squared distances skip the square root: a 3-unit radius compares against 9.
                if ((position - hit.Position).sqrMagnitude >
                    BurstRadius * BurstRadius ||
                    !CourtMatch.HasLineOfSight(hit.Position, position))
                    continue;
                Vector2 direction = CourtMatch.Direction(hit.Position,
                    position);
                // A push is a 450 impulse away from the hit point; a damage burst deals 15% of the
                // unboosted shot (55 gives 8.25) and includes the struck target.
                if (push) enemy.data.healthHandler.CallTakeForce(
                    direction * 450f, ForceMode2D.Impulse);
                else enemy.data.healthHandler.CallTakeDamage(direction *
                    hit.ShotDamage * .15f, position, null, hit.Attacker, true);
            }
        }

        private static void Heal(Player player, float amount)
        {
            sendRpc(typeof(CourtCombatPatches),
                nameof(HealPlayer), new object[] { player.playerID,
                amount });
        }

        [UnboundRPC]
        private static void HealPlayer(int playerId, float amount)
        {
            // The receiving client looks the player up again by id and ignores one no longer
            // playing.
            Player player = CourtMatch.FindPlayer(playerId);
            if (player != null && CourtMatch.IsPlaying(player))
                player.data.healthHandler.Heal(amount);
        }

        [UnboundRPC]
        private static void SlowTarget(int playerId)
        {
            Player player = CourtMatch.FindPlayer(playerId);
            if (player != null && CourtMatch.IsPlaying(player))
                player.data.stats.RPCA_AddSlow(.2f, false);
        }

        private static IEnumerator TrackShot(IEnumerator burst, FiringShot shot)
        {
            // Disposing the wrapper also disposes the original burst; each step runs with this
            // shot set as firing.
            using (burst as System.IDisposable)
            {
                while (ResumeShot(burst, shot))
                    yield return burst.Current;
            }
        }

        private sealed class FiringShot
        {
            internal Gun Gun { get; }
            internal int Id { get; }

            internal FiringShot(Gun gun)
            {
                Gun = gun;
                // Pre-increment gives ids 1, 2, 3 and so on, never 0.
                Id = ++nextShot;
            }
        }
    }

    internal static class CourtMatch
    {
        internal static int TerrainMask
        {
            get
            {
                // Only the Default and IgnorePlayer layers block line of sight.
                return LayerMask.GetMask("Default", "IgnorePlayer");
            }
        }

        internal static bool IsPlaying(Player player)
        {
            return player != null && player.gameObject.activeInHierarchy &&
                player.data != null && player.data.isPlaying && !player.data.dead;
        }

        internal static bool IsEnemy(Player owner, Player player)
        {
            // owner must not be null; the owner, a teammate or a player not playing is not an
            // enemy.
            return player != null && player != owner &&
                player.teamID != owner.teamID && IsPlaying(player);
        }

        internal static Player FindPlayer(int playerId)
        {
            return PlayerManager.instance == null ? null : PlayerManager.instance
                .players.Find(player => player != null && player.playerID == playerId);
        }

        internal static bool HasLineOfSight(Vector2 from, Vector2 to)
        {
            // With nothing on those layers between the points, the result's collider is null.
            return Physics2D.Linecast(from, to, TerrainMask).collider == null;
        }

        internal static Vector2 Direction(Vector2 from, Vector2 to)
        {
            Vector2 difference = to - from;
            // Points under about 0.032 units apart give straight up instead of normalising a
            // near-zero vector.
            return difference.sqrMagnitude > .001f ? difference.normalized :
                Vector2.up;
        }
    }
}
