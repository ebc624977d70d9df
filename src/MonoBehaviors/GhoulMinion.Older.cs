/*
 * Spawns, runs and removes networked summoned minions of two kinds. Each kind is built from a
 * hidden template registered with Photon's prefab pool. Summon picks a spawn point and trims the
 * caster's older minions to the class limit. It then network-instantiates the minion with owner,
 * health, damage, layer, lifetime and kind as instantiation data, which OnPhotonInstantiate
 * unpacks in that same order. The static Active list, filled on instantiation and emptied on
 * disable, is what TrimSummons and ClearSummons search. Each frame the owning client hunts,
 * strikes and streams position and facing, while other clients only ease toward the received
 * position.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Photon.Pun;
using IxraVex.Cards;

namespace IxraVex.MonoBehaviors;

internal sealed class GhoulMinion : MonoBehaviour, IPunInstantiateMagicCallback, IPunObservable
{
    private const string GhoulPrefab = "IxraVex.Ghoul";
    private const string WrathPrefab = "IxraVex.Wrath";
    /// <summary>
    /// The caster's cap is the first match of Lich, Necromancer, then this base value; LichLimit is
    /// also reused as the ring count for the last-resort spawn search.
    /// </summary>
    private const int ApprenticeLimit = 3;
    internal const int NecromancerLimit = 5;
    internal const int LichLimit = 10;
    private const float Speed = 5f;
    /// <summary>
    /// Margin added to the body radius for spawn checks, so a new ghoul does not start touching
    /// terrain.
    /// </summary>
    private const float TerrainGap = 0.04f;
    private const float SwipeRange = 1f;
    private const float SwipePeriod = 1f;
    private const float BarWidth = 1f;
    /// <summary>
    /// Instances are added in instantiation order, so within one caster's sublist the oldest minion
    /// comes first.
    /// </summary>
    private static readonly List<GhoulMinion> Active = new List<GhoulMinion>();

    private PhotonView view;
    private DamagableEvent body;
    private CircleCollider2D hurtbox;
    private SpriteRenderer sprite;
    private SpriteRenderer[] renderers;
    private Transform fill;
    private Vector2 networkPosition;
    private GhoulRoute route;
    private Player owner;
    private int ownerId;
    private SummonKind kind;
    private int damage;
    private float lifetime;
    private float age;
    private float swipeReady;
    /// <summary>
    /// Update and Despawn both return early unless initialized is set and removed is clear, so
    /// teardown runs at most once per life.
    /// </summary>
    private bool initialized;
    private bool removed;

    internal static void RegisterPrefab()
    {
        RegisterPrefab(GhoulPrefab, "Ghoul", new Color32(179, 157, 219, 255));
        RegisterPrefab(WrathPrefab, "Wrath", new Color32(125, 221, 229, 255));
    }

    /// <summary>
    /// The template stays inactive and survives scene loads; Awake finds the "Summon" and "Health
    /// Fill" children by the names given here, so they must stay in step.
    /// </summary>
    private static void RegisterPrefab(string prefabName, string artName, Color tint)
    {
        var art = EmbeddedSprite.Load(artName, 1.05f, 205, 1.42f);
        var clone = new GameObject(prefabName);
        clone.SetActive(false);
        DontDestroyOnLoad(clone);
        var player = LayerMask.NameToLayer("Player");
        if (player >= 0) clone.layer = player;

        var view = clone.AddComponent<PhotonView>();
        var minion = clone.AddComponent<GhoulMinion>();
        // Observing the minion itself routes syncing through OnPhotonSerializeView, sending only
        // position and facing.
        view.Synchronization = ViewSynchronization.UnreliableOnChange;
        view.ObservedComponents = new List<Component> { minion };

        var hurtbox = clone.AddComponent<CircleCollider2D>();
        hurtbox.radius = 0.46f;
        hurtbox.isTrigger = true;
        // The hurtbox starts off; Update enables it each frame once the minion is live, and Hide
        // turns it off again.
        hurtbox.enabled = false;

        var damagable = clone.AddComponent<DamagableEvent>();
        damagable.networkedDamage = true;
        damagable.damageEvent = new UnityEvent();
        // Fresh events give Awake something to attach the health bar and hide handlers to.
        damagable.deathEvent = new UnityEvent();

        AddSprite(clone.transform, "Summon", art, tint, 4);
        var bar = AddSprite(clone.transform, "Health Bar", EmbeddedSprite.Square, new Color32(32, 26, 43, 255), 5).transform;
        bar.localPosition = Vector3.up * 0.86f;
        // The background is 1.08 times BarWidth, so a full fill of width BarWidth leaves a small
        // border on each side.
        bar.localScale = new Vector3(BarWidth * 1.08f, 0.17f, 1f);
        AddSprite(clone.transform, "Health Fill", EmbeddedSprite.Square, new Color32(184, 233, 119, 255), 6);
        PhotonNetwork.PrefabPool.RegisterPrefab(prefabName, clone);
    }

    /// <summary>
    /// Ghouls need a terrain-free spot or the summon is silently dropped; wraths always appear 1.3
    /// above the caster without a terrain check.
    /// </summary>
    internal static void Summon(Player caster, SummonKind kind)
    {
        var spawn = (Vector2)caster.transform.position + Vector2.up * 1.3f;
        if (kind == SummonKind.Ghoul && !TryFindSpawnPoint(caster, out spawn))
            return;

        var owner = caster.playerID;
        var limit = RoyalClassCard.Has<Lich>(caster)
            ? LichLimit
            : RoyalClassCard.Has<Necromancer>(caster)
                ? NecromancerLimit
                : ApprenticeLimit;
        // Trimming to one below the cap leaves room for the newcomer; with the cap of 5 and five
        // live summons of either kind, the oldest is despawned first, so six never coexist.
        TrimSummons(owner, limit - 1);
        var stats = SummonStats.ForPlayer(caster, kind);
        // The order of this array must match the indices read in OnPhotonInstantiate.
        PhotonNetwork.Instantiate(kind == SummonKind.Wrath ? WrathPrefab : GhoulPrefab,
            spawn, Quaternion.identity, 0, new object[]
        {
            owner, stats.Health, stats.Damage,
            caster.data.mainCol.gameObject.layer,
            stats.Lifetime,
            (int)kind
        });
    }

    /// <summary>
    /// Counts only live, unremoved summons of the caster and despawns from the oldest; with 7 owned
    /// and a limit of 4 it removes indices 0 to 2, and a limit of zero or less removes them all.
    /// </summary>
    internal static void TrimSummons(int casterId, int limit)
    {
        var ownedSummons = Active.FindAll(minion =>
            minion != null && minion.ownerId == casterId && !minion.removed);
        for (var index = 0; index < ownedSummons.Count - limit; index++)
            ownedSummons[index].Despawn();
    }

    /// <summary>
    /// Tries a point 0.65 above the caster, then points 0.5 beyond the top, right and left of its
    /// collider bounds, then the bounds center, then a ring search; on failure the out value is the
    /// preferred point.
    /// </summary>
    private static bool TryFindSpawnPoint(Player caster, out Vector2 spawn)
    {
        var preferred = (Vector2)caster.transform.position + Vector2.up * 0.65f;
        if (GhoulTerrain.IsFree(preferred, TerrainGap))
        {
            spawn = preferred;
            return true;
        }

        var bounds = caster.data.mainCol.bounds;
        var clearance = 0.5f;
        var candidates = new[]
        {
            new Vector2(bounds.center.x, bounds.max.y + clearance), new Vector2(bounds.max.x + clearance, bounds.center.y),
            new Vector2(bounds.min.x - clearance, bounds.center.y), (Vector2)bounds.center
        };
        foreach (var candidate in candidates)
        {
            if (!GhoulTerrain.IsFree(candidate, TerrainGap)) continue;
            spawn = candidate;
            return true;
        }

        // Rings step 0.22, so ten rings reach about 2.2 units from the preferred point.
        return GhoulTerrain.TryFindOpenPosition(preferred, LichLimit, out spawn);
    }

    /// <summary>
    /// With no arguments every summon is despawned; each given argument narrows the match.
    /// Iterating a copy lets despawning change Active safely mid-loop.
    /// </summary>
    internal static void ClearSummons(int? casterId = null, SummonKind? kind = null)
    {
        foreach (var summon in Active.ToArray())
        {
            if (summon == null) continue;
            if ((casterId.HasValue && summon.ownerId != casterId.Value) ||
                (kind.HasValue && summon.kind != kind.Value)) continue;
            summon.Despawn();
        }
    }

    /// <summary>
    /// The damage event refreshes the bar and the death event only hides the minion; Update later
    /// sees the dead flag and despawns it.
    /// </summary>
    private void Awake()
    {
        view = GetComponent<PhotonView>();
        body = GetComponent<DamagableEvent>();
        hurtbox = GetComponent<CircleCollider2D>();
        sprite = transform.Find("Summon").GetComponent<SpriteRenderer>();
        renderers = GetComponentsInChildren<SpriteRenderer>(true);
        fill = transform.Find("Health Fill");
        body.damageEvent.AddListener(UpdateHealthBar);
        body.deathEvent.AddListener(Hide);
    }

    /// <summary>
    /// Runs on every client and resets all per-life state; older payloads without the last two
    /// entries default to an 8-second lifetime and kind 0.
    /// </summary>
    public void OnPhotonInstantiate(PhotonMessageInfo info)
    {
        var data = info.photonView.InstantiationData;
        ownerId = (int)data[0];
        owner = CourtMatch.FindPlayer(ownerId);
        body.currentHP = body.maxHP = (int)data[1];
        damage = (int)data[2];
        // The minion takes the layer of the caster's main collider.
        gameObject.layer = (int)data[3];
        lifetime = data.Length > 4 ? (float)data[4] : 8f;
        kind = (SummonKind)(data.Length > 5 ? (int)data[5] : 0);
        body.dead = false;
        body.disabled = false;
        age = 0f;
        swipeReady = 0f;
        route = null;
        removed = false;
        initialized = true;
        networkPosition = transform.position;
        foreach (var renderer in renderers) renderer.enabled = true;
        Active.Add(this);
        UpdateHealthBar();
    }

    /// <summary>
    /// A minion despawns when dead, past its lifetime, when its owner is no longer playing, or when
    /// the owner still cannot be found after a half-second grace, retried every frame.
    /// </summary>
    private void Update()
    {
        if (!initialized || removed) return;
        age += TimeHandler.deltaTime;
        if (owner == null) owner = CourtMatch.FindPlayer(ownerId);
        if (body.dead || age >= lifetime || (owner != null && !CourtMatch.IsPlaying(owner)) ||
            (owner == null && age > 0.5f))
        {
            Despawn();
            return;
        }

        hurtbox.enabled = true;
        if (!PhotonNetwork.OfflineMode && !view.IsMine)
        {
            // Remote copies only ease toward the last received position; at 60 frames per second
            // the factor is about 0.27, so roughly a quarter of the gap closes each frame.
            transform.position = Vector2.Lerp(transform.position, networkPosition, Time.unscaledDeltaTime * 16f);
            return;
        }

        if (owner != null) Hunt(owner);
    }

    /// <summary>
    /// The swipe cooldown counts down every frame, even while moving, so a minion that arrives
    /// after a long chase can strike at once. With no enemy it drifts back to within 1.5 of the
    /// caster.
    /// </summary>
    private void Hunt(Player caster)
    {
        var position = (Vector2)transform.position;
        var target = NearestEnemy(caster, position);
        swipeReady -= TimeHandler.deltaTime;

        if (target == null)
        {
            if (Vector2.Distance(position, (Vector2)caster.transform.position) > 1.5f)
                MoveToward(new Bounds(caster.transform.position, Vector3.zero), 1.5f);
            return;
        }

        var bounds = target.data.mainCol.bounds;
        var closest = (Vector2)bounds.ClosestPoint(position);
        // A strike needs both range to the nearest point of the target's collider and a clear
        // sight line; otherwise the minion keeps closing in.
        if (Vector2.Distance(position, closest) > SwipeRange || !GhoulTerrain.CanSee(position, closest))
        {
            MoveToward(bounds, SwipeRange);
            return;
        }

        sprite.flipX = target.transform.position.x < position.x;
        if (swipeReady <= 0f)
        {
            swipeReady = SwipePeriod;
            var direction = CourtMatch.Direction(position, target.transform.position);
            // The hit strength is the direction value scaled by damage, applied at the contact
            // point and credited to the caster.
            target.data.healthHandler.CallTakeDamage(direction * damage, closest, null, caster, true);
        }
    }

    /// <summary>
    /// Compares squared distances between transform positions; on a tie the earlier player in the
    /// list wins.
    /// </summary>
    private static Player NearestEnemy(Player caster, Vector2 position)
    {
        Player nearest = null;
        var distance = float.PositiveInfinity;
        foreach (var candidate in PlayerManager.instance.players)
        {
            if (!CourtMatch.IsEnemy(caster, candidate)) continue;
            var candidateDistance = ((Vector2)candidate.transform.position - position).sqrMagnitude;
            if (candidateDistance >= distance) continue;
            nearest = candidate;
            distance = candidateDistance;
        }
        return nearest;
    }

    /// <summary>
    /// Ghouls path around terrain through a lazily created route, while wraths move straight at the
    /// target's center and ignore terrain. A near-zero step, as when time is stopped, skips
    /// movement entirely.
    /// </summary>
    private void MoveToward(Bounds target, float range)
    {
        var position = (Vector2)transform.position;
        var step = Speed * TimeHandler.deltaTime;
        if (step <= 0.001f) return;

        var destination = kind == SummonKind.Ghoul
            ? (route ?? (route = new GhoulRoute())).Advance(position, target, range, step, age)
            : Vector2.MoveTowards(position, target.center, step);
        transform.position = destination;
        var horizontal = destination.x - position.x;
        if (Mathf.Abs(horizontal) > 0.001f) sprite.flipX = horizontal < 0f;
    }

    /// <summary>
    /// For 30 of 60 HP, ratio is 0.5 and the fill sits at x -0.25, so its left edge stays at -0.5
    /// while it shrinks from the right.
    /// </summary>
    private void UpdateHealthBar()
    {
        var ratio = BarWidth * Mathf.Clamp01(body.currentHP / (float)body.maxHP);
        fill.localScale = new Vector3(ratio, 0.09f, 1f);
        fill.localPosition = new Vector3((ratio - BarWidth) * 0.5f, 0.86f, 0f);
    }

    private void Hide()
    {
        hurtbox.enabled = false;
        foreach (var renderer in renderers) renderer.enabled = false;
    }

    /// <summary>
    /// The owner destroys across the network, and offline or outside a room the object is destroyed
    /// locally. A remote copy in a room only hides and waits for the owner's destroy to arrive.
    /// </summary>
    private void Despawn()
    {
        if (!initialized || removed) return;
        removed = true;
        body.disabled = true;
        Hide();
        if (view.IsMine && PhotonNetwork.InRoom)
            PhotonNetwork.Destroy(gameObject);
        else if (PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom)
            Destroy(gameObject);
    }

    private void OnDisable()
    {
        Active.Remove(this);
    }

    /// <summary>
    /// Write and read order must match: position first, then facing.
    /// </summary>
    public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
    {
        if (stream.IsWriting)
        {
            stream.SendNext((Vector2)transform.position);
            stream.SendNext(sprite.flipX);
        }
        else
        {
            networkPosition = (Vector2)stream.ReceiveNext();
            sprite.flipX = (bool)stream.ReceiveNext();
        }
    }

    /// <summary>
    /// The child keeps local coordinates relative to the parent because world position is not
    /// preserved.
    /// </summary>
    private static SpriteRenderer AddSprite(Transform parent, string name, Sprite art, Color color, int order)
    {
        var part = new GameObject(name);
        part.transform.SetParent(parent, false);
        var renderer = part.AddComponent<SpriteRenderer>();
        renderer.sprite = art;
        renderer.color = color;
        renderer.sortingOrder = order;
        return renderer;
    }
}
