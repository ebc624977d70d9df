/*
 * Stand-in for the card-battle game's own classes (not the game): players with health, a gun that
 * fires bullets which fly, hit and can be blocked, a block with a cooldown, cards whose template
 * stats are applied on pick, and the managers the mod reads. Only what the mod calls is here, and
 * each method does that work plainly so the mod's patches have something real to act on. Methods
 * the mod patches with Harmony are kept out of inlining.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Player : MonoBehaviour
{
    public int playerID, teamID;
    public CharacterData data;
}

public class GeneralInput : MonoBehaviour
{
    public bool stunnedInput, silencedInput, controlledElseWhere;
}

public class PlayerVelocity : MonoBehaviour
{
    private bool simulated = true;
    internal Vector2 velocity;
    private void Update()
    {
        if (simulated) transform.position += (Vector3)(velocity * TimeHandler.deltaTime);
    }
}

public class CharacterData : MonoBehaviour
{
    public Player player;
    public PhotonView view;
    public List<CardInfo> currentCards = new List<CardInfo>();
    public float health = 100f, maxHealth = 100f;
    public bool dead, isPlaying = true, isGrounded = true;
    public Collider2D mainCol;
    public HealthHandler healthHandler;
    public Block block;
    public CharacterStatModifiers stats;
    public GeneralInput input;
    public PlayerVelocity playerVel;
    public Gun weaponHandlerGun;
    public Vector3 aimDirection = Vector3.right;
}

/// <summary>Anything a bullet can damage.</summary>
public abstract class Damagable : MonoBehaviour
{
    public abstract void CallTakeDamage(Vector2 damage, Vector2 damagePosition, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true);
    public abstract void TakeDamage(Vector2 damage, Vector2 damagePosition, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false);
    public abstract void TakeDamage(Vector2 damage, Vector2 damagePosition, Color dmgColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false);
}

/// <summary>A damagable that forwards hits to listeners, as the game's targets and props do.</summary>
public class DamagableEvent : Damagable
{
    public bool networkedDamage, dead, disabled;
    public float currentHP = 100f, maxHP = 100f;
    public UnityEngine.Events.UnityEvent damageEvent = new UnityEngine.Events.UnityEvent(), deathEvent = new UnityEngine.Events.UnityEvent();
    public override void CallTakeDamage(Vector2 damage, Vector2 damagePosition, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true) =>
        TakeDamage(damage, damagePosition, damagingWeapon, damagingPlayer, lethal);
    public override void TakeDamage(Vector2 damage, Vector2 damagePosition, Color dmgColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false) =>
        TakeDamage(damage, damagePosition, damagingWeapon, damagingPlayer, lethal, ignoreBlock);
    public override void TakeDamage(Vector2 damage, Vector2 damagePosition, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false)
    {
        if (dead || disabled) return;
        currentHP -= damage.magnitude;
        damageEvent.Invoke();
        if (currentHP <= 0f) { dead = true; deathEvent.Invoke(); }
    }
}

public class HealthHandler : Damagable
{
    public bool isRespawning;
    public SpriteRenderer hpSprite;
    private CharacterData data;
    private CharacterData Data => data ??= GetComponent<CharacterData>();

    public override void CallTakeDamage(Vector2 damage, Vector2 damagePosition, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true) =>
        TakeDamage(damage, damagePosition, damagingWeapon, damagingPlayer, lethal);
    public override void TakeDamage(Vector2 damage, Vector2 damagePosition, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false) =>
        TakeDamage(damage, damagePosition, Color.red, damagingWeapon, damagingPlayer, lethal, ignoreBlock);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void TakeDamage(Vector2 damage, Vector2 damagePosition, Color dmgColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false)
    {
        if (Data.dead) return;
        // Damage spread over time arrives in parts; with no delay it lands at once.
        float delay = Data.stats != null ? Data.stats.secondsToTakeDamageOver : 0f;
        if (delay > 0f) StartCoroutine(DamageOverTime(damage, damagePosition, delay, damagingWeapon, damagingPlayer, lethal, ignoreBlock));
        else DoDamage(damage, damagePosition, dmgColor, damagingWeapon, damagingPlayer, false, lethal, ignoreBlock);
    }

    private IEnumerator DamageOverTime(Vector2 damage, Vector2 position, float seconds, GameObject weapon, Player attacker, bool lethal, bool ignoreBlock)
    {
        const int Parts = 5;
        for (int i = 0; i < Parts; i++)
        {
            DoDamage(damage / Parts, position, Color.red, weapon, attacker, true, lethal, ignoreBlock);
            yield return new WaitForSeconds(seconds / Parts);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(Vector2 damage, Vector2 position, Color blinkColor, GameObject damagingWeapon = null, Player damagingPlayer = null, bool healthRemoval = false, bool lethal = true, bool ignoreBlock = false)
    {
        if (isRespawning || Data.dead) return;
        if (!ignoreBlock && Data.block != null && Data.block.IsBlocking()) return;
        Data.health -= damage.magnitude;
        // Health at zero marks the player dead on a lethal hit and leaves 1 health on a non-lethal
        // one. The respawns field is never read here, while the game spends respawns to revive a
        // dying player.
        if (Data.health <= 0f)
        {
            if (lethal) { Data.health = 0f; Data.dead = true; }
            else Data.health = 1f;
        }
    }

    public void CallTakeForce(Vector2 force, ForceMode2D mode = ForceMode2D.Impulse, bool forceIgnoreMass = false, bool ignoreBlock = false, float setFlying = 0f)
    {
        if (Data.playerVel != null) Data.playerVel.velocity += force / 100f;
    }

    public void Heal(float amount) => Data.health = Mathf.Min(Data.maxHealth, Data.health + amount);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Revive(bool isFullRevive = true)
    {
        Data.dead = false;
        Data.health = Data.maxHealth;
        isRespawning = false;
    }
}

public class CharacterStatModifiers : MonoBehaviour
{
    public float movementSpeed = 1f, health = 1f, sizeMultiplier = 1f, secondsToTakeDamageOver, slow;
    public int respawns;

    /// <summary>
    /// Keeps the larger of the two slows, clamped to 0..1. In this stub it never wears off and
    /// nothing reads it for movement, unlike the game, where slow holds the player back and fades.
    /// </summary>
    public void RPCA_AddSlow(float slowValue, bool notInstant = false) => slow = Mathf.Clamp01(Mathf.Max(slow, slowValue));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConfigureMassAndSize()
    {
        float size = sizeMultiplier * Mathf.Pow(GetComponent<CharacterData>().maxHealth / 100f, 0.2f);
        transform.localScale = Vector3.one * 1.2f * size;
    }
}

/// <summary>
/// Empty here, while the game's GunAmmo counts shots and reloads. Gun in this stub never runs dry,
/// so ammo, reloadTime and reloadTimeAdd change nothing.
/// </summary>
public class GunAmmo : MonoBehaviour { }
/// <summary>
/// Empty here, while the game's Gravity pulls the player down. PlayerVelocity only adds its
/// velocity, so after a Jump a player keeps rising until something else sets its velocity.
/// </summary>
public class Gravity : MonoBehaviour { }

public class BlockTrigger : MonoBehaviour
{
    public enum BlockTriggerType { Default, Echo, ShieldCharge, None }
}

public class Block : MonoBehaviour
{
    public float cdMultiplier = 1f, cooldown = 4f, counter = 99f;
    public int additionalBlocks;
    public float sinceBlock = 99f;
    public bool IsBlocking() => sinceBlock < 0.3f;
    public bool IsOnCD() => counter < cooldown * cdMultiplier;

    /// <summary>The block input: starts a block unless the cooldown is running.</summary>
    public void TryBlock()
    {
        if (IsOnCD()) return;
        RPCA_DoBlock(true, false, BlockTrigger.BlockTriggerType.Default, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoBlock(bool firstBlock, bool dontSetCD = false, BlockTrigger.BlockTriggerType triggerType = BlockTrigger.BlockTriggerType.Default, bool onlyBlockEffects = false)
    {
        if (onlyBlockEffects) return;
        sinceBlock = 0f;
        if (firstBlock && !dontSetCD) counter = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void blocked(GameObject projectile, Vector3 forward, Vector3 hitPos) => Destroy(projectile);

    private void Update()
    {
        counter += TimeHandler.deltaTime;
        sinceBlock += TimeHandler.deltaTime;
    }
}

/// <summary>An effect a gun's bullets carry and leave where they hit.</summary>
public class ObjectsToSpawn
{
    public GameObject effect;
}

public class Gun : MonoBehaviour
{
    public Player player;
    /// <summary>
    /// Never read in this stub, so hits spawn nothing, unlike the game, which spawns these effects
    /// where a bullet lands.
    /// </summary>
    public ObjectsToSpawn[] objectsToSpawn = new ObjectsToSpawn[0];
    public int ammo, numberOfProjectiles = 1, bursts = 1;
    public float damage = 1f, reloadTime = 1f, reloadTimeAdd, attackSpeed = 1f, projectileSpeed = 1f, gravity = 1f, timeBetweenBullets = 0.1f, bodyDamage = 55f;
    /// <summary>Seconds between two attacks at an attack speed of 1.</summary>
    public const float AttackInterval = 0.3f;
    private float readyAt;

    /// <summary>True once the attack-speed interval since the last attack has passed.</summary>
    public bool IsReady() => Time.time >= readyAt;

    public void Attack()
    {
        if (!IsReady()) return;
        readyAt = Time.time + AttackInterval * attackSpeed;
        StartCoroutine(FireBurst());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator FireBurst()
    {
        for (int burst = 0; burst < Mathf.Max(1, bursts); burst++)
        {
            for (int i = 0; i < Mathf.Max(1, numberOfProjectiles); i++)
            {
                var bullet = new GameObject("Bullet");
                bullet.transform.position = transform.position;
                var hit = bullet.AddComponent<ProjectileHit>();
                hit.ownPlayer = player;
                hit.damage = bodyDamage * damage;
                hit.view = bullet.AddComponent<PhotonView>();
                var move = bullet.AddComponent<MoveTransform>();
                Vector3 aim = player != null && player.data != null ? player.data.aimDirection : Vector3.right;
                move.velocity = (Vector2)aim.normalized * 40f * projectileSpeed;
                BulletInit(bullet, 1, 0f, 0f, true);
            }
            if (burst + 1 < bursts) yield return new WaitForSeconds(timeBetweenBullets);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletInit(GameObject bullet, int usedNumberOfProjectiles, float damageM, float randomSeed, bool useAmmo = true) { }
}

/// <summary>
/// Flies a bullet in a straight line and meets what it crosses, nearest first: a surface may let it
/// pass or stop it, and a networked damagable (a player, a summon, a shield) takes the hit through
/// its ProjectileHit.
/// </summary>
public class MoveTransform : MonoBehaviour
{
    public Vector2 velocity;
    public float lifetime = 3f;
    /// <summary>
    /// Bullets fly straight with no drop here, unlike the game, whose bullets fall under the gun's
    /// gravity. Gun.gravity is never read in this stub.
    /// </summary>
    private void Update()
    {
        Vector2 from = transform.position;
        Vector2 to = from + velocity * TimeHandler.deltaTime;
        transform.position = to;
        lifetime -= TimeHandler.deltaTime;
        ProjectileHit hit = GetComponent<ProjectileHit>();
        var hits = new RaycastHit2D[16];
        int count = Physics2D.Linecast(from, to, new ContactFilter2D { useTriggers = true }, hits);
        foreach (RaycastHit2D crossed in hits.Take(count))
        {
            GameObject target = crossed.collider.gameObject;
            if (hit.ownPlayer != null && target == hit.ownPlayer.gameObject) continue;
            var surface = target.GetComponent<ProjectileHitSurface>();
            var info = new HitInfo { point = crossed.point, normal = crossed.normal, collider = crossed.collider, transform = crossed.transform };
            if (surface != null && surface.HitSurface(info, gameObject) == HasToStop.DoesNotHaveToStop) continue;
            PhotonView view = target.GetComponent<PhotonView>();
            bool damagable = view != null && target.GetComponent<Damagable>() != null;
            if (surface == null && !damagable) continue;
            Block block = target.GetComponent<Block>();
            bool wasBlocked = block != null && block.IsBlocking();
            if (wasBlocked) block.blocked(gameObject, velocity.normalized, crossed.point);
            if (damagable) hit.RPCA_DoHit(crossed.point, -velocity.normalized, velocity, view.ViewID, -1, wasBlocked);
            Destroy(gameObject);
            return;
        }
        if (lifetime <= 0f) Destroy(gameObject);
    }
}

public class ProjectileHit : MonoBehaviour
{
    public Player ownPlayer;
    public PhotonView view;
    public float damage = 55f, dealDamageMultiplierr = 1f;
    public bool bulletCanDealDeamage = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoHit(Vector2 hitPoint, Vector2 hitNormal, Vector2 vel, int viewID = -1, int colliderID = -1, bool wasBlocked = false)
    {
        if (wasBlocked || viewID < 0 || !bulletCanDealDeamage) return;
        PhotonView target = PhotonNetwork.GetPhotonView(viewID);
        Damagable damagable = target != null ? target.GetComponent<Damagable>() : null;
        damagable?.CallTakeDamage(vel.normalized * damage * dealDamageMultiplierr, hitPoint, gameObject, ownPlayer);
    }
}

public enum HasToStop { HasToStop, DoesNotHaveToStop }
public class HitInfo
{
    public Vector2 point, normal;
    public Collider2D collider;
    public Transform transform;
}
public abstract class ProjectileHitSurface : MonoBehaviour
{
    public abstract HasToStop HitSurface(HitInfo hit, GameObject projectile);
}

public class CrownPos : MonoBehaviour
{
    public float GetOffset() => 1.2f;
}

public class GM_Test : MonoBehaviour
{
    public static GM_Test instance;
}

public static class GameManager
{
    public static bool lockInput;
}

public static class TimeHandler
{
    public static float deltaTime => Time.deltaTime;
}

public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public bool IsPicking;
    /// <summary>The game's own cards.</summary>
    public CardInfo[] cards = new CardInfo[0];
}

public class CardCategory
{
    public string name;
    public override string ToString() => name;
}

public class CardInfoStat
{
    public enum SimpleAmount { notAssigned, aLittleBitOf, Some, aLotOf, aHugeAmountOf, slightlyLower, Lower, aLotLower, slightlySmaller, smaller }
    public bool positive;
    public string stat, amount;
    public SimpleAmount simepleAmount;
}

public class CardThemeColor
{
    public enum CardThemeColorType { DestructiveRed, FirepowerYellow, DefensiveBlue, TechWhite, EvilPurple, PoisonGreen, NatureBrown, ColdBlue, MagicPink }
}

public class CardInfo : MonoBehaviour
{
    public enum Rarity { Common, Uncommon, Rare }
    public string cardName, cardDestription;
    public Rarity rarity;
    public CardCategory[] categories = new CardCategory[0];
    public CardInfoStat[] cardStats = new CardInfoStat[0];
    public CardThemeColor.CardThemeColorType colorTheme;
    public bool allowMultiple = true;
    public CardInfo sourceCard;
    public GameObject cardArt;
    public Sprite sprite;
}

/// <summary>Applies a picked card's template stats to the players who pick it.</summary>
public class ApplyCardStats : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OFFLINE_Pick(Player[] players)
    {
        foreach (Player player in players) Apply(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Pick(int[] actorIDs)
    {
        foreach (int actorID in actorIDs) Apply(PlayerManager.instance.GetPlayerWithActorID(actorID));
    }

    private void Apply(Player player)
    {
        if (player == null) return;
        var card = GetComponent<CardInfo>();
        ModdingUtils.Utils.Cards.ApplyTemplate(player, card);
    }
}

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Player GetPlayerWithActorID(int actorID) => players.FirstOrDefault(p => p.data.view.ControllerActorNr == actorID);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Player GetPlayerWithID(int playerID) => players.FirstOrDefault(p => p.playerID == playerID);

    /// <summary>Builds a player object with the parts the game's player prefab carries.</summary>
    public Player SpawnPlayer(int teamID, Vector2 position, int actorNumber = 1)
    {
        var go = new GameObject($"Player {players.Count}") { layer = LayerMask.NameToLayer("Player") };
        go.transform.position = position;
        var view = go.AddComponent<PhotonView>();
        view.ControllerActorNr = actorNumber;
        var data = go.AddComponent<CharacterData>();
        var player = go.AddComponent<Player>();
        player.playerID = players.Count;
        player.teamID = teamID;
        player.data = data;
        data.player = player;
        data.view = view;
        var body = go.AddComponent<BoxCollider2D>();
        body.size = new Vector2(1f, 1f);
        data.mainCol = body;
        data.healthHandler = go.AddComponent<HealthHandler>();
        data.block = go.AddComponent<Block>();
        data.stats = go.AddComponent<CharacterStatModifiers>();
        data.input = go.AddComponent<GeneralInput>();
        data.playerVel = go.AddComponent<PlayerVelocity>();
        var gun = go.AddComponent<Gun>();
        gun.player = player;
        data.weaponHandlerGun = gun;
        go.AddComponent<GunAmmo>();
        go.AddComponent<Gravity>();
        new GameObject("CrownPos").AddComponent<CrownPos>().transform.SetParent(go.transform, false);
        players.Add(player);
        return player;
    }
}

/// <summary>The bot brain the game gives AI players; the mod switches it off and drives PlayerAPI itself.</summary>
public class PlayerAIPhilip : MonoBehaviour { }

public class BulletWrapper
{
    public ProjectileHit projectileHit;
    public Vector2 velocity;
}

/// <summary>The input surface AI controllers drive a player through.</summary>
public class PlayerAPI : MonoBehaviour
{
    public Player player;
    public CharacterData data;
    private void Awake() { player = GetComponentInParent<Player>(); data = player?.data; }
    public Player GetOtherPlayer() => PlayerManager.instance.players
        .Where(p => p != player && p.teamID != player.teamID && p.data.isPlaying && !p.data.dead)
        .OrderBy(p => Vector3.Distance(p.transform.position, player.transform.position)).FirstOrDefault();
    public void SetAimDirection(Vector2 direction) => data.aimDirection = direction;
    public void Move(Vector2 direction) => data.playerVel.velocity = new Vector2(direction.x * 10f * data.stats.movementSpeed, data.playerVel.velocity.y);
    public void Jump() => data.playerVel.velocity += Vector2.up * 10f;
    public bool CanShoot() => !data.dead && data.weaponHandlerGun.IsReady();
    public void Attack() => data.weaponHandlerGun.Attack();
    public bool CanBlock() => !data.block.IsOnCD();
    public void Block() => data.block.TryBlock();
    public IEnumerable<BulletWrapper> GetAllBullets() => FindObjectsOfType<MoveTransform>()
        .Select(m => new BulletWrapper { projectileHit = m.GetComponent<ProjectileHit>(), velocity = m.velocity });
}

/// <summary>The label over a player that shows its name.</summary>
public class PlayerName : MonoBehaviour { }

/// <summary>The visual part of a shown card.</summary>
public class CardVisuals : MonoBehaviour
{
    public bool firstValueToSet;
}

/// <summary>Shrinks a shown card away; the card preview switches it off.</summary>
public class SetScaleToZero : MonoBehaviour { }
