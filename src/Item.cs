using System;
using System.Collections.Generic;
using Utilities;

namespace Knight
{
	public class Item : PhysicalObject
	{
		public ConsumableType type;
		public bool revealed_by_light = false;

		public static ConsumableType RandomItem()
		{
			return (ConsumableType)(R.Roll(Enum.GetValues(typeof(ConsumableType)).Length) - 1);
		}

		/// <summary>
		/// Makes a potion of the given kind and lays it on tile (r, c).
		/// </summary>
		public static Item Create(ConsumableType type, int r, int c)
		{
			Item i = new Item();
			i.type = type;
			i.SetName("potion of " + type.ToString().ToLower());
			i.symbol = '!';
			i.color = new Color[] { Color.Red, Color.Cyan, Color.Magenta }[(int)type];
			i.row = r;
			i.col = c;
			M.tile[r, c].inv = i;
			return i;
		}
	}

	public class Weapon
	{
		public WeaponType type;

		public Weapon(WeaponType type)
		{
			this.type = type;
		}
	}

	public class Armor
	{
		public ArmorType type;

		public Armor(ArmorType type)
		{
			this.type = type;
		}

		/// <summary>
		/// Leather 1, chainmail 2, full plate 3.
		/// </summary>
		public int Protection()
		{
			return (int)type + 1;
		}

		/// <summary>
		/// Leather 0, chainmail 1, full plate 2.
		/// </summary>
		public int StealthPenalty()
		{
			return (int)type;
		}
	}
}
