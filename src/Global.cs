using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utilities;

namespace Knight
{
	public static class Global
	{
		public static int ROWS = 200;
		public static int COLS = 200;
		public static bool GAME_OVER = false;
		public static bool QUITTING = false;
		public static bool SAVING = false;
		public static HashSet<OptionType> options = new HashSet<OptionType>();

		public static bool Option(OptionType option)
		{
			return options.Contains(option);
		}

		/// <summary>
		/// Sets the level size everywhere it is kept and gives the map empty grids of that size.
		/// </summary>
		public static void UpdateAllRowsAndCols(int rows, int cols)
		{
			ROWS = rows;
			COLS = cols;
			Map.ROWS = rows;
			Map.COLS = cols;
			if (PhysicalObject.M != null)
			{
				PhysicalObject.M.tile = new PosArray<Tile>(rows, cols);
				PhysicalObject.M.actor = new PosArray<Actor>(rows, cols);
			}
		}
	}

	public class Game
	{
		public Actor player;
		public Queue Q;
		public Buffer B;
		public static GLWindow gl = new GLWindow();

		public static void Main(string[] args)
		{
			Game game = NewGame(args);
			Screen.Blank();
			while (!Global.GAME_OVER && !Global.QUITTING)
			{
				game.Q.Pop();
			}
			Screen.ResetColors();
			Screen.CursorVisible = true;
			if (!Console.IsOutputRedirected)
			{
				Console.SetCursorPosition(0, 30);
				Console.WriteLine();
			}
		}

		/// <summary>
		/// Everything before the game loop. Arguments that name an OptionType turn that option on.
		/// Saves left by an earlier game are removed, since a level is saved only when no save
		/// exists.
		/// </summary>
		public static Game NewGame(string[] args)
		{
			foreach (string file in Directory.GetFiles(".", "keep*.sav").Append("overworld.sav"))
			{
				File.Delete(file);
			}
			Global.options = new HashSet<OptionType>();
			foreach (string arg in args)
			{
				if (Enum.TryParse(arg, out OptionType option) && Enum.IsDefined(option))
				{
					Global.options.Add(option);
				}
			}
			Global.GAME_OVER = false;
			Global.QUITTING = false;
			Global.UpdateAllRowsAndCols(200, 200);
			Game g = new Game();
			g.Q = new Queue();
			g.B = new Buffer();
			PhysicalObject.Q = g.Q;
			PhysicalObject.B = g.B;
			g.player = new Actor(ActorType.PLAYER);
			Actor.player = g.player;
			PhysicalObject.M = new Map(g);
			for (int i = 0; i < 5; i++)
			{
				PhysicalObject.M.keep_entrance.Add(new pos(-1, -1));
				PhysicalObject.M.keep_visited.Add(false);
				// Some lords refuse the king.
				PhysicalObject.M.keep_is_hostile.Add(R.CoinFlip());
			}
			Map.next_keep = 0;
			PhysicalObject.M.GenerateLevel();
			g.player.Q0();
			return g;
		}
	}
}
