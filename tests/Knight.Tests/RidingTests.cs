/*
 * Facts for riding. Turns popped from the queue, or direct calls to Ride, move the player by its
 * ride vector. The facts check where the rider stops, how fast it still goes, hit points after
 * crashes and jumps, and how the screen offset follows.
 */
using System;
using System.Collections.Generic;
using Xunit;
using Knight;
using Utilities;

namespace Knight.Tests
{
	public class RidingTests
	{
		[Fact]
		public void KeysFromStandardInputSteerTheHorse()
		{
			Game g = Setup.Field(50, 50, "x96");
			g.Q.Pop();
			// The first two turns add (-1,1) and then (0,1) to the vector, matching numpad 9 and
			// 6, and the rider moves by the new vector each turn.
			Assert.Equal(new pos(-1, 1), g.player.ride_vector);
			Assert.Equal(new pos(49, 51), g.player.p);
			g.Q.Pop();
			Assert.Equal(new pos(-1, 2), g.player.ride_vector);
			Assert.Equal(new pos(48, 53), g.player.p);
		}

		[Fact]
		public void RidingIntoAWallCrashes()
		{
			Game g = Setup.Field(3, 3);
			g.player.ride_vector = new pos(0, -4);
			g.player.Ride();
			// Four columns west from (3,3) stops at (3,1) against the wall, which zeros the vector
			// and costs one point.
			Assert.Equal(new pos(3, 1), g.player.p);
			Assert.Equal(new pos(0, 0), g.player.ride_vector);
			Assert.Equal(9, g.player.curhp);
			g.player.curhp = 1;
			g.player.ride_vector = new pos(0, -1);
			g.player.Ride();
			// A crash at 1 hit point leaves 1.
			Assert.Equal(1, g.player.curhp);
		}

		[Fact]
		public void AFastRideLeapsAWaxWallAndASlowOneCrashes()
		{
			Game g = Setup.Field(50, 6);
			for (int r = 1; r < 199; r++)
			{
				Tile.Create(TileType.WAX_WALL, r, 10).jumpable = true;
			}
			g.player.ride_vector = new pos(0, 4);
			g.player.Ride();
			// At speed 4 the rider is in the air over the wax wall at column 10, then lands four
			// columns further with no damage.
			Assert.True(g.player.midair);
			Assert.Equal(new pos(50, 10), g.player.p);
			g.player.Ride();
			Assert.False(g.player.midair);
			Assert.Equal(new pos(50, 14), g.player.p);
			Assert.Equal(10, g.player.curhp);
			g.player.Move(60, 7);
			g.player.ride_vector = new pos(0, 3);
			g.player.Ride();
			// At speed 3 from (60,7) the wall stops the rider at (60,9) and costs a point.
			Assert.Equal(new pos(60, 9), g.player.p);
			Assert.Equal(9, g.player.curhp);
		}

		[Fact]
		public void TheViewShiftsAheadOfTheRiderOutdoorsOnly()
		{
			Game g = Setup.Field(100, 100);
			Map m = PhysicalObject.M;
			m.screen_offset = new pos(87, 52);
			g.player.ride_vector = new pos(0, 2);
			m.CheckForScreenShift(g.player);
			// A vector of (0,2) leaves the view alone; (0,3) moves it 42 columns and (5,0) moves
			// it 10 rows.
			Assert.Equal(new pos(87, 52), m.screen_offset);
			g.player.ride_vector = new pos(0, 3);
			m.CheckForScreenShift(g.player);
			Assert.Equal(new pos(87, 94), m.screen_offset);
			g.player.ride_vector = new pos(5, 0);
			m.CheckForScreenShift(g.player);
			Assert.Equal(new pos(97, 94), m.screen_offset);
			m.current_keep = 2;
			m.CheckForScreenShift(g.player);
			// Inside a keep the offset goes to (0,0).
			Assert.Equal(new pos(0, 0), m.screen_offset);
		}
	}
}
