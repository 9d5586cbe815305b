/*
 * Defines every kind of map cell once as a prototype in the static constructor, and makes real
 * cells by copying a type's prototype into M.tile at a given place. The rest answers questions
 * about a cell: its type, whether it is a door, trap or shrine, whether light reaches it, which
 * actor stands on it and how its first ground feature looks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities;

namespace Knight
{
	/// <summary>
	/// One map cell. Tile.Create copies the prototype of its TileType and stores the copy into
	/// M.tile.
	/// </summary>
	public class Tile : PhysicalObject
	{
		public TileType type;
		public bool passable;
		public bool jumpable;
		public bool opaque;
		public bool seen = false;
		public bool solid_rock = false;
		public bool revealed_by_light = false;
		/// <summary>
		/// A count, not a brightness: UpdateRadius adds one for each light whose radius covers this
		/// tile and takes it back when that light leaves, so the tile is lit while the count is
		/// above zero.
		/// </summary>
		public int light_value = 0;
		public int direction_exited = 0;
		public int exit_to_keep = -1;
		/// <summary>
		/// -1 means no exit; when the player steps onto a tile holding any other value, InputHuman
		/// calls TakeExit.
		/// </summary>
		public int exit_to_keep_level = -1;
		public Item inv = null;
		public List<FeatureType> features = new List<FeatureType>();
		private static Dictionary<TileType, Tile> proto = new Dictionary<TileType, Tile>();
		/// <summary>
		/// Both arrays are indexed by the FeatureType value of a tile's first feature, so their
		/// order must follow that enum.
		/// </summary>
		private static char[] feature_symbols = new char[] { ',', ',', ';', '*' };
		private static Color[] feature_colors = new Color[] { Color.DarkYellow, Color.Green, Color.White, Color.DarkGreen };

		static Tile()
		{
			Define(TileType.NOTHING, "nothing", ' ', Color.Black, false, false);
			Define(TileType.WALL, "wall", '#', Color.Gray, false, true);
			Define(TileType.FLOOR, "floor", '.', Color.White, true, false);
			Define(TileType.DOOR_C, "closed door", '+', Color.DarkYellow, false, true);
			Define(TileType.DOOR_O, "open door", '-', Color.DarkYellow, true, false);
			// Matches WALL in name, symbol, colour, passability and opacity, so only its type
			// tells it from a wall.
			Define(TileType.HIDDEN_DOOR, "wall", '#', Color.Gray, false, true);
			Define(TileType.STAIRS, "stairway", '>', Color.White, true, false);
			Define(TileType.STONE_SLAB, "stone slab", '#', Color.White, false, true);
			Define(TileType.WAX_WALL, "wax wall", '#', Color.DarkYellow, false, false);
			Define(TileType.STATUE, "statue", '&', Color.Gray, false, false);
			Define(TileType.RUBBLE, "rubble", ':', Color.Gray, true, false);
			// The last argument is a light radius: 1 here and 3 for the standing torch; Define
			// only stores it.
			Define(TileType.FIREPIT, "fire pit", '0', Color.Red, false, false, 1);
			Define(TileType.POOL_OF_RESTORATION, "pool of restoration", '0', Color.Cyan, true, false);
			Define(TileType.BLAST_FUNGUS, "blast fungus", '"', Color.Red, true, false);
			Define(TileType.CRACKED_WALL, "cracked wall", '#', Color.DarkRed, false, true);
			Define(TileType.CHEST, "treasure chest", '=', Color.DarkYellow, true, false);
			Define(TileType.FIRE_GEYSER, "fire geyser", '~', Color.Red, true, false);
			Define(TileType.FOG_VENT, "fog vent", '=', Color.Gray, true, false);
			Define(TileType.POISON_GAS_VENT, "gas vent", '=', Color.DarkGreen, true, false);
			Define(TileType.TOMBSTONE, "tombstone", '+', Color.Gray, false, false);
			Define(TileType.WATER, "shallow water", '~', Color.Blue, true, false);
			Define(TileType.BARREL, "barrel of oil", '0', Color.DarkYellow, false, false);
			Define(TileType.BRUSH, "brush", '"', Color.DarkYellow, true, false);
			Define(TileType.GLOWING_FUNGUS, "glowing fungus", ',', Color.RandomGlowingFungus, true, false);
			Define(TileType.GRAVE_DIRT, "grave dirt", ';', Color.DarkYellow, true, false);
			Define(TileType.GRAVEL, "gravel", ',', Color.DarkGray, true, false);
			Define(TileType.ICE, "ice", '~', Color.Cyan, true, false);
			Define(TileType.POISON_BULB, "poison bulb", '%', Color.Green, false, false);
			Define(TileType.POPPY_FIELD, "poppy field", '"', Color.Red, true, false);
			Define(TileType.STANDING_TORCH, "torch", '|', Color.Yellow, false, false, 3);
			Define(TileType.VINE, "vine", ';', Color.DarkGreen, true, false);
			Define(TileType.SHRINE, "shrine", '_', Color.Magenta, true, false);
			Define(TileType.RUINED_SHRINE, "ruined shrine", '_', Color.DarkGray, true, false);
			Define(TileType.FIRE_TRAP, "fire trap", '^', Color.Red, true, false);
			Define(TileType.ALARM_TRAP, "alarm trap", '^', Color.White, true, false);
			Define(TileType.TELEPORT_TRAP, "teleport trap", '^', Color.Magenta, true, false);
		}

		/// <summary>
		/// Passable ground is jumpable.
		/// </summary>
		private static void Define(TileType type, string name, char symbol, Color color, bool passable, bool opaque, int light_radius = 0)
		{
			Tile t = new Tile();
			t.type = type;
			t.SetName(name);
			t.symbol = symbol;
			t.color = color;
			t.passable = passable;
			t.jumpable = passable;
			t.opaque = opaque;
			t.light_radius = light_radius;
			proto[type] = t;
		}

		public static Tile Create(TileType type, int r, int c)
		{
			// MemberwiseClone is shallow, so the copy would share the prototype's feature list; a
			// new list keeps AddFeature on one tile from reaching the prototype and every later
			// tile of that type.
			Tile t = (Tile)proto[type].MemberwiseClone();
			t.features = new List<FeatureType>();
			t.row = r;
			t.col = c;
			M.tile[r, c] = t;
			return t;
		}

		public static TileType RandomTrap()
		{
			return new List<TileType>() { TileType.FIRE_TRAP, TileType.ALARM_TRAP, TileType.TELEPORT_TRAP }.Random();
		}

		public bool Is(params TileType[] types)
		{
			return types.Contains(type);
		}

		public bool Is(FeatureType feature)
		{
			return features.Contains(feature);
		}

		public bool IsDoorType(bool include_hidden)
		{
			// With include_hidden false, hidden doors are left out, as they pass for walls.
			return Is(TileType.DOOR_C, TileType.DOOR_O) || (include_hidden && Is(TileType.HIDDEN_DOOR));
		}

		public bool IsTrap()
		{
			return Is(TileType.FIRE_TRAP, TileType.ALARM_TRAP, TileType.TELEPORT_TRAP);
		}

		/// <summary>
		/// A trap that no longer passes for the plain floor it is disguised as.
		/// </summary>
		public bool IsKnownTrap()
		{
			// A trap made by Create keeps its prototype name, such as "fire trap", and so counts
			// as known; it reads as unknown only while its name is "floor".
			return IsTrap() && name != "floor";
		}

		public bool IsShrine()
		{
			return type == TileType.SHRINE;
		}

		public bool IsLit()
		{
			return light_value > 0;
		}

		public Actor actor()
		{
			return M.actor[row, col];
		}

		public void AddFeature(FeatureType feature)
		{
			features.Add(feature);
		}

		public char FeatureSymbol()
		{
			// Reads only the first feature, so the tile must have at least one; an empty list
			// throws.
			return feature_symbols[(int)features[0]];
		}

		public Color FeatureColor()
		{
			return feature_colors[(int)features[0]];
		}

		/// <summary>
		/// The neighbours that are not opaque and lie closer to (r, c) than this tile does.
		/// </summary>
		public List<Tile> NonOpaqueNeighborsBetween(int r, int c)
		{
			pos target = new pos(r, c);
			// For a tile at (5, 5) and target (5, 8), distance 3, the neighbours (4, 6), (5, 6)
			// and (6, 6) lie at 2 and qualify unless opaque, while (5, 4) at 4 does not.
			return TilesAtDistance(1).Where(x => !x.opaque && x.DistanceFrom(target) < DistanceFrom(target));
		}
	}
}
