/*
 * Actor behaviour for a turn-based game: speed, light, armour and skill totals, status effects,
 * turn scheduling, key translation, mounted riding and moving between the overworld and keep
 * levels. Input runs one turn, dispatching to the human or AI handler and then clearing or
 * updating per-turn attributes. Ride moves a mounted actor tile by tile along its ride vector,
 * trampling, leaping and crushing on the way. It calls Slay for kills and TakeExit when the player
 * reaches an exit. TakeExit saves the current map, changes M's current and previous keep indices,
 * and loads the next level.
 */
using System;
using System.Collections.Generic;
using Utilities;
using System.Linq;
using System.IO;
using OpenTK.Audio.OpenAL;
using OpenTK;

namespace Knight
{
	public partial class Actor : PhysicalObject
	{
		/// <summary>
		/// Only the largest haste status counts, not their sum: BLOOD_BOILED 3 gives 30, VIGOR
		/// gives 50, so speed 100 becomes 50. SLOWED doubles the result after haste, giving 100.
		/// Smaller values mean quicker turns, since QS uses this as the event delay.
		/// </summary>
		public int Speed()
		{
			{
				int blood_boiled_haste = attrs[AttrType.BLOOD_BOILED] * 10;
				int vigor_haste = HasAttr(AttrType.VIGOR) ? 50 : 0;
				int flying_leap_haste = HasAttr(AttrType.FLYING_LEAP) ? 50 : 0;
				int maximum_statuses = Math.Max(blood_boiled_haste, Math.Max(vigor_haste, flying_leap_haste));
				if (HasAttr(AttrType.SLOWED))
				{
					return (speed - maximum_statuses) * 2;
				}
				else
				{
					return speed - maximum_statuses;
				}
			}
		}

		/// <summary>
		/// Base radius plus 2 per SHINING minus DIM_LIGHT, but never below the BURNING value. For
		/// example, base 0, SHINING 1 and BURNING 1 gives max(2, 1) = 2.
		/// </summary>
		public int LightRadius()
		{
			return Math.Max(light_radius + (attrs[AttrType.SHINING] * 2) - attrs[AttrType.DIM_LIGHT], attrs[AttrType.BURNING]);
		}

		public Weapon Staff {
			get {return WeaponOfType(WeaponType.STAFF);}
		}

		public Weapon Bow {
			get {return WeaponOfType(WeaponType.BOW);}
		}

		public Armor Leather {
			get {return ArmorOfType(ArmorType.LEATHER);}
		}

		public Armor Chainmail {
			get {return ArmorOfType(ArmorType.CHAINMAIL);}
		}

		public Armor Plate {
			get {return ArmorOfType(ArmorType.FULL_PLATE);}
		}

		/// <summary>
		/// While SWITCHING_ARMOR is set, armour gives nothing. Otherwise heavier armour stops
		/// protecting at lower exhaustion: 75 for leather, 50 for chainmail, 25 for plate.
		/// ARMOR_MASTERY lowers the exhaustion compared against these limits by 25, so chainmail at
		/// 60 exhaustion still protects (60 - 25 = 35).
		/// </summary>
		public int TotalProtectionFromArmor()
		{
			if (HasAttr(AttrType.SWITCHING_ARMOR))
				return 0;
			int exhaustion = this.exhaustion;
			if (HasFeat(FeatType.ARMOR_MASTERY))
				exhaustion -= 25;
			switch(EquippedArmor.type)
			{
				case ArmorType.LEATHER:
					if (exhaustion >= 75)
						return 0;
				break;
				
				case ArmorType.CHAINMAIL:
					if (exhaustion >= 50)
						return 0;
				break;

				case ArmorType.FULL_PLATE:
					if (exhaustion >= 25)
						return 0;
				break;
			}
			return EquippedArmor.Protection();
		}

		/// <summary>
		/// Adds the matching BONUS_ attribute to the base skill; DEFENSE also adds armour
		/// protection, which is 0 when exhaustion is too high.
		/// </summary>
		public int TotalSkill(SkillType skill)
		{
			int total = skills[skill];
			switch (skill)
			{
				case SkillType.COMBAT:
					total += attrs[AttrType.BONUS_COMBAT];
					break;
				case SkillType.DEFENSE:
					total += attrs[AttrType.BONUS_DEFENSE];
					total += TotalProtectionFromArmor();
					break;
				case SkillType.MAGIC:
					total += attrs[AttrType.BONUS_MAGIC];
					break;
				case SkillType.SPIRIT:
					total += attrs[AttrType.BONUS_SPIRIT];
					break;
				case SkillType.STEALTH:
					total += attrs[AttrType.BONUS_STEALTH];
					// Any light around the actor, or plate on a lit tile, cancels stealth entirely
					// before the darkness bonus or armour penalty applies.
					if (LightRadius() > 0 || ((EquippedArmor.type == ArmorType.FULL_PLATE) && tile().IsLit()))
						return 0;
					// Darkness gives +2, except to a non-player actor when the player has
					// SHADOWSIGHT.
					if (!tile().IsLit() && (type == ActorType.PLAYER || !player.HasAttr(AttrType.SHADOWSIGHT)))
						total += 2;
					total -= EquippedArmor.StealthPenalty();
					break;
			}
			return total;
		}

		/// <summary>
		/// Percent is integer division: 7 of 10 hp gives 70, which fails "&gt; 70" and reads
		/// "somewhat damaged". A negative player_visibility_duration marks the actor as alerted.
		/// </summary>
		public string WoundStatus()
		{
			string unaware = ", unaware)";
			if (player_visibility_duration < 0)
				unaware = ", alerted)";
			int p = curhp * 100 / maxhp;
			if (p == 100)
				return "(unhurt" + unaware;
			if (p > 90)
				return "(scratched" + unaware;
			if (p > 70)
				return "(slightly damaged" + unaware;
			if (p > 50)
				return "(somewhat damaged" + unaware;
			if (p > 30)
				return "(heavily damaged" + unaware;
			if (p > 10)
				return "(extremely damaged" + unaware;
			if (HasAttr(AttrType.NONLIVING))
				return "(almost destroyed" + unaware;
			return "(almost dead" + unaware;
		}

		/// <summary>
		/// Nothing happens for actors immune to burning, slimed actors, or actors standing in
		/// poison gas.
		/// </summary>
		public void ApplyBurning()
		{
			if (!HasAttr(AttrType.IMMUNE_BURNING, AttrType.SLIMED) && !tile().Is(FeatureType.POISON_GAS))
			{
				if (!HasAttr(AttrType.BURNING))
				{
					// Gives an unlit actor a radius of 1 so it matches the value LightRadius
					// reports once BURNING is 1.
					if (LightRadius() == 0)
						UpdateRadius(0, 1);
					attrs[AttrType.BURNING] = 1;
					attrs[AttrType.OIL_COVERED] = 0;
					Fire.AddBurningObject(this);
				}
				// Any earlier expiry event is removed so that a burning actor has a single end
				// time, restarted on each call; a roll of 2 gives 600.
				Q.KillEvents(this, AttrType.BURNING);
				Q.Add(new Event(this, (R.Roll(3) + 4) * 100, AttrType.BURNING, YouAre() + " no longer burning. ", this));
			}
		}

		/// <summary>
		/// Burning actors cannot freeze. Freezing strips slime, oil and grabs.
		/// </summary>
		public void ApplyFreezing()
		{
			if (!IsBurning())
			{
				attrs[AttrType.FROZEN] = 35;
				attrs[AttrType.SLIMED] = 0;
				attrs[AttrType.OIL_COVERED] = 0;
				attrs[AttrType.GRABBED] = 0;
				B.Add(YouAre() + " encased in ice. ", this);
				if (this == player)
				{
					Help.TutorialTip(TutorialTopic.Frozen);
				}
			}
		}

		/// <summary>
		/// Each point of total SPIRIT adds 8 percent: 5 points gives a 40% chance.
		/// </summary>
		public bool ResistedBySpirit()
		{
			return R.PercentChance(TotalSkill(SkillType.SPIRIT) * 8);
		}

		public void RemoveTarget(Actor a)
		{
			if (target == a)
				target = null;
		}

		public bool CanWanderAtLevelGen()
		{
			if (NeverWanders()) return false;
			switch(type)
			{
				default: return true;
			}
		}

		public bool NeverWanders()
		{
			switch(type)
			{
				case ActorType.PLAYER: return true;
				default: return false;
			}
		}

		public bool AlwaysWanders()
		{
			switch(type)
			{
				default: return false;
			}
		}

		/// <summary>
		/// Q0, Q1 and QS schedule this actor's next turn after 0, 100 or Speed() time units.
		/// </summary>
		public void Q0()
		{
			Q.Add(new Event(this, 0));
		}

		public void Q1()
		{
			Q.Add(new Event(this, 100));
		}

		public void QS()
		{
			Q.Add(new Event(this, Speed()));
		}

		public override string ToString()
		{
			return symbol.ToString();
		}

		public void Input()
		{
            // Per-turn markers are cleared before acting, so only values set during this turn's
            // input survive.
            attrs[AttrType.SWORD_ATTACK_DIR] = 0;
			attrs[AttrType.DIRECTION_OF_PREVIOUS_TILE] = 0;
			attrs[AttrType.COOLDOWN_1] = 0;
			pos old_pos = p;
			if (HasAttr(AttrType.IN_COMBAT))
				attrs[AttrType.IN_COMBAT] = 0;
			// The player's turn also updates the screen position and suspends mouse movement
			// handling.
			if (type == ActorType.PLAYER)
			{
#region Player Input
				InputHuman();
                M.CheckForScreenShift(this);
                MouseUI.IgnoreMouseMovement = true;
#endregion
			}
			else
			{
				InputAI();
			}
			// COOLDOWN_2 is cleared only after input, so it lasts through the actor's own action.
			attrs[AttrType.COOLDOWN_2] = 0;

			// An actor that died during its own turn loses its queued events and is dropped as a
			// target by others.
			if (curhp <= 0)
			{
				Q.KillEvents(this, EventType.ANY_EVENT);
				M.RemoveTargets(this);
				return;
			}

			// TURNS_HERE counts consecutive turns in the same position. A move, burrowing, or a
			// second action in the same turn resets or skips it, and a gap of exactly 50 does not
			// count.
			if (old_pos.row == row && old_pos.col == col && time_of_last_action < Q.turn && !HasAttr(AttrType.BURROWING))
			{
				if (Q.turn - time_of_last_action != 50)
				{
					attrs[AttrType.TURNS_HERE]++;
				}
			}
			else
			{
				attrs[AttrType.TURNS_HERE] = 0;
			}

			time_of_last_action = Q.turn;
			if (Global.SAVING)
			{
			}
		}

		/// <summary>
		/// Arrows, numpad, Home/End/PageUp/PageDown and Clear become direction digits. The top-row
		/// digits give digits only with TOP_ROW_MOVEMENT on; otherwise they give their US shifted
		/// symbols. Other keys give their character, upper-cased when Shift is held.
		/// </summary>
		public static char ConvertInput(ConsoleKeyInfo k)
        {
            switch (k.Key) {
				case ConsoleKey.UpArrow:
				case ConsoleKey.NumPad8: {return '8';}
				case ConsoleKey.D8:{return Global.Option(OptionType.TOP_ROW_MOVEMENT) ? '8' : '*';}

				case ConsoleKey.DownArrow:
				case ConsoleKey.NumPad2: {return '2';}
				case ConsoleKey.D2:{return Global.Option(OptionType.TOP_ROW_MOVEMENT) ? '2' : '@';}

				case ConsoleKey.LeftArrow:
				case ConsoleKey.NumPad4: {return '4';}
				case ConsoleKey.D4:{return Global.Option(OptionType.TOP_ROW_MOVEMENT) ? '4' : '$';}

				case ConsoleKey.NumPad5:
				case ConsoleKey.Clear: {return '5';}
				case ConsoleKey.D5:{return Global.Option(OptionType.TOP_ROW_MOVEMENT) ? '5' : '%';}

				case ConsoleKey.RightArrow:
				case ConsoleKey.NumPad6: {return '6';}
				case ConsoleKey.D6:{return Global.Option(OptionType.TOP_ROW_MOVEMENT) ? '6' : '^';}

				case ConsoleKey.Home:
				case ConsoleKey.NumPad7: {return '7';}
				case ConsoleKey.D7:{return Global.Option(OptionType.TOP_ROW_MOVEMENT) ? '7' : '&';}

				case ConsoleKey.PageUp:
				case ConsoleKey.NumPad9: {return '9';}
				case ConsoleKey.D9:{return Global.Option(OptionType.TOP_ROW_MOVEMENT) ? '9' : '(';}

				case ConsoleKey.End:
				case ConsoleKey.NumPad1: {return '1';}
				case ConsoleKey.D1:{return Global.Option(OptionType.TOP_ROW_MOVEMENT) ? '1' : '!';}

				case ConsoleKey.PageDown:
				case ConsoleKey.NumPad3: {return '3';}
				case ConsoleKey.D3:{return Global.Option(OptionType.TOP_ROW_MOVEMENT) ? '3' : '#';}

				// With top-row movement on, 0 yields a space rather than ')'.
				case ConsoleKey.D0: {return Global.Option(OptionType.TOP_ROW_MOVEMENT) ? ' ' : ')';}
				case ConsoleKey.Escape: {return (char)27;}

				case ConsoleKey.Tab: {return '\t';}
				case ConsoleKey.Enter: {return '\r';}
				default:
				{
					if ((k.Modifiers & ConsoleModifiers.Shift) == ConsoleModifiers.Shift)
						return Char.ToUpper(k.KeyChar);
					else
						return k.KeyChar;
				}
			}
		}

        /// <summary>
        /// Maps vi-style letters of either case to numpad direction digits (h left, j down, k up, l
        /// right, y/u/b/n diagonals); other characters pass through.
        /// </summary>
        public static char ConvertVIKeys(char ch)
        {
            switch (ch)
            {
                case 'h':
                case 'H': { return '4'; }

                case 'j':
                case 'J': {return '2';}

                case 'k':
                case 'K': {return '8';}

                case 'l':
                case 'L': { return '6'; }

                case 'y':
                case 'Y': { return '7'; }

                case 'u':
                case 'U': { return '9'; }

                case 'b':
                case 'B': { return '1'; }

                case 'n':
                case 'N': { return '3'; }
                default: { return ch; }
            }
        }

		/// <summary>
		/// On the overworld (current_keep -1) the player, knights and mounted brigands ride. Inside
		/// a keep, only the player on level 0 rides.
		/// </summary>
		public bool IsMounted()
		{
			if (M.current_keep == -1 && (this == player || Is(ActorType.KNIGHT, ActorType.MOUNTED_BRIGAND)))
				return true;
			else if (M.current_keep_level == 0 && this == player)
				return true;
			else
				return false;
		}

		/// <summary>
		/// The player and the listed soldier and brigand types carry swords; all other actor types
		/// do not.
		/// </summary>
		public bool HasSword()
		{
			if (this == player)
				return true;
			if (Is(ActorType.BRIGAND, ActorType.MOUNTED_BRIGAND, ActorType.KNIGHT, ActorType.SOLDIER, ActorType.PIKE_SOLDIER))
				return true;
			return false;
		}

		/// <summary>
		/// Moves the actor through each tile on the line toward its position plus ride_vector, so
		/// one call can cross several tiles. A blocked tile ends the charge with a crash.
		/// </summary>
		public void Ride()
		{
			if (ride_vector.row != 0 || ride_vector.col != 0)
			{
				pos new_dest = new pos(row + ride_vector.row, col + ride_vector.col);
				List<pos> new_path = GetBestLineOfEffectPositions(new_dest.row, new_dest.col);
				bool crushed_an_enemy = false;
				bool skipped_origin_tile = true;
				foreach(pos newpos in new_path)
				{
					// The line's first position is the actor's own tile.
					if (skipped_origin_tile) {skipped_origin_tile = false; continue;}
					// Borders and impassable tiles stop the ride unless the actor is midair over a
					// jumpable tile. A crash costs 1 hp, but never the last one.
					if (newpos.IsBorder(M.tile) || (!M.tile[newpos].passable && !(M.tile[newpos].jumpable && midair)))
					{
						if (IsCurrentlyOnScreen())
							B.Add(You("crash", true) + "! ", this);
						ride_vector = new pos(0,0);
						jump_destination = new pos(-1,-1);
						if (curhp > 1) curhp--;
						midair = false;
						break;
					}
					if (midair)
					{
						Actor victim = M.actor[newpos];
						if (victim != null)
						{
							// Only an actor on the landing tile is crushed; those under the jump
							// path are shoved aside.
							if (newpos.row == jump_destination.row && newpos.col == jump_destination.col)
							{
								if (this == player)
									B.Add(You("crush", true) + " " + victim.the_name + " beneath your horse. ", this, victim);
								else
									B.Add(You("crush", true) + " " + victim.the_name + " beneath his horse. ", this, victim);
								crushed_an_enemy = true;
								Slay(victim);
							}
							else
							{
								// The first search wants a free tile adjacent to both the victim
								// and the rider. Later passes widen the distance from the victim
								// until some free passable tile turns up, up to 249.
								List<Tile> valid_destinations = victim.TilesAtDistance(1).Where(x=>x.actor() == null && x.passable && x.DistanceFrom(this) == 1);
								for (int dist = 1; dist < 250; dist++)
								{
									if (valid_destinations.Count() == 0)
										valid_destinations = victim.TilesAtDistance(dist).Where(x=>x.actor() == null && x.passable);
									else
										break;
								}
								if (valid_destinations.Count() > 0)
								{
									Tile random_destination = valid_destinations.Random();
									victim.Move(random_destination.row, random_destination.col);
								}
							}
						}
						Move(newpos.row, newpos.col);
						if (row == jump_destination.row && col == jump_destination.col)
						{
							midair = false;
							jump_destination = new pos(-1,-1);
						}
					}
					else
					{
						// A leap is only tried at a ride vector length of 4 or more, beside an
						// impassable tile.
						if (ride_vector.VectorLength() >= 4 && M.tile[newpos].TilesAtDistance(1).Any(x=>!x.passable))
						{
							// This local shadows the field; the field is set through
							// this.jump_destination.
							pos jump_destination = new pos(row + ride_vector.row, col + ride_vector.col);
							List<pos> jump_path = GetBestLineOfEffectPositions(jump_destination.row, jump_destination.col);
							// A leap needs an obstacle at the third path position, every tile
							// jumpable, and passable last two tiles to land on.
							if (jump_path.All(x=>x.BoundsCheck(M.tile)) && jump_path.Count() > 2 && !M.tile[jump_path[2]].passable)
							{
								bool all_jumpable = jump_path.All(x=>M.tile[x].jumpable);
								bool landable_destination = M.tile[jump_path.Last()].passable && M.tile[jump_path[jump_path.Count()-2]].passable;
								if (all_jumpable && landable_destination)
								{
									B.Add(You("leap") + "! ", this);
									midair = true;
									this.jump_destination = jump_destination;
								}
							}
						}
						if (!midair && M.actor[newpos] != null)
						{
							Actor victim = M.actor[newpos];
							// Mounted actors cannot be trampled; the charge stops at them but
							// still counts as a hit for slowing.
							if (victim.IsMounted())
							{
								B.Add(You("bump") + " " + victim.the_name + ". ", this);
								crushed_an_enemy = true;
								break;
							}
							bool victim_killed = false;
							// A hit through armour costs 1 hp and may kill; otherwise the victim
							// is only knocked aside.
							if (victim.IsHitThroughArmor())
							{
								victim.curhp--;
								B.Add(You("trample") + " " + victim.the_name + ". ", this, victim);
								if (victim.curhp <= 0)
								{
									victim_killed = true;
									Slay(victim);
								}
							}
							else
							{
								B.Add(You("knock") + " " + victim.the_name + " over. ", this, victim);
							}
							if (!victim_killed)
							{
								List<Tile> valid_destinations = victim.TilesAtDistance(1).Where(x=>x.actor() == null && x.passable);
								for (int dist = 2; dist < 250; dist++)
								{
	 								if (valid_destinations.Count() == 0)
										valid_destinations = victim.TilesAtDistance(dist).Where(x=>x.actor() == null && x.passable);
									else
										break;
								}
								if (valid_destinations.Count() > 0)
								{
									Tile random_destination = valid_destinations.Random();
									victim.Move(random_destination.row, random_destination.col);
								}
							}
							crushed_an_enemy = true;
						}
						Move(newpos.row, newpos.col);
					}

					// Adjacent hostile swordsmen on foot get one free swing at the passing player,
					// marked by COOLDOWN_1 so they swing once per turn.
					if (this == player && !midair)//neighbor processing
					{
						foreach(Actor a in ActorsAtDistance(1))
							if (a.HasSword() && !a.IsMounted() && !a.HasAttr(AttrType.COOLDOWN_1))
								if (a.IsHostile())
								{
									a.SwordAttack(this);
									a.attrs[AttrType.COOLDOWN_1] = 1;
									a.attrs[AttrType.COOLDOWN_2] = 1;
								}
					}
					// SWORD_ATTACK_DIR is set during this turn's input. A midair rider can only
					// strike mounted targets.
					Actor target = ActorInDirection(attrs[AttrType.SWORD_ATTACK_DIR]);
					if (target != null)
					{
						if (!midair || target.IsMounted())
							if (target.tile().type != TileType.NOTHING)
								SwordAttack(target);
					}

					// Reaching an exit tile ends the ride and the level change happens at once;
					// otherwise the view follows the player on each tile.
					if (this == player)
					{
						if (tile().exit_to_keep_level != -1)
						{
							midair = false;
							jump_destination = new pos(-1, -1);
							ride_vector = new pos(0, 0);
							TakeExit(tile());
							return;
						}
						M.CheckForScreenShift(this);
						M.Draw();
					}
				}
				// Any trample, crush or bump slows the rider down for the next ride.
				if (crushed_an_enemy)
					ride_vector = ride_vector.SlowedDown();
			}
		}

		/// <summary>
		/// A kill by this actor, whether by trampling, crushing, the sword or an arrow.
		/// </summary>
		public void Slay(Actor victim)
		{
			// Killing a peasant outside a keep, or anyone inside a non-hostile keep, counts as
			// killing an innocent.
			if (this == player && (victim.Is(ActorType.PEASANT) && M.current_keep == -1 || M.current_keep != -1 && !M.CurrentKeepIsHostile()))
			{
				M.innocents_killed++;
			}
			// The innocent count above is checked first, so the kill that raises the alarm in a
			// peaceful keep still counts as innocent.
			if (this == player && M.current_keep != -1 && !M.CurrentKeepIsHostile())
			{
				B.Add("The alarm is raised! \"We're under attack!\" ");
				M.keeps_attacked++;
				M.keep_is_hostile[M.current_keep] = true;
				M.keep_visited[M.current_keep] = true;
			}
			victim.Kill();
			// Killing the player ends the game after flushing messages.
			if (victim == player)
			{
				B.Add("Auugh! ");
				B.PrintAll();
				Global.GAME_OVER = true;
				Global.QUITTING = true;
			}
		}

		/// <summary>
		/// An exit_to_keep of -1 leads back to the overworld; any other value enters that keep at
		/// exit_to_keep_level.
		/// </summary>
		public void TakeExit(Tile t)
		{
			if (t.exit_to_keep_level != -1)
			{
				if (t.exit_to_keep == -1)
				{
					B.Add("You ride out of the gate. ");
					B.PrintAll();
					// The save name joins the keep index and level, for example "keep20.sav". An
					// existing save is kept, not overwritten.
					string save_map_path = "keep" + M.current_keep + M.current_keep_level + ".sav";
					if (!File.Exists(save_map_path))
					{
						M.SaveTiles(save_map_path);
					}
					bool keep_destroyed = false;
					// Hostility is read before current_keep changes, because CurrentKeepIsHostile
					// checks the current keep.
					if (M.CurrentKeepIsHostile())
					{
						keep_destroyed = true;
					}
					Global.UpdateAllRowsAndCols(200, 200);
					M.previous_keep = M.current_keep;
					M.previous_keep_level = 0;
					M.current_keep = t.exit_to_keep;
					M.current_keep_level = t.exit_to_keep_level;
					M.GenerateLevel("overworld.sav");
					// The player reappears at the entrance of the keep just left.
					pos entrance_to_previous_keep = M.keep_entrance[M.previous_keep];
					Move(entrance_to_previous_keep.row, entrance_to_previous_keep.col);
					if (keep_destroyed)
					{
                        // A keep left while hostile spawns knights at its entrance after
                        // R.Between(3, 6) * 100 time units.
                        Q.Add(new Event(M.tile[M.keep_entrance[M.previous_keep]], R.Between(3, 6) * 100, EventType.SPAWN_KNIGHTS));
					}
					M.CheckForVictory();
				}
				else
				{
					// Leaving the overworld saves it once, and the next level is entered with
					// previous_keep -1.
					if (M.current_keep == -1)
					{
						if (!File.Exists("overworld.sav"))
						{
							M.SaveTiles("overworld.sav");
                        }
						M.previous_keep = -1;
						M.previous_keep_level = 0;
						B.Add("You ride through the gate. ");
						B.PrintAll();
						Global.UpdateAllRowsAndCols(27, 96);
					}
					else
					{
						M.previous_keep = M.current_keep;
						M.previous_keep_level = M.current_keep_level;
                        string save_map_path = "keep" + M.current_keep + M.current_keep_level + ".sav";
                        if (!File.Exists(save_map_path))
						{
							M.SaveTiles(save_map_path);
						}
						// Each keep level uses its own message and view size: 27 by 96 for level
						// 0, and 21 by 42 for levels 1 and 2.
						switch (t.exit_to_keep_level)
						{
							case 0:
							{
								B.Add("You leap back on your horse. ");
								B.PrintAll();
								Global.UpdateAllRowsAndCols(27, 96);
							}
							break;
							case 1:
							{
								B.Add("You dismount and walk inside. ");
								B.PrintAll();
								Global.UpdateAllRowsAndCols(21, 42);
							}
							break;
							case 2:
							{
								B.Add("You enter the keep's upper level. ");
								B.PrintAll();
								Global.UpdateAllRowsAndCols(21, 42);
							}
							break;
						}
					}
					string level_map = "keep" + t.exit_to_keep + t.exit_to_keep_level + ".sav";
					M.current_keep = t.exit_to_keep;
					M.current_keep_level = t.exit_to_keep_level;
					M.GenerateLevel(level_map);
					// Arrival positions are fixed: level 0 uses (13, 6) when coming from the
					// overworld and (13, 50) when coming from inside; upper levels use (10, 6).
					if (M.current_keep_level == 0)
					{
						if (M.previous_keep == -1)
							Move(13, 6);
						else
							Move(13, 50);
					}
					else
					{
						Move(10, 6);
					}
				}
			}
		}
	}
}
