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
		/// </summary>
		public static Game NewGame(params string[] args)
		{
			string folder = Path.Combine(Path.GetTempPath(), "knight-tests", Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			Directory.SetCurrentDirectory(folder);
			Console.SetIn(new StringReader(""));
			return Game.NewGame(args);
		}
	}
}
