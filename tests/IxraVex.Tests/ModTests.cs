// One test per job the mod offers, each through the plugin as its Start joined it.
using System.Linq;
using IxraVex.Cards;
using IxraVex.MonoBehaviors;
using UnboundLib.Utils;
using UnityEngine;
using Xunit;
using static IxraVex.Tests.Game;

namespace IxraVex.Tests
{
    /// <summary>
    /// All tests share one plugin and one player list, and the assembly runs them one at a time, so
    /// each test places its players apart from earlier ones through NewPlayer.
    /// </summary>
    public class ModTests
    {
        /// <summary>
        /// The vector's length carries the amount, so Hit(p, 20) sends (0, 20) at the target's own
        /// position.
        /// </summary>
        private static void Hit(Player target, float damage) =>
            target.data.healthHandler.TakeDamage(Vector2.up * damage, target.transform.position, Color.white, null, null, true, false);

        /// <summary>
        /// NewPlayer puts each unplaced player 200 units below the last, so this 50-unit band
        /// around the owner counts only this test's ghouls and skips inactive ones.
        /// </summary>
        private static int Summons(Player owner) => Object.FindObjectsOfType<GhoulMinion>().Count(g => g.gameObject.activeInHierarchy && g.name == "IxraVex.Ghoul" &&
            g.transform.position.y > owner.transform.position.y - 50f && g.transform.position.y < owner.transform.position.y + 50f);

        [Fact]
        public void StartRegistersEveryCard()
        {
            // Reading Plugin runs Game's static constructor, which starts the mod before the card
            // list is read.
            _ = Plugin;
            string[] titles = { "SelbeLia", "Royal Guard", "Toad", "Frogs Risky Deal", "Clone", "Poison Dart Frog", "King's Blessing",
                "Emperor's Blessing", "Imperial Guard", "Emperor's Treasure", "Hollow Regent", "Radiant Regent", "Lich", "Undying Flesh" };
            var registered = CardManager.cards.Values.Select(c => c.cardInfo.cardName).ToList();
            Assert.All(titles, title => Assert.Contains(title, registered));
        }

        [Fact]
        public void StatCardChangesThePlayer()
        {
            Player player = NewPlayer();
            Assert.True(Give(player, "Tank Toad"));
            Assert.Equal(175f, player.data.maxHealth, 3);
            Assert.Equal(0.85f, player.data.stats.movementSpeed, 3);
            // Each shows Ammo +4, and the reload lines are percentages of the reload time.
            Gun gun = player.data.weaponHandlerGun;
            Assert.True(Give(player, "Corporal Salamander") && Give(player, "Arms Frog") && Give(player, "BlockToad"));
            Assert.Equal(8, gun.ammo);
            // The expected value is 1.3 × 1.05 = 1.365, and a reloadTimeAdd of 0 shows that none
            // of these cards added flat seconds.
            Assert.Equal(1.3f * 1.05f, gun.reloadTime, 3);
            Assert.Equal(0f, gun.reloadTimeAdd);
        }

        [Fact]
        public void ClassCardsNeedTheirPrerequisitesAndComeOnce()
        {
            Player player = NewPlayer();
            // Hollow Regent is refused before its prerequisites and a second Dusk Acolyte is
            // refused as a duplicate; after both hexes the regent is accepted.
            Assert.False(Give(player, "Hollow Regent"));
            Assert.True(Give(player, "Dusk Acolyte"));
            Assert.False(Give(player, "Dusk Acolyte"));
            Assert.True(Give(player, "Leeching Hex"));
            Assert.True(Give(player, "Withering Hex"));
            Assert.True(Give(player, "Hollow Regent"));
        }

        [Fact]
        public void BlessingRules()
        {
            Player player = NewPlayer();
            Assert.True(Give(player, "King's Blessing"));
            Assert.False(Give(player, "King's Blessing"));
            // The Emperor's Blessing only comes from the treasury.
            Assert.False(Give(player, "Emperor's Blessing"));
        }

        [Fact]
        public void RoyalShieldAbsorbsBeforeHealthAndRefillsAtPointStart()
        {
            Player player = NewPlayer();
            Assert.True(Give(player, "Emperor"));
            Hit(player, 20f);
            // The first 20 leaves health at 100 and the second takes the full 20, so the first hit
            // used up the whole shield; after PointStart refills it, the third hit leaves 80
            // again.
            Assert.Equal(100f, player.data.health);
            Hit(player, 20f);
            Assert.Equal(80f, player.data.health);
            Hook("PointStart");
            Hit(player, 20f);
            Assert.Equal(80f, player.data.health);
        }

        [Fact]
        public void RoyalGuardShieldStopsTheFirstEnemyShotInFront()
        {
            Player holder = NewPlayer(1);
            Player enemy = NewPlayer(0, -5f, holder);
            Assert.True(Give(holder, "Royal Guard"));
            holder.data.aimDirection = Vector3.left;
            holder.data.block.TryBlock();
            // Thirty frames let the block take effect before the enemy, 5 units to the left,
            // fires.
            Frames(30);
            enemy.data.weaponHandlerGun.Attack();
            Frames(30);
            // The first shot is stopped and the second costs 55, so 100 − 55 = 45.
            Assert.Equal(100f, holder.data.health);
            enemy.data.weaponHandlerGun.Attack();
            Frames(30);
            Assert.Equal(45f, holder.data.health);
        }

        [Fact]
        public void NormalBlockSummonsGhoulsUpToTheApprenticeLimit()
        {
            Player player = NewPlayer();
            Player enemy = NewPlayer(1, 6f, player);
            Assert.True(Give(player, "Necromancer Apprentice"));
            // With no cooldown each of the four blocks could summon, so a count of 3 shows the
            // limit holds.
            player.data.block.cooldown = 0f;
            for (int i = 0; i < 4; i++)
            {
                player.data.block.TryBlock();
                Frames(10);
            }
            Assert.Equal(3, Summons(player));
            // An enemy's shot (55) kills a ghoul (50 health).
            Vector3 ghoul = Object.FindObjectsOfType<GhoulMinion>().OrderBy(g => Vector3.Distance(g.transform.position, enemy.transform.position)).First().transform.position;
            enemy.data.aimDirection = (ghoul - enemy.transform.position).normalized;
            enemy.data.weaponHandlerGun.Attack();
            Frames(30);
            Assert.Equal(2, Summons(player));
        }

        [Fact]
        public void DuskMarkBoostsTheNextShot()
        {
            Player attacker = NewPlayer();
            Player target = NewPlayer(1, 5f, attacker);
            target.data.maxHealth = target.data.health = 1000f;
            Assert.True(Give(attacker, "Dusk Acolyte"));
            attacker.data.weaponHandlerGun.Attack();
            Frames(30);
            // The first shot costs 55 (1000 − 945) and the second costs 66 (945 − 879), which is
            // 55 × 1.2.
            Assert.Equal(945f, target.data.health, 2);
            attacker.data.weaponHandlerGun.Attack();
            Frames(30);
            Assert.Equal(879f, target.data.health, 2);
        }

        [Fact]
        public void BlockingAShotChargesTheDawnGuardsNextBullet()
        {
            Player guard = NewPlayer();
            Player enemy = NewPlayer(1, 5f, guard);
            enemy.data.maxHealth = enemy.data.health = 1000f;
            enemy.data.aimDirection = Vector3.left;
            Assert.True(Give(guard, "Dawn Guard"));
            // The enemy sits 5 units to the right and aims left at the guard, whose block stops
            // the shot.
            guard.data.block.TryBlock();
            enemy.data.weaponHandlerGun.Attack();
            Frames(30);
            Assert.Equal(100f, guard.data.health);
            guard.data.weaponHandlerGun.Attack();
            Frames(30);
            // 1000 − 934 = 66, the plain 55 raised by a fifth.
            Assert.Equal(934f, enemy.data.health, 2);
        }

        [Fact]
        public void CloneCopiesTheChosenCard()
        {
            Player player = NewPlayer();
            Assert.True(Give(player, "Toad"));
            Assert.True(Give(player, "Clone"));
            Hook("PickEnd");
            // Each call hands the mod one key event, and the test expects End then Return to
            // choose Toad.
            StandInLoop.Gui(EventType.KeyDown, KeyCode.End);
            StandInLoop.Gui(EventType.KeyDown, KeyCode.Return);
            Frames(5);
            Assert.Equal(2, player.data.currentCards.Count(card => card.cardName == "Toad"));
        }

        [Fact]
        public void FrogsRiskyDealDrawsUncommonCards()
        {
            Player player = NewPlayer();
            Assert.True(Give(player, "Frogs Risky Deal"));
            // The deal itself is the first card, so the three after it are the draws.
            var drawn = player.data.currentCards.Skip(1).ToList();
            Assert.Equal(3, drawn.Count);
            Assert.All(drawn, card => Assert.Equal(CardInfo.Rarity.Uncommon, card.rarity));
        }

        [Fact]
        public void TreasureOffersItsRewardsAndGivesThePick()
        {
            Player player = NewPlayer();
            Assert.True(Give(player, "Emperor's Treasure"));
            Assert.Equal(new[] { "Princess", "Prince", "Emperor's Blessing", "Imperial Guard" },
                EmperorTreasure.Rewards(player).Select(c => c.cardName));
            Hook("PickEnd");
            // Home then Return picks the first reward, Princess.
            StandInLoop.Gui(EventType.KeyDown, KeyCode.Home);
            StandInLoop.Gui(EventType.KeyDown, KeyCode.Return);
            Frames(5);
            Assert.Equal("Princess", player.data.currentCards.Last().cardName);
        }

        [Fact]
        public void ImperialGuardJoinsItsOwnerAndOnlyTakesRoyalGuard()
        {
            Player owner = NewPlayer();
            Player guard = null;
            Assert.True(Give(owner, "Imperial Guard"));
            Hook("PointStart");
            // PointStart adds the guard as the newest player.
            guard = PlayerManager.instance.players.Last();
            Assert.True(ImperialGuardEffect.IsImperialGuard(guard));
            Assert.False(Give(guard, "Toad"));
            Player enemy = NewPlayer(1, 5f, guard);
            enemy.data.maxHealth = enemy.data.health = 1000f;
            Hook("BattleStart");
            // BattleStart leaves the guard with Royal Guard as its one card.
            Assert.Equal("Royal Guard", Assert.Single(guard.data.currentCards).cardName);
            // The guard fights from the map's centre: two shots in about half a second, none at its owner.
            Frames(30);
            // Two shots of 55 take 110 from 1000.
            Assert.Equal(890f, enemy.data.health, 2);
            Assert.Equal(100f, owner.data.health);
            // Losing the card disbands the guard; holding it again brings the same guard back to fight.
            ModdingUtils.Utils.Cards.instance.RemoveCardFromPlayer(owner, 0);
            Hook("PointStart");
            Assert.DoesNotContain(guard, PlayerManager.instance.players);
            Assert.True(Give(owner, "Imperial Guard"));
            Hook("PointStart");
            Hook("BattleStart");
            Assert.Contains(guard, PlayerManager.instance.players);
            Frames(30);
            // Any fall below 890 shows that the returned guard fired again.
            Assert.True(enemy.data.health < 890f);
        }

        [Fact]
        public void PlayerSizeHasAFloor()
        {
            Player player = NewPlayer();
            player.data.stats.sizeMultiplier = 0.1f;
            player.data.stats.ConfigureMassAndSize();
            // The 0.1 multiplier is below the floor, so the scale settles at 1.2 × 0.35 = 0.42.
            Assert.Equal(1.2f * 0.35f, player.transform.localScale.x, 3);
        }
    }
}
