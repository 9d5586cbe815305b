/*
 * Checks the Dijkstra maps and the pos and PosArray geometry on tiny grids whose expected values
 * are written out in full. The level size in Global is set to 5×6 first, because the ring and
 * neighbour helpers clip to it rather than to the arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Knight;
using Utilities;

namespace Knight.Tests
{
	public class GridTests
	{
		[Fact]
		public void DijkstraMapsCountStepsAroundBlockedCells()
		{
			// From the corner, with the centre blocked: the far corner is reached round it.
			PosArray<int> map = Map.GetDijkstraMap(3, 3, (r, c) => r == 1 && c == 1, (r, c) => 10, new List<cell>() { new cell(0, 0, 0) });
			// Diagonal steps also cost 10, so (2,2) costs 30 by way of (0,1) and (1,2).
			Assert.Equal(new int[,] { { 0, 10, 20 }, { 10, U.DijkstraMin, 20 }, { 20, 20, 30 } }, map.objs);
			PosArray<bool> size = new PosArray<bool>(3, 4);
			PosArray<int> walldist = U.GetDijkstraMap(size, p => p.col == 1 && p.row < 2, p => p.col == 0);
			// The wall in column 1 covers rows 0–1, so (0,2) reads 3: the path goes under it
			// through (2,1) and (1,2).
			Assert.Equal(new int[,] { { 0, U.DijkstraMin, 3, 3 }, { 0, U.DijkstraMin, 2, 3 }, { 0, 1, 2, 3 } }, walldist.objs);
			// A lower value planted at the far corner spreads back until it meets the old values.
			map[2, 2] = -40;
			Map.UpdateDijkstraMap(map, (r, c) => 10);
			// Every open cell drops below its old value, while the blocked centre keeps
			// DijkstraMin.
			Assert.Equal(new int[,] { { -10, -20, -20 }, { -20, U.DijkstraMin, -30 }, { -20, -30, -40 } }, map.objs);
		}

		[Fact]
		public void PositionsFollowTheNumpadAndStayOnTheLevel()
		{
			Global.UpdateAllRowsAndCols(5, 6);
			pos corner = new pos(0, 0);
			Assert.Equal(new pos(1, 2), new pos(2, 2).PosInDir(8));
			Assert.Equal(new pos(3, 1), new pos(2, 2).PosInDir(1));
			Assert.Equal(new pos(2, 3), new pos(2, 2).PosInDir(6));
			Assert.Equal(3, corner.PositionsAtDistance(1).Count);
			Assert.Single(new pos(1, 1).PositionsAtDistance(1, false).Where(p => p.row == 1 && p.col == 2));
			// Without the border the inner area is rows 1–3 and columns 1–4. It holds five cells
			// two away from (1,1): (1,3), (2,3), (3,1), (3,2) and (3,3).
			Assert.Equal(5, new pos(1, 1).PositionsAtDistance(2, false).Count);
			Assert.Equal(2, corner.CardinalAdjacentPositions().Count);
			PosArray<int> a = new PosArray<int>(5, 6);
			Assert.True(new pos(4, 3).IsBorder(a));
			Assert.False(new pos(5, 3).IsBorder(a));
			Assert.False(new pos(1, 4).BoundsCheck(a, true) && !new pos(1, 4).BoundsCheck(a, false));
			Assert.True(new pos(2, 2).HasOppositePairWhere(true, p => p.row == 2));
			// Neither pair fits: (1,2) passes but (3,2) fails, and (2,1) passes but (2,3) fails.
			Assert.False(new pos(2, 2).HasOppositePairWhere(true, p => p.row == 1 || p.col == 1));
			Assert.True(new pos(2, 2).HasOppositePairWhere(false, p => p.row + p.col == 4));
			Assert.Equal(5, new pos(-5, 3).VectorLength());
			Assert.Equal(new pos(-4, 2), new pos(-5, 3).SlowedDown());
			Assert.Equal(9, 8.RotateDir(true, 1));
			Assert.Equal(3, 2.RotateDir(true, -1));
			// Column 3 walls off the right side; an eight-way fill slips through no gap.
			a[0, 3] = a[1, 3] = a[2, 3] = a[3, 3] = a[4, 3] = 1;
			PosArray<bool> fill = a.GetFloodFillArray(new pos(2, 1), true, p => a[p] == 0);
			// Columns 0–2 over five rows make 15 cells.
			Assert.Equal(15, a.AllPositions().Count(p => fill[p]));
			Assert.False(fill[0, 4]);
		}
	}
}
