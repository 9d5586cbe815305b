using System;
using System.Collections.Generic;
using System.Linq;

namespace Knight
{
	/// <summary>
	/// The message log, shown in screen rows 0-2.
	/// </summary>
	public class Buffer
	{
		private string pending = "";
		private List<string> shown = new List<string>();
		private int unread = 0;
		private int keys_seen = 0;

		/// <summary>
		/// Keeps text when it names no objects or the player sees one of them.
		/// </summary>
		public void Add(string text, params PhysicalObject[] objs)
		{
			if (objs.Length == 0 || objs.Any(o => Actor.player.CanSee(o)))
			{
				pending += text;
			}
		}

		/// <summary>
		/// Shows the pending text below what is shown. Before a line that the player has not yet had
		/// a key press to read would scroll away, "[more]" waits for a key.
		/// </summary>
		public void PrintAll()
		{
			if (pending.Length == 0)
			{
				return;
			}
			if (Screen.keys_read != keys_seen)
			{
				unread = 0;
			}
			foreach (string line in Wrap(pending))
			{
				if (shown.Count == 3)
				{
					if (unread == 3)
					{
						Show(" [more]");
						Screen.ReadKey();
						unread = 0;
					}
					shown.RemoveAt(0);
				}
				shown.Add(line);
				unread = Math.Min(unread + 1, 3);
			}
			keys_seen = Screen.keys_read;
			pending = "";
			Show("");
		}

		private void Show(string suffix)
		{
			for (int i = 0; i < 3; i++)
			{
				string s = i < shown.Count ? shown[i] : "";
				if (i == shown.Count - 1)
				{
					s += suffix;
				}
				Screen.WriteString(i, 0, new cstr { s = s.PadRight(96), color = Color.Gray });
			}
		}

		/// <summary>
		/// Lines of at most 89 characters, which leaves room for " [more]" in the 96 columns.
		/// </summary>
		private static List<string> Wrap(string text)
		{
			List<string> lines = new List<string>();
			string line = "";
			foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
			{
				if (line.Length > 0 && line.Length + 1 + word.Length > 89)
				{
					lines.Add(line);
					line = "";
				}
				line += (line.Length > 0 ? " " : "") + word;
			}
			if (line.Length > 0)
			{
				lines.Add(line);
			}
			return lines;
		}
	}
}
