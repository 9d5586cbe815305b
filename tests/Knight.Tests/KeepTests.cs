/*
 * Facts for moving between the overworld and the keeps. Helpers put the player on a keep's
 * entrance and ride one step east to enter, or ride west from the courtyard arrival cell to leave,
 * clearing any actor in the way first. The facts check the save files written on each change of
 * level, the level sizes and current keep, the player's position and mount, and the hostility set
 * during an audience with a lord. They also check the knights sent after leaving a hostile keep
 * and the judgement text shown when the fifth keep is left.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using Knight;
using Utilities;

namespace Knight.Tests
{
	public class KeepTests
	{
		/// <summary>
		/// Rides from keep k's entrance onto its gate, into the courtyard.
		/// </summary>
		private static void RideIntoKeep(Game g, int k)
		{
			Map m = PhysicalObject.M;
			pos e = m.keep_entrance[k];
			// Both the entrance and the cell east of it are cleared so nothing blocks the ride.
			m.actor[e.row, e.col + 1]?.Kill();
			m.actor[e.row, e.col]?.Kill();
			g.player.Move(e.row, e.col);
			g.player.ride_vector = new pos(0, 1);
			g.player.Ride();
		}

		/// <summary>
		/// Rides from the courtyard's arrival spot back out through its gate.
		/// </summary>
		private static void RideOut(Game g)
		{
			// (13,5) is just west of the courtyard arrival cell (13,6) seen in the first fact.
			PhysicalObject.M.actor[13, 5]?.Kill();
			g.player.ride_vector = new pos(0, -1);
			g.player.Ride();
		}

		private static string Symbols()
		{
			// Joins every tile's symbol into a fingerprint used to compare a level before and
			// after a reload.
			return string.Concat(PhysicalObject.M.AllTiles().Select(t => t.symbol));
		}

		[Fact]
		public void RidingIntoAKeepAndOutAgainSavesAndReloadsTheLevels()
		{
			Game g = Setup.NewGame();
			Map m = PhysicalObject.M;
			string outdoors = Symbols();
			RideIntoKeep(g, 3);
			// Entering writes overworld.sav; leaving keep 3's courtyard writes keep30.sav, named
			// by keep 3 and level 0.
			Assert.True(File.Exists("overworld.sav"));
			Assert.Equal(new int[] { 3, 0, 27, 96 }, new int[] { m.current_keep, m.current_keep_level, Map.ROWS, Map.COLS });
			Assert.Equal(new pos(13, 6), g.player.p);
			Assert.True(g.player.IsMounted());
			string courtyard = Symbols();
			RideOut(g);
			Assert.True(File.Exists("keep30.sav"));
			Assert.Equal(-1, m.current_keep);
			Assert.Equal(m.keep_entrance[3], g.player.p);
			// Reloaded levels match tile for tile, both outdoors and in the courtyard.
			Assert.Equal(outdoors, Symbols());
			RideIntoKeep(g, 3);
			Assert.Equal(courtyard, Symbols());
		}

		[Fact]
		public void TheCarpetLeadsInsideOnFootAndTheDoorBackToTheHorse()
		{
			Game g = Setup.NewGame("44");
			Map m = PhysicalObject.M;
			RideIntoKeep(g, 0);
			m.actor[13, 51]?.Kill();
			g.player.Move(13, 50);
			g.player.ride_vector = new pos(0, 1);
			g.player.Ride();
			// One step east from (13,50) leads into keep 0's level 1, a 21×42 map, with the player
			// on foot at (10,6).
			Assert.Equal(new int[] { 0, 1, 21, 42 }, new int[] { m.current_keep, m.current_keep_level, Map.ROWS, Map.COLS });
			Assert.Equal(new pos(10, 6), g.player.p);
			Assert.False(g.player.IsMounted());
			m.actor[10, 5]?.Kill();
			// One turn from there, with the west cell cleared, returns the player to (13,50) on
			// level 0 and saves level 1 as keep01.sav.
			g.player.InputHuman();
			Assert.True(File.Exists("keep01.sav"));
			Assert.Equal(0, m.current_keep_level);
			Assert.Equal(new pos(13, 50), g.player.p);
		}

		/// <summary>
		/// Puts the player inside keep k, next to its lord, and walks into him.
		/// </summary>
		private static Actor Audience(int k, bool hostile)
		{
			Game g = Setup.NewGame("6");
			Map m = PhysicalObject.M;
			m.keep_is_hostile[k] = hostile;
			// The level size is set to the inner level's 21×42 before GenerateLevel builds it.
			Global.UpdateAllRowsAndCols(21, 42);
			m.current_keep = k;
			m.current_keep_level = 1;
			m.GenerateLevel();
			Actor lord = m.AllActors().First(a => a.type == ActorType.LORD);
			m.actor[lord.row, lord.col - 1]?.Kill();
			g.player.Move(lord.row, lord.col - 1);
			g.player.InputHuman();
			Assert.True(m.keep_visited[k]);
			Assert.Equal(3, lord.curhp);
			// A soldier on the same level shows which side the keep took.
			return m.AllActors().First(a => a.type == ActorType.SOLDIER);
		}

		[Fact]
		public void TheLordOfAnUnvisitedKeepSaysWhetherHeSidesWithTheKing()
		{
			Assert.False(Audience(2, false).IsHostile());
			Assert.True(Audience(4, true).IsHostile());
		}

		[Fact]
		public void KnightsComeToTheEntranceOfAHostileKeepThatWasLeft()
		{
			Game g = Setup.NewGame();
			Map m = PhysicalObject.M;
			RideIntoKeep(g, 1);
			// Keeps 1 and 2 are marked while the player is inside keep 1, so riding out counts as
			// leaving a hostile, visited keep.
			m.keep_is_hostile[1] = m.keep_is_hostile[2] = true;
			m.keep_visited[1] = m.keep_visited[2] = true;
			RideOut(g);
			Event spawn = g.Q.list.Single(e => e.type == EventType.SPAWN_KNIGHTS);
			// The knights are due 300 to 600 turns after the exit.
			Assert.InRange(spawn.time - g.Q.turn, 300, 600);
			spawn.Execute();
			List<Actor> knights = g.player.TilesWithinDistance(3).Select(t => t.actor()).Where(a => a != null && a.type == ActorType.KNIGHT).ToList();
			// Two or three hostile mounted knights appear within three tiles of the player.
			Assert.InRange(knights.Count, 2, 3);
			Assert.All(knights, a => Assert.True(a.IsHostile() && a.IsMounted()));
			// Pikemen guard the gates of the other hostile keeps.
			Assert.Contains(m.AllActors(), a => a.type == ActorType.PIKE_SOLDIER && a.IsHostile() && a.DistanceFrom(m.keep_entrance[2]) <= 5);
		}

		/// <summary>
		/// Leaves keep 0 after all five were visited, with the text shown kept by the GL window.
		/// </summary>
		private static string Ending(bool allies, int innocents, int attacked)
		{
			Game g = Setup.NewGame();
			Map m = PhysicalObject.M;
			RideIntoKeep(g, 0);
			for (int i = 0; i < 5; i++)
			{
				m.keep_visited[i] = true;
				// With allies true only keep 0 is friendly; otherwise all five are hostile.
				m.keep_is_hostile[i] = !allies || i > 0;
			}
			m.innocents_killed = innocents;
			m.keeps_attacked = attacked;
			// GL mode sends the printed text to the window's buffer, which ShownMessages reads.
			Screen.GLMode = true;
			RideOut(g);
			Screen.GLMode = false;
			Assert.True(Global.GAME_OVER);
			return Setup.ShownMessages();
		}

		[Fact]
		public void LeavingTheFifthKeepEndsTheGameWithTheKingsJudgement()
		{
			// Each case gets its own closing text: no allies, allies with innocents killed, allies
			// with only keeps attacked, and allies with neither.
			Assert.Contains("No allies?", Ending(false, 0, 0));
			Assert.Contains("knighthood", Ending(true, 2, 1));
			Assert.Contains("rich indeed", Ending(true, 0, 1));
			Assert.Contains("champion", Ending(true, 0, 0));
		}
	}
}
