using System;
using System.IO;
using System.Linq;
using Xunit;
using Knight;
using Utilities;

namespace Knight.Tests
{
	public class StartTests
	{
		[Fact]
		public void NewGameMakesFiveKeepsAndPlacesThePlayerAwayFromWalls()
		{
			Game g = Setup.NewGame();
			Map m = PhysicalObject.M;
			Assert.Equal(200, Global.ROWS);
			for (int i = 0; i < 5; i++)
			{
				pos e = m.keep_entrance[i];
				Assert.True(m.tile[e.row, e.col + 1].exit_to_keep == i);
			}
			Assert.Same(g.player, m.actor[g.player.row, g.player.col]);
			Assert.DoesNotContain(g.player.TilesWithinDistance(2), t => t.type == TileType.WALL);
			Assert.Contains(g.Q.list, e => e.target == g.player);
			// Saves left by a game before are removed by the next one, which makes a new map.
			File.WriteAllText("keep21.sav", "");
			m.SaveTiles("overworld.sav");
			Game.NewGame(new string[0]);
			Assert.False(File.Exists("keep21.sav") || File.Exists("overworld.sav"));
			Assert.NotSame(m, PhysicalObject.M);
			// A level whose only cells far from walls are statues puts the player on open ground.
			g = Setup.Field(1, 1, "", 7, 40);
			m = PhysicalObject.M;
			for (int c = 3; c < 37; c++)
			{
				Tile.Create(TileType.STATUE, 3, c);
			}
			m.SaveTiles("statues.sav");
			m.current_keep = 0;
			m.current_keep_level = 1;
			m.GenerateLevel("statues.sav");
			Assert.True(m.tile[g.player.row, g.player.col].passable);
		}
	}
}
