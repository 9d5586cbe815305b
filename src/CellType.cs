using System;
using System.Linq;
using SchismDungeonGenerator;

namespace SchismDungeonGenerator
{
	/// <summary>
	/// The kinds of cell in a level plan. SpecialFeature1-5 are the outdoor map's gates, gate
	/// walls, gate paths, vine squares and wax walls.
	/// </summary>
	public enum CellType { Wall, Pillar, RoomInterior, Corridor, Door, HiddenDoor, Stairs, Statue, Rubble, FirePit, Pool, BlastFungus, CrackedWall, Chest, Trap, Geyser, FogVent, PoisonVent, Tombstone, ShallowWater, DeepWater, Barrel, Brush, GlowingFungus, GraveDirt, Gravel, Ice, Oil, PoisonBulb, Poppies, Slime, Torch, Vine, Webs, SpecialFeature1, SpecialFeature2, SpecialFeature3, SpecialFeature4, SpecialFeature5 };
}

namespace SchismExtensionMethods
{
	public static class CellTypeExtensions
	{
		public static bool Is(this CellType type, params CellType[] types)
		{
			return types.Contains(type);
		}

		public static bool IsWall(this CellType type)
		{
			return type.Is(CellType.Wall, CellType.Pillar);
		}

		/// <summary>
		/// Open ground: room floor, corridor and the floor kinds that GenerateFloorTypes grows.
		/// </summary>
		public static bool IsFloor(this CellType type)
		{
			return type.Is(CellType.RoomInterior, CellType.Corridor, CellType.ShallowWater, CellType.Brush, CellType.GlowingFungus, CellType.GraveDirt, CellType.Gravel, CellType.Ice, CellType.Poppies);
		}

		public static bool IsRoomType(this CellType type)
		{
			return type.IsFloor() && !type.IsCorridorType();
		}

		public static bool IsCorridorType(this CellType type)
		{
			return type == CellType.Corridor;
		}
	}
}
