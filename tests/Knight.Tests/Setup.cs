using System;
using System.IO;
using Xunit;
using Knight;
using Utilities;

// The game keeps its state in statics, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Knight.Tests
{
	public static class Setup
	{
		/// <summary>
		/// Starts a new game in a folder of its own, so the saves of one test never reach another.
		/// Keys are the characters of keys, read through standard input.
		/// </summary>
		public static Game NewGame(string keys = "", params string[] args)
		{
			string folder = Path.Combine(Path.GetTempPath(), "knight-tests", Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			Directory.SetCurrentDirectory(folder);
			Console.SetIn(new StringReader(keys));
			Screen.GLMode = false;
			return Game.NewGame(args);
		}

		/// <summary>
		/// A new game whose outdoor map is then replaced by open ground walled at the border, rows by
		/// cols, with the player alone at (r, c).
		/// </summary>
		public static Game Field(int r, int c, string keys = "", int rows = 200, int cols = 200)
		{
			Game g = NewGame(keys);
			Global.UpdateAllRowsAndCols(rows, cols);
			PhysicalObject.M.InitLevel();
			g.Q.ResetForNewLevel();
			g.player.Move(r, c);
			return g;
		}

		/// <summary>
		/// The three message rows as the GL window last had them; Screen.GLMode must be on while they
		/// are written.
		/// </summary>
		public static string ShownMessages()
		{
			string shown = "";
			for (int r = 0; r < 3; r++)
			{
				for (int c = 0; c < 96; c++)
				{
					shown += Game.gl.buffer[r, c].c;
				}
			}
			return shown;
		}
	}
}
