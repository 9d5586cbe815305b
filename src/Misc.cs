/*
 * Holds small pieces of shared state: the list of burning objects with a slot for a fire event,
 * tutorial tips that are shown once each, mouse-look state, and a fixed set of 5×5 courtyard
 * decorations of which GetRandom hands out one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utilities;

namespace Knight
{
	public static class Fire
	{
		public static List<PhysicalObject> burning_objects = new List<PhysicalObject>();
		public static Event fire_event = null;

		public static void AddBurningObject(PhysicalObject o)
		{
			burning_objects.AddUnique(o);
		}
	}

	public static class Help
	{
		/// <summary>
		/// Indexed by the TutorialTopic value, so the order of the tips must follow that enum.
		/// </summary>
		private static string[] tips = new string[] { "Tip: frozen in ice, you are held fast until it breaks. " };
		private static List<TutorialTopic> shown = new List<TutorialTopic>();

		/// <summary>
		/// Shows a topic's tip the first time only.
		/// </summary>
		public static void TutorialTip(TutorialTopic topic)
		{
			// The shown list makes each topic's tip appear once per run; the text then waits in
			// the message buffer for its next PrintAll.
			if (!shown.Contains(topic))
			{
				shown.Add(topic);
				PhysicalObject.B.Add(tips[(int)topic]);
			}
		}
	}

	public static class MouseUI
	{
		public static PhysicalObject[,] mouselook_objects;
		public static bool IgnoreMouseMovement = false;
	}

	/// <summary>
	/// A 5×5 courtyard decoration; a '.' in symbols leaves plain floor.
	/// </summary>
	public class KeepFeature
	{
		public string name;
		public string symbols;
		public Color[] colors;
		public bool passable;
		public bool jumpable;
		/// <summary>
		/// Each symbols string lays out the 5×5 grid row by row: the fountain's reads ....., .~~~.,
		/// .~~~., .~~~., ....., a 3×3 pool ringed by floor.
		/// </summary>
		private static List<KeepFeature> features = new List<KeepFeature>()
		{
			new KeepFeature("garden", "......\"\"\"..\"\"\"..\"\"\"......", Color.Green, true, true),
			new KeepFeature("fountain", "......~~~..~~~..~~~......", Color.Cyan, false, true),
			new KeepFeature("fence", "......###..#.#..###......", Color.DarkYellow, false, true),
			new KeepFeature("well", "...........O.............", Color.Gray, false, false),
		};

		public KeepFeature(string name, string symbols, Color color, bool passable, bool jumpable)
		{
			this.name = name;
			this.symbols = symbols;
			colors = Enumerable.Repeat(color, 25).ToArray();
			this.passable = passable;
			this.jumpable = jumpable;
		}

		public static KeepFeature GetRandom()
		{
			return features.Random();
		}
	}
}
