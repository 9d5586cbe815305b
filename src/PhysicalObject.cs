using System;
using System.Collections.Generic;
using System.Linq;
using Utilities;

namespace Knight
{
	/// <summary>
	/// Anything with a place on the map: tiles, actors and items. Distances are Chebyshev.
	/// </summary>
	public class PhysicalObject
	{
		public int row;
		public int col;
		public string name = "";
		public string the_name = "";
		public string a_name = "";
		public char symbol = ' ';
		public Color color = Color.White;
		public int light_radius = 0;
		public static Map M { get; set; }
		public static Queue Q { get; set; }
		public static Buffer B { get; set; }

		public pos p
		{
			get { return new pos(row, col); }
		}

		public Tile tile()
		{
			return M.tile[row, col];
		}

		/// <summary>
		/// Takes this object's light from the tiles within radius from and gives it to the tiles
		/// within radius to.
		/// </summary>
		public void UpdateRadius(int from, int to)
		{
			if (from > 0)
			{
				foreach (Tile t in TilesWithinDistance(from))
				{
					t.light_value--;
				}
			}
			if (to > 0)
			{
				foreach (Tile t in TilesWithinDistance(to))
				{
					t.light_value++;
				}
			}
		}

		public void SetName(string new_name)
		{
			name = new_name;
			the_name = "the " + new_name;
			a_name = "a " + new_name;
		}

		public int DistanceFrom(PhysicalObject o)
		{
			return DistanceFrom(o.p);
		}

		public int DistanceFrom(pos other)
		{
			return Math.Max(Math.Abs(row - other.row), Math.Abs(col - other.col));
		}

		public int ApproximateEuclideanDistanceFromX10(PhysicalObject o)
		{
			int dy = Math.Abs(row - o.row);
			int dx = Math.Abs(col - o.col);
			return 10 * Math.Max(dy, dx) + 4 * Math.Min(dy, dx);
		}

		public List<pos> PositionsAtDistance(int d)
		{
			return p.PositionsAtDistance(d);
		}

		public List<pos> PositionsWithinDistance(int d)
		{
			return p.PositionsWithinDistance(d);
		}

		public List<Tile> TilesAtDistance(int d)
		{
			return PositionsAtDistance(d).ConvertAll(x => M.tile[x]);
		}

		public List<Tile> TilesWithinDistance(int d)
		{
			return PositionsWithinDistance(d).ConvertAll(x => M.tile[x]);
		}

		/// <summary>
		/// A straight line of cells from this object's own cell, which comes first, to (r, c). Of
		/// the lines that round the shorter axis to the nearest cell, down or up, the first with no
		/// opaque tile between its ends is taken, else the nearest-cell line.
		/// </summary>
		public List<pos> GetBestLineOfEffectPositions(int r, int c)
		{
			int dy = Math.Abs(r - row);
			int dx = Math.Abs(c - col);
			int steps = Math.Max(dy, dx);
			List<pos> first = null;
			foreach (int bias in new int[] { steps, 0, 2 * steps - 1 })
			{
				List<pos> line = new List<pos>();
				for (int i = 0; i <= steps; i++)
				{
					int minor_row = steps == 0 ? 0 : (2 * i * dy + bias) / (2 * steps);
					int minor_col = steps == 0 ? 0 : (2 * i * dx + bias) / (2 * steps);
					line.Add(new pos(row + Math.Sign(r - row) * minor_row, col + Math.Sign(c - col) * minor_col));
				}
				if (NothingOpaqueBetween(line))
				{
					return line;
				}
				first = first ?? line;
			}
			return first;
		}

		/// <summary>
		/// True when every cell of line but its two ends lies on the map and is not opaque.
		/// </summary>
		public static bool NothingOpaqueBetween(List<pos> line)
		{
			return line.Skip(1).Take(line.Count - 2).All(x => x.BoundsCheck(M.tile) && !M.tile[x].opaque);
		}

		public virtual bool IsBurning()
		{
			return Fire.burning_objects.Contains(this);
		}

		public bool IsCurrentlyOnScreen()
		{
			int r = row - M.screen_offset.row;
			int c = col - M.screen_offset.col;
			return r >= 0 && r < 27 && c >= 0 && c < 96;
		}
	}
}
