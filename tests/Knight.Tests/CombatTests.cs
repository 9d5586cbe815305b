/*
 * xUnit facts for fighting. Each builds a small game with Setup.Field, places actors with
 * Actor.Create, drives single turns through Input or Ride, and checks hit points, positions, the
 * event queue and the map's counters. The archer fact relies on chance and accepts any mix of hits
 * and glances short of all or none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Knight;
using Utilities;

namespace Knight.Tests
{
	public class CombatTests
	{
		[Fact]
		public void AHostileBrigandNextToThePlayerStrikesOnItsTurn()
		{
			Game g = Setup.Field(50, 50);
			// Exhaustion at 100 leaves the player no armor protection (the armor fact shows it
			// already falls to 0 at 25), so armor cannot turn the strike aside.
			g.player.exhaustion = 100;
			Actor brigand = Actor.Create(ActorType.BRIGAND, 51, 51);
			// Creating the actor is enough to give it an event in the queue.
			Assert.Contains(g.Q.list, e => e.target == brigand);
			brigand.Input();
			Assert.Equal(9, g.player.curhp);
			// The brigand strikes from the diagonal cell and stays where it is.
			Assert.Equal(new pos(51, 51), brigand.p);
		}

		[Fact]
		public void APeasantTrampledToDeathCountsOneInnocent()
		{
			Game g = Setup.Field(50, 50);
			Actor peasant = Actor.Create(ActorType.PEASANT, 50, 52);
			peasant.exhaustion = 100;
			g.player.ride_vector = new pos(0, 3);
			g.player.Ride();
			Assert.Equal(1, PhysicalObject.M.innocents_killed);
			Assert.Null(PhysicalObject.M.actor[50, 52]);
			Assert.DoesNotContain(g.Q.list, e => e.target == peasant);
			// Riding three columns east from (50,50) runs over the peasant at column 52. The
			// vector then drops to (0,2), one step slower, as pos.SlowedDown would give.
			Assert.Equal(new pos(50, 53), g.player.p);
			Assert.Equal(new pos(0, 2), g.player.ride_vector);
		}

		[Fact]
		public void AMountedBrigandClosesOnThePlayer()
		{
			Game g = Setup.Field(50, 50);
			Actor rider = Actor.Create(ActorType.MOUNTED_BRIGAND, 50, 62);
			int turns = 0;
			while (rider.DistanceFrom(g.player) > 1 && turns < 8)
			{
				int before = rider.DistanceFrom(g.player);
				rider.Input();
				Assert.True(rider.DistanceFrom(g.player) < before);
				turns++;
			}
			Assert.Equal(1, rider.DistanceFrom(g.player));
			// The rider arrives from the east, so its sword points west, numpad 4.
			Assert.Equal(4, rider.attrs[AttrType.SWORD_ATTACK_DIR]);
		}

		[Fact]
		public void AnArchersShotCostsAHitPointOrGlancesOff()
		{
			Game g = Setup.Field(50, 50);
			Actor archer = Actor.Create(ActorType.ARCHER, 50, 58);
			// The first shot, made before HOSTILE is set, does no damage.
			archer.Input();
			Assert.Equal(10, g.player.curhp);
			archer.attrs[AttrType.HOSTILE] = 1;
			int hits = 0;
			for (int i = 0; i < 60; i++)
			{
				g.player.curhp = 10;
				archer.Input();
				Assert.InRange(g.player.curhp, 9, 10);
				hits += 10 - g.player.curhp;
			}
			// Over 60 shots both a hit and a glance must occur, which holds only with high
			// probability.
			Assert.InRange(hits, 1, 59);
			Assert.Equal(new pos(50, 58), archer.p);
			// One column farther, nine away, a shot costs nothing even with armor worn out by
			// exhaustion.
			archer.Move(50, 59);
			g.player.curhp = 10;
			g.player.exhaustion = 100;
			archer.Input();
			Assert.Equal(10, g.player.curhp);
		}

		[Fact]
		public void WhoIsHostile()
		{
			Game g = Setup.Field(10, 10);
			Map m = PhysicalObject.M;
			Assert.True(Actor.Create(ActorType.BRIGAND_ARCHER, 20, 20).IsHostile());
			Assert.False(Actor.Create(ActorType.PEASANT, 20, 21).IsHostile());
			Actor soldier = Actor.Create(ActorType.SOLDIER, 20, 22);
			// A soldier's hostility follows the current keep, and only once that keep has been
			// visited.
			m.current_keep = 1;
			m.keep_is_hostile[1] = true;
			m.keep_visited[1] = false;
			Assert.False(soldier.IsHostile());
			m.keep_visited[1] = true;
			Assert.True(soldier.IsHostile());
		}

		[Fact]
		public void ArmorProtectsLessWhenExhausted()
		{
			Game g = Setup.Field(10, 10);
			Actor peasant = Actor.Create(ActorType.PEASANT, 20, 20);
			Actor brigand = Actor.Create(ActorType.MOUNTED_BRIGAND, 20, 21);
			// Base protection is 3 for the player, 1 for the peasant and 2 for the mounted
			// brigand.
			Assert.Equal(new int[] { 3, 1, 2 }, new int[] { g.player.TotalProtectionFromArmor(), peasant.TotalProtectionFromArmor(), brigand.TotalProtectionFromArmor() });
			g.player.exhaustion = 25;
			brigand.exhaustion = 49;
			// Exhaustion of 25 strips the player's armor, while 49 leaves the brigand's intact.
			// Armor Mastery restores the player's full 3 at the same exhaustion.
			Assert.Equal(0, g.player.TotalProtectionFromArmor());
			Assert.Equal(2, brigand.TotalProtectionFromArmor());
			g.player.feats[FeatType.ARMOR_MASTERY] = true;
			Assert.Equal(3, g.player.TotalProtectionFromArmor());
			peasant.exhaustion = 75;
			// At exhaustion 75, twenty tries in a row all get through.
			for (int i = 0; i < 20; i++)
			{
				Assert.True(peasant.IsHitThroughArmor());
			}
		}

		[Fact]
		public void ThePlayersDeathEndsTheGame()
		{
			Game g = Setup.Field(50, 50);
			g.player.exhaustion = 100;
			g.player.curhp = 1;
			Actor soldier = Actor.Create(ActorType.SOLDIER, 50, 49);
			soldier.attrs[AttrType.HOSTILE] = 1;
			soldier.Input();
			Assert.True(Global.GAME_OVER);
			// The dead player leaves the actor grid, and the death is not counted as an innocent.
			Assert.Null(PhysicalObject.M.actor[50, 50]);
			Assert.Equal(0, PhysicalObject.M.innocents_killed);
		}
	}
}
