/*
 * Registers two networked summon prefabs, Ghoul and Wrath, spawns them for a caster under a
 * per-owner cap set by card tier, and runs each one until death, timeout or its owner leaving
 * play. Summon packs owner, stats, layer, lifetime and kind into Photon instantiation data, which
 * OnPhotonInstantiate unpacks on every client. The static Active list holds live minions for
 * trimming and clearing. Only the owning client, or offline play, hunts and attacks; other clients
 * ease toward the position streamed through OnPhotonSerializeView. Ghouls steer around terrain
 * with GhoulRoute, which falls back to the grid search in GhoulRouteSearch, and all collision
 * queries go through GhoulTerrain, while Wrath moves in a straight line.
 */
using System;
using System.Collections.Generic;
using IxraVex.Cards;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;
namespace IxraVex.MonoBehaviors
{
    internal sealed class GhoulMinion : MonoBehaviour, IPunInstantiateMagicCallback, IPunObservable
    {
        private const string GhoulPrefab = "IxraVex.Ghoul";
        private const string WrathPrefab = "IxraVex.Wrath";
        /// <summary>
        /// Per-owner caps are 3 by default, 5 with the Necromancer card and 10 with Lich, and Lich
        /// wins when both are held.
        /// </summary>
        private const int ApprenticeLimit = 3;
        internal const int NecromancerLimit = 5;
        internal const int LichLimit = 10;
        private const float Speed = 5f;
        /// <summary>
        /// Extra clearance on top of the body radius when checking spawn points, so a new ghoul
        /// does not start touching terrain.
        /// </summary>
        private const float TerrainGap = 0.04f;
        private const float SwipeRange = 1f;
        private const float SwipePeriod = 1f;
        private const float BarWidth = 1f;
        /// <summary>
        /// Every initialized minion on this client, in instantiation order. Entries are added in
        /// OnPhotonInstantiate and removed in OnDisable, so an owner's oldest minion comes first
        /// when trimming.
        /// </summary>
        private static readonly List<GhoulMinion> Active = new List<GhoulMinion>();
        private PhotonView view;
        private DamagableEvent body;
        private CircleCollider2D hurtbox;
        private SpriteRenderer sprite;
        private SpriteRenderer[] renderers;
        private Transform fill;
        /// <summary>
        /// Latest position received from the owner; remote copies ease toward it each frame.
        /// </summary>
        private Vector2 networkPosition;
        private GhoulRoute route;
        private Player owner;
        private int ownerId;
        private SummonKind kind;
        private int damage;
        private float lifetime;
        /// <summary>
        /// Seconds since instantiation in TimeHandler time, checked against lifetime and passed to
        /// GhoulRoute as its clock.
        /// </summary>
        private float age;
        /// <summary>
        /// Attack cooldown in seconds; an attack may happen once it reaches zero or below.
        /// </summary>
        private float swipeReady;
        /// <summary>
        /// initialized is set once instantiation data is applied, and removed lets Despawn act only
        /// once and stops Update afterwards.
        /// </summary>
        private bool initialized;
        private bool removed;
        internal static void RegisterPrefab()
        {
            // Both prefabs share one build and differ only in art and tint. Summon's
            // PhotonNetwork.Instantiate looks them up by name in the prefab pool, so registration
            // has to happen first.
            RegisterPrefab(GhoulPrefab, "Ghoul", new Color32(179, 157, 219, 255));
            RegisterPrefab(WrathPrefab, "Wrath", new Color32(125, 221, 229, 255));
        }
        private static void RegisterPrefab(string prefabName, string artName, Color tint)
        {
            Sprite art = EmbeddedSprite.Load(artName, 1.05f, 205, 1.42f, false);
            GameObject prefab = new GameObject(prefabName);
            // The template stays inactive so its own components never run, and it survives scene
            // loads so the pool entry remains usable.
            prefab.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(prefab);
            int playerLayer = LayerMask.NameToLayer("Player");
            // NameToLayer returns -1 for an unknown layer, and then the default layer is kept;
            // OnPhotonInstantiate overwrites the layer on each instance anyway.
            if (playerLayer >= 0) prefab.layer = playerLayer;
            PhotonView networkView = prefab.AddComponent<PhotonView>();
            GhoulMinion minion = prefab.AddComponent<GhoulMinion>();
            // Updates are sent only when observed values change, and this component is the one
            // observed, so OnPhotonSerializeView carries position and facing.
            networkView.Synchronization = ViewSynchronization.UnreliableOnChange;
            networkView.ObservedComponents = new List<Component> { minion };
            // It starts as a disabled trigger, and the first live Update turns it on.
            CircleCollider2D hurtbox = prefab.AddComponent<CircleCollider2D>();
            hurtbox.radius = GhoulTerrain.BodyRadius;
            hurtbox.isTrigger = true;
            hurtbox.enabled = false;
            DamagableEvent damageReceiver = prefab.AddComponent<DamagableEvent>();
            // The damage and death events are created on the template because Awake subscribes to
            // them on every instance cloned from it.
            damageReceiver.networkedDamage = true;
            damageReceiver.damageEvent = new UnityEvent();
            damageReceiver.deathEvent = new UnityEvent();
            AddSprite(prefab.transform, "Summon", art, tint, 4);
            // A dark backing bar 1.08 wide sits 0.86 above the center. The fill drawn over it is
            // at most BarWidth wide, which leaves a thin border, and UpdateHealthBar places it.
            Transform bar = AddSprite(prefab.transform, "Health Bar", EmbeddedSprite.Square, new Color32(32, 26, 43, 255), 5).transform;
            bar.localPosition = Vector3.up * 0.86f;
            bar.localScale = new Vector3(1.08f, 0.17f, 1f);
            AddSprite(prefab.transform, "Health Fill", EmbeddedSprite.Square, new Color32(184, 233, 119, 255), 6);
            PhotonNetwork.PrefabPool.RegisterPrefab(prefabName, prefab);
        }
        internal static void Summon(Player caster, SummonKind kind)
        {
            // Wrath appears 1.3 above the caster with no terrain check. Only Ghoul looks for an
            // open spot, and if none is found the summon is cancelled before any trimming.
            Vector2 position = (Vector2)caster.transform.position + Vector2.up * 1.3f;
            if (kind == SummonKind.Ghoul && !TryFindSpawnPoint(caster, out position)) return;
            int casterId = caster.playerID;
            int limit = RoyalClassCard.Has<Lich>(caster) ? LichLimit : RoyalClassCard.Has<Necromancer>(caster) ? NecromancerLimit : ApprenticeLimit;
            // Trimming to one below the cap makes room for the new minion: an apprentice with 3
            // live summons keeps 2, then gains the new one.
            TrimSummons(casterId, limit - 1);
            SummonStats stats = SummonStats.ForPlayer(caster, kind);
            // The order of this array is the contract with OnPhotonInstantiate, which reads it by
            // index and unboxes each entry. Health, damage, layer and kind must therefore be boxed
            // ints, and lifetime a float.
            PhotonNetwork.Instantiate(
                kind == SummonKind.Wrath ? WrathPrefab : GhoulPrefab,
                position,
                Quaternion.identity,
                0,
                new object[] { casterId, stats.Health, stats.Damage, caster.data.mainCol.gameObject.layer, stats.Lifetime, (int)kind });
        }
        internal static void TrimSummons(int casterId, int limit)
        {
            // The filter keeps Active order, so index 0 is the oldest, and minions already removed
            // don't count. With 4 owned and a limit of 2, indices 0 and 1 despawn.
            List<GhoulMinion> owned = Active.FindAll(minion => minion != null && minion.ownerId == casterId && !minion.removed);
            for (int index = 0; index < owned.Count - limit; index++) owned[index].Despawn();
        }
        private static bool TryFindSpawnPoint(Player caster, out Vector2 spawn)
        {
            // The first guess is a point 0.65 above the caster's pivot.
            Vector2 center = (Vector2)caster.transform.position + Vector2.up * 0.65f;
            if (GhoulTerrain.IsFree(center, TerrainGap))
            {
                spawn = center;
                return true;
            }
            Bounds bounds = caster.data.mainCol.bounds;
            // Offsetting by body radius plus gap puts each candidate circle just outside the
            // caster's collider bounds. Candidates are tried above, right and left, then at the
            // bounds center.
            float gap = GhoulTerrain.BodyRadius + TerrainGap;
            Vector2 above = new Vector2(bounds.center.x, bounds.max.y + gap);
            Vector2 right = new Vector2(bounds.max.x + gap, bounds.center.y);
            Vector2 left = new Vector2(bounds.min.x - gap, bounds.center.y);
            Vector2[] sightlines = { above, right, left, bounds.center };
            foreach (Vector2 candidate in sightlines)
            {
                if (GhoulTerrain.IsFree(candidate, TerrainGap))
                {
                    spawn = candidate;
                    return true;
                }
            }
            // As a last resort, rings are searched around the first guess. LichLimit serves as the
            // ring count, so there are up to 10 rings of 8 directions at 0.22 spacing, reaching
            // 2.2 units.
            return GhoulTerrain.TryFindOpenPosition(center, LichLimit, out spawn);
        }
        internal static void ClearSummons(int? casterId = null, SummonKind? kind = null)
        {
            // Null arguments match everything. Iterating a copy leaves Active free to shrink while
            // minions despawn.
            foreach (GhoulMinion minion in Active.ToArray())
            {
                if (minion != null && (!casterId.HasValue || minion.ownerId == casterId.Value)
                    && (!kind.HasValue || minion.kind == kind.Value)) minion.Despawn();
            }
        }
        private void Awake()
        {
            // References are cached once. The events come from the template, so these listeners
            // last for the object's whole life.
            view = GetComponent<PhotonView>();
            body = GetComponent<DamagableEvent>();
            hurtbox = GetComponent<CircleCollider2D>();
            sprite = transform.Find("Summon").GetComponent<SpriteRenderer>();
            // Inactive children are included so that Hide and OnPhotonInstantiate toggle every
            // sprite, including the health bar.
            renderers = GetComponentsInChildren<SpriteRenderer>(true);
            fill = transform.Find("Health Fill");
            body.damageEvent.AddListener(UpdateHealthBar);
            body.deathEvent.AddListener(Hide);
        }
        public void OnPhotonInstantiate(PhotonMessageInfo info)
        {
            // Unpacks Summon's data on every client. A shorter array falls back to an 8 second
            // lifetime and kind 0. The remaining state is reset so the minion starts alive,
            // visible and without a route.
            object[] data = info.photonView.InstantiationData;
            ownerId = (int)data[0];
            owner = CourtMatch.FindPlayer(ownerId);
            body.currentHP = body.maxHP = (int)data[1];
            damage = (int)data[2];
            gameObject.layer = (int)data[3];
            lifetime = data.Length > 4 ? (float)data[4] : SummonStats.BaseLifetime;
            kind = (SummonKind)(data.Length > 5 ? (int)data[5] : 0);
            body.dead = false;
            body.disabled = false;
            age = 0f;
            swipeReady = 0f;
            route = null;
            removed = false;
            initialized = true;
            // Starting the remote target at the spawn point stops remote copies from easing in
            // from elsewhere before the first stream update.
            networkPosition = transform.position;
            foreach (SpriteRenderer renderer in renderers) renderer.enabled = true;
            Active.Add(this);
            UpdateHealthBar();
        }
        private void Update()
        {
            if (!initialized || removed) return;
            age += TimeHandler.deltaTime;
            // The owner may not be resolvable at instantiation, so the lookup is retried each
            // frame.
            if (owner == null) owner = CourtMatch.FindPlayer(ownerId);
            // Despawns on death, on expiry, when the owner is out of play, or when the owner is
            // still unknown after a 0.5 second grace period.
            if (body.dead || age >= lifetime || (owner != null && !CourtMatch.IsPlaying(owner)) || (owner == null && age > 0.5f))
            {
                Despawn();
                return;
            }
            // The hurtbox is switched on only here, after the checks pass, because the template
            // left it disabled.
            hurtbox.enabled = true;
            // Remote copies in an online room only follow the streamed position. A factor of 16 on
            // unscaled time closes about a quarter of the gap per frame at 60 fps.
            if (!PhotonNetwork.OfflineMode && !view.IsMine)
            {
                transform.position = Vector2.Lerp(transform.position, networkPosition, 16f * Time.unscaledDeltaTime);
                return;
            }
            if (owner != null) Hunt(owner);
        }
        private void Hunt(Player caster)
        {
            Vector2 position = transform.position;
            Player target = NearestEnemy(caster, position);
            // The cooldown keeps counting down while the minion moves, so one that arrives after
            // more than SwipePeriod can hit at once.
            swipeReady -= TimeHandler.deltaTime;
            if (target == null)
            {
                if (Vector2.Distance(position, caster.transform.position) > 1.5f)
                    MoveToward(new Bounds(caster.transform.position, Vector3.zero), 1.5f);
                return;
            }
            Bounds targetBounds = target.data.mainCol.bounds;
            // Reach is measured to the nearest point on the target's collider bounds, not its
            // center, and an attack also needs a clear terrain line to that point.
            Vector2 contact = targetBounds.ClosestPoint(position);
            if (Vector2.Distance(position, contact) > SwipeRange || !GhoulTerrain.CanSee(position, contact))
            {
                MoveToward(targetBounds, SwipeRange);
                return;
            }
            sprite.flipX = target.transform.position.x < position.x;
            if (swipeReady <= 0f)
            {
                swipeReady = SwipePeriod;
                Vector2 direction = CourtMatch.Direction(position, target.transform.position);
                // Damage is a vector along the direction to the target, scaled by damage, applied
                // at the contact point with the caster as the source.
                target.data.healthHandler.CallTakeDamage(direction * damage, contact, null, caster, true);
            }
        }
        /// <summary>
        /// Chooses by squared distance between transform positions and keeps the first on ties. It
        /// returns null when no player counts as an enemy.
        /// </summary>
        private static Player NearestEnemy(Player caster, Vector2 position)
        {
            Player nearest = null;
            float best = float.PositiveInfinity;
            foreach (Player player in PlayerManager.instance.players)
            {
                if (!CourtMatch.IsEnemy(caster, player)) continue;
                float distance = ((Vector2)player.transform.position - position).sqrMagnitude;
                if (distance < best) { nearest = player; best = distance; }
            }
            return nearest;
        }
        private void MoveToward(Bounds target, float range)
        {
            Vector2 position = transform.position;
            float step = Speed * TimeHandler.deltaTime;
            // A near-zero step, as when game time is paused, skips movement, so neither the route
            // nor the facing changes.
            if (step <= 0.001f) return;
            // Ghouls create their route lazily and reuse it across frames. Wrath moves straight at
            // the bounds center, ignoring terrain and range.
            Vector2 next = kind == SummonKind.Ghoul
                ? (route ??= new GhoulRoute()).Advance(position, target, range, step, age)
                : Vector2.MoveTowards(position, target.center, step);
            transform.position = next;
            float direction = next.x - position.x;
            // Facing follows horizontal movement only when it exceeds 0.001, so vertical or
            // stalled motion keeps the last facing.
            if (Mathf.Abs(direction) > 0.001f) sprite.flipX = direction < 0f;
        }
        private void UpdateHealthBar()
        {
            // For a one-unit-wide sprite the fill's left edge stays at -0.5: with a ratio of 0.5
            // the fill is 0.5 wide, centered at -0.25, and spans -0.5 to 0.
            float ratio = Mathf.Clamp01(body.currentHP / body.maxHP);
            fill.localScale = new Vector3(BarWidth * ratio, 0.09f, 1f);
            fill.localPosition = new Vector3((ratio - 1f) * 0.5f, 0.86f, 0f);
        }
        private void Hide()
        {
            // Serves both as the death listener and as part of Despawn. Only the visuals and
            // hurtbox are turned off; the object stays.
            hurtbox.enabled = false;
            foreach (SpriteRenderer renderer in renderers) renderer.enabled = false;
        }
        private void Despawn()
        {
            // The guard makes repeated calls from Update, trimming and clearing act only once.
            if (!initialized || removed) return;
            removed = true;
            body.disabled = true;
            Hide();
            // In a room the owner destroys through Photon, and offline or outside a room the
            // object is destroyed locally. A non-owner in a room only hides and flags the minion
            // and leaves removal to the owner.
            if (view.IsMine && PhotonNetwork.InRoom) PhotonNetwork.Destroy(gameObject);
            else if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom) UnityEngine.Object.Destroy(gameObject);
        }
        private void OnDisable()
        {
            // Removing the entry here covers every destroy path and any deactivation, so Active
            // holds only live objects.
            Active.Remove(this);
        }
        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            // The owner writes position and facing, and readers must take them back in the same
            // order and types.
            if (stream.IsWriting)
            {
                stream.SendNext((Vector2)transform.position);
                stream.SendNext(sprite.flipX);
                return;
            }
            networkPosition = (Vector2)stream.ReceiveNext();
            sprite.flipX = (bool)stream.ReceiveNext();
        }
        private static SpriteRenderer AddSprite(Transform parent, string name, Sprite art, Color color, int order)
        {
            SpriteRenderer renderer = new GameObject(name).AddComponent<SpriteRenderer>();
            // Passing false keeps the child's default local transform under the prefab root.
            // Sorting orders 4, 5 and 6 layer the art, the bar and the fill.
            renderer.transform.SetParent(parent, false);
            renderer.sprite = art;
            renderer.color = color;
            renderer.sortingOrder = order;
            return renderer;
        }
    }
    /// <summary>
    /// Static terrain queries for minion placement and movement, each using a circle the size of
    /// the minion hurtbox.
    /// </summary>
    internal static class GhoulTerrain
    {
        internal const float BodyRadius = 0.46f;
        private const float NodeClearance = 0.03f;
        /// <summary>
        /// Triggers are ignored, so only solid colliders on CourtMatch.TerrainMask block.
        /// </summary>
        private static readonly ContactFilter2D TerrainFilter = new ContactFilter2D
        {
            useTriggers = false,
            useLayerMask = true,
            layerMask = CourtMatch.TerrainMask
        };
        /// <summary>
        /// Callers only test whether the hit count is zero, so one slot is enough and no query
        /// allocates.
        /// </summary>
        private static readonly RaycastHit2D[] Hits = new RaycastHit2D[1];
        private static readonly Collider2D[] Overlaps = new Collider2D[1];
        /// <summary>
        /// The four axis directions come first, then the diagonals, so within a ring a straight
        /// offset wins over a diagonal one.
        /// </summary>
        private static readonly Vector2[] SearchDirections =
        {
            Vector2.up,
            Vector2.right,
            Vector2.down,
            Vector2.left,
            new Vector2(0.7071f, 0.7071f),
            new Vector2(-0.7071f, 0.7071f),
            new Vector2(0.7071f, -0.7071f),
            new Vector2(-0.7071f, -0.7071f)
        };
        internal static bool IsFree(Vector2 position, float clearance = 0f)
        {
            return Physics2D.OverlapCircle(position, BodyRadius + clearance, TerrainFilter, Overlaps) == 0;
        }
        internal static bool CanSee(Vector2 start, Vector2 end)
        {
            // Segments shorter than about 0.003 count as visible, so comparing a point with itself
            // passes.
            return (end - start).sqrMagnitude < 0.00001f || Physics2D.Linecast(start, end, TerrainFilter, Hits) == 0;
        }
        internal static bool CanTravel(Vector2 start, Vector2 end)
        {
            Vector2 segment = end - start;
            float distance = segment.magnitude;
            // Sweeps the whole body along the segment. Lengths under 0.001 pass without a cast,
            // which also avoids dividing by zero.
            return distance < 0.001f || Physics2D.CircleCast(start, BodyRadius, segment / distance, TerrainFilter, Hits, distance) == 0;
        }
        internal static bool IsRouteNodeFree(Vector2 position)
        {
            // Route nodes need 0.03 of slack beyond the body radius, more than just fitting.
            return IsFree(position, NodeClearance);
        }
        internal static bool TryFindOpenPosition(Vector2 center, int rings, out Vector2 position)
        {
            // Rings grow by 0.22 units, so with 3 rings the farthest probe is 0.66 away. On
            // failure the position falls back to center and the method returns false.
            for (int ring = 1; ring <= rings; ring++)
            {
                foreach (Vector2 direction in SearchDirections)
                {
                    position = center + direction * (0.22f * ring);
                    if (IsRouteNodeFree(position)) return true;
                }
            }
            position = center;
            return false;
        }
    }
    /// <summary>
    /// Steering state for one ghoul: the waypoints from its last search, plus timers that limit how
    /// often it replans.
    /// </summary>
    internal sealed class GhoulRoute
    {
        private const float ReplanDelay = 0.35f;
        private const float UnreachableRetryDelay = 0.65f;
        /// <summary>
        /// This is 1.5 units squared: the target must move farther than that from its planned
        /// center before a replan is forced.
        /// </summary>
        private const float TargetMoveDistanceSquared = 2.25f;
        private readonly List<Vector2> waypoints = new List<Vector2>();
        private int nextWaypoint;
        /// <summary>
        /// Ghoul age before which no new search is started.
        /// </summary>
        private float retryAt;
        private Vector2 plannedTarget;
        internal Vector2 Advance(Vector2 position, Bounds target, float range, float step, float age)
        {
            if (step <= 0f) return position;
            // A ghoul overlapping terrain drops its route and jumps to the nearest free spot
            // within three rings, up to 0.66 away, without step limiting. If no spot is free, it
            // stays put.
            if (!GhoulTerrain.IsFree(position))
            {
                waypoints.Clear();
                nextWaypoint = 0;
                if (!GhoulTerrain.TryFindOpenPosition(position, 3, out Vector2 open)) return position;
                return open;
            }
            if (TryApproach(position, target, range, out Vector2 approach))
            {
                waypoints.Clear();
                nextWaypoint = 0;
                retryAt = age;
                return Vector2.MoveTowards(position, approach, step);
            }
            // The current waypoint is usable only if one remains and the body can sweep straight
            // to it. Reaching the last waypoint leaves none, which asks for a new search.
            bool currentIsClear = nextWaypoint < waypoints.Count && GhoulTerrain.CanTravel(position, waypoints[nextWaypoint]);
            // The target's position can drift within its own body without changing the useful ranged destination.
            // Replacing the route for that tiny drift makes a lone ghoul hesitate around obstacle ledges.
            bool targetMoved = ((Vector2)target.center - plannedTarget).sqrMagnitude > TargetMoveDistanceSquared;
            // Searches are also limited by retryAt and by TryStart, which lets only one ghoul
            // search per frame. A ghoul turned away keeps its timer and tries again next frame.
            if ((!currentIsClear || targetMoved) && age >= retryAt && GhoulRouteSearch.TryStart())
            {
                // The target is recorded before searching, so even a failed search resets the
                // movement trigger.
                plannedTarget = target.center;
                // A successful search, including a partial path to the closest reachable cell,
                // waits 0.35 before the next replan. A failed one leaves the old waypoints unused
                // and waits 0.65.
                if (GhoulRouteSearch.FindPath(position, target, range, waypoints))
                {
                    nextWaypoint = 0;
                    currentIsClear = true;
                    retryAt = age + ReplanDelay;
                }
                else retryAt = age + UnreachableRetryDelay;
            }
            // With no clear waypoint the ghoul waits in place until the next search.
            if (!currentIsClear) return position;
            Vector2 waypoint = waypoints[nextWaypoint];
            Vector2 next = Vector2.MoveTowards(position, waypoint, step);
            // A waypoint counts as reached within about 0.003 units, and the next one is aimed at
            // from the following frame.
            if ((next - waypoint).sqrMagnitude < 0.00001f) nextWaypoint++;
            return next;
        }
        /// <summary>
        /// Used both for direct steering and as the goal test of the grid search.
        /// </summary>
        internal static bool TryApproach(Vector2 position, Bounds target, float range, out Vector2 approach)
        {
            Vector2 contact = target.ClosestPoint(position);
            // Aims for 85% of range so the stop point lies inside reach. With range 1 and the
            // target edge 3 away, the approach point is 2.15 along the line, 0.85 short of the
            // edge. If the ghoul is already that close, its own position is the approach.
            float ranged = range * 0.85f;
            Vector2 toTarget = contact - position;
            float current = toTarget.magnitude;
            approach = current > ranged ? contact - toTarget * (ranged / current) : position;
            // The spot is valid only if the body can sweep there and has a clear line from there
            // to the target point.
            return GhoulTerrain.CanTravel(position, approach) && GhoulTerrain.CanSee(approach, contact);
        }
    }
    /// <summary>
    /// Best-first search over a grid that is built lazily around the start. Every static buffer is
    /// cleared when FindPath begins, so only one search can be in progress at a time.
    /// </summary>
    internal static class GhoulRouteSearch
    {
        /// <summary>
        /// Distance to the target's bounds is fixed when the cell is created. Cost is the path
        /// length from the start, and Visited closes the cell.
        /// </summary>
        private sealed class Cell
        {
            internal readonly int Index;
            internal readonly int X;
            internal readonly int Y;
            internal readonly Vector2 Position;
            internal readonly float Distance;
            internal Cell Parent;
            internal bool Visited;
            internal float Cost = float.PositiveInfinity;
            internal Cell(int index, int x, int y, Vector2 position, float distance)
            {
                Index = index;
                X = x;
                Y = y;
                Position = position;
                Distance = distance;
            }
        }
        private const float Spacing = 0.65f;
        private const float Diagonal = Spacing * 1.41421356f;
        /// <summary>
        /// The grid reaches at most 72 cells each way from the origin, or 46.8 units at 0.65
        /// spacing, and a search stops after 1800 expanded cells.
        /// </summary>
        private const int SearchRadius = 72;
        private const int MaxVisitedCells = 1800;
        /// <summary>
        /// How many raw nodes ahead KeepClearShortcuts may skip.
        /// </summary>
        private const int ShortcutLookahead = 8;
        private static readonly (int X, int Y, float Cost)[] Neighbors =
        {
            (0, 1, Spacing),
            (1, 0, Spacing),
            (0, -1, Spacing),
            (-1, 0, Spacing),
            (1, 1, Diagonal),
            (1, -1, Diagonal),
            (-1, 1, Diagonal),
            (-1, -1, Diagonal)
        };
        /// <summary>
        /// A null value marks a cell already found blocked, so its overlap test is not repeated.
        /// </summary>
        private static readonly Dictionary<(int X, int Y), Cell> Grid = new Dictionary<(int X, int Y), Cell>();
        private static readonly List<Cell> Cells = new List<Cell>();
        /// <summary>
        /// Keys sort by priority, then by distance to the target, then by the unique cell index.
        /// The index keeps entries distinct in the set and leads back to the cell.
        /// </summary>
        private static readonly SortedSet<(float Priority, float Distance, int Index)> Open = new SortedSet<(float Priority, float Distance, int Index)>();
        private static readonly List<Vector2> RawPath = new List<Vector2>();
        private static int lastSearchFrame = -1;
        internal static bool TryStart()
        {
            // Only one search per frame across all ghouls; later callers in the same frame get
            // false.
            if (lastSearchFrame == Time.frameCount) return false;
            lastSearchFrame = Time.frameCount;
            return true;
        }
        internal static bool FindPath(Vector2 origin, Bounds target, float range, List<Vector2> route)
        {
            Grid.Clear();
            Cells.Clear();
            Open.Clear();
            RawPath.Clear();
            // Grid coordinates are relative to the origin, so cell (0,0) is exactly the ghoul's
            // position.
            Cell start = AddCell(0, 0, origin, target);
            start.Cost = 0f;
            Open.Add(Priority(start, range));
            Cell best = start;
            Vector2? approach = null;
            for (int visited = 0; visited < MaxVisitedCells && Open.Count > 0; visited++)
            {
                var currentKey = Open.Min;
                Open.Remove(currentKey);
                Cell current = Cells[currentKey.Index];
                current.Visited = true;
                // The closest cell seen is kept as a fallback goal in case no approach spot is
                // found within the limits.
                if (current.Distance < best.Distance) best = current;
                // Goal test: a cell within range plus one grid step may reach the ranged spot
                // directly, and that spot is kept as the final point.
                if (current.Distance <= range + Spacing && GhoulRoute.TryApproach(current.Position, target, range, out Vector2 stand))
                {
                    best = current;
                    approach = stand;
                    break;
                }
                foreach ((int deltaX, int deltaY, float cost) in Neighbors)
                {
                    int x = current.X + deltaX;
                    int y = current.Y + deltaY;
                    if (x < -SearchRadius || x > SearchRadius || y < -SearchRadius || y > SearchRadius) continue;
                    if (!Grid.TryGetValue((x, y), out Cell neighbor))
                    {
                        Vector2 candidate = origin + new Vector2(x * Spacing, y * Spacing);
                        // Each new coordinate is tested for room once and recorded as null when
                        // blocked.
                        if (!GhoulTerrain.IsRouteNodeFree(candidate))
                        {
                            Grid.Add((x, y), null);
                            continue;
                        }
                        neighbor = AddCell(x, y, candidate, target);
                    }
                    float distance = current.Cost + cost;
                    // Skips blocked, closed or not-cheaper neighbors. The body sweep between cells
                    // runs last because it is the costliest check.
                    if (neighbor == null || neighbor.Visited || distance >= neighbor.Cost || !GhoulTerrain.CanTravel(current.Position, neighbor.Position)) continue;
                    // A parent means the neighbor is already queued under its old cost. That key
                    // must be removed before Cost changes, or it could no longer be found.
                    if (neighbor.Parent != null) Open.Remove(Priority(neighbor, range));
                    neighbor.Cost = distance;
                    neighbor.Parent = current;
                    Open.Add(Priority(neighbor, range));
                }
            }
            // The search fails only when no cell beat the start; otherwise a partial path to the
            // closest cell still returns true.
            if (best == start) return false;
            // The approach spot becomes the final point unless it coincides with the best cell.
            if (approach.HasValue && (approach.Value - best.Position).sqrMagnitude > 0.00001f) RawPath.Add(approach.Value);
            // Walking parents from the goal stops before the start, which is the current position,
            // and the list is then reversed into travel order.
            for (Cell cell = best; cell.Parent != null; cell = cell.Parent) RawPath.Add(cell.Position);
            RawPath.Reverse();
            KeepClearShortcuts(origin, route);
            return true;
        }
        private static (float Priority, float Distance, int Index) Priority(Cell cell, float range)
        {
            // Advancing to the narrowed ranged point has no terrain cost. Prefer an earlier node that could reach it
            // directly; otherwise the search would spend useful movement travelling through a curved grid diagonally.
            return (cell.Cost + Mathf.Max(0f, cell.Distance - range), cell.Distance, cell.Index);
        }
        private static Cell AddCell(int x, int y, Vector2 position, Bounds target)
        {
            float distance = Vector2.Distance(position, target.ClosestPoint(position));
            Cell cell = new Cell(Cells.Count, x, y, position, distance);
            Cells.Add(cell);
            Grid.Add((x, y), cell);
            return cell;
        }
        private static void KeepClearShortcuts(Vector2 origin, List<Vector2> route)
        {
            // Greedy smoothing from the current position: at each step, take the farthest of the
            // next 8 raw nodes the body can sweep to, or else the very next one, whose edge the
            // search already checked. Starting at node 0, node 8 is tried first; if node 5 is the
            // farthest clear one, it is kept and scanning resumes at node 6.
            route.Clear();
            int index = 0;
            while (index < RawPath.Count)
            {
                int selected = Mathf.Min(index + ShortcutLookahead, RawPath.Count - 1);
                while (selected > index && !GhoulTerrain.CanTravel(origin, RawPath[selected])) selected--;
                origin = RawPath[selected];
                route.Add(origin);
                index = selected + 1;
            }
        }
    }
}
