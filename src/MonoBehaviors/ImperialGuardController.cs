/*
 * Each frame, decides whether the guard may act, aims and fires at a visible opponent, and blocks
 * bullets predicted to pass close by. When the chased player (the enemy when fighting, the owner
 * when covering) is out of sight or out of range, it picks a waypoint and turns it into walking,
 * jumps and short detours using terrain raycasts. While fighting, the waypoint comes from the
 * RoundsWithBots pathfinder when that mod is present, and otherwise from a local route. The
 * progress, jump and detour fields persist between frames and are reset whenever the chased player
 * changes.
 */
using UnityEngine;

namespace IxraVex.MonoBehaviors
{
    /// <summary>
    /// Drives the guard bot: aims, shoots and blocks, and walks towards the player it fights or covers.
    /// </summary>
    internal sealed class ImperialGuardController
    {
        /// <summary>
        /// Distance at which a visible enemy counts as reached, so the guard stops walking.
        /// Shooting does not depend on it: the guard fires whenever the enemy is visible.
        /// </summary>
        private const float FiringRange = 9f;
        /// <summary>
        /// Stop distance when covering the owner. HasGround also uses it as the probe depth when
        /// judging a landing across a gap.
        /// </summary>
        private const float FollowDistance = 3.5f;
        /// <summary>
        /// Minimum number of seconds between two jump presses.
        /// </summary>
        private const float JumpInterval = 0.7f;
        // Time without distance gained after which the guard steps aside.
        private const float StallInterval = 1.05f;

        private readonly Player guard;
        private readonly PlayerAPI api;
        private readonly GameObject controllerHost;
        /// <summary>
        /// Stays null until TryAttach succeeds. Once set, it is kept and asked for a waypoint on
        /// each fighting frame.
        /// </summary>
        private ScannedGuardRoute scannedRoute;

        /// <summary>
        /// Earliest time for the next TryAttach attempt, so attempts come one second apart while no
        /// route is attached.
        /// </summary>
        private float nextScannerCheck;
        /// <summary>
        /// Limits bullet checks to one every 0.08 seconds.
        /// </summary>
        private float nextBlockCheck;
        private float nextJump;
        /// <summary>
        /// Time of the last move of at least 0.6 units (0.36 squared). If StallInterval passes
        /// after this time with no such move, the guard takes a detour.
        /// </summary>
        private float progressAt;
        private Vector2 progressPosition;
        /// <summary>
        /// Start point and goal of the first jump in the current series. jumpAttempts counts jumps
        /// since then and resets once the guard is 0.8 units from lastLaunch or the goal has moved
        /// 2 units.
        /// </summary>
        private Vector2 lastLaunch;
        private Vector2 lastJumpGoal;
        private int jumpAttempts;
        /// <summary>
        /// While Time.time is below detourUntil, the guard walks in detourDirection (-1, 0 or 1)
        /// instead of towards the waypoint.
        /// </summary>
        private float detourUntil;
        private float detourDirection;
        /// <summary>
        /// The player last chased. A change resets the progress and jump bookkeeping, and setting
        /// it to null forces that reset on the next chase.
        /// </summary>
        private Player previousTarget;
        private readonly GhoulRoute localRoute = new GhoulRoute();

        internal ImperialGuardController(Player guard, PlayerAPI api, GameObject controllerHost)
        {
            this.guard = guard;
            this.api = api;
            this.controllerHost = controllerHost;
        }

        internal void Update()
        {
            var data = guard.data;
            // Any blocked state pauses the external planner and clears previousTarget, so the next
            // chase starts with fresh bookkeeping.
            if (!CourtMatch.IsPlaying(guard) || data.healthHandler == null || data.healthHandler.isRespawning ||
                data.mainCol == null || data.input == null || GameManager.lockInput ||
                data.input.stunnedInput || data.input.silencedInput)
            {
                previousTarget = null;
                scannedRoute?.Pause();
                return;
            }

            var other = api.GetOtherPlayer();
            bool fighting = CourtMatch.IsEnemy(guard, other);
            // When fighting, chasedPlayer holds the enemy to chase. Otherwise it holds the
            // minion's spawner, the player being covered.
            var chasedPlayer = fighting ? other :
                ModdingUtils.AIMinion.Extensions.CharacterDataExtension.GetAdditionalData(data).spawner;

            var body = data.mainCol.bounds;
            var position = (Vector2)body.center;
            if (fighting)
            {
                var aim = (Vector2)other.transform.position - position;
                // Aim vectors shorter than 0.1 units are skipped, so the guard never normalizes a
                // near-zero direction.
                if (aim.sqrMagnitude > 0.01f) api.SetAimDirection(aim.normalized);
            }
            // The margin is the larger half-extent plus 0.45. For example, extents of 0.5 by 0.8
            // give a margin of 1.25.
            BlockIncoming(position, Mathf.Max(body.extents.x, body.extents.y) + 0.45f);

            if (!CourtMatch.IsPlaying(chasedPlayer) || chasedPlayer.data.mainCol == null)
            {
                scannedRoute?.Pause();
                api.Move(Vector2.zero);
                return;
            }

            var target = chasedPlayer.data.mainCol.bounds;
            var offset = (Vector2)target.center - position;
            bool visible = CourtMatch.HasLineOfSight(position, target.center);
            float range = fighting ? FiringRange : FollowDistance;

            if (fighting && visible && api.CanShoot()) api.Attack();

            // The target counts as reached only when it is visible and within range. For example,
            // a fighting target 8 units away stops the guard (64 ≤ 81). A target out of sight is
            // never reached, however close it is.
            if (visible && offset.sqrMagnitude <= range * range)
            {
                previousTarget = null;
                scannedRoute?.Pause();
                api.Move(Vector2.zero);
                return;
            }

            // A new chase starts the stall timer from here and cancels any detour or jump series
            // left from the previous target.
            if (chasedPlayer != previousTarget)
            {
                previousTarget = chasedPlayer;
                progressPosition = position;
                progressAt = Time.time;
                detourUntil = 0f;
                jumpAttempts = 0;
            }

            var waypoint = NextWaypoint(body, target, range, fighting);
            Move(body, waypoint, target.center);
        }

        /// <summary>
        /// When fighting, the scanned waypoint is lifted by half the body height, so it is compared
        /// with the body centre rather than the feet. A scanned waypoint within 0.4 units of the
        /// guard is ignored, and the local route, aiming for 0.75 of the range, is used instead.
        /// </summary>
        private Vector2 NextWaypoint(Bounds body, Bounds target, float range, bool fighting)
        {
            var start = (Vector2)body.center;
            if (fighting)
            {
                if (scannedRoute == null && Time.time >= nextScannerCheck)
                {
                    scannedRoute = ScannedGuardRoute.TryAttach(controllerHost);
                    nextScannerCheck = Time.time + 1f;
                }
                if (scannedRoute != null &&
                    scannedRoute.TryGetWaypoint(out var scanned))
                {
                    var route = scanned + Vector2.up * body.extents.y;
                    if ((route - start).sqrMagnitude > 0.16f) return route;
                }
            }
            else
            {
                // Covering never uses the scanned planner, so it is paused here.
                scannedRoute?.Pause();
            }
            return localRoute.Advance(start, target, range * 0.75f, 1.4f, Time.time);
        }

        private void Move(Bounds body, Vector2 waypoint, Vector2 goal)
        {
            var start = (Vector2)body.center;
            var offset = waypoint - start;
            // Horizontal dead zone of 0.24 units. For example, a waypoint 0.2 units to the side,
            // or straight above, gives walk 0.
            float walk = Mathf.Abs(offset.x) > 0.24f ? Mathf.Sign(offset.x) : 0f;

            // In the air, the guard only steers, keeping any detour direction. Ledge and jump
            // checks run only on the ground.
            if (!guard.data.isGrounded)
            {
                api.Move(Vector2.right * (Time.time < detourUntil ? detourDirection : walk));
                return;
            }

            // A detour on the ground moves only while a step in that direction is possible.
            // Otherwise the guard stands still until detourUntil.
            if (Time.time < detourUntil)
            {
                api.Move(Vector2.right * (CanStep(body, detourDirection) ? detourDirection : 0f));
                return;
            }

            if ((start - progressPosition).sqrMagnitude >= 0.36f)
            {
                progressPosition = start;
                progressAt = Time.time;
            }
            bool wall = walk != 0f && WallAhead(body, walk);
            bool cliff = walk != 0f && !HasGround(body, walk, 0.55f, 1.5f);
            // A drop means there is no ground within 1.5 ahead, but ground within 6, and the
            // waypoint is more than 0.65 below. In that case walking off the edge is allowed.
            bool drop = cliff && offset.y < -0.65f && HasGround(body, walk, 0.55f, 6f);
            // A gap that is not a drop is worth jumping when ground lies 2 units past the edge,
            // within FollowDistance below.
            bool safeLanding = cliff && !drop && HasGround(body, walk, 2f, FollowDistance);
            bool wantsJump = offset.y > 0.7f || wall || safeLanding;
            bool ceiling = wantsJump && HeadBlocked(body, walk);

            // A new jump series starts once the guard has moved 0.8 units from its last launch
            // point or the goal has moved 2 units.
            if ((start - lastLaunch).sqrMagnitude >= 0.64f ||
                (goal - lastJumpGoal).sqrMagnitude >= 4f) jumpAttempts = 0;

            // After repeated jumps, a blocked head or a stall, step aside for a moment.
            if (ceiling || (wantsJump && jumpAttempts >= 2) || Time.time - progressAt >= StallInterval)
            {
                // When walking, the guard steps back against its walking direction. When standing,
                // it steps away from the goal's side. If neither direction is possible,
                // detourDirection is 0 and the guard simply waits.
                float side = walk != 0f ? -walk : Mathf.Sign(start.x - goal.x);
                detourDirection = CanStep(body, side) ? side :
                    CanStep(body, -side) ? -side : 0f;
                detourUntil = Time.time + 0.65f;
                progressAt = Time.time;
                api.Move(Vector2.right * detourDirection);
                return;
            }

            // A jump needs a reason, no unsafe gap ahead and JumpInterval elapsed since the last
            // jump.
            bool jump = wantsJump && (!cliff || safeLanding || drop) && Time.time >= nextJump;
            // Do not walk off a ledge unless dropping down or jumping across.
            api.Move(Vector2.right * (cliff && !drop && !jump ? 0f : walk));
            if (jump)
            {
                api.Jump();
                // Only the first jump of a series records its origin, so retries are measured
                // against where the series began.
                if (jumpAttempts == 0)
                {
                    lastLaunch = start;
                    lastJumpGoal = goal;
                }
                jumpAttempts++;
                nextJump = Time.time + JumpInterval;
            }
        }

        /// <summary>
        /// A step is possible when no wall is close ahead and ground lies within 1.5 units below a
        /// point 0.55 past the body edge. A direction of 0 is never a step.
        /// </summary>
        private static bool CanStep(Bounds body, float direction) =>
            direction != 0f && !WallAhead(body, direction) &&
            HasGround(body, direction, 0.55f, 1.5f);

        private static bool WallAhead(Bounds body, float direction) =>
            Physics2D.Raycast(body.center, Vector2.right * direction,
                body.extents.x + 0.45f, CourtMatch.TerrainMask).collider != null;

        /// <summary>
        /// Casts downward from 0.2 above the feet, at a point `ahead` units past the body's side
        /// edge in the given direction.
        /// </summary>
        private static bool HasGround(Bounds body, float direction, float ahead, float depth) =>
            Physics2D.Raycast(new Vector2(body.center.x + direction * (body.extents.x + ahead), body.min.y + 0.2f),
                Vector2.down, depth, CourtMatch.TerrainMask).collider != null;

        /// <summary>
        /// A thin box, 65% of the body width and shifted slightly towards the walking side, is
        /// swept up to 0.65 units above the head.
        /// </summary>
        private static bool HeadBlocked(Bounds body, float direction) =>
            Physics2D.BoxCast(new Vector2(body.center.x + direction * body.extents.x * 0.3f, body.max.y - 0.08f),
                new Vector2(body.size.x * 0.65f, 0.1f), 0f, Vector2.up, 0.65f,
                CourtMatch.TerrainMask).collider != null;

        // Blocks when an enemy bullet is about to pass within the margin.
        private void BlockIncoming(Vector2 position, float margin)
        {
            // The throttle is set only when a block is available, so checks resume immediately
            // once blocking is ready again.
            if (Time.time < nextBlockCheck || !api.CanBlock()) return;
            nextBlockCheck = Time.time + 0.08f;
            foreach (var bullet in api.GetAllBullets())
            {
                var projectile = bullet.projectileHit;
                // Bullets from the guard's own team are ignored. Bullets with no owner player are
                // still checked.
                if (projectile == null || projectile.ownPlayer != null &&
                    projectile.ownPlayer.teamID == guard.teamID) continue;
                float speed = bullet.velocity.sqrMagnitude;
                if (speed < 0.01f) continue;

                var toGuard = position - (Vector2)projectile.transform.position;
                // Time of closest approach, assuming straight flight: (toGuard·v)/|v|². For
                // example, a bullet 2 units away moving straight at the guard at 10 units per
                // second gives 0.2, which is inside the 0.25-second window.
                float time = Vector2.Dot(toGuard, bullet.velocity) / speed;
                if (time < 0f || time >= 0.25f) continue;
                // Compares the predicted miss distance at that time with the margin. Terrain
                // between the bullet and the guard suppresses the block.
                if ((toGuard - bullet.velocity * time).sqrMagnitude < margin * margin &&
                    CourtMatch.HasLineOfSight(projectile.transform.position, position))
                {
                    api.Block();
                    // At most one block is issued per check.
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Uses the RoundsWithBots pathfinding module, when that mod is loaded, to get the guard's next waypoint.
    /// </summary>
    internal sealed class ScannedGuardRoute
    {
        /// <summary>
        /// Type lookups by name give null when the mod is not loaded. Members are resolved with
        /// null propagation, and TryAttach checks them before use.
        /// </summary>
        private static readonly System.Type AiBase = HarmonyLib.AccessTools.TypeByName(
            "RoundsWithBots.AI.PlayerAIBase");
        private static readonly System.Type PathModule = HarmonyLib.AccessTools.TypeByName(
            "RoundsWithBots.AI.Movement.AIPathfindModule");
        private static readonly System.Type Scanner = HarmonyLib.AccessTools.TypeByName(
            "RoundsWithBots.Pathfinding.Scanning.MapScanner");
        private static readonly System.Reflection.PropertyInfo ScannerInstance =
            Scanner?.GetProperty("Instance");
        private static readonly System.Reflection.PropertyInfo ScannedLines =
            Scanner?.GetProperty("LineScanners");
        /// <summary>
        /// TargetNode, Node and Position form a reflection chain that reads the planner's current
        /// target node position.
        /// </summary>
        private static readonly System.Reflection.FieldInfo TargetNode =
            PathModule?.GetField("TargetNode");
        private static readonly System.Reflection.FieldInfo Node =
            TargetNode?.FieldType.GetField("Node");
        private static readonly System.Reflection.FieldInfo Position =
            Node?.FieldType.GetField("Position");
        /// <summary>
        /// Modules that could move, shoot or block the guard on their own. TryAttach disables them,
        /// so this controller keeps those actions.
        /// </summary>
        private static readonly System.Type[] DrivingModules = {
            HarmonyLib.AccessTools.TypeByName("RoundsWithBots.AI.Movement.AIMovementModule"),
            HarmonyLib.AccessTools.TypeByName("RoundsWithBots.AI.AIAttackModule"),
            HarmonyLib.AccessTools.TypeByName("RoundsWithBots.AI.AIBlockModule")
        };

        private readonly Behaviour planner;

        private ScannedGuardRoute(Behaviour planner) => this.planner = planner;

        /// <summary>
        /// The map counts as ready once the scanner singleton exists and holds at least one line
        /// scanner.
        /// </summary>
        private static bool MapReady()
        {
            var scanner = ScannerInstance?.GetValue(null) as MonoBehaviour;
            return scanner != null && ScannedLines?.GetValue(scanner) is System.Array lines &&
                lines.Length > 0;
        }

        /// <summary>
        /// Returns null when the mod's types are missing, the map is not scanned, or no path module
        /// is on the host after the base component is added. The caller then retries a second
        /// later.
        /// </summary>
        internal static ScannedGuardRoute TryAttach(GameObject host)
        {
            if (AiBase == null || PathModule == null || Position == null ||
                System.Array.Exists(DrivingModules, type => type == null) || !MapReady())
                return null;

            if (host.GetComponent(AiBase) == null) host.AddComponent(AiBase);
            foreach (var type in DrivingModules)
                if (host.GetComponent(type) is Behaviour module) module.enabled = false;

            var path = host.GetComponent(PathModule) as Behaviour;
            return path == null ? null : new ScannedGuardRoute(path);
        }

        internal bool TryGetWaypoint(out Vector2 waypoint)
        {
            waypoint = default;
            // The planner runs only while the map is scanned. Without a scanned map, it is
            // switched off and no waypoint is returned.
            planner.enabled = MapReady();
            var target = planner.enabled ? TargetNode?.GetValue(planner) : null;
            var node = target == null ? null : Node?.GetValue(target);
            if (node != null && Position?.GetValue(node) is Vector2 scanned)
            {
                waypoint = scanned;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Switching the planner off stops it planning while the guard is idle, covering or
        /// blocked.
        /// </summary>
        internal void Pause() => planner.enabled = false;
    }
}
