/*
 * Computes a summon's health, damage and lifetime from fixed base values plus a bonus for each
 * class card its owner holds. Ghouls start lower and gain the Necromancer-tree bonuses. Every
 * other kind starts at the Wrath values, and the Lich bonus applies to all kinds.
 */
using IxraVex.Cards;
using UnityEngine;

namespace IxraVex.MonoBehaviors
{
    /// <summary>
    /// Health, damage and lifetime of a player's summons, raised by the class
    /// cards the player owns.
    /// </summary>
    internal readonly struct SummonStats
    {
        internal const int GhoulHealth = 50;
        internal const int GhoulDamage = 10;
        internal const int WrathHealth = 75;
        internal const int WrathDamage = 20;
        internal const int BaseLifetime = 8;
        internal const int FleshHealth = 50;
        internal const int ClawDamage = 15;
        internal const int NecromancerHealth = 50;
        internal const int NecromancerDamage = 10;
        internal const int NecromancerLifetime = 10;
        internal const int DreadHealth = 50;
        internal const int DreadDamage = 15;
        internal const int LichHealth = 75;
        internal const int LichDamage = 20;
        internal const int UndyingFleshHealth = 25;
        internal const int SoulRendDamage = 15;

        internal int Health { get; }
        internal int Damage { get; }
        internal float Lifetime { get; }

        private SummonStats(int health, int damage, float lifetime)
        {
            Health = health;
            Damage = damage;
            Lifetime = lifetime;
        }

        internal static SummonStats ForPlayer(Player player, SummonKind kind)
        {
            // Kinds other than Ghoul keep these Wrath defaults: 75 health, 20 damage and 8
            // lifetime.
            int health = WrathHealth;
            int damage = WrathDamage;
            int lifetime = BaseLifetime;
            // Example: a Ghoul whose owner has Stitched Flesh and Necromancer gets 50 + 50 + 50 =
            // 150 health, 10 + 10 = 20 damage and 8 + 10 = 18 lifetime.
            if (kind == SummonKind.Ghoul)
            {
                health = GhoulHealth;
                damage = GhoulDamage;
                if (RoyalClassCard.Has<StitchedFlesh>(player))
                {
                    health += FleshHealth;
                }
                if (RoyalClassCard.Has<GraveClaws>(player))
                {
                    damage += ClawDamage;
                }
                if (RoyalClassCard.Has<Necromancer>(player))
                {
                    health += NecromancerHealth;
                    damage += NecromancerDamage;
                    lifetime += NecromancerLifetime;
                }
                if (RoyalClassCard.Has<DreadNecromancer>(player))
                {
                    health += DreadHealth;
                    damage += DreadDamage;
                }
            }
            if (RoyalClassCard.Has<Lich>(player))
            {
                // Scales with copies: Lich plus two Undying Flesh adds 75 + 25 × 2 = 125 health,
                // and with no Soul Rend the damage bonus is just 20. Without Lich, these two cards
                // add nothing here.
                health += LichHealth + UndyingFleshHealth * RoyalClassCard.Count<UndyingFlesh>(player);
                damage += LichDamage + SoulRendDamage * RoyalClassCard.Count<SoulRend>(player);
            }
            // Lifetime is summed as an int and widened to float here.
            return new SummonStats(health, damage, lifetime);
        }
    }
}
