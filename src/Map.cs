/*
 * Holds one game level as a grid of tiles and a grid of actors, indexed by row and column, plus
 * the state used to move between the overworld (current_keep == -1) and the courtyard and inner
 * hall of five keeps. GenerateLevel drives most of it. It clears both grids, builds terrain
 * through GenerateMap and GenerateFloorTypes, GenerateCourtyard, GenerateKeep or LoadTiles, then
 * spawns mobs, places the player and marks which walls touch open ground. Drawing goes through
 * VisibleColorChar, which also records remembered glyphs in last_seen and fills
 * MouseUI.mouselook_objects. Dijkstra helpers build cost maps, and UpdateSafetyMap turns one into
 * the flee map kept in safetymap.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO;
using Utilities;
using SchismDungeonGenerator;
using SchismExtensionMethods;
namespace Knight
{
	/// <summary>
	/// The tile and actor grids and the keep lists belong to each instance. player, Q, B and
	/// next_keep are static, so constructing a Map replaces the shared player, queue and buffer
	/// seen by every caller.
	/// </summary>
	public class Map
	{
		/// <summary>
		/// Filled once by the static constructor with every (row, col) of the ROWS x COLS grid, in
		/// row-major order.
		/// </summary>
		private static List<pos> allpositions = new List<pos>();
		/// <summary>
		/// Generation code calls Tile.Create and then reads the result back from this grid without
		/// assigning it, so Tile.Create is relied on to store each new tile at its own row and
		/// column here.
		/// </summary>
		public PosArray<Tile> tile = new PosArray<Tile>(ROWS, COLS);
		public PosArray<Actor> actor = new PosArray<Actor>(ROWS, COLS);
		/// <summary>
		/// Flee map rebuilt by UpdateSafetyMap. The constructor fills it with U.DijkstraMin, the
		/// same value the Dijkstra helpers use for blocked or unreachable cells.
		/// </summary>
		public PosArray<int> safetymap;
		public static Actor player { get; set; }
		public static Queue Q { get; set; }
		public static Buffer B { get; set; }
		private enum DungeonFeature {POOL_OF_RESTORATION, FIRE_GEYSER, BLAST_FUNGUS, POISON_VENT, FOG_VENT, BARREL, WEBS, SLIME, OIL, FIRE_PIT, TORCH, VINES, RUBBLE, CRACKED_WALL };
		private enum FloorType { Brush, Water, Gravel, GlowingFungus, Ice, PoppyField, GraveDirt };
		// Stuff for scrolling out of keeps
		public pos screen_offset = new pos(0, 0);
		/// <summary>
		/// -1 means the overworld. Otherwise this is the keep index used with keep_visited,
		/// keep_is_hostile and keep_entrance.
		/// </summary>
		public int current_keep = -1;
		/// <summary>
		/// 0 selects the courtyard and 1 the keep hall in GenerateLevel; MobType also reads it to
		/// choose the spawn table.
		/// </summary>
		public int current_keep_level = 0;
		/// <summary>
		/// GenerateLevel compares this against each keep index so that hostile pike guards are not
		/// placed at the entrance of the keep just left.
		/// </summary>
		public int previous_keep = -2;
		public int previous_keep_level = -2;
		/// <summary>
		/// Both lists are indexed by keep number. They must hold at least five entries, because
		/// CheckForVictory and GenerateLevel read indices 0 to 4.
		/// </summary>
		public List<bool> keep_is_hostile = new List<bool>();
		public List<bool> keep_visited = new List<bool>();
		/// <summary>
		/// Read only by CheckForVictory, where either counter being nonzero changes the ending
		/// text.
		/// </summary>
		public int keeps_attacked = 0;
		public int innocents_killed = 0;
		/// <summary>
		/// Stays null until GenerateLevel allocates it, so SpawnMob can only run after
		/// GenerateLevel has started. Each spawn adds to the cells around the new mob, and spawns
		/// are refused where the count is above 2.
		/// </summary>
		PosArray<int> monster_density = null;
		public static Color darkcolor = Color.DarkCyan;
		public static Color unseencolor = Color.DarkBlue;
		/// <summary>
		/// Starts at the 27 x 96 screen size; GenerateLevel replaces it with a ROWS x COLS array
		/// for every new level.
		/// </summary>
		public colorchar[,] last_seen = new colorchar[27, 96];
		public static int ROWS = Global.ROWS;
		public static int COLS = Global.COLS;
		/// <summary>
		/// Written by index in GenerateLevel, so it must already hold an entry for each keep before
		/// an overworld level is built.
		/// </summary>
		public List<pos> keep_entrance = new List<pos>();
		/// <summary>
		/// Static counter that is never reset here. Each keep gate is three SpecialFeature1 cells
		/// and each cell bumps it, so next_keep / 3 gives the same keep number to all three.
		/// </summary>
		public static int next_keep = 0;

		/// <summary>
		/// Copies the game's player, event queue and message buffer into the static properties
		/// before anything else uses them, then marks the whole safety map as blocked.
		/// </summary>
		public Map(Game g)
		{
			player = g.player;
			Q = g.Q;
			B = g.B;
			safetymap = new PosArray<int>(Global.ROWS, Global.COLS);
			for (int i = 0; i < ROWS; i++)
			{
				for (int j = 0; j < COLS; j++)
				{
					safetymap[i, j] = U.DijkstraMin;
				}
			}
		}
		/// <summary>
		/// Runs once per process and fills allpositions from the static ROWS and COLS.
		/// </summary>
		static Map()
		{
			for (int i = 0; i < ROWS; i++)
			{
				for (int j = 0; j < COLS; j++)
				{
					allpositions.Add(new pos(i, j));
				}
			}
		}
		/// <summary>
		/// Victory needs every one of the first five keeps to be visited. The king's reply depends
		/// on whether at least one keep is non-hostile, then on innocents_killed, and only then on
		/// keeps_attacked. Any innocent killed takes priority over attacks on keeps. On victory
		/// each line is printed in turn, and the game is flagged both over and quitting.
		/// </summary>
		public bool CheckForVictory()
		{
			bool all_keeps_reclaimed = true;
			bool at_least_one_ally = false;
			for (int i = 0; i < 5; i++)
			{
				if (!keep_visited[i])
				{
					all_keeps_reclaimed = false;
				}
				if (!keep_is_hostile[i])
				{
					at_least_one_ally = true;
				}
			}
			if (all_keeps_reclaimed)
			{
				List<string> endtext = new List<string>();
				endtext.Add("You beat a hasty retreat back to your king. ");
				if (!at_least_one_ally)
				{
					endtext.Add("\"No allies? Your actions have cost me my kingdom!\" ");
					endtext.Add("You leave in shame to wander the land. ");
				}
				else
				{
					endtext.Add("\"Then we do have an ally. With their help I can reclaim my kingdom.\" ");
					if (innocents_killed > 0)
					{
						endtext.Add("\"You, however, have been too quick to violence, even against innocents!\" ");
						endtext.Add("\"I must strip you of your knighthood, though you will not want for material things once I am again on the throne.\" ");
						endtext.Add("\"It is regrettable, but it must be done. Go now.\" ");
					}
					else if (keeps_attacked > 0)
					{
						endtext.Add("\"You have been quick to violence. One wonders if we might have more allies, had you stayed your sword.\" ");
						endtext.Add("\"No matter. I will need your services as my knight, and you will be rich indeed once I am again on the throne.\" ");
						endtext.Add("\"We have much to do. Go now, and await my word.\" ");
					}
					else
					{
						endtext.Add("\"I am not surprised that these lords have shown their lack of honor.\" ");
						endtext.Add("\"You have shown courage and conviction this day. I will need your services as my knight and champion, once I am again on the throne.\" ");
						endtext.Add("\"We have much to do. Go now, and await my word.\" ");
					}
				}
				Screen.Blank();
				foreach (string text in endtext)
				{
					B.Add(text);
					B.PrintAll();
				}
				Global.GAME_OVER = true;
				Global.QUITTING = true;
				return true;
			}
			return false;
		}
		public void CheckForScreenShift(PhysicalObject o)
		{
			// Inside a keep the map is drawn unscrolled, so the offset is forced back to the
			// origin.
			if (current_keep != -1)
			{
				screen_offset = new pos(0, 0);
				return;
			}
			else
			{
				// The object's position within the 27 x 96 view is projected ahead along the
				// player's ride vector, 4 rows or 16 columns per unit, less a margin. Example:
				// ride_vector.row 2 gives +8 - 3 = +5. A player on screen row 20 is then projected
				// to row 25, and 27 - 25 = 2 is within the 3-row spacer, so the view shifts.
				pos screen_position = new pos(o.row - screen_offset.row, o.col - screen_offset.col);
				pos original_position = screen_position;
				int spacer = 3;
				int widespacer = 6;
				if (player.ride_vector.row > 1)
				{
					screen_position.row += 4 * player.ride_vector.row - spacer;
					// A ride speed of 5 pushes the projection off the bottom or top outright, so
					// the shift is certain.
					if (player.ride_vector.row == 5) { screen_position.row = 27; }
				}
				if (player.ride_vector.row < -1)
				{
					screen_position.row += 4 * player.ride_vector.row + spacer;
					if (player.ride_vector.row == -5) { screen_position.row = -27; }
				}
				if (player.ride_vector.col > 1)
				{
					screen_position.col += 16 * player.ride_vector.col - widespacer;
				}
				if (player.ride_vector.col < -1)
				{
					screen_position.col += 16 * player.ride_vector.col + widespacer;
				}
				// A projection near one edge places the player on the opposite side after the
				// shift. Near the top gives screen row 23 (27 - 4); near the bottom gives row 3.
				// Columns work the same way with the 6-column spacer.
				bool shift = false;
				if (screen_position.row < spacer)
				{
					original_position.row = 27 - (spacer + 1);
					shift = true;
				}
				if (screen_position.col < widespacer)
				{
					original_position.col = 96 - (widespacer + 1);
					shift = true;
				}
				if (27 - screen_position.row <= spacer)
				{
					original_position.row = spacer;
					shift = true;
				}
				if (96 - screen_position.col <= widespacer)
				{
					original_position.col = widespacer;
					shift = true;
				}
				if (shift)
				{
					// The offset is taken from the player's map position. When o is the player, an
					// axis that did not trip keeps its current offset, because original_position
					// still holds the unshifted screen value on that axis.
					screen_offset.row = player.row - original_position.row;
					screen_offset.col = player.col - original_position.col;
				}
			}
		}
		/// <summary>
		/// Checks the whole ROWS x COLS grid, border included, and not the 27 x 96 view.
		/// </summary>
		public bool BoundsCheck(int r, int c)
		{
			if (r >= 0 && r < ROWS && c >= 0 && c < COLS)
			{
				return true;
			}
			return false;
		}
		public bool BoundsCheck(pos p)
		{
			if (p.row >= 0 && p.row < ROWS && p.col >= 0 && p.col < COLS)
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Returns an empty list when the top-left tile is unset, which is the state GenerateLevel
		/// leaves before terrain is built. Otherwise it returns every tile in row-major order.
		/// </summary>
		public List<Tile> AllTiles()
		{
			List<Tile> list = new List<Tile>();
			if (tile[0, 0] == null) { return list; }
			for (int r = 0; r < ROWS; r++)
			{
				for (int c = 0; c < COLS; c++)
				{
					list.Add(tile[r, c]);
				}
			}
			return list;
		}
		/// <summary>
		/// Collects non-null actors in row-major order; a new list is built on each call.
		/// </summary>
		public List<Actor> AllActors()
		{
			List<Actor> actor_list = new List<Actor>();
			for (int r = 0; r < ROWS; r++)
			{
				for (int c = 0; c < COLS; c++)
				{
					if (actor[r, c] != null)
					{
						actor_list.Add(actor[r, c]);
					}
				}
			}
			return actor_list;
		}
		/// <summary>
		/// Builds a fresh list of all grid coordinates on each call, in row-major order.
		/// </summary>
		public List<pos> AllPositions()
		{
			List<pos> list = new List<pos>();
			for (int r = 0; r < ROWS; r++)
			{
				for (int c = 0; c < COLS; c++)
				{
					list.Add(new pos(r, c));
				}
			}
			return list;
		}
		/// <summary>
		/// A lazy breadth-first flood fill over the 8 neighbours. Passable cells start at 0,
		/// blocked cells at -1, and the origin at 1. Each pass gives every 0 cell next to the
		/// current wave the value val + 1. Tiles come out one wave at a time, and in random order
		/// within a wave. Types listed in tiles_considered_passable count as open. With
		/// return_reachable_walls, any tile not marked solid_rock counts as open, so walls that
		/// border open ground are included.
		/// </summary>
		public IEnumerable<Tile> ReachableTilesByDistance(int origin_row, int origin_col, bool return_reachable_walls, params TileType[] tiles_considered_passable)
		{
			int[,] values = new int[ROWS, COLS];
			for (int i = 0; i < ROWS; i++)
			{
				for (int j = 0; j < COLS; j++)
				{
					// Reads every tile, so every cell of the grid must already hold a tile.
					bool passable = tile[i, j].passable;
					foreach (TileType tt in tiles_considered_passable)
					{
						if (tile[i, j].type == tt)
						{
							passable = true;
							break;
						}
					}
					if (return_reachable_walls && !tile[i, j].solid_rock)
					{
						passable = true;
					}
					if (passable)
					{
						values[i, j] = 0;
					}
					else
					{
						values[i, j] = -1;
					}
				}
			}
			// Only interior cells are scanned as wave members, so the r ± 1 and c ± 1 neighbour
			// loops never leave the array.
			int minrow = 1;
			int maxrow = ROWS - 2;
			int mincol = 1;
			int maxcol = COLS - 2;
			values[origin_row, origin_col] = 1;
			int val = 1;
			bool done = false;
			// The origin is returned first, whatever its own passability.
			List<Tile> just_added = new List<Tile>() { tile[origin_row, origin_col] };
			while (!done)
			{
				done = true;
				while (just_added.Count > 0)
				{
					// Each wave is emptied before the next scan, so the caller sees every tile at
					// step n before any tile at step n + 1.
					yield return just_added.RemoveRandom();
				}
				for (int i = minrow; i <= maxrow; i++)
				{
					for (int j = mincol; j <= maxcol; j++)
					{
						if (values[i, j] == val)
						{
							for (int r = i - 1; r <= i + 1; r++)
							{
								for (int c = j - 1; c <= j + 1; c++)
								{
									if (values[r, c] == 0)
									{
										values[r, c] = val + 1;
										done = false;
										just_added.Add(tile[r, c]);
									}
								}
							}
						}
					}
				}
				// The loop stops after a scan adds nothing, because done stays true.
				val++;
			}
		}
		/// <summary>
		/// Walks the rings returned by root.TilesAtDistance for 0, 1, 2 and so on, and stops at the
		/// first empty ring. Tiles in one ring are yielded before any tile in the next. With
		/// deterministic_results, each ring is drained from its end; otherwise tiles are drawn at
		/// random.
		/// </summary>
		public IEnumerable<Tile> TilesByDistance(int origin_row, int origin_col, bool cardinal_directions_first, bool deterministic_results)
		{
			Tile root = tile[origin_row, origin_col];
			int current_distance = 0;
			List<Tile> current_list = null;
			while (true)
			{
				current_list = root.TilesAtDistance(current_distance);
				if (current_list.Count == 0)
				{
					break;
				}
				else
				{
					while (current_list.Count > 0)
					{
						if (cardinal_directions_first)
						{
							// Inside a ring, the tiles with the smallest approximate straight-line
							// distance are taken as a group and yielded before the rest are looked
							// at. Tiles in straight lines from the root therefore come out before
							// the ring's diagonal corners.
							List<Tile> closest = current_list.WhereLeast(x => root.ApproximateEuclideanDistanceFromX10(x));
							foreach (Tile t in closest)
							{
								current_list.Remove(t);
							}
							while (closest.Count > 0)
							{
								if (deterministic_results)
								{
									yield return closest.RemoveLast();
								}
								else
								{
									yield return closest.RemoveRandom();
								}
							}
						}
						else
						{
							if (deterministic_results)
							{
								yield return current_list.RemoveLast();
							}
							else
							{
								yield return current_list.RemoveRandom();
							}
						}
					}
					current_distance++;
				}
			}
		}
		// Safety maps are Dijkstra maps with special conditions
		public void UpdateSafetyMap(params PhysicalObject[] sources)
		{
			// Every source starts at cost 0. The Dijkstra map is negated and scaled, the sources
			// are blocked, and the map is relaxed again, so lower values end up at cells far from
			// every source. A cell 50 steps of cost away becomes -50 * 12 / 10 = -60.
			List<cell> source_list = new List<cell>();
			foreach (PhysicalObject e in sources)
			{
				source_list.Add(new cell(e.row, e.col, 0));
			}
			// Cost of entering a cell. An occupied cell costs 20 plus 10 for each turn its
			// occupant has spent there; a closed door or rubble costs 20; anything else costs 10.
			IntLocationDelegate get_cost = (int r, int c) =>
			{
				if (actor[r, c] != null)
				{
					return 20 + 10 * actor[r, c].attrs[AttrType.TURNS_HERE];
				}
				else
				{
					if (tile[r, c].Is(TileType.DOOR_C, TileType.RUBBLE))
					{
						return 20;
					}
					else
					{
						return 10;
					}
				}
			};
			// Impassable tiles are blocked unless they are door types, so paths may go through
			// closed doors at the higher door cost.
			PosArray<int> map = GetDijkstraMap(Global.ROWS, Global.COLS, (int r, int c) =>
				{
					return !tile[r, c].passable && !tile[r, c].IsDoorType(false);
				}, get_cost, source_list);
			for (int r = 0; r < Global.ROWS; r++)
			{
				for (int c = 0; c < Global.COLS; c++)
				{
					// Blocked and unreachable cells stay at DijkstraMin. Integer division
					// truncates toward zero, so a distance of 15 gives -180 / 10 = -18.
					if (map[r, c] != U.DijkstraMin)
					{
						map[r, c] = -map[r, c] * 12 / 10;
					}
				}
			}
			foreach (PhysicalObject p in sources)
			{
				// Marking the sources as blocked stops the next relaxation from pulling values
				// back toward them.
				map[p.row, p.col] = U.DijkstraMin;
			}
			// The relaxation lets low values spread outward through cells whose negated value was
			// higher. Example: a neighbour at -48 beside a cell at -60 becomes -60 + 10 = -50.
			UpdateDijkstraMap(map, get_cost);
			// Cells next to a source get +30, which makes staying adjacent worse than the plain
			// distance alone would rate it.
			foreach (PhysicalObject source in sources)
			{
				foreach (pos p in source.PositionsAtDistance(1))
				{
					if (map[p] != U.DijkstraMax && map[p] != U.DijkstraMin)
					{
						map[p] += 30;
					}
				}
			}
			safetymap = map;
		}
		/// <summary>
		/// A cost-weighted distance map over the 8 neighbours. Blocked cells get DijkstraMin and
		/// all others DijkstraMax. Each source keeps its own starting value. A neighbour is lowered
		/// to the popped value plus get_cost of the neighbour, and every improvement is queued
		/// again. Because of that, a cell's final value is its lowest reachable cost, whatever
		/// order the queue pops in.
		/// </summary>
		public static PosArray<int> GetDijkstraMap(int height, int width, BooleanLocationDelegate is_blocked, IntLocationDelegate get_cost, List<cell> sources)
		{
			// The queue is ordered on the negated value.
			PriorityQueue<cell> pq = new PriorityQueue<cell>(c => -c.value);
			PosArray<int> values = new PosArray<int>(height, width);
			for (int i = 0; i < height; i++)
			{
				for (int j = 0; j < width; j++)
				{
					if (is_blocked(i, j))
					{
						// A blocked cell starts at DijkstraMin and fails every "greater than" test
						// below, so it is never updated or queued unless it is itself a source.
						values[i, j] = U.DijkstraMin;
					}
					else
					{
						values[i, j] = U.DijkstraMax;
					}
				}
			}
			foreach (cell c in sources)
			{
				values[c.row, c.col] = c.value;
				pq.Add(c);
			}
			while (pq.list.Count > 0)
			{
				cell c = pq.Pop();
				for (int i = -1; i <= 1; i++)
				{
					for (int j = -1; j <= 1; j++)
					{
						if (c.row + i < 0 || c.row + i >= height || c.col + j < 0 || c.col + j >= width)
						{
							continue;
						}
						// get_cost is charged for entering the neighbour. The popped cell itself
						// is visited too (i = j = 0), but a positive cost never improves it.
						int cost = get_cost(c.row + i, c.col + j);
						if (values[c.row + i, c.col + j] > c.value + cost)
						{
							values[c.row + i, c.col + j] = c.value + cost;
							pq.Add(new cell(c.row + i, c.col + j, c.value + cost));
						}
					}
				}
			}
			// Cells never reached are turned into DijkstraMin, so callers see unreachable and
			// blocked cells the same way.
			for (int i = 0; i < height; i++)
			{
				for (int j = 0; j < width; j++)
				{
					if (values[i, j] == U.DijkstraMax)
					{
						values[i, j] = U.DijkstraMin;
					}
				}
			}
			return values;
		}
		/// <summary>
		/// Relaxes an existing map in place with the same neighbour rule as GetDijkstraMap. The
		/// seeds are every non-blocked cell whose value is no greater than any non-blocked
		/// neighbour. Values only go down, so low areas spread into higher surroundings without the
		/// map being rebuilt.
		/// </summary>
		public static void UpdateDijkstraMap(PosArray<int> map, IntLocationDelegate get_cost)
		{
			PriorityQueue<cell> pq = new PriorityQueue<cell>(c => -c.value);
			// Height and width come from the backing array, so any size of PosArray is accepted.
			int height = map.objs.GetLength(0);
			int width = map.objs.GetLength(1);
			for (int i = 0; i < height; i++)
			{
				for (int j = 0; j < width; j++)
				{
					if (map[i, j] != U.DijkstraMin)
					{
						int cost = map[i, j];
						bool ok = true;
						for (int r = -1; r <= 1 && ok; r++)
						{
							for (int c = -1; c <= 1 && ok; c++)
							{
								if (i + r < 0 || i + r >= height || j + c < 0 || j + c >= width)
								{
									continue;
								}
								// A blocked neighbour (DijkstraMin) is ignored, or it would stop
								// every cell beside a wall from being a seed.
								if (map[i + r, j + c] < cost && map[i + r, j + c] != U.DijkstraMin)
								{
									ok = false;
								}
							}
						}
						if (ok)
						{
							pq.Add(new cell(i, j, cost));
						}
					}
				}
			}
			while (pq.list.Count > 0)
			{
				cell c = pq.Pop();
				for (int i = -1; i <= 1; i++)
				{
					for (int j = -1; j <= 1; j++)
					{
						if (c.row + i < 0 || c.row + i >= height || c.col + j < 0 || c.col + j >= width)
						{
							continue;
						}
						int cost = get_cost(c.row + i, c.col + j);
						if (map[c.row + i, c.col + j] > c.value + cost)
						{
							map[c.row + i, c.col + j] = c.value + cost;
							pq.Add(new cell(c.row + i, c.col + j, c.value + cost));
						}
					}
				}
			}
		}
		/// <summary>
		/// Callbacks given a row and column, used by the Dijkstra helpers to test for blocking and
		/// to price a step.
		/// </summary>
		public delegate bool BooleanLocationDelegate(int row, int col);
		public delegate int IntLocationDelegate(int row, int col);

		/// <summary>
		/// Gives a plain arena: walls on the outer border and floor everywhere inside.
		/// </summary>
		public void InitLevel()
		{
			for (int r = 0; r < ROWS; r++)
			{
				for (int c = 0; c < COLS; c++)
				{
					if (r == 0 || c == 0 || r == ROWS - 1 || c == COLS - 1)
					{
						tile[r, c] = Tile.Create(TileType.WALL, r, c);
					}
					else
					{
						tile[r, c] = Tile.Create(TileType.FLOOR, r, c);
					}
				}
			}
		}
		/// <summary>
		/// Writes each tile in row-major order as a fixed sequence of fields. LoadTiles reads back
		/// exactly this order and these types, so a field added or moved here must change there
		/// too.
		/// </summary>
		public void SaveTiles(string filename)
		{
			FileStream fs = new FileStream(filename, FileMode.Create);
			BinaryWriter bw = new BinaryWriter(fs);
			for (int r = 0; r < ROWS; r++)
			{
				for (int c = 0; c < COLS; c++)
				{
					Tile t = tile[r, c];
					bw.Write((int)t.type);
					bw.Write(t.passable); bw.Write(t.jumpable); bw.Write(t.opaque); bw.Write(t.name); bw.Write(t.symbol); bw.Write((int)t.color);
					bw.Write(t.seen); bw.Write(t.direction_exited); bw.Write(t.exit_to_keep); bw.Write(t.exit_to_keep_level);
				}
			}
			bw.Close();
			fs.Close();
		}
		/// <summary>
		/// Rebuilds the grid from a SaveTiles file. The file must hold ROWS x COLS records in the
		/// same field order, or later reads are misaligned.
		/// </summary>
		public void LoadTiles(string filename)
		{
			FileStream fs = new FileStream(filename, FileMode.Open);
			BinaryReader br = new BinaryReader(fs);
			for (int r = 0; r < ROWS; r++)
			{
				for (int c = 0; c < COLS; c++)
				{
					Tile t = Tile.Create((TileType)br.ReadInt32(), r, c);
					t.passable = br.ReadBoolean(); t.jumpable = br.ReadBoolean();  t.opaque = br.ReadBoolean(); t.SetName(br.ReadString()); t.symbol = br.ReadChar(); t.color = (Color)br.ReadInt32();
					t.seen = br.ReadBoolean(); t.direction_exited = br.ReadInt32(); t.exit_to_keep = br.ReadInt32(); t.exit_to_keep_level = br.ReadInt32();
					// Stairs exits are replaced after the saved values are read. Overworld stairs
					// lead to keep 0 at level 0, and stairs inside a keep lead out to the
					// overworld.
					if (t.type == TileType.STAIRS)
					{
						if (current_keep == -1)
						{
							tile[r, c].exit_to_keep = 0;
							tile[r, c].exit_to_keep_level = 0;
						}
						else
						{
							tile[r, c].exit_to_keep = -1;
						}
					}
					// Every loaded tile starts as solid rock. GenerateLevel later clears the flag
					// on tiles next to open ground.
					t.solid_rock = true;
				}
			}
			br.Close();
			fs.Close();
		}
		/// <summary>
		/// A '-' in the top-left map cell of the screen calls for a full Redraw. Otherwise the 27 x
		/// 96 window at screen_offset is written one cell at a time.
		/// </summary>
		public void Draw()
		{
			if (Screen.MapChar(0, 0).c == '-')
			{
				Redraw();
			}
			else
			{
				// VisibleColorChar fills this array while drawing, so it is emptied first to drop
				// objects that are no longer shown.
				MouseUI.mouselook_objects = new PhysicalObject[ROWS, COLS];
				Screen.CursorVisible = false;
				for (int r = 0; r < 27; r++)
				{
					for (int c = 0; c < 96; c++)
					{
						Screen.WriteMapChar(r, c, VisibleColorChar(r + screen_offset.row, c + screen_offset.col));
					}
				}
				Screen.ResetColors();
				Screen.NoGLUpdate = false;
				if (Screen.GLMode)
				{
					Game.gl.Update();
				}
			}
		}
		/// <summary>
		/// Draws the whole map. In GL mode the windowed view is written cell by cell and the buffer
		/// is pushed once. Otherwise each map row is sent in runs of one colour. NoGLUpdate is held
		/// true during the writes and cleared at the end.
		/// </summary>
		public void Redraw()
		{
			MouseUI.mouselook_objects = new PhysicalObject[ROWS, COLS];
			Screen.CursorVisible = false;
			int start_row = 0;
			int start_col = 0;
			int end_row = ROWS;
			int end_col = COLS;
			Screen.NoGLUpdate = true;
			if (Screen.GLMode)
			{
				for (int r = 0; r < 27; r++)
				{
					for (int c = 0; c < 96; c++)
					{
						Screen.WriteMapChar(r, c, VisibleColorChar(r + screen_offset.row, c + screen_offset.col));
					}
				}
				Screen.UpdateGLBuffer(3, 0, 29, 95);
			}
			else
			{
				// In console mode the full grid from row 0, column 0 is drawn, without
				// screen_offset.
				cstr line;
				line.s = "";
				line.bgcolor = Color.Black;
				line.color = Color.Black;
				int start_map_row = 0;
				int start_map_col = 0;
				for (int r = start_row; r < end_row; r++)
				{
					line.s = "";
					start_map_row = r;
					start_map_col = 0;
					for (int c = start_col; c < end_col; c++)
					{
						colorchar char_to_be_buffered = VisibleColorChar(r, c);
						// A run is flushed when the next character's colour differs. Example: gray
						// '.', gray '.', then white '+' writes ".." at the run's start column and
						// starts a new run at the '+'.
						if (Screen.ResolveColor(char_to_be_buffered.color) != line.color)
						{
							if (line.s.Length > 0)
							{
								Screen.WriteMapString(start_map_row, start_map_col, line);
								line.s = "";
								line.s += char_to_be_buffered.c;
								line.color = char_to_be_buffered.color;
								start_map_row = r;
								start_map_col = c;
							}
							else
							{
								line.s += char_to_be_buffered.c;
								line.color = char_to_be_buffered.color;
							}
						}
						else
						{
							line.s += char_to_be_buffered.c;
						}
					}
					// The last run of each row is flushed here, since the loop only flushes when
					// the colour changes.
					Screen.WriteMapString(start_map_row, start_map_col, line);
				}
				Screen.ResetColors();
			}
			Screen.NoGLUpdate = false;
		}
		/// <summary>
		/// Picks the glyph for one map cell, and updates memory as it goes. A visible cell is
		/// marked seen, may be revealed by light, and has its glyph stored in last_seen. An unseen
		/// cell shows the remembered glyph in unseencolor. Visible actors, the ride target and the
		/// jump destination are layered on top.
		/// </summary>
		public colorchar VisibleColorChar(int r, int c)
		{
			// The scrolled view can ask for cells outside the grid; those are blank.
			if (!new pos(r, c).BoundsCheck(tile))
			{
				return Screen.BlankChar();
			}
			colorchar b = Screen.BlankChar();
			if (player.CanSee(r, c))
			{
				tile[r, c].seen = true;
				// Lighting, or SHADOWSIGHT, permanently reveals known traps, shrines, ruined
				// shrines and items. These keep their own colour later even when unlit.
				if (tile[r, c].IsLit() || player.HasAttr(AttrType.SHADOWSIGHT))
				{
					if (tile[r, c].IsKnownTrap() || tile[r, c].IsShrine() || tile[r, c].Is(TileType.RUINED_SHRINE))
					{
						tile[r, c].revealed_by_light = true;
					}
					if (tile[r, c].inv != null)
					{
						tile[r, c].inv.revealed_by_light = true;
					}
				}
				// An item is drawn over features and terrain unless the tile is burning. It falls
				// back to darkcolor when the item was never revealed by light and the tile is not
				// lit now.
				if (tile[r, c].inv != null && !tile[r, c].IsBurning())
				{
					b.c = tile[r, c].inv.symbol;
					b.color = tile[r, c].inv.color;
					if (!tile[r, c].inv.revealed_by_light && !tile[r, c].IsLit())
					{
						b.color = darkcolor;
					}
					last_seen[r, c] = b;
					MouseUI.mouselook_objects[r, c] = tile[r, c].inv;
				}
				else if (tile[r, c].features.Count > 0)
				{
					b.c = tile[r, c].FeatureSymbol();
					b.color = tile[r, c].FeatureColor();
					last_seen[r, c] = b;
				}
				else
				{
					b.c = tile[r, c].symbol;
					b.color = tile[r, c].color;
					// Walls beside glowing fungus get this colour in GenerateLevel. The glow shows
					// only when a fungus tile is among the non-opaque neighbours between the wall
					// and the player, and none of those neighbours carries light. Otherwise the
					// wall is drawn gray.
					if (b.c == '#' && b.color == Color.RandomGlowingFungus)
					{
						bool is_lit = false;
						foreach (Tile neigh in tile[r, c].NonOpaqueNeighborsBetween(player.row, player.col))
						{
							if (neigh.type == TileType.GLOWING_FUNGUS)
							{
								is_lit = true;
							}
							if (neigh.light_value > 0)
							{
								is_lit = false;
								break;
							}
						}
						if (!is_lit)
						{
							b.color = Color.Gray;
						}
					}
					// Every branch stores the same glyph, so last_seen always holds the terrain
					// glyph picked above.
					if (!tile[r, c].revealed_by_light && !tile[r, c].IsLit())
					{
						if (tile[r, c].IsKnownTrap() || tile[r, c].IsShrine() || tile[r, c].Is(TileType.RUINED_SHRINE))
						{
							last_seen[r, c] = b;
						}
						else
						{
							last_seen[r, c] = b;
						}
					}
					else
					{
						last_seen[r, c] = b;
					}
				}
				// Seeing an actor sets both DANGER_SENSED and NOTICED on it. The player is never
				// added to the mouselook array.
				if (actor[r, c] != null && player.CanSee(actor[r, c]))
				{
					actor[r, c].attrs[AttrType.DANGER_SENSED] = 1;
					actor[r, c].attrs[AttrType.NOTICED] = 1;
					b.c = actor[r, c].symbol;
					b.color = actor[r, c].color;
					if (actor[r, c] != player)
					{
						MouseUI.mouselook_objects[r, c] = actor[r, c];
					}
				}
			}
			else
			{
				// An actor can still be shown in a cell the player cannot see whenever
				// player.CanSee accepts the actor itself.
				if (actor[r, c] != null && player.CanSee(actor[r, c]))
				{
					b.c = actor[r, c].symbol;
					b.color = actor[r, c].color;
					if (actor[r, c] != player)
					{
						MouseUI.mouselook_objects[r, c] = actor[r, c];
					}
				}
				else if (tile[r, c].seen)
				{
					b.c = last_seen[r, c].c;
					b.color = unseencolor;
				}
				else
				{
					b.c = ' ';
					b.color = Color.Black;
				}
			}
			// The cell one ride vector ahead gets a dark cyan background, and the jump destination
			// a dark magenta one. A foreground that matches the background is switched to black so
			// the glyph stays visible.
			if (r == player.row + player.ride_vector.row && c == player.col + player.ride_vector.col && player.ride_vector.VectorLength() > 0)
			{
				b.bgcolor = Color.DarkCyan;
				if (b.color == Color.DarkCyan)
				{
					b.color = Color.Black;
				}
			}
			else if (r == player.jump_destination.row && c == player.jump_destination.col)
			{
				b.bgcolor = Color.DarkMagenta;
				if (b.color == Color.DarkMagenta)
				{
					b.color = Color.Black;
				}
			}
			return b;
		}
		/// <summary>
		/// Clears a from every actor's targets and from the burning list; this has to happen when
		/// an actor leaves the map.
		/// </summary>
		public void RemoveTargets(Actor a)
		{
			for (int r = 0; r < ROWS; r++)
			{
				for (int c = 0; c < COLS; c++)
				{
					if (actor[r, c] != null)
					{
						actor[r, c].RemoveTarget(a);
					}
				}
			}
			Fire.burning_objects.Remove(a);
		}
		/// <summary>
		/// Chooses the item type first, then retries random positions with no limit. Only a
		/// passable empty tile that is not a chest, fire pit, stairs or shrine is accepted, and the
		/// method exits only by returning that item.
		/// </summary>
		public Item SpawnItem()
		{
			ConsumableType type = Item.RandomItem();
			bool ok = false;
			while (!ok)
			{
				int i = R.Roll(ROWS - 2);
				int j = R.Roll(COLS - 2);
				Tile t = tile[i, j];
				if (t.passable && t.inv == null && t.type != TileType.CHEST && t.type != TileType.FIREPIT && t.type != TileType.STAIRS && !t.IsShrine())
				{
					return Item.Create(type, i, j);
				}
			}
			return null;
		}
		/// <summary>
		/// Three spawn tables: brigands, archers, mounted brigands and peasants on the overworld;
		/// servants, soldiers, pikes, archers and knights in a courtyard; and knights, soldiers and
		/// mostly servants in a keep hall. Each lists a few specific rolls, and any other roll
		/// falls to the default.
		/// </summary>
		public ActorType MobType()
		{
			if (current_keep == -1)
			{
				switch (R.Roll(6))
				{
					case 1:
						return ActorType.BRIGAND;
					case 2:
						return ActorType.BRIGAND_ARCHER;
					case 3:
						return ActorType.MOUNTED_BRIGAND;
					default:
						return ActorType.PEASANT;
				}
			}
			else if (current_keep_level == 0)
			{
				switch (R.Roll(5))
				{
					case 1:
						return ActorType.SERVANT;
					case 2:
						return ActorType.SOLDIER;
					case 3:
						return ActorType.PIKE_SOLDIER;
					case 4:
						return ActorType.ARCHER;
					default:
						return ActorType.KNIGHT;
				}
			}
			else
			{
				switch (R.Roll(8))
				{
					case 1:
						return ActorType.KNIGHT;
					case 2:
						return ActorType.SOLDIER;
					default:
						return ActorType.SERVANT;
				}
			}
		}
		public Actor SpawnMob()
		{
			return SpawnMob(MobType());
		}
		/// <summary>
		/// Places one mob, or a group when group_size is above 1. Up to 1999 random cells are
		/// tried. A cell is rejected if it is impassable, occupied, has a trap within distance 1,
		/// or has monster_density above 2. Null is returned when every try fails.
		/// </summary>
		public Actor SpawnMob(ActorType type)
		{
			Actor a = null;
			int group_size = 1;
			List<Tile> list = new List<Tile>();
			List<Actor> group_list = null;
			if (group_size > 1)
			{
				group_list = new List<Actor>();
			}
			for (int i = 0; i < group_size; i++)
			{
				if (i == 0)
				{
					// Each try rolls a fresh position, so the same rejected cell can come up
					// again.
					for (int j = 0; j < 1999; j++)
					{
						int r = R.Roll(ROWS - 2);
						int c = R.Roll(COLS - 2);
						bool ok = true;
						foreach (Tile t in tile[r, c].TilesWithinDistance(1))
						{
							if (t.IsTrap())
							{
								ok = false;
								break;
							}
						}
						// After one mob is placed, cells within 2 of it hold 3 and cells 3 to 4
						// away hold 1. A new mob therefore cannot spawn within 2 of an existing
						// one. A cell 3 or 4 away from two mobs (2) is still allowed, but from
						// three mobs (3) it is not.
						if (monster_density[r, c] > 2)
						{
							ok = false;
						}
						if (ok && tile[r, c].passable && actor[r, c] == null)
						{
							a = Actor.Create(type, r, c);
							if (group_size > 1)
							{
								list.Add(tile[r, c]);
								group_list.Add(a);
								a.group = group_list;
							}
							break;
						}
					}
				}
				else
				{
					for (int j = 0; j < 1999; j++)
					{
						if (list.Count == 0)
						{
							if (group_list.Count > 0)
							{
								foreach (pos p in group_list[0].PositionsWithinDistance(4))
								{
									if (group_list[0].DistanceFrom(p) <= 2)
									{
										monster_density[p] += 3;
									}
									else
									{
										monster_density[p]++;
									}
								}
								return group_list[0];
							}
							else
							{
								if (a != null)
								{
									foreach (pos p in a.PositionsWithinDistance(4))
									{
										if (a.DistanceFrom(p) <= 2)
										{
											monster_density[p] += 3;
										}
										else
										{
											monster_density[p]++;
										}
									}
								}
								return a;
							}
						}
						else
						{
							// Later group members are put on a free non-trap tile next to a random
							// member already placed. A tile with no free neighbour is dropped from
							// the candidate list.
							Tile t = list.Random();
							List<Tile> in_range = new List<Tile>();
							foreach (Tile k in t.TilesAtDistance(1))
							{
								if (k.passable && !k.IsTrap() && k.actor() == null)
								{
									in_range.Add(k);
								}
							}
							if (in_range.Count > 0)
							{
								t = in_range.Random();
								a = Actor.Create(type, t.row, t.col);
								list.Add(t);
								group_list.Add(a);
								a.group = group_list;
								break;
							}
							else
							{
								list.Remove(t);
							}
						}
					}
				}
			}
			if (group_size > 1)
			{
				foreach (pos p in group_list[0].PositionsWithinDistance(4))
				{
					if (group_list[0].DistanceFrom(p) <= 2)
					{
						monster_density[p] += 3;
					}
					else
					{
						monster_density[p]++;
					}
				}
				return group_list[0];
			}
			else
			{
				// The density rings are added only when a mob was actually created.
				if (a != null)
				{
					foreach (pos p in a.PositionsWithinDistance(4))
					{
						if (a.DistanceFrom(p) <= 2)
						{
							monster_density[p] += 3;
						}
						else
						{
							monster_density[p]++;
						}
					}
				}
				return a;
			}
		}
		/// <summary>
		/// Hostility counts only once the keep has been visited; the overworld is never hostile.
		/// </summary>
		public bool CurrentKeepIsHostile()
		{
			if (current_keep == -1)
			{
				return false;
			}
			else if (keep_visited[current_keep] && keep_is_hostile[current_keep])
			{
				return true;
			}
			return false;
		}
		/// <summary>
		/// Builds a CellType plan for the overworld. It puts walls on the border and open interior
		/// inside. Five keeps are stamped in, each retried until it fits, then up to two small
		/// blocks each marked with a SpecialFeature4 centre. Last come two to five straight
		/// SpecialFeature5 lines. GenerateLevel later turns each marker cell type into tiles.
		/// </summary>
		public PosArray<CellType> GenerateMap()
		{
			PosArray<CellType> overmap = new PosArray<CellType>(ROWS, COLS);
			foreach (pos p in AllPositions())
			{
				if (p.IsBorder(overmap))
				{
					overmap[p] = CellType.Wall;
				}
				else
				{
					overmap[p] = CellType.RoomInterior;
				}
			}
			// A keep needs a 13 x 25 area of open interior. On success, a 13 x 21 wall block fills
			// columns +4 to +24, and a three-row gate reaches from column +0 into the block's
			// wall.
			for (int i = 0; i < 5; i++)
			{
				int starter_row = R.Between(3, ROWS - 16);
				int starter_col = R.Between(5, COLS - 28);
				bool ok = true;
				int num_rows = 13;
				int full_length_cols = 21;
				for (int r = 0; r < num_rows && ok; r++)
				{
					for (int c = 0; c < full_length_cols + 4; c++)
					{
						if (overmap[starter_row + r, starter_col + c] != CellType.RoomInterior)
						{
							ok = false;
							break;
						}
					}
				}
				if (ok)
				{
					for (int r = 0; r < num_rows; r++)
					{
						for (int c = 0; c < full_length_cols; c++)
						{
							overmap[starter_row + r, starter_col + 4 + c] = CellType.Wall;
						}
					}
					// Rows +4 and +8 become the gate's side walls. Rows +5 to +7 get
					// SpecialFeature1 at column +0, SpecialFeature2 at column +4 (replacing a
					// block wall), and SpecialFeature3 between them. Example with start (3, 5):
					// the door cells are (8..10, 5) and the block wall is pierced at (8..10, 9).
					for (int c = 0; c <= 4; c++)
					{
						overmap[starter_row + 4, starter_col + c] = CellType.Wall;
						overmap[starter_row + 8, starter_col + c] = CellType.Wall;
						for (int j = 0; j <= 2; j++)
						{
							if (c == 0)
							{
								overmap[starter_row + 5 + j, starter_col + c] = CellType.SpecialFeature1;
							}
							else if (c == 4)
							{
								overmap[starter_row + 5 + j, starter_col + c] = CellType.SpecialFeature2;
							}
							else
							{
								overmap[starter_row + 5 + j, starter_col + c] = CellType.SpecialFeature3;
							}
						}
					}
				}
				else
				{
					// A failed fit repeats the same index, so generation does not go on until all
					// five keeps are placed.
					i--;
				}
			}
			// Two tries for a 5 x 5 open area, with no retry on failure. A 3 x 3 wall core is
			// stamped inside, and its centre marks where GenerateLevel adds archers.
			for (int i = 0; i < 2; i++)
			{
				int starter_row = R.Between(3, ROWS - 6);
				int starter_col = R.Between(5, COLS - 8);
				bool ok = true;
				int num_rows = 5;
				int full_length_cols = 5;
				for (int r = 0; r < num_rows && ok; r++)
				{
					for (int c = 0; c < full_length_cols; c++)
					{
						if (overmap[starter_row + r, starter_col + c] != CellType.RoomInterior)
						{
							ok = false;
							break;
						}
					}
				}
				if (ok)
				{
					for (int r = 1; r < (num_rows - 1); r++)
					{
						for (int c = 1; c < (num_rows - 1); c++)
						{
							overmap[starter_row + r, starter_col + c] = CellType.Wall;
						}
					}
					overmap[starter_row + 2, starter_col + 2] = CellType.SpecialFeature4;
				}
			}
			// Each line runs both ways from a random open cell until it meets a non-open cell,
			// such as the border or a keep. A start cell that is not open produces no line.
			for (int i = R.Between(2, 5); i > 0; i--)
			{
				int attempt_row = R.Between(25, ROWS - 26);
				int attempt_col = R.Between(25, COLS - 26);
				if (overmap[attempt_row, attempt_col] == CellType.RoomInterior)
				{
					if (R.CoinFlip())
					{
						for (int r = attempt_row; r > 0; r--)
						{
							if (overmap[r, attempt_col] == CellType.RoomInterior)
							{
								overmap[r, attempt_col] = CellType.SpecialFeature5;
							}
							else
							{
								break;
							}
						}
						for (int r = attempt_row + 1; r < (ROWS - 1); r++)
						{
							if (overmap[r, attempt_col] == CellType.RoomInterior)
							{
								overmap[r, attempt_col] = CellType.SpecialFeature5;
							}
							else
							{
								break;
							}
						}
					}
					else
					{
						for (int c = attempt_col; c > 0; c--)
						{
							if (overmap[attempt_row, c] == CellType.RoomInterior)
							{
								overmap[attempt_row, c] = CellType.SpecialFeature5;
							}
							else
							{
								break;
							}
						}
						for (int c = attempt_col + 1; c < (COLS - 1); c++)
						{
							if (overmap[attempt_row, c] == CellType.RoomInterior)
							{
								overmap[attempt_row, c] = CellType.SpecialFeature5;
							}
							else
							{
								break;
							}
						}
					}
				}
			}
			return overmap;
		}
		/// <summary>
		/// Builds a keep courtyard. It places outer walls and 8 to 12 decorative 5 x 5 stone
		/// patches, then a walled block on the east side. After that come the outer gate on the
		/// west, the door into the keep hall, and a cobbled path joining them. Every remaining cell
		/// is floor, and all tiles are marked solid rock at the end.
		/// </summary>
		public void GenerateCourtyard()
		{
			for (int r = 0; r < ROWS; r++)
			{
				for (int c = 0; c < 6; c++)
				{
					Tile.Create(TileType.WALL, r, c);
				}
			}
			// The step ROWS - 1 makes this loop cover only the top and bottom rows.
			for (int r = 0; r < ROWS; r += (ROWS - 1))
			{
				for (int c = 6; c < COLS; c++)
				{
					Tile.Create(TileType.WALL, r, c);
				}
			}
			for (int r = 1; r < ROWS - 1; r++)
			{
				Tile.Create(TileType.WALL, r, COLS - 1);
			}
			// Patch positions are taken without replacement from 36 slots, so no two patches
			// overlap.
			int stones_to_place = R.Between(8, 12);
			List<int> spots = new List<int>();
			for (int i = 0; i < 36; i++)
			{
				spots.Add(i);
			}
			for (int i = 0; i < stones_to_place; i++)
			{
				int spot = spots.RemoveRandom();
				pos center = new pos(-1, -1);
				// Slots 0-9 lie along row 1, 10-17 along row 6, 18-25 along row 16 and 26-35 along
				// row 21, five columns apart from column 6. Example: slot 12 gives top-left (6,
				// 16).
				if (spot < 10)
				{
					center = new pos(1, 6 + 5 * spot);
				}
				else if (spot < 18)
				{
					center = new pos(6, 6 + 5 * (spot - 10));
				}
				else if (spot < 26)
				{
					center = new pos(16, 6 + 5 * (spot - 18));
				}
				else
				{
					center = new pos(21, 6 + 5 * (spot - 26));
				}
				// A patch cell whose symbol is '.' stays gray floor. Any other symbol takes the
				// feature's colour, name and passability at that cell.
				KeepFeature feat = KeepFeature.GetRandom();
				for (int r = 0; r < 5; r++)
				{
					for (int c = 0; c < 5; c++)
					{
						Tile t = Tile.Create(TileType.FLOOR, center.row + r, center.col + c);
						t.color = Color.Gray;
						int index = c + r * 5;
						char char_to_create = feat.symbols[index];
						if (char_to_create != '.')
						{
							t.symbol = char_to_create;
							t.color = feat.colors[index];
							t.passable = feat.passable;
							t.jumpable = feat.jumpable;
							t.SetName(feat.name);
						}
					}
				}
			}
			// Only cells still empty become walls here, so the patches placed above are kept.
			for (int r = 3; r < ROWS - 3; r++)
			{
				for (int c = 51; c < COLS - 3; c++)
				{
					if (tile[r, c] == null)
					{
						if ((r > 5 && r < ROWS - 6) || c > 55)
						{
							Tile.Create(TileType.WALL, r, c);
						}
					}
				}
			}
			// The outer gate spans rows 10 to 16. Column 0 keeps its wall and is drawn as a dark
			// yellow '+'; column 5 is the passable exit to the overworld (-1); the columns between
			// are open ground.
			for (int r = 10; r < 10 + 7; r++)
			{
				for (int c = 0; c < 6; c++)
				{
					Tile t = tile[r, c];
					if (c == 0)
					{
						t.symbol = '+';
						t.color = Color.DarkYellow;
					}
					else if (c == 5)
					{
						t.symbol = '+';
						t.color = Color.DarkYellow;
						t.exit_to_keep = -1;
						t.exit_to_keep_level = 0;
						t.opaque = false;
						t.passable = true;
					}
					else
					{
						t.symbol = ',';
						t.color = Color.DarkGray;
						t.opaque = false;
						t.passable = true;
					}
				}
			}
			// Rows 12 to 14 from column 51 form a red carpet. Column 51 exits to level 1 of this
			// keep, and column 56 is a white '+' made passable.
			for (int r = 10 + 2; r < 10 + 2 + 3; r++)
			{
				for (int c = 51; c < 51 + 6; c++)
				{
					Tile t = tile[r, c];
					if (c == 51 + 5)
					{
						t.symbol = '+';
						t.color = Color.White;
						t.passable = true;
					}
					else
					{
						t.symbol = '=';
						t.color = Color.Red;
						t.passable = true;
						t.opaque = false;
						if (c == 51)
						{
							t.exit_to_keep = current_keep;
							t.exit_to_keep_level = 1;
						}
					}
				}
			}
			// The path tiles are created anew over whatever held those cells. Most are dark gray
			// cobblestone; one roll in 18 gives a random variant.
			for (int r = 10 + 2; r < 10 + 2 + 3; r++)
			{
				for (int c = 6; c < 51; c++)
				{
					Tile t = Tile.Create(TileType.FLOOR, r, c);
					t.color = Color.Gray;
					if (!R.OneIn(18))
					{
						t.color = Color.DarkGray;
						t.symbol = '%';
						t.SetName("cobblestone path");
					}
					else
					{
						switch (R.Roll(4))
						{
							case 1:
								t.symbol = '%';
								t.color = Color.Gray;
								break;
							case 2:
								t.symbol = ',';
								t.color = Color.DarkGray;
								break;
							case 3:
								t.symbol = ',';
								t.color = Color.DarkCyan;
								break;
							case 4:
								t.symbol = '%';
								t.color = Color.DarkYellow;
								break;
						}
					}
				}
			}
			for (int r = 0; r < ROWS; r++)
			{
				for (int c = 0; c < COLS; c++)
				{
					if (tile[r, c] == null)
					{
						Tile.Create(TileType.FLOOR, r, c);
						tile[r, c].color = Color.Gray;
					}
					tile[r, c].solid_rock = true;
				}
			}
		}
		/// <summary>
		/// Layout of the west section of the keep hall: 11 rows of 16 characters, in one of three
		/// variants. GenerateKeep reads the same symbols from every plan: space and '#' for walls,
		/// '.' floor, '=' carpet, '+' door, 'G' soldier, 'L' lord.
		/// </summary>
		private List<string> GetKeep1()
		{
			int variant = R.Roll(3);
			switch (variant)
			{
				case 1:
					{
						List<string> list = new List<string>();
						list.Add("                ");
						list.Add("      ##########");
						list.Add("      #.........");
						list.Add("      #.###G###.");
						list.Add(" ######.# #.# #.");
						list.Add(" #......# #.# #.");
						list.Add(" #...#.####.###.");
						list.Add(" #...#.##.....#.");
						list.Add("######G##.###.#.");
						list.Add("=====+..........");
						list.Add("=====+==========");
						return list;
					}
				case 2:
					{
						List<string> list = new List<string>();
						list.Add("                ");
						list.Add("      ##########");
						list.Add("      #.......#.");
						list.Add("      #.......#.");
						list.Add(" #########.####.");
						list.Add(" #............#.");
						list.Add(" #............#.");
						list.Add(" #............#.");
						list.Add("######GG#######.");
						list.Add("=====+..........");
						list.Add("=====+==========");
						return list;
					}
				default:
					{
						List<string> list = new List<string>();
						list.Add("                ");
						list.Add("          ######");
						list.Add("          #.....");
						list.Add("          #.####");
						list.Add(" ######## #.#  #");
						list.Add(" #......# #.#  #");
						list.Add(" #......###.## #");
						list.Add(" #......##...# #");
						list.Add("######G.##.G.###");
						list.Add("=====+..........");
						list.Add("=====+==========");
						return list;
					}
			}
		}
		/// <summary>
		/// Middle section of the keep hall: 11 rows of 10 characters, in one of three variants.
		/// </summary>
		private List<string> GetKeep2()
		{
			int variant = R.Roll(3);
			switch (variant)
			{
				case 1:
					{
						List<string> list = new List<string>();
						list.Add("          ");
						list.Add("##########");
						list.Add("..........");
						list.Add(".###..###.");
						list.Add(".#......#.");
						list.Add(".#..==..#.");
						list.Add(".#..==..#.");
						list.Add(".#......#.");
						list.Add(".###..###.");
						list.Add("..........");
						list.Add("==========");
						return list;
					}
				case 2:
					{
						List<string> list = new List<string>();
						list.Add("          ");
						list.Add("##########");
						list.Add("..........");
						list.Add(".########.");
						list.Add(".#......#.");
						list.Add("....==....");
						list.Add("....==....");
						list.Add(".#......#.");
						list.Add(".########.");
						list.Add("..........");
						list.Add("==========");
						return list;
					}
				default:
					{
						List<string> list = new List<string>();
						list.Add("          ");
						list.Add("#######  #");
						list.Add("......####");
						list.Add("......####");
						list.Add(".###..####");
						list.Add(".###..####");
						list.Add(".###..####");
						list.Add(".###..####");
						list.Add(".###G.####");
						list.Add("..........");
						list.Add("==========");
						return list;
					}
			}
		}
		/// <summary>
		/// East section of the keep hall: 11 rows of 16 characters, in one of three variants, each
		/// with a lord at 'L' in the bottom row.
		/// </summary>
		private List<string> GetKeep3()
		{
			int variant = R.Roll(3);
			switch (variant)
			{
				case 1:
					{
						List<string> list = new List<string>();
						list.Add("################");
						list.Add("################");
						list.Add("..............##");
						list.Add("..............##");
						list.Add(".###...###...###");
						list.Add(".###...###...###");
						list.Add(".###...###....##");
						list.Add(".###..........##");
						list.Add("..............##");
						list.Add(".............G##");
						list.Add("==============L#");
						return list;
					}
				case 2:
					{
						List<string> list = new List<string>();
						list.Add("################");
						list.Add("################");
						list.Add(".........#######");
						list.Add(".###......######");
						list.Add(".###.......#####");
						list.Add("......====..####");
						list.Add("......====...###");
						list.Add(".###..====....##");
						list.Add(".###..====....##");
						list.Add(".............G##");
						list.Add("==============L#");
						return list;
					}
				default:
					{
						List<string> list = new List<string>();
						list.Add("################");
						list.Add("################");
						list.Add("..............##");
						list.Add("..............##");
						list.Add("#...#...#...#.##");
						list.Add("..............##");
						list.Add("..............##");
						list.Add("..............##");
						list.Add("#...#...#...#.##");
						list.Add(".............G##");
						list.Add("==============L#");
						return list;
					}
			}
		}
		/// <summary>
		/// Places the three plans side by side at columns 0, 16 and 26. Each plan row is written at
		/// row r and mirrored at row ROWS - 1 - r, so the hall's top and bottom halves match. A
		/// mirror write that returns null is skipped for each open symbol.
		/// </summary>
		public void GenerateKeep(bool flipped)
		{
			List<string>[] plans = new List<string>[] { GetKeep1(), GetKeep2(), GetKeep3() };
			// The start columns must add up with the plan widths (16, 10, 16); changing a plan's
			// width means changing these arrays.
			int[] start_cols = new int[] { 0, 16, 26 };
			int[] cols_per_floor = new int[] { 16, 10, 16 };
			for (int level = 0; level < 3; level++)
			{
				for (int row = 0; row < 11; row++)
				{
					for (int plan_col = 0; plan_col < cols_per_floor[level]; plan_col++)
					{
						int col = plan_col + start_cols[level];
						char symb = plans[level][row][plan_col];
						switch (symb)
						{
							case ' ':
								{
									Tile.Create(TileType.WALL, row, col);
									Tile.Create(TileType.WALL, (ROWS - 1) - row, col);
								}
								break;
							case '#':
								{
									Tile.Create(TileType.WALL, row, col);
									Tile.Create(TileType.WALL, (ROWS - 1) - row, col);
								}
								break;
							case '.':
								{
									Tile w1 = Tile.Create(TileType.FLOOR, row, col);
									Tile w2 = Tile.Create(TileType.FLOOR, (ROWS - 1) - row, col);
									w1.color = Color.Gray;
									if (w2 != null)
									{
										w2.color = Color.Gray;
									}
								}
								break;
							case '=':
								{
									Tile w1 = Tile.Create(TileType.FLOOR, row, col);
									Tile w2 = Tile.Create(TileType.FLOOR, (ROWS - 1) - row, col);
									w1.color = Color.Red;
									w1.symbol = '=';
									w1.SetName("carpet");
									// Carpet in column 0 is turned into an opaque, impassable
									// edge.
									if (col == 0)
									{
										w1.opaque = true;
										w1.passable = false;
									}
									if (w2 != null)
									{
										w2.color = Color.Red;
										w2.symbol = '=';
										w2.SetName("carpet");
										if (col == 0)
										{
											w2.opaque = true;
											w2.passable = false;
										}
									}
								}
								break;
							case '+':
								{
									Tile w1 = Tile.Create(TileType.FLOOR, row, col);
									Tile w2 = Tile.Create(TileType.FLOOR, (ROWS - 1) - row, col);
									w1.color = Color.White;
									w1.symbol = '+';
									w1.SetName("door");
									// Doors lead back to level 0 of the current keep, which is the
									// courtyard.
									w1.exit_to_keep = current_keep;
									w1.exit_to_keep_level = 0;
									if (w2 != null)
									{
										w2.color = Color.White;
										w2.symbol = '+';
										w2.SetName("door");
										w2.exit_to_keep = current_keep;
										w2.exit_to_keep_level = 0;
									}
								}
								break;
							case 'G':
								{
									Tile w1 = Tile.Create(TileType.FLOOR, row, col);
									Tile w2 = Tile.Create(TileType.FLOOR, (ROWS - 1) - row, col);
									w1.color = Color.Gray;
									Actor.Create(ActorType.SOLDIER, w1.row, w1.col);
									if (w2 != null)
									{
										w2.color = Color.Gray;
										Actor.Create(ActorType.SOLDIER, w2.row, w2.col);
									}
								}
								break;
							case 'L':
								{
									Tile w1 = Tile.Create(TileType.FLOOR, row, col);
									Tile w2 = Tile.Create(TileType.FLOOR, (ROWS - 1) - row, col);
									w1.color = Color.Gray;
									Actor.Create(ActorType.LORD, w1.row, w1.col);
									if (w2 != null)
									{
										w2.color = Color.Gray;
										Actor.Create(ActorType.LORD, w2.row, w2.col);
									}
								}
								break;
						}
					}
				}
			}
		}
		/// <summary>
		/// Builds a fresh level without a saved file.
		/// </summary>
		public void GenerateLevel()
		{
			GenerateLevel("");
		}
		/// <summary>
		/// Rebuilds the level. It first clears actors, tiles, density, the queue, remembered glyphs
		/// and fire state. Terrain comes from a saved file when it exists, or else from the
		/// generator for the current location. Mobs are then spawned, the player is placed, tiles
		/// beside open ground lose solid_rock, and location-specific guards are added. Terrain has
		/// to exist before spawning, because the spawn and placement code read tile flags.
		/// </summary>
		public void GenerateLevel(string filename)
		{
			for (int r = 0; r < ROWS; r++)
			{
				for (int c = 0; c < COLS; c++)
				{
					// Actors other than the player have their items, target and group links
					// cleared before the grid cell is emptied.
					if (actor[r, c] != null)
					{
						if (actor[r, c] != player)
						{
							actor[r, c].inv.Clear();
							actor[r, c].target = null;
							if (actor[r, c].group != null)
							{
								actor[r, c].group.Clear();
								actor[r, c].group = null;
							}
						}
						actor[r, c] = null;
					}
					if (tile[r, c] != null)
					{
						tile[r, c].inv = null;
					}
					tile[r, c] = null;
				}
			}
			// The density grid is new for each level, so earlier spawns do not affect this one.
			monster_density = new PosArray<int>(ROWS, COLS);
			Q.ResetForNewLevel();
			last_seen = new colorchar[ROWS, COLS];
			Fire.fire_event = null;
			Fire.burning_objects.Clear();
			// A burning player is put back into the emptied burning list so that the fire carries
			// over to the new level.
			if (player.IsBurning())
			{
				Fire.AddBurningObject(player);
			}
			Actor.tiebreakers = new List<Actor>() { player };
			Actor.interrupted_path = new pos(-1, -1);
			List<pos> vine_spot_markers = new List<pos>();
			if (filename == "" || !File.Exists(filename))
			{
				if (current_keep != -1 && current_keep_level == 0)
				{
					GenerateCourtyard();
				}
				else if (current_keep_level == 1)
				{
					// Level 1 always builds a keep hall, and every hall tile starts as solid rock.
					GenerateKeep(false);
					foreach (Tile t in AllTiles())
					{
						t.solid_rock = true;
					}
				}
				else
				{
					PosArray<CellType> overmap = GenerateMap();
					GenerateFloorTypes(overmap);
					// Columns are the outer loop. Keep gates are therefore met in left-to-right
					// order, which fixes which keep number each gate gets.
					for (int c = 0; c < COLS; c++)
					{
						for (int r = 0; r < ROWS; r++)
						{
							CellType ct = overmap[r, c];
							switch (ct)
							{
								case CellType.Pillar:
								case CellType.Wall:
									{
										Tile.Create(TileType.WALL, r, c);
										// Border walls are drawn as dark green '&' and named
										// trees.
										if (new pos(r, c).IsBorder(tile))
										{
											tile[r, c].SetName("tree");
											tile[r, c].color = Color.DarkGreen;
											tile[r, c].symbol = '&';
										}
										break;
									}
								case CellType.Door:
									{
										// One door in 120 becomes a stone slab with a timed event,
										// or a hidden door.
										if (R.OneIn(120))
										{
											if (R.CoinFlip())
											{
												Tile.Create(TileType.STONE_SLAB, r, c);
												Q.Add(new Event(tile[r, c], new List<Tile>() { tile[r, c] }, 100, EventType.STONE_SLAB));
											}
											else
											{
												Tile.Create(TileType.HIDDEN_DOOR, r, c);
											}
										}
										else
										{
											Tile.Create(TileType.DOOR_C, r, c);
										}
										break;
									}
								case CellType.Stairs:
									{
										Tile.Create(TileType.STAIRS, r, c);
										if (current_keep == -1)
										{
											tile[r, c].exit_to_keep = 0;
											tile[r, c].exit_to_keep_level = 0;
										}
										else
										{
											tile[r, c].exit_to_keep = -1;
										}
										break;
									}
								case CellType.SpecialFeature1:
									{
										Tile.Create(TileType.FLOOR, r, c);
										tile[r, c].opaque = false;
										tile[r, c].passable = true;
										tile[r, c].jumpable = true;
										tile[r, c].symbol = '+';
										tile[r, c].color = Color.DarkYellow;
										// The three cells of one gate share a keep number:
										// next_keep 0, 1 and 2 give keep 0, and 3, 4 and 5 give
										// keep 1.
										tile[r, c].exit_to_keep = next_keep / 3;
										next_keep++;
										tile[r, c].exit_to_keep_level = 0;
										// Each gate cell overwrites the entry, so the last of its
										// three rows wins. For a gate at rows 8 to 10 in column 5
										// the entrance becomes (9, 4), one column left of the
										// middle gate row.
										keep_entrance[tile[r, c].exit_to_keep] = new pos(r - 1, c - 1);
										break;
									}
								case CellType.SpecialFeature2:
									{
										// The inner gate cell is wall typed but passable and
										// opaque. The solid_rock pass later treats it as open
										// ground because it is not a white '+'.
										Tile.Create(TileType.WALL, r, c);
										tile[r, c].opaque = true;
										tile[r, c].passable = true;
										tile[r, c].jumpable = true;
										tile[r, c].symbol = '+';
										tile[r, c].color = Color.DarkYellow;
										break;
									}
								case CellType.SpecialFeature3:
									{
										Tile.Create(TileType.FLOOR, r, c);
										tile[r, c].opaque = false;
										tile[r, c].passable = true;
										tile[r, c].jumpable = true;
										tile[r, c].symbol = ',';
										tile[r, c].color = Color.DarkGray;
										break;
									}
								case CellType.SpecialFeature4:
									{
										Tile.Create(TileType.WALL, r, c);
										tile[r, c].color = Color.Blue;
										// These blue wall cells mark where archers are spawned;
										// the file-loading branch finds them again by type and
										// colour.
										vine_spot_markers.Add(new pos(r, c));
										break;
									}
								case CellType.SpecialFeature5:
									{
										Tile.Create(TileType.WAX_WALL, r, c);
										tile[r, c].jumpable = true;
										break;
									}
								case CellType.Statue:
									{
										Tile.Create(TileType.STATUE, r, c);
										break;
									}
								case CellType.Rubble:
									{
										Tile.Create(TileType.RUBBLE, r, c);
										break;
									}
								case CellType.FirePit:
									{
										Tile.Create(TileType.FIREPIT, r, c);
										break;
									}
								case CellType.Pool:
									{
										Tile.Create(TileType.POOL_OF_RESTORATION, r, c);
										break;
									}
								case CellType.BlastFungus:
									{
										Tile.Create(TileType.BLAST_FUNGUS, r, c);
										break;
									}
								case CellType.CrackedWall:
									{
										Tile.Create(TileType.CRACKED_WALL, r, c);
										break;
									}
								case CellType.Chest:
									{
										Tile.Create(TileType.CHEST, r, c);
										break;
									}
								case CellType.Trap:
									{
										// A trap made here is dressed as a white '.' floor so it
										// cannot be told apart from floor.
										Tile.Create(Tile.RandomTrap(), r, c);
										if (tile[r, c].IsTrap())
										{
											tile[r, c].name = "floor";
											tile[r, c].the_name = "the floor";
											tile[r, c].a_name = "a floor";
											tile[r, c].symbol = '.';
											tile[r, c].color = Color.White;
										}
										break;
									}
								case CellType.Geyser:
									{
										Tile.Create(TileType.FIRE_GEYSER, r, c);
										// Eruption length is a share of roll set by percent, and
										// the wait is the rest, at least 5 turns. Example: roll
										// 20, percent 3 gives erupt 6, variance 13, wait 14, so et
										// = (13 + R.Roll(13)) * 100. Roll 10, percent 8 gives
										// erupt 8 and wait 2, raised to 5, with variance 17 - 3 =
										// 14.
										int roll = R.Roll(21) + 8;
										int percent = R.Roll(10) - 1;
										int erupt_duration = (roll * percent) / 10;
										int variance = (erupt_duration * 2) + 1;
										int wait_duration = roll - erupt_duration;
										if (wait_duration < 5)
										{
											int subtract = 5 - wait_duration;
											variance -= subtract;
											wait_duration = 5;
										}
										int et = ((wait_duration - 1) + R.Roll(variance)) * 100;
										// The geyser event holds roll and percent packed as roll *
										// 10 + percent (roll 20, percent 3 gives 203), and runs
										// two turns after the first eruption.
										Q.Add(new Event(tile[r, c], et + 200, EventType.FIRE_GEYSER, (roll * 10) + percent));
										Q.Add(new Event(tile[r, c], et, EventType.FIRE_GEYSER_ERUPTION, 2));
										break;
									}
								case CellType.FogVent:
									{
										Tile.Create(TileType.FOG_VENT, r, c);
										Q.Add(new Event(tile[r, c], 1 * 100, EventType.FOG_VENT));
										break;
									}
								case CellType.PoisonVent:
									{
										Tile.Create(TileType.POISON_GAS_VENT, r, c);
										Q.Add(new Event(tile[r, c], 1 * 100, EventType.POISON_GAS_VENT));
										break;
									}
								case CellType.Tombstone:
									{
										Tile t = Tile.Create(TileType.TOMBSTONE, r, c);
										if (R.OneIn(8))
										{
											Q.Add(new Event(null, new List<Tile>() { t }, 1 * 100, EventType.TOMBSTONE_GHOST));
										}
										break;
									}
								case CellType.HiddenDoor:
									{
										Tile.Create(TileType.HIDDEN_DOOR, r, c);
										break;
									}
								case CellType.ShallowWater:
								case CellType.DeepWater:
									{
										Tile.Create(TileType.WATER, r, c);
										break;
									}
								case CellType.Barrel:
									{
										Tile.Create(TileType.BARREL, r, c);
										break;
									}
								case CellType.Brush:
									{
										Tile.Create(TileType.BRUSH, r, c);
										break;
									}
								case CellType.GlowingFungus:
									{
										Tile.Create(TileType.GLOWING_FUNGUS, r, c);
										break;
									}
								case CellType.GraveDirt:
									{
										Tile.Create(TileType.GRAVE_DIRT, r, c);
										break;
									}
								case CellType.Gravel:
									{
										Tile.Create(TileType.GRAVEL, r, c);
										break;
									}
								case CellType.Ice:
									{
										Tile.Create(TileType.ICE, r, c);
										break;
									}
								case CellType.Oil:
									{
										Tile.Create(TileType.FLOOR, r, c);
										tile[r, c].AddFeature(FeatureType.OIL);
										break;
									}
								case CellType.PoisonBulb:
									{
										Tile.Create(TileType.POISON_BULB, r, c);
										break;
									}
								case CellType.Poppies:
									{
										Tile.Create(TileType.POPPY_FIELD, r, c);
										break;
									}
								case CellType.Slime:
									{
										Tile.Create(TileType.FLOOR, r, c);
										tile[r, c].AddFeature(FeatureType.SLIME);
										break;
									}
								case CellType.Torch:
									{
										Tile.Create(TileType.STANDING_TORCH, r, c);
										break;
									}
								case CellType.Vine:
									{
										Tile.Create(TileType.VINE, r, c);
										break;
									}
								case CellType.Webs:
									{
										Tile.Create(TileType.FLOOR, r, c);
										tile[r, c].AddFeature(FeatureType.WEB);
										break;
									}
								default:
									{
										Tile.Create(TileType.FLOOR, r, c);
										if (current_keep != -1 && R.OneIn(20))
										{
											tile[r, c].color = Color.DarkRed;
										}
										break;
									}
							}
							tile[r, c].solid_rock = true;
						}
					}
				}
			}
			else
			{
				// Loaded levels carry no CellType plan. The vine markers are found again as blue
				// wall tiles.
				LoadTiles(filename);
				for (int r = 0; r < ROWS; r++)
				{
					for (int c = 0; c < COLS; c++)
					{
						if (tile[r, c].type == TileType.WALL && tile[r, c].color == Color.Blue)
						{
							vine_spot_markers.Add(new pos(r, c));
						}
					}
				}
			}
			player.ResetForNewLevel();
			foreach (Tile t in AllTiles())
			{
				if (t.light_radius > 0)
				{
					t.UpdateRadius(0, t.light_radius);
				}
			}
			R.Between(0, 2);
			// The base count is R.Between(2, 4) + 8. The overworld adds 15 and a keep hall takes
			// away 4.
			int mobs_to_gen = R.Between(2, 4) + 8;
			if (current_keep == -1)
			{
				mobs_to_gen += 15;
			}
			if (current_keep_level == 1)
			{
				mobs_to_gen -= 4;
			}
			for (int i = mobs_to_gen; i > 0; i--)
			{
				SpawnMob(MobType());
			}
			// Each marker gets two to four brigand archers on random cells one step around it.
			// When Actor.Create returns null the counter goes back up, so the loop keeps trying
			// with no limit.
			foreach (pos p in vine_spot_markers)
			{
				for (int i = R.Between(2, 4); i > 0; i--)
				{
					List<pos> list = U.PositionsAtDistance(p, 1, true);
					pos newpos = list.Random();
					Actor archer = Actor.Create(ActorType.BRIGAND_ARCHER, newpos.row, newpos.col);
					if (archer == null)
					{
						i++;
					}
				}
			}
			// Distance from wall tiles. The player starts on a random passable empty cell at least
			// 3 from any wall when one exists. Otherwise it starts on a random passable empty cell
			// with no trap next to it, tried without limit.
			PosArray<int> walldist = U.GetDijkstraMap(tile, x => !x.BoundsCheck(tile),
				x => x.BoundsCheck(tile) && tile[x].type == TileType.WALL);
			// Candidates are passable, empty and at least 3 from a wall on the wall-distance map.
			List<Tile> far_from_walls = new List<Tile>();
			for (int r = 0; r < ROWS; r++)
			{
				for (int c = 0; c < COLS; c++)
				{
					if (walldist[r, c] >= 3 && tile[r, c].passable && actor[r, c] == null)
					{
						far_from_walls.Add(tile[r, c]);
					}
				}
			}
			if (far_from_walls.Count > 0)
			{
				Tile t = far_from_walls.Random();
				int light = player.light_radius;
				int burning = player.attrs[AttrType.BURNING];
				int shining = player.attrs[AttrType.SHINING];
				// Light radius, burning and shining are zeroed for the Move and restored after it.
				// The light is then applied once at the new spot through UpdateRadius(0,
				// LightRadius()).
				player.light_radius = 0;
				player.attrs[AttrType.BURNING] = 0;
				player.attrs[AttrType.SHINING] = 0;
				player.Move(t.row, t.col);
				player.light_radius = light;
				player.attrs[AttrType.BURNING] = burning;
				player.attrs[AttrType.SHINING] = shining;
				player.UpdateRadius(0, player.LightRadius());
			}
			else
			{
				// This fallback retries random cells with no limit until one is passable, empty
				// and has no trap within distance 1.
				bool ok = false;
				while (!ok)
				{
					int row = R.Roll(ROWS - 2);
					int col = R.Roll(COLS - 2);
					bool allgood = true;
					foreach (Tile t in tile[row, col].TilesWithinDistance(1))
					{
						if (t.IsTrap())
						{
							allgood = false;
						}
					}
					if (allgood && tile[row, col].passable && actor[row, col] == null)
					{
						int light = player.light_radius;
						int burning = player.attrs[AttrType.BURNING];
						int shining = player.attrs[AttrType.SHINING];
						player.light_radius = 0;
						player.attrs[AttrType.BURNING] = 0;
						player.attrs[AttrType.SHINING] = 0;
						player.Move(row, col);
						player.light_radius = light;
						player.attrs[AttrType.BURNING] = burning;
						player.attrs[AttrType.SHINING] = shining;
						player.UpdateRadius(0, player.LightRadius());
						ok = true;
					}
				}
			}
			// The player is written into the actor grid explicitly after the move.
			actor[player.row, player.col] = player;
			foreach (Tile t in AllTiles())
			{
				// Any non-wall tile, or a passable wall that is not a white '+', clears solid_rock
				// on its neighbours. Every other wall loses jumpable. Walls left without
				// solid_rock are the ones ReachableTilesByDistance and the archer placement treat
				// as edge walls.
				if (t.type != TileType.WALL || (t.passable && (t.symbol != '+' || t.color != Color.White)))
				{
					foreach (Tile neigh in t.TilesAtDistance(1))
					{
						neigh.solid_rock = false;
					}
				}
				else
				{
					t.jumpable = false;
				}
				// Walls beside glowing fungus take the special colour that VisibleColorChar checks
				// for.
				if (t.type == TileType.GLOWING_FUNGUS)
				{
					foreach (Tile neigh in t.TilesAtDistance(1))
					{
						if (neigh.type == TileType.WALL)
						{
							neigh.color = Color.RandomGlowingFungus;
						}
					}
				}
			}
			if (current_keep == -1)
			{
				for (int i = 0; i < 5; i++)
				{
					pos entrance = keep_entrance[i];
					// Up to five archers per keep stand on edge walls within 11 of a point 14
					// columns right of the entrance, which lies inside the keep's wall block. They
					// are hostile only for a visited hostile keep.
					List<Tile> pts = tile[entrance.row, entrance.col + 14].TilesWithinDistance(11).Where(x => x.type == TileType.WALL && !x.solid_rock);
					for (int j = 0; j < 5; j++)
					{
						if (pts.Count > 0)
						{
							Tile t = pts.RemoveRandom();
							Actor a = Actor.Create(ActorType.ARCHER, t.row, t.col);
							if (a != null && keep_is_hostile[i] && keep_visited[i])
							{
								a.attrs[AttrType.HOSTILE] = 1;
							}
						}
					}
					// A visited hostile keep gets up to three hostile pike soldiers on free floor
					// within 5 of its entrance, unless the player has just come out of it.
					if (keep_is_hostile[i] && keep_visited[i] && previous_keep != i)
					{
						List<Tile> close = tile[entrance].TilesWithinDistance(5).Where(x => x.type == TileType.FLOOR && x.actor() == null);
						for (int j = 0; j < 3; j++)
						{
							if (close.Count > 0)
							{
								Tile t = close.RemoveRandom();
								Actor a = Actor.Create(ActorType.PIKE_SOLDIER, t.row, t.col);
								if (a != null)
								{
									a.attrs[AttrType.HOSTILE] = 1;
								}
							}
						}
					}
				}
				// Centres the 27 x 96 view on the player.
				screen_offset = new pos(player.row - 13, player.col - 48);
			}
			else if (current_keep_level == 0)
			{
				// Courtyard guards stand at fixed spots by the hall door and the east corners,
				// followed by peasants and a few knights.
				Actor.Create(ActorType.SOLDIER, 11, 50);
				Actor.Create(ActorType.SOLDIER, 15, 50);
				Actor.Create(ActorType.SOLDIER, 2, COLS - 3);
				Actor.Create(ActorType.SOLDIER, ROWS - 3, COLS - 3);
				for (int i = R.Between(20, 30); i > 0; i--)
				{
					SpawnMob(ActorType.PEASANT);
				}
				for (int i = R.Between(0, 2); i > 0; i--)
				{
					SpawnMob(ActorType.KNIGHT);
				}
			}
		}

		/// <summary>
		/// Adds floor patches to the overworld plan. At least one floor type is chosen, then four
		/// to seven patches are grown from random room floor cells by randomised steps in the four
		/// directions. Only cells that are room types and floor can start a patch.
		/// </summary>
		public void GenerateFloorTypes(PosArray<CellType> map)
		{
			List<FloorType> floor_types = new List<FloorType>();
			// Entries line up with the FloorType order (Brush, Water, Gravel, GlowingFungus, Ice,
			// PoppyField, GraveDirt). Each type is chosen with chance 1 in its value, and a 0
			// means that type is never picked.
			int[] chances = new int[] { 2, 2, 7, 0, 0, 30, 0 };
			foreach (FloorType f in Enum.GetValues(typeof(FloorType)))
			{
				floor_types.Add(f);
			}
			List<FloorType> chosen_features = new List<FloorType>();
			// The draw is repeated until at least one type comes up.
			while (chosen_features.Count < 1)
			{
				chosen_features.Clear();
				for (int i = 0; i < 7; i++)
				{
					if (chances[i] > 0 && R.OneIn(chances[i]))
					{
						chosen_features.Add(floor_types[i]);
					}
				}
			}
			for (int g = R.Between(4, 7); g > 0; g--)
			{
				FloorType ft = chosen_features.Random();
				// Up to 50 random cells are tried for each patch; if none is a room floor, that
				// patch is skipped.
				for (int z = 0; z < 50; z++)
				{
					int i = R.Roll(ROWS - 2);
					int j = R.Roll(COLS - 2);
					if (map[i, j].IsRoomType() && map[i, j].IsFloor())
					{
						CellType ct = CellType.Wall; //never used
						int expand_distance = 0;
						switch (ft)
						{
							case FloorType.GlowingFungus:
								ct = CellType.GlowingFungus;
								expand_distance = R.Between(2, 6);
								break;
							case FloorType.Gravel:
								ct = CellType.Gravel;
								expand_distance = R.Between(3, 4);
								break;
							case FloorType.Brush:
								ct = CellType.Brush;
								expand_distance = R.Between(4, 7);
								break;
							case FloorType.Water:
								ct = CellType.ShallowWater;
								expand_distance = R.Between(4, 6);
								break;
							case FloorType.PoppyField:
								ct = CellType.Poppies;
								expand_distance = R.Between(4, 5);
								break;
							case FloorType.Ice:
								ct = CellType.Ice;
								expand_distance = R.Between(4, 6);
								break;
							case FloorType.GraveDirt:
								ct = CellType.GraveDirt;
								expand_distance = R.Between(3, 5);
								break;
						}
						map[i, j] = ct;
						// In step r, every patch cell within distance r of the start may spread to
						// each of its four neighbours on a coin flip. Changes are collected first
						// and applied afterward, so cells added in one step cannot spread again
						// within that step.
						for (int r = 1; r <= expand_distance; r++)
						{
							List<pos> to_change = new List<pos>();
							foreach (pos p in new pos(i, j).PositionsWithinDistance(r))
							{
								if (p.BoundsCheck(map) && map[p] == ct)
								{
									foreach (int dir in U.FourDirections)
									{
										pos n = p.PosInDir(dir);
										if (R.CoinFlip())
										{
											if (map[n].IsFloor())
											{
												// Water, ice and grave dirt do not spread onto floor
												// that touches a corridor.
												if (ct.Is(CellType.ShallowWater, CellType.Ice, CellType.GraveDirt))
												{
													bool ok2 = true;
													foreach (pos n2 in n.CardinalAdjacentPositions())
													{
														if (map[n2].IsCorridorType())
														{
															ok2 = false;
															break;
														}
													}
													if (ok2)
													{
														to_change.AddUnique(n);
													}
												}
												else
												{
													to_change.AddUnique(n);
												}
											}
											else if (ct.Is(CellType.ShallowWater, CellType.Gravel, CellType.GraveDirt))
											{
												// Water, gravel and grave dirt can also take over a
												// non-edge wall cell, but only when the three cells
												// behind it in that direction are all walls, so a
												// wall never gets thinner than that.
												if (n.BoundsCheck(tile, false) && map[n].IsWall())
												{
													bool ok2 = true;
													for (int q = -1; q <= 1; q++)
													{
														if (!map[n.PosInDir(dir.RotateDir(true, q))].IsWall())
														{
															ok2 = false;
															break;
														}
													}
													if (ok2)
													{
														to_change.AddUnique(n);
													}
												}
											}
										}
									}
								}
							}
							foreach (pos p in to_change)
							{
								map[p] = ct;
							}
						}
						// A grave dirt patch gets a tombstone at its start unless one is already
						// adjacent.
						if (ct == CellType.GraveDirt)
						{
							if (!new pos(i, j).PositionsAtDistance(1).Any(x => map[x] == CellType.Tombstone))
							{
								map[i, j] = CellType.Tombstone;
							}
						}
						break;
					}
				}
			}
		}

		/// <summary>
		/// Adds hazards and decorations to a CellType plan. At least three feature types are drawn,
		/// up to five are kept, and five weighted picks from them fill the queue to place. Each
		/// queued feature then runs its own placement rule.
		/// </summary>
		public void GenerateFeatures(PosArray<CellType> map)
		{
			List<DungeonFeature> possible_features = new List<DungeonFeature>();
			foreach (DungeonFeature f in Enum.GetValues(typeof(DungeonFeature)))
			{
				possible_features.Add(f);
			}
			// Entries line up with the DungeonFeature order. Only the last six can be drawn: OIL 1
			// in 15, FIRE_PIT and TORCH 1 in 3, VINES, RUBBLE and CRACKED_WALL 1 in 4. The draw
			// repeats until at least three are chosen, so at least three of those six are used.
			int[] chances = new int[] { 0, 0, 0, 0, 0, 0, 0, 0, 15, 3, 3, 4, 4, 4 };
			int[] negate_chance = new int[] { 95, 20, 10, 60, 30, 25, 70, 50, 60, 35, 15, 10, 10, 20 };
			List<DungeonFeature> chosen_features = new List<DungeonFeature>();
			while (chosen_features.Count < 3)
			{
				chosen_features.Clear();
				for (int i = 0; i < 14; i++)
				{
					if (chances[i] > 0 && R.OneIn(chances[i]))
					{
						chosen_features.Add(possible_features[i]);
					}
				}
			}
			List<DungeonFeature> present_features = new List<DungeonFeature>();
			for (int f = 0; f < 5 && chosen_features.Count > 0; f++)
			{
				present_features.Add(chosen_features.RemoveRandom());
			}
			List<DungeonFeature> to_place = new List<DungeonFeature>();
			// Each of five picks queues a random present feature. With its negate_chance percent
			// it also drops out of later picks. A feature that survives can therefore be queued
			// more than once; one that drops is still queued that one time.
			for (int rare = 5; rare > 0 && present_features.Count > 0; rare--)
			{
				DungeonFeature check_negate = present_features.Random();
				if (R.PercentChance(negate_chance[(int)check_negate]))
				{
					present_features.Remove(check_negate);
				}
				to_place.Add(check_negate);
			}
			List<pos> cracked_walls = null;
			// Candidates are walls that have a pair of floor cells on opposite sides, found before
			// any other feature changes the plan.
			if (to_place.Contains(DungeonFeature.CRACKED_WALL))
			{
				cracked_walls = map.AllPositions().Where(x => map[x].IsWall() && x.HasOppositePairWhere(true, y => y.BoundsCheck(map) && map[y].IsFloor()));
			}
			while (to_place.Count > 0)
			{
				DungeonFeature df = to_place.RemoveRandom();
				switch (df)
				{
					case DungeonFeature.BARREL:
					case DungeonFeature.TORCH:
						{ // single placement - barrel, torch
							// Up to 50 tries for one room floor cell, which becomes a barrel or
							// torch.
							for (int i = 0; i < 50; i++)
							{
								int row = R.Roll(ROWS - 2);
								int col = R.Roll(COLS - 2);
								if (map[row, col].IsRoomType() && map[row, col].IsFloor())
								{
									if (df == DungeonFeature.BARREL)
									{
										map[row, col] = CellType.Barrel;
									}
									if (df == DungeonFeature.TORCH)
									{
										map[row, col] = CellType.Torch;
									}
									break;
								}
							}
							break;
						}
					case DungeonFeature.WEBS:
					case DungeonFeature.RUBBLE:
						{ // placed and expand 2 - debris, webs
							for (int i = 0; i < 50; i++)
							{
								int row = R.Roll(ROWS - 2);
								int col = R.Roll(COLS - 2);
								if (map[row, col].IsRoomType())
								{
									CellType ct = CellType.Webs;
									int expand_distance = 2;
									switch (df)
									{
										case DungeonFeature.WEBS:
											ct = CellType.Webs;
											expand_distance = 3;
											break;
										case DungeonFeature.RUBBLE:
											ct = CellType.Rubble;
											expand_distance = 2;
											break;
									}
									map[row, col] = ct;
									// Same spreading rule as GenerateFloorTypes, without the wall
									// and corridor checks: webs grow for three steps and rubble
									// for two. Any room type cell can be the start.
									for (int r = 1; r <= expand_distance; r++)
									{
										List<pos> to_change = new List<pos>();
										foreach (pos p in new pos(row, col).PositionsWithinDistance(r))
										{
											if (p.BoundsCheck(map) && map[p] == ct)
											{
												foreach (pos n in p.CardinalAdjacentPositions())
												{
													if (map[n].IsFloor() && R.CoinFlip())
													{
														to_change.AddUnique(n);
													}
												}
											}
										}
										foreach (pos p in to_change)
										{
											map[p] = ct;
										}
									}
									break;
								}
							}
							break;
						}
					case DungeonFeature.SLIME:
					case DungeonFeature.OIL:
						{ // single placement expand 3 - slime, oil
							for (int i = 0; i < 50; i++)
							{
								int row = R.Roll(ROWS - 2);
								int col = R.Roll(COLS - 2);
								if (map[row, col].IsFloor())
								{
									CellType ct = CellType.Wall;
									int expand_distance = 2;
									switch (df)
									{
										case DungeonFeature.SLIME:
											ct = CellType.Slime;
											expand_distance = 3;
											break;
										case DungeonFeature.OIL:
											ct = CellType.Oil;
											expand_distance = 3;
											break;
									}
									map[row, col] = ct;
									for (int r = 1; r <= expand_distance; r++)
									{
										List<pos> to_change = new List<pos>();
										foreach (pos p in new pos(row, col).PositionsWithinDistance(r))
										{
											if (map[p] == ct)
											{
												foreach (pos n in p.CardinalAdjacentPositions())
												{
													if (map[n].IsFloor() && R.CoinFlip())
													{
														to_change.AddUnique(n);
													}
												}
											}
										}
										foreach (pos p in to_change)
										{
											map[p] = ct;
										}
									}
									break;
								}
							}
							break;
						}
					case DungeonFeature.FIRE_GEYSER:
						{ // single placement - fire geyser
							for (int i = 0; i < 50; i++)
							{
								// The +1 offset keeps the geyser away from the grid edge, so all 8
								// neighbours can be checked. The geyser is placed only where every
								// neighbour is floor.
								int row = R.Roll(ROWS - 4) + 1;
								int col = R.Roll(COLS - 4) + 1;
								if (map[row, col].IsFloor())
								{
									bool ok = true;
									foreach (pos p in new pos(row, col).PositionsAtDistance(1))
									{
										if (!map[p].IsFloor())
										{
											ok = false;
											break;
										}
									}
									if (ok)
									{
										map[row, col] = CellType.Geyser;
										break;
									}
								}
							}
							break;
						}
					case DungeonFeature.VINES:
						{ // single placement expand - poison bulb, vine
							// Up to 500 tries for a room cell beside a wall. The flood fill then
							// allows connected room cells that touch a wall, skipping each one
							// with a 1 in 6 chance.
							for (int i = 0; i < 500; i++)
							{
								int row = R.Roll(ROWS - 2);
								int col = R.Roll(COLS - 2);
								pos p = new pos(row, col);
								if (map[p].IsRoomType() && p.HasAdjacentWhere(x => map[x.row, x.col].IsWall()))
								{
									PosArray<bool> allowed_cells = map.GetFloodFillArray(p, false, x => map[x].IsRoomType() && x.HasAdjacentWhere(y => map[y].IsWall()) && !R.OneIn(6));
									// The vine grows from a second random cell, not from the cell
									// that passed the test above.
									row = R.Roll(ROWS - 2);
									col = R.Roll(COLS - 2);
									pos start = new pos(row, col);
									PosArray<bool> new_vine = new PosArray<bool>(ROWS, COLS);
									int max_dist_from_start = Math.Max(ROWS, COLS);
									// Rings around the start are walked outward. An allowed cell
									// joins the vine only while fewer than 3 of its neighbours
									// already belong to it, which keeps the vine thin.
									for (int r = 0; r < max_dist_from_start; r++)
									{
										List<pos> ppts = start.PositionsAtDistance(r, false);
										if (ppts.Count > 0)
										{
											foreach (pos pp in ppts)
											{
												if (pp.BoundsCheck(new_vine, false) && allowed_cells[pp] && pp.PositionsAtDistance(1).Where(x => new_vine[x]).Count < 3)
												{
													new_vine[pp] = true;
												}
											}
										}
										else
										{
											break;
										}
									}
									// Each vine cell may sprout onto an adjacent floor in each
									// direction with a 1 in 6 chance. The sprouts are added only
									// after the scan, so they do not sprout in turn.
									List<pos> extras = new List<pos>();
									for (int r = 1; r < ROWS - 1; r++)
									{
										for (int c = 1; c < COLS - 1; c++)
										{
											if (new_vine[r, c])
											{
												pos v = new pos(r, c);
												foreach (int dir in U.FourDirections)
												{
													if (R.OneIn(6))
													{
														if (map[v.PosInDir(dir)].IsFloor())
														{
															extras.AddUnique(v.PosInDir(dir));
														}
													}
												}
											}
										}
									}
									foreach (pos p1 in extras)
									{
										new_vine[p1] = true;
									}
									// One vine cell in 20 becomes a poison bulb and the rest
									// become vines.
									for (int r = 1; r < ROWS - 1; r++)
									{
										for (int c = 1; c < COLS - 1; c++)
										{
											if (new_vine[r, c])
											{
												if (R.OneIn(20))
												{
													map[r, c] = CellType.PoisonBulb;
												}
												else
												{
													map[r, c] = CellType.Vine;
												}
											}
										}
									}
									break;
								}
							}
							break;
						}
					case DungeonFeature.BLAST_FUNGUS:
					case DungeonFeature.POISON_VENT:
					case DungeonFeature.FOG_VENT:
						{ // single placement - blast fungus, poison vent, fog vent
							for (int i = 0; i < 50; i++)
							{
								int row = R.Roll(ROWS - 2);
								int col = R.Roll(COLS - 2);
								if (map[row, col].IsFloor())
								{
									if (df == DungeonFeature.BLAST_FUNGUS)
									{
										map[row, col] = CellType.BlastFungus;
									}
									if (df == DungeonFeature.FOG_VENT)
									{
										map[row, col] = CellType.FogVent;
									}
									if (df == DungeonFeature.POISON_VENT)
									{
										map[row, col] = CellType.PoisonVent;
									}
									break;
								}
							}
							break;
						}
					case DungeonFeature.CRACKED_WALL:
						{ // multiplacement special - cracked walls
							// Two to four cracked walls are taken without replacement from the
							// candidates, stopping early if the list runs out.
							for (int i = R.Between(2, 4); i > 0; i--)
							{
								if (cracked_walls.Count > 0)
								{
									map[cracked_walls.RemoveRandom()] = CellType.CrackedWall;
								}
							}
							break;
						}
				}
			}
		}
	}
}
