/*
 * Grid geometry and small helpers for the game. pos steps through numpad directions and collects
 * rings of neighbours clipped to the level size held in Global, and PosArray<T> stores a value per
 * cell and flood-fills from a start. PriorityQueue<T> is a max-heap over a list, and U turns
 * per-cell predicates into Dijkstra maps by handing sources and blocked cells to
 * Map.GetDijkstraMap. R wraps one shared Random that the list extensions use for random picks. The
 * ring and cardinal helpers bound themselves by Global.ROWS and Global.COLS rather than by any
 * array, so the level size must be set before they are used.
 */
using System;
using System.Collections.Generic;
using Knight;

namespace Utilities
{
	/// <summary>
	/// A grid position. Neighbour helpers stay inside the current level (Global.ROWS × Global.COLS).
	/// Directions are numpad digits: 8 up, 2 down, 4 left, 6 right, 7/9/1/3 the diagonals.
	/// </summary>
	public struct pos
	{
		public int row;
		public int col;

		public pos(int r, int c)
		{
			row = r;
			col = c;
		}

		public bool BoundsCheck<T>(PosArray<T> array, bool include_border = true)
		{
			// With include_border false the outermost ring of the array counts as out of bounds;
			// on a 5×6 array only rows 1–3 and columns 1–4 pass.
			int border = include_border ? 0 : 1;
			return row >= border && col >= border && row < array.objs.GetLength(0) - border && col < array.objs.GetLength(1) - border;
		}

		public bool IsBorder<T>(PosArray<T> array)
		{
			// In bounds but outside the inner area: on a 5×6 array (4,3) is border, while (5,3) is
			// not because it is off the array.
			return BoundsCheck(array) && !BoundsCheck(array, false);
		}

		public pos PosInDir(int dir)
		{
			// The row offset is 1 - (dir-1)/3 and the column offset (dir-1)%3 - 1. Dir 8 gives
			// 7/3=2 and 7%3=1, so (-1, 0); dir 1 gives (+1, -1), dir 6 gives (0, +1), and 5 gives
			// the position itself. Nothing is clipped here.
			return new pos(row - (dir - 1) / 3 + 1, col + (dir - 1) % 3 - 1);
		}

		public List<pos> PositionsAtDistance(int d, bool include_border = true)
		{
			return U.PositionsAtDistance(this, d, include_border);
		}

		/// <summary>
		/// Concatenates rings 0 through d, centre first, so away from the edges it returns (2d+1)²
		/// positions ordered by distance.
		/// </summary>
		public List<pos> PositionsWithinDistance(int d)
		{
			List<pos> list = new List<pos>();
			for (int i = 0; i <= d; i++)
			{
				list.AddRange(PositionsAtDistance(i));
			}
			return list;
		}

		/// <summary>
		/// Checks up, right, down and left in that order and keeps only cells inside the level, so
		/// a corner keeps 2.
		/// </summary>
		public List<pos> CardinalAdjacentPositions()
		{
			List<pos> list = new List<pos>();
			foreach (int dir in U.FourDirections)
			{
				pos p = PosInDir(dir);
				if (p.row >= 0 && p.col >= 0 && p.row < Global.ROWS && p.col < Global.COLS)
				{
					list.Add(p);
				}
			}
			return list;
		}

		/// <summary>
		/// Only in-level neighbours reach condition, because the ring comes from
		/// PositionsAtDistance.
		/// </summary>
		public bool HasAdjacentWhere(Func<pos, bool> condition)
		{
			return PositionsAtDistance(1).Exists(x => condition(x));
		}

		/// <summary>
		/// True when both cells of an opposite pair (8 and 2, 4 and 6, and with cardinal_only false
		/// also 7 and 3, 9 and 1) satisfy condition.
		/// </summary>
		public bool HasOppositePairWhere(bool cardinal_only, Func<pos, bool> condition)
		{
			// 10 - dir is the opposite numpad direction, so one member of each pair is enough.
			// Positions are not clipped, so condition may see cells off the level.
			foreach (int dir in cardinal_only ? new int[] { 8, 4 } : new int[] { 8, 4, 7, 9 })
			{
				if (condition(PosInDir(dir)) && condition(PosInDir(10 - dir)))
				{
					return true;
				}
			}
			return false;
		}

		public int VectorLength()
		{
			// Chebyshev length: (-5, 3) gives 5.
			return Math.Max(Math.Abs(row), Math.Abs(col));
		}

		public pos SlowedDown()
		{
			// Moves each component one step toward zero: (-5, 3) becomes (-4, 2), and zero
			// components stay zero.
			return new pos(row - Math.Sign(row), col - Math.Sign(col));
		}
	}

	public class PosArray<T>
	{
		/// <summary>
		/// Public backing grid. Dimension 0 is rows and dimension 1 is columns, and BoundsCheck
		/// reads its sizes from here.
		/// </summary>
		public T[,] objs;

		public PosArray(int rows, int cols)
		{
			objs = new T[rows, cols];
		}

		public T this[int r, int c]
		{
			get { return objs[r, c]; }
			set { objs[r, c] = value; }
		}

		public T this[pos p]
		{
			get { return objs[p.row, p.col]; }
			set { objs[p.row, p.col] = value; }
		}

		/// <summary>
		/// Row-major order: every column of row 0, then row 1, and so on.
		/// </summary>
		public List<pos> AllPositions()
		{
			List<pos> list = new List<pos>();
			for (int r = 0; r < objs.GetLength(0); r++)
			{
				for (int c = 0; c < objs.GetLength(1); c++)
				{
					list.Add(new pos(r, c));
				}
			}
			return list;
		}

		public PosArray<bool> GetFloodFillArray(pos start, bool eight_way, Func<pos, bool> condition)
		{
			PosArray<bool> result = new PosArray<bool>(objs.GetLength(0), objs.GetLength(1));
			// The start is marked whether or not condition holds for it.
			result[start] = true;
			List<pos> frontier = new List<pos>() { start };
			while (frontier.Count > 0)
			{
				// Taking from the end makes this a depth-first fill; the order does not change
				// which cells end up marked. Cells are marked when pushed, so each is pushed at
				// most once.
				pos p = frontier.RemoveLast();
				// Neighbours are clipped to the level by the pos helpers and then to this array by
				// BoundsCheck, so both sizes bound the fill.
				foreach (pos n in eight_way ? p.PositionsAtDistance(1) : p.CardinalAdjacentPositions())
				{
					if (n.BoundsCheck(result) && !result[n] && condition(n))
					{
						result[n] = true;
						frontier.Add(n);
					}
				}
			}
			return result;
		}
	}

	public struct cell
	{
		public int row;
		public int col;
		public int value;

		public cell(int r, int c, int v)
		{
			row = r;
			col = c;
			value = v;
		}
	}

	/// <summary>
	/// A binary heap kept in list; Pop returns the element of highest priority.
	/// </summary>
	public class PriorityQueue<T>
	{
		/// <summary>
		/// Heap order: each parent at (i-1)/2 has a priority no lower than its children at 2i+1 and
		/// 2i+2. The list is public, so direct edits skip this ordering.
		/// </summary>
		public List<T> list = new List<T>();
		private Func<T, int> priority;

		public PriorityQueue(Func<T, int> priority_function)
		{
			priority = priority_function;
		}

		public void Add(T t)
		{
			list.Add(t);
			int i = list.Count - 1;
			// Sifts up while the parent has strictly lower priority. An equal priority stops the
			// climb, so equal elements keep no set order.
			while (i > 0 && priority(list[(i - 1) / 2]) < priority(list[i]))
			{
				Swap(i, (i - 1) / 2);
				i = (i - 1) / 2;
			}
		}

		/// <summary>
		/// Needs a non-empty queue, since list[0] on an empty list throws. The last element moves
		/// to the root and sinks, swapping with the larger child, or the left one on a tie.
		/// </summary>
		public T Pop()
		{
			T result = list[0];
			list[0] = list[list.Count - 1];
			list.RemoveAt(list.Count - 1);
			int i = 0;
			while (true)
			{
				int best = i;
				foreach (int child in new int[] { 2 * i + 1, 2 * i + 2 })
				{
					if (child < list.Count && priority(list[child]) > priority(list[best]))
					{
						best = child;
					}
				}
				if (best == i)
				{
					return result;
				}
				Swap(i, best);
				i = best;
			}
		}

		private void Swap(int a, int b)
		{
			T temp = list[a];
			list[a] = list[b];
			list[b] = temp;
		}
	}

	/// <summary>
	/// A dictionary whose indexer reads default(V) for a missing key.
	/// </summary>
	public class Dict<K, V>
	{
		private Dictionary<K, V> d = new Dictionary<K, V>();

		public V this[K key]
		{
			// A missing key reads default(V) without being added.
			get { return d.TryGetValue(key, out V v) ? v : default(V); }
			set { d[key] = value; }
		}
	}

	public static class U
	{
		/// <summary>
		/// GetDijkstraMap results hold this value in blocked and unreached cells.
		/// </summary>
		public const int DijkstraMin = int.MinValue;
		public const int DijkstraMax = int.MaxValue;
		/// <summary>
		/// Up, right, down, left.
		/// </summary>
		public static int[] FourDirections = new int[] { 8, 6, 2, 4 };

		/// <summary>
		/// The ring of positions at Chebyshev distance d from p inside the current level; 0 gives
		/// p itself.
		/// </summary>
		public static List<pos> PositionsAtDistance(pos p, int d, bool include_border)
		{
			int border = include_border ? 0 : 1;
			List<pos> list = new List<pos>();
			for (int r = p.row - d; r <= p.row + d; r++)
			{
				for (int c = p.col - d; c <= p.col + d; c++)
				{
					// Only cells exactly d away in Chebyshev distance pass, which cuts the loop's
					// square down to its outer ring. With include_border false the level's
					// outermost ring is dropped as well.
					if (Math.Max(Math.Abs(r - p.row), Math.Abs(c - p.col)) == d && r >= border && c >= border && r < Global.ROWS - border && c < Global.COLS - border)
					{
						list.Add(new pos(r, c));
					}
				}
			}
			return list;
		}

		/// <summary>
		/// Steps of 1 in eight directions from the nearest source. Blocked and unreached cells read
		/// DijkstraMin.
		/// </summary>
		public static PosArray<int> GetDijkstraMap<T>(PosArray<T> size, Func<pos, bool> is_blocked, Func<pos, bool> is_source)
		{
			int height = size.objs.GetLength(0);
			int width = size.objs.GetLength(1);
			// Every is_source position becomes a cell with value 0. The contents of size are never
			// read, only its dimensions and positions.
			List<cell> sources = size.AllPositions().FindAll(x => is_source(x)).ConvertAll(x => new cell(x.row, x.col, 0));
			return Map.GetDijkstraMap(height, width, (r, c) => is_blocked(new pos(r, c)), (r, c) => 1, sources);
		}
	}

	public static class R
	{
		private static Random r = new Random();

		public static int Roll(int sides)
		{
			// Random.Next excludes its upper bound, hence sides + 1, so results run from 1 to
			// sides.
			return r.Next(1, sides + 1);
		}

		public static int Between(int a, int b)
		{
			// Both a and b can be returned.
			return r.Next(a, b + 1);
		}

		public static bool CoinFlip()
		{
			return r.Next(2) == 0;
		}

		public static bool OneIn(int n)
		{
			// OneIn(1) always returns true.
			return r.Next(n) == 0;
		}

		public static bool PercentChance(int n)
		{
			// Next(100) gives 0–99, so an n of 0 or below never succeeds and 100 or above always
			// does.
			return r.Next(100) < n;
		}
	}

	public static class ExtensionMethods
	{
		public static T Random<T>(this List<T> list)
		{
			// Roll gives 1 to Count, which is shifted down to an index; the list must not be
			// empty.
			return list[R.Roll(list.Count) - 1];
		}

		public static T RemoveRandom<T>(this List<T> list)
		{
			int i = R.Roll(list.Count) - 1;
			T result = list[i];
			list.RemoveAt(i);
			return result;
		}

		/// <summary>
		/// Removes from the end, which the flood fill uses as a stack pop; it needs a non-empty
		/// list.
		/// </summary>
		public static T RemoveLast<T>(this List<T> list)
		{
			T result = list[list.Count - 1];
			list.RemoveAt(list.Count - 1);
			return result;
		}

		/// <summary>
		/// Uses Contains, so duplicates are judged by Equals and each call scans the whole list.
		/// </summary>
		public static void AddUnique<T>(this List<T> list, T t)
		{
			if (!list.Contains(t))
			{
				list.Add(t);
			}
		}

		/// <summary>
		/// For a List&lt;T&gt; receiver this is chosen over LINQ's Where because it is more
		/// specific, and it returns a new List rather than a lazy sequence.
		/// </summary>
		public static List<T> Where<T>(this List<T> list, Func<T, bool> condition)
		{
			return list.FindAll(x => condition(x));
		}

		public static List<T> WhereLeast<T>(this List<T> list, Func<T, int> value)
		{
			List<T> result = new List<T>();
			int least = int.MaxValue;
			// For values [3, 1, 2, 1]: 3 starts the list, 1 clears it and is added, 2 is skipped
			// and the second 1 joins, giving two elements. An empty list gives an empty result.
			foreach (T t in list)
			{
				int v = value(t);
				if (v < least)
				{
					least = v;
					result.Clear();
				}
				if (v == least)
				{
					result.Add(t);
				}
			}
			return result;
		}

		/// <summary>
		/// Turns a numpad direction by 45 degrees per step; a negative count turns the other way.
		/// </summary>
		public static int RotateDir(this int dir, bool clockwise, int times)
		{
			// Clockwise order, starting from up.
			int[] ring = new int[] { 8, 9, 6, 3, 2, 1, 4, 7 };
			int steps = clockwise ? times : -times;
			// Adding 8 before the second modulo keeps negative sums in range. Turning 2 clockwise
			// by -1 goes from index 4 to 3, giving 3; turning 8 by 1 gives 9.
			return ring[((Array.IndexOf(ring, dir) + steps) % 8 + 8) % 8];
		}
	}
}
