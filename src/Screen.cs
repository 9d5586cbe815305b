using System;
using Utilities;

namespace Knight
{
	/// <summary>
	/// The console colours in ConsoleColor's order, so a cast converts them, and
	/// RandomGlowingFungus, which ResolveColor turns into a real colour.
	/// </summary>
	public enum Color { Black, DarkBlue, DarkGreen, DarkCyan, DarkRed, DarkMagenta, DarkYellow, Gray, DarkGray, Blue, Green, Cyan, Red, Magenta, Yellow, White, RandomGlowingFungus };

	public struct colorchar
	{
		public char c;
		public Color color;
		public Color bgcolor;
	}

	public struct cstr
	{
		public string s;
		public Color color;
		public Color bgcolor;
	}

	/// <summary>
	/// A 31×96 screen: rows 0-2 messages, 3-29 the map, 30 the status line. It remembers what it
	/// shows, and writes to the console only where there is a terminal, and then only what changed.
	/// </summary>
	public static class Screen
	{
		private static colorchar[,] memory = new colorchar[31, 96];
		private static bool terminal = !Console.IsOutputRedirected;
		public static bool GLMode = false;
		public static bool NoGLUpdate = false;
		public static int keys_read = 0;

		public static bool CursorVisible
		{
			set
			{
				if (terminal)
				{
					Console.CursorVisible = value;
				}
			}
		}

		public static colorchar BlankChar()
		{
			return new colorchar { c = ' ', color = Color.Black, bgcolor = Color.Black };
		}

		public static void Blank()
		{
			if (terminal)
			{
				Console.Clear();
			}
			for (int r = 0; r < 31; r++)
			{
				for (int c = 0; c < 96; c++)
				{
					memory[r, c] = BlankChar();
				}
			}
		}

		public static colorchar MapChar(int r, int c)
		{
			return memory[r + 3, c];
		}

		public static void WriteMapChar(int r, int c, colorchar ch)
		{
			WriteChar(r + 3, c, ch);
		}

		/// <summary>
		/// Writes s at map cell (r, c); whatever falls outside the 27×96 view is left out.
		/// </summary>
		public static void WriteMapString(int r, int c, cstr s)
		{
			if (r >= 0 && r < 27)
			{
				WriteString(r + 3, c, s);
			}
		}

		public static void WriteString(int r, int c, cstr s)
		{
			for (int i = 0; i < s.s.Length; i++)
			{
				if (c + i >= 0 && c + i < 96)
				{
					WriteChar(r, c + i, new colorchar { c = s.s[i], color = s.color, bgcolor = s.bgcolor });
				}
			}
		}

		private static void WriteChar(int r, int c, colorchar ch)
		{
			colorchar old = memory[r, c];
			memory[r, c] = ch;
			if (GLMode && !NoGLUpdate)
			{
				UpdateGLBuffer(r, c, r, c);
			}
			if (terminal && (old.c != ch.c || old.color != ch.color || old.bgcolor != ch.bgcolor))
			{
				Console.SetCursorPosition(c, r);
				Console.ForegroundColor = (ConsoleColor)ResolveColor(ch.color);
				Console.BackgroundColor = (ConsoleColor)ResolveColor(ch.bgcolor);
				// A remembered cell with nothing in memory holds '\0', which a terminal would not
				// draw over the old character.
				Console.Write(ch.c == '\0' ? ' ' : ch.c);
			}
		}

		/// <summary>
		/// Pushes screen rows r1-r2, columns c1-c2 to the GL window.
		/// </summary>
		public static void UpdateGLBuffer(int r1, int c1, int r2, int c2)
		{
			for (int r = r1; r <= r2; r++)
			{
				for (int c = c1; c <= c2; c++)
				{
					Game.gl.UpdateBuffer(r, c, memory[r, c]);
				}
			}
		}

		public static void ResetColors()
		{
			if (terminal)
			{
				Console.ResetColor();
			}
		}

		public static Color ResolveColor(Color c)
		{
			if (c == Color.RandomGlowingFungus)
			{
				return R.CoinFlip() ? Color.Cyan : Color.DarkCyan;
			}
			return c;
		}

		/// <summary>
		/// The one place keys are read. When standard input is not a terminal, keys are characters
		/// read from it, and its end reads as Q, so a game fed from a file or a test always ends.
		/// </summary>
		public static ConsoleKeyInfo ReadKey()
		{
			keys_read++;
			if (!Console.IsInputRedirected)
			{
				return Console.ReadKey(true);
			}
			int ch = Console.In.Read();
			return new ConsoleKeyInfo(ch == -1 ? 'Q' : (char)ch, 0, false, false, false);
		}
	}
}
