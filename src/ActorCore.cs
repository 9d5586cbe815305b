using System;
using System.Collections.Generic;
using System.Linq;
using Utilities;

namespace Knight
{
	/// <summary>
	/// The rest of Actor: per-type data, placement, sight, messages, combat and the turns of the
	/// player and the creatures.
	/// </summary>
	public partial class Actor : PhysicalObject
	{
		public ActorType type;
		public Dict<AttrType, int> attrs = new Dict<AttrType, int>();
		public Dict<SkillType, int> skills = new Dict<SkillType, int>();
		public Dict<FeatType, bool> feats = new Dict<FeatType, bool>();
		public int speed = 100;
		public int curhp;
		public int maxhp;
		public int exhaustion = 0;
		public List<Item> inv = new List<Item>();
		public Armor EquippedArmor;
		public List<Weapon> weapons = new List<Weapon>();
		public Actor target = null;
		public List<Actor> group = null;
		public pos ride_vector = new pos(0, 0);
		public pos jump_destination = new pos(-1, -1);
		public bool midair = false;
		public int time_of_last_action = 0;
		public int player_visibility_duration = 0;
		public static Actor player;
		public static List<Actor> tiebreakers = new List<Actor>();
		public static pos interrupted_path = new pos(-1, -1);

		public Actor(ActorType type)
		{
			this.type = type;
			switch (type)
			{
				case ActorType.PLAYER: Define("you", '@', Color.White, 10, ArmorType.FULL_PLATE); break;
				case ActorType.PEASANT: Define("peasant", 'p', Color.DarkYellow, 1, ArmorType.LEATHER); break;
				case ActorType.SERVANT: Define("servant", 's', Color.Gray, 1, ArmorType.LEATHER); break;
				case ActorType.BRIGAND: Define("brigand", 'b', Color.DarkRed, 2, ArmorType.LEATHER); break;
				case ActorType.BRIGAND_ARCHER: Define("brigand archer", 'a', Color.DarkRed, 1, ArmorType.LEATHER, true); break;
				case ActorType.MOUNTED_BRIGAND: Define("mounted brigand", 'B', Color.Red, 3, ArmorType.CHAINMAIL); break;
				case ActorType.KNIGHT: Define("knight", 'K', Color.Cyan, 3, ArmorType.FULL_PLATE); break;
				case ActorType.SOLDIER: Define("soldier", 'G', Color.Gray, 2, ArmorType.CHAINMAIL); break;
				case ActorType.PIKE_SOLDIER: Define("pike soldier", 'P', Color.Yellow, 2, ArmorType.CHAINMAIL); break;
				case ActorType.ARCHER: Define("archer", 'A', Color.Green, 1, ArmorType.LEATHER, true); break;
				case ActorType.LORD: Define("lord", 'L', Color.Magenta, 3, ArmorType.FULL_PLATE); break;
			}
		}

		private void Define(string name, char symbol, Color color, int hp, ArmorType armor, bool bow = false)
		{
			this.name = name;
			the_name = type == ActorType.PLAYER ? name : "the " + name;
			a_name = type == ActorType.PLAYER ? name : "a " + name;
			this.symbol = symbol;
			this.color = color;
			curhp = maxhp = hp;
			EquippedArmor = new Armor(armor);
			if (bow)
			{
				weapons.Add(new Weapon(WeaponType.BOW));
			}
		}

		/// <summary>
		/// Places a new actor, walls included, and queues its first turn; null if (r, c) holds an
		/// actor already.
		/// </summary>
		public static Actor Create(ActorType type, int r, int c)
		{
			if (M.actor[r, c] != null)
			{
				return null;
			}
			Actor a = new Actor(type);
			a.Move(r, c);
			a.QS();
			return a;
		}

		/// <summary>
		/// The old cell is cleared only if it lies in this map and holds this actor, since the
		/// player arrives from the last level's coordinates. The actor's light moves with it.
		/// </summary>
		public void Move(int r, int c)
		{
			LeaveCell();
			row = r;
			col = c;
			M.actor[r, c] = this;
			UpdateRadius(0, LightRadius());
		}

		public void Kill()
		{
			LeaveCell();
			Q.KillEvents(this, EventType.ANY_EVENT);
			M.RemoveTargets(this);
		}

		private void LeaveCell()
		{
			if (p.BoundsCheck(M.actor) && M.actor[row, col] == this)
			{
				M.actor[row, col] = null;
				UpdateRadius(LightRadius(), 0);
			}
		}

		public void ResetForNewLevel()
		{
			target = null;
			attrs[AttrType.TURNS_HERE] = 0;
		}

		/// <summary>
		/// Line of sight: no opaque tile between this actor and (r, c). Light is not needed.
		/// </summary>
		public bool CanSee(int r, int c)
		{
			return NothingOpaqueBetween(GetBestLineOfEffectPositions(r, c));
		}

		public bool CanSee(PhysicalObject o)
		{
			return CanSee(o.row, o.col);
		}

		public string You(string verb, bool es = false)
		{
			if (this == player)
			{
				return "You " + verb;
			}
			return char.ToUpper(the_name[0]) + the_name.Substring(1) + " " + verb + (es ? "es" : "s");
		}

		public string YouAre()
		{
			if (this == player)
			{
				return "You are";
			}
			return char.ToUpper(the_name[0]) + the_name.Substring(1) + " is";
		}

		public bool Is(params ActorType[] types)
		{
			return types.Contains(type);
		}

		public bool HasAttr(params AttrType[] attributes)
		{
			return attributes.Any(x => attrs[x] > 0);
		}

		public bool HasFeat(FeatType feat)
		{
			return feats[feat];
		}

		public Weapon WeaponOfType(WeaponType weapon_type)
		{
			return weapons.Find(x => x.type == weapon_type);
		}

		public Armor ArmorOfType(ArmorType armor_type)
		{
			return EquippedArmor.type == armor_type ? EquippedArmor : null;
		}

		public override bool IsBurning()
		{
			return HasAttr(AttrType.BURNING);
		}

		public List<Actor> ActorsAtDistance(int d)
		{
			return PositionsAtDistance(d).ConvertAll(x => M.actor[x]).Where(x => x != null);
		}

		public Actor ActorInDirection(int dir)
		{
			if (dir == 0)
			{
				return null;
			}
			pos target_pos = p.PosInDir(dir);
			return target_pos.BoundsCheck(M.actor) ? M.actor[target_pos] : null;
		}

		public bool IsHostile()
		{
			return M.CurrentKeepIsHostile() || HasAttr(AttrType.HOSTILE) || Is(ActorType.BRIGAND, ActorType.MOUNTED_BRIGAND, ActorType.BRIGAND_ARCHER);
		}

		public bool IsHitThroughArmor()
		{
			return R.Roll(4) > TotalProtectionFromArmor();
		}

		public void SwordAttack(Actor target)
		{
			if (target.IsHitThroughArmor())
			{
				target.curhp--;
				B.Add(You("strike") + " " + target.the_name + ". ", this, target);
				if (target.curhp <= 0)
				{
					Slay(target);
				}
			}
			else
			{
				B.Add(You("strike") + " at " + target.the_name + ", but the blow glances off. ", this, target);
			}
		}

		/// <summary>
		/// Adds one step to each part of the ride vector, keeping each part within -5..5.
		/// </summary>
		private void Steer(int d_row, int d_col)
		{
			ride_vector = new pos(Math.Clamp(ride_vector.row + d_row, -5, 5), Math.Clamp(ride_vector.col + d_col, -5, 5));
		}

		/// <summary>
		/// Mounted: a direction steers, 5 or '.' holds the course, s and a direction holds the
		/// sword out that way, and the horse rides on. On foot: a direction walks, attacks a hostile
		/// creature or asks an unvisited lord for his support; s and a direction strikes; 5 or '.'
		/// waits. Q quits; other keys are read again.
		/// </summary>
		public void InputHuman()
		{
			M.Draw();
			Screen.WriteString(30, 0, new cstr { s = ("Hit points: " + curhp + "/" + maxhp).PadRight(96), color = Color.Gray });
			B.PrintAll();
			while (true)
			{
				char ch = ConvertVIKeys(ConvertInput(Screen.ReadKey()));
				if (ch == 'Q')
				{
					Global.QUITTING = true;
					return;
				}
				bool strike = ch == 's';
				if (strike)
				{
					ch = ConvertVIKeys(ConvertInput(Screen.ReadKey()));
				}
				if (ch == '.')
				{
					ch = '5';
				}
				if (ch < '1' || ch > '9' || (strike && ch == '5'))
				{
					continue;
				}
				int dir = ch - '0';
				if (IsMounted())
				{
					if (strike)
					{
						attrs[AttrType.SWORD_ATTACK_DIR] = dir;
					}
					else
					{
						pos step = new pos(0, 0).PosInDir(dir);
						Steer(step.row, step.col);
					}
					Ride();
				}
				else if (dir != 5)
				{
					Actor a = ActorInDirection(dir);
					pos dest = p.PosInDir(dir);
					if (a == null && !strike && M.tile[dest].passable)
					{
						Move(dest.row, dest.col);
						if (tile().exit_to_keep_level != -1)
						{
							TakeExit(tile());
						}
					}
					else if (a != null && (strike || a.IsHostile()))
					{
						SwordAttack(a);
					}
					else if (a != null && a.Is(ActorType.LORD) && !M.keep_visited[M.current_keep])
					{
						M.keep_visited[M.current_keep] = true;
						if (M.keep_is_hostile[M.current_keep])
						{
							B.Add(a.You("refuse") + " to side with your king! ", a);
						}
						else
						{
							B.Add(a.You("agree") + " to side with your king. ", a);
						}
					}
				}
				Q1();
				return;
			}
		}

		/// <summary>
		/// Hostile riders that see the player steer toward where he stands, relative to where
		/// they would land, and hold the sword toward him; other riders slow down. Archers stand
		/// and shoot within 8. Hostile swordsmen on foot close in and strike. Peasants and servants
		/// wander; the rest stand.
		/// </summary>
		public void InputAI()
		{
			bool hunting = IsHostile() && CanSee(player);
			int toward_player = 5 - 3 * Math.Sign(player.row - row) + Math.Sign(player.col - col);
			if (IsMounted())
			{
				if (hunting)
				{
					Steer(Math.Sign(player.row - row - ride_vector.row), Math.Sign(player.col - col - ride_vector.col));
					attrs[AttrType.SWORD_ATTACK_DIR] = toward_player;
				}
				else
				{
					ride_vector = ride_vector.SlowedDown();
				}
				Ride();
			}
			else if (Bow != null)
			{
				if (hunting && DistanceFrom(player) <= 8)
				{
					if (player.IsHitThroughArmor())
					{
						player.curhp--;
						B.Add(You("shoot") + " you. ", this);
						if (player.curhp <= 0)
						{
							Slay(player);
						}
					}
					else
					{
						B.Add(You("shoot") + " at you, but the arrow glances off. ", this);
					}
				}
			}
			else if (HasSword() && hunting)
			{
				pos dest = p.PosInDir(toward_player);
				if (DistanceFrom(player) == 1)
				{
					SwordAttack(player);
				}
				else if (M.tile[dest].passable && M.actor[dest] == null)
				{
					Move(dest.row, dest.col);
				}
			}
			else if (Is(ActorType.PEASANT, ActorType.SERVANT))
			{
				List<Tile> free = TilesAtDistance(1).Where(x => x.passable && x.actor() == null);
				if (free.Count > 0)
				{
					Tile t = free.Random();
					Move(t.row, t.col);
				}
			}
			QS();
		}
	}
}
