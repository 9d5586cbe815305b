/*
 * Facts that call public members of Map, Actor and the event queue directly. They cover feature
 * placement on a hand-made plan, ordered tile searches, the safety map, item spawning, stat
 * formulas, burning and freezing, key conversion and drawing to the GL window. Each starts from
 * Setup.NewGame or Setup.Field. Where text or frames are checked, Screen.GLMode is turned on so
 * output lands in the GL window's buffer and frame count, then switched off again before
 * asserting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Knight;
using Utilities;
using SchismDungeonGenerator;
using SchismExtensionMethods;

namespace Knight.Tests
{
	public class PublicCallTests
	{
		[Fact]
		public void GenerateFeaturesPlacesFeaturesWhereItsRulesAllow()
		{
			Game g = Setup.NewGame();
			// The pos neighbour helpers clip to Global, so the level size is made to match the
			// 30×40 plan.
			Global.UpdateAllRowsAndCols(30, 40);
			List<CellType> placed = new List<CellType>();
			// Four runs give features more than one chance to appear; at least one must appear
			// across all of them.
			for (int n = 0; n < 4; n++)
			{
				PosArray<CellType> plan = new PosArray<CellType>(30, 40);
				foreach (pos p in plan.AllPositions())
				{
					// The border and column 20 are wall and the rest is room interior, so column
					// 20 splits the plan in two.
					plan[p] = p.IsBorder(plan) || p.col == 20 ? CellType.Wall : CellType.RoomInterior;
				}
				PhysicalObject.M.GenerateFeatures(plan);
				foreach (pos p in plan.AllPositions().Where(x => plan[x] != CellType.Wall && plan[x] != CellType.RoomInterior))
				{
					placed.Add(plan[p]);
					Assert.Contains(plan[p], new CellType[] { CellType.Oil, CellType.Torch, CellType.Vine, CellType.PoisonBulb, CellType.Rubble, CellType.CrackedWall });
					// Only the inner wall has floor on two opposite sides; the rest stays off the border.
					Assert.True(plan[p] == CellType.CrackedWall ? p.col == 20 : p.col != 20 && !p.IsBorder(plan));
				}
			}
			Assert.NotEmpty(placed);
		}

		[Fact]
		public void TilesComeRingByRing()
		{
			Game g = Setup.Field(1, 1, "", 10, 10);
			Map m = PhysicalObject.M;
			for (int r = 0; r < 10; r++)
			{
				// Column 5 becomes solid rock, cutting the 10×10 level in two.
				Tile.Create(TileType.WALL, r, 5).solid_rock = true;
			}
			List<Tile> reached = m.ReachableTilesByDistance(5, 2, false).ToList();
			// 32 matches rows 1 to 8 by columns 1 to 4, the passable tiles left of the rock.
			Assert.Equal(32, reached.Count);
			Assert.All(reached, t => Assert.True(t.passable && t.col < 5));
			// With the third argument true the count rises to 50, the whole left half. Naming WALL
			// as an extra type reaches all 100 tiles.
			Assert.Equal(50, m.ReachableTilesByDistance(5, 2, true).Count());
			Assert.Equal(100, m.ReachableTilesByDistance(5, 2, false, TileType.WALL).Count());
			for (int i = 1; i < reached.Count; i++)
			{
				// Distances never decrease along the result.
				Assert.True(reached[i - 1].DistanceFrom(m.tile[5, 2]) <= reached[i].DistanceFrom(m.tile[5, 2]));
			}
			List<Tile> all = m.TilesByDistance(4, 4, false, true).ToList();
			Assert.Equal(100, all.Count);
			Assert.Same(m.tile[4, 4], all[0]);
			// A second call returns the same order, so the order does not depend on chance.
			Assert.Equal(all, m.TilesByDistance(4, 4, false, true).ToList());
			List<Tile> cardinal_first = m.TilesByDistance(4, 4, true, false).ToList();
			Assert.Equal(100, cardinal_first.Distinct().Count());
			// With the third argument true, the four cardinal neighbours come right after the
			// start, ahead of the four diagonals.
			Assert.All(cardinal_first.GetRange(1, 4), t => Assert.True(t.row == 4 || t.col == 4));
			Assert.All(cardinal_first.GetRange(5, 4), t => Assert.True(t.row != 4 && t.col != 4 && t.DistanceFrom(m.tile[4, 4]) == 1));
		}

		[Fact]
		public void TheSafetyMapFallsAwayFromTheSources()
		{
			Game g = Setup.Field(3, 3, "", 7, 7);
			Map m = PhysicalObject.M;
			m.UpdateSafetyMap(g.player);
			// The player's own cell and the border wall both read DijkstraMin.
			Assert.Equal(U.DijkstraMin, m.safetymap[3, 3]);
			Assert.Equal(U.DijkstraMin, m.safetymap[0, 3]);
			// Two steps away: -24. One step: -12, lowered to -24 + 10 by the rescan, plus 30.
			Assert.Equal(-24, m.safetymap[3, 5]);
			Assert.Equal(-24, m.safetymap[1, 1]);
			Assert.Equal(16, m.safetymap[3, 4]);
			Assert.Equal(16, m.safetymap[2, 2]);
		}

		[Fact]
		public void LevelHelpersSpawnItemsAndListTilesAndActors()
		{
			Game g = Setup.Field(5, 5);
			Map m = PhysicalObject.M;
			// The item is placed on a passable tile and becomes that tile's inv.
			Item item = m.SpawnItem();
			Assert.Same(item, m.tile[item.row, item.col].inv);
			Assert.True(m.tile[item.row, item.col].passable);
			// The level has 40000 tiles, a wall at (0,7), and the player as its only actor.
			Assert.Equal(40000, m.AllTiles().Count);
			Assert.Equal(TileType.WALL, m.tile[0, 7].type);
			Assert.Equal(new List<Actor>() { g.player }, m.AllActors());
		}

		[Fact]
		public void StatHelpersFollowTheirRules()
		{
			Game g = Setup.Field(5, 5);
			Actor p = g.player;
			Assert.Equal(100, p.Speed());
			p.attrs[AttrType.BLOOD_BOILED] = 3;
			// Three levels of BLOOD_BOILED take 30 off a speed of 100; VIGOR together with SLOWED
			// brings it back to 100.
			Assert.Equal(70, p.Speed());
			p.attrs[AttrType.VIGOR] = 1;
			p.attrs[AttrType.SLOWED] = 1;
			Assert.Equal(100, p.Speed());
			p.attrs[AttrType.SHINING] = 1;
			p.attrs[AttrType.BURNING] = 1;
			// Shining with burning gives a light radius of 2, and burning alone gives 1.
			Assert.Equal(2, p.LightRadius());
			p.attrs[AttrType.SHINING] = 0;
			Assert.Equal(1, p.LightRadius());
			p.attrs[AttrType.BURNING] = 0;
			p.skills[SkillType.DEFENSE] = 1;
			p.attrs[AttrType.BONUS_DEFENSE] = 1;
			// One point of skill plus one of bonus defense gives a total of 5.
			Assert.Equal(5, p.TotalSkill(SkillType.DEFENSE));
			// Unlit plate: 2 for the dark, less 2 for the plate.
			Assert.Equal(0, p.TotalSkill(SkillType.STEALTH));
			p.curhp = 9;
			Assert.Equal("(slightly damaged, unaware)", p.WoundStatus());
			p.curhp = 10;
			p.player_visibility_duration = -1;
			Assert.Equal("(unhurt, alerted)", p.WoundStatus());
			Assert.False(p.ResistedBySpirit());
			p.skills[SkillType.SPIRIT] = 13;
			// Spirit 13 is enough to resist; the starting value is not.
			Assert.True(p.ResistedBySpirit());
		}

		[Fact]
		public void BurningGivesLightUntilItEndsAndFreezingTipsOnce()
		{
			Game g = Setup.Field(5, 5);
			Actor peasant = Actor.Create(ActorType.PEASANT, 20, 20);
			// The player's events are removed so each Pop advances only the peasant's burning.
			g.Q.KillEvents(g.player, EventType.ANY_EVENT);
			peasant.ApplyBurning();
			Assert.True(peasant.IsBurning() && Fire.burning_objects.Contains(peasant));
			Assert.True(peasant.tile().IsLit());
			while (peasant.IsBurning())
			{
				g.Q.Pop();
			}
			Assert.InRange(g.Q.turn, 500, 700);
			Assert.DoesNotContain(peasant, Fire.burning_objects);
			// Once the fire is out, no tile keeps any light.
			Assert.All(PhysicalObject.M.AllTiles(), t => Assert.Equal(0, t.light_value));
			Screen.GLMode = true;
			g.player.ApplyFreezing();
			g.player.ApplyFreezing();
			g.B.PrintAll();
			Screen.GLMode = false;
			// Two freezes leave FROZEN at 35.
			Assert.Equal(35, g.player.attrs[AttrType.FROZEN]);
			string shown = Setup.ShownMessages();
			Assert.Contains("You are encased in ice.", shown);
			// Split gives one piece more than there are occurrences, and dropping the first leaves
			// one piece per tip. Single therefore means exactly one tip was shown across both
			// freezes.
			Assert.Single(shown.Split("Tip:")[1..]);
		}

		[Fact]
		public void KeysConvertWithAndWithoutTopRowMovement()
		{
			Setup.NewGame();
			ConsoleKeyInfo top_eight = new ConsoleKeyInfo('8', ConsoleKey.D8, false, false, false);
			// By default a top-row 8 becomes '*'; with TOP_ROW_MOVEMENT it stays '8'.
			Assert.Equal('*', Actor.ConvertInput(top_eight));
			Assert.Equal('8', Actor.ConvertInput(new ConsoleKeyInfo('\0', ConsoleKey.UpArrow, false, false, false)));
			Assert.Equal('Q', Actor.ConvertInput(new ConsoleKeyInfo('q', ConsoleKey.Q, true, false, false)));
			// h maps to 4, Y to 7, and a key with no VI meaning comes back unchanged.
			Assert.Equal(new char[] { '4', '7', 'x' }, new char[] { Actor.ConvertVIKeys('h'), Actor.ConvertVIKeys('Y'), Actor.ConvertVIKeys('x') });
			Setup.NewGame("", "TOP_ROW_MOVEMENT");
			Assert.Equal('8', Actor.ConvertInput(top_eight));
		}

		[Fact]
		public void DrawingInGLModeReachesTheWindow()
		{
			Game g = Setup.NewGame();
			Map m = PhysicalObject.M;
			Screen.GLMode = true;
			m.Redraw();
			int frames = Game.gl.frames_shown;
			g.player.ride_vector = new pos(0, 1);
			m.Draw();
			Screen.GLMode = false;
			// The map appears three rows down the window, shifted by the screen offset.
			int r = g.player.row - m.screen_offset.row + 3;
			int c = g.player.col - m.screen_offset.col;
			Assert.Equal('@', Game.gl.buffer[r, c].c);
			// With the vector pointing east, the cell east of the player gets a DarkCyan
			// background.
			Assert.Equal(Color.DarkCyan, Game.gl.buffer[r, c + 1].bgcolor);
			// Draw shows exactly one frame.
			Assert.Equal(frames + 1, Game.gl.frames_shown);
		}
	}
}
