using System;
using System.Collections.Generic;
using Utilities;

namespace Knight
{
	/// <summary>
	/// Events in order of time; events due at the same time run in the order they were added.
	/// </summary>
	public class Queue
	{
		public List<Event> list = new List<Event>();
		public int turn = 0;

		public void Add(Event e)
		{
			int i = list.FindIndex(x => x.time > e.time);
			list.Insert(i == -1 ? list.Count : i, e);
		}

		public void Pop()
		{
			Event e = list[0];
			list.RemoveAt(0);
			turn = e.time;
			e.Execute();
		}

		public void KillEvents(PhysicalObject target, EventType type)
		{
			list.RemoveAll(x => x.target == target && (type == EventType.ANY_EVENT || x.type == type));
		}

		public void KillEvents(PhysicalObject target, AttrType attr)
		{
			list.RemoveAll(x => x.target == target && x.type == EventType.REMOVE_ATTR && x.attr == attr);
		}

		/// <summary>
		/// Drops every event that does not belong to the player.
		/// </summary>
		public void ResetForNewLevel()
		{
			list.RemoveAll(x => x.target != Actor.player);
		}
	}

	public class Event
	{
		public PhysicalObject target;
		public List<Tile> area;
		public int time;
		public EventType type;
		public AttrType attr;
		public int value;
		public string msg;
		public PhysicalObject[] msg_objs;

		/// <summary>
		/// An actor's turn, delay ticks from now.
		/// </summary>
		public Event(PhysicalObject target, int delay) : this(target, delay, EventType.MOVE)
		{
		}

		public Event(PhysicalObject target, int delay, EventType type) : this(target, null, delay, type)
		{
		}

		public Event(PhysicalObject target, int delay, EventType type, int value) : this(target, null, delay, type)
		{
			this.value = value;
		}

		public Event(PhysicalObject target, List<Tile> area, int delay, EventType type)
		{
			this.target = target;
			this.area = area;
			this.type = type;
			time = PhysicalObject.Q.turn + delay;
		}

		/// <summary>
		/// Ends the attribute attr of target, with the message msg.
		/// </summary>
		public Event(PhysicalObject target, int delay, AttrType attr, string msg, params PhysicalObject[] msg_objs) : this(target, null, delay, EventType.REMOVE_ATTR)
		{
			this.attr = attr;
			this.msg = msg;
			this.msg_objs = msg_objs;
		}

		/// <summary>
		/// The cell events that this game's generator never queues (slabs, geysers, vents, ghosts)
		/// have no behaviour here.
		/// </summary>
		public void Execute()
		{
			switch (type)
			{
				case EventType.MOVE:
					((Actor)target).Input();
					break;
				case EventType.REMOVE_ATTR:
					{
						Actor a = (Actor)target;
						int old_radius = a.LightRadius();
						a.attrs[attr] = 0;
						if (attr == AttrType.BURNING)
						{
							Fire.burning_objects.Remove(a);
							a.UpdateRadius(old_radius, a.LightRadius());
						}
						PhysicalObject.B.Add(msg, msg_objs);
						break;
					}
				case EventType.SPAWN_KNIGHTS:
					{
						List<Tile> free = target.TilesWithinDistance(3).Where(x => x.passable && x.actor() == null);
						for (int i = R.Between(2, 3); i > 0 && free.Count > 0; i--)
						{
							Tile t = free.RemoveRandom();
							Actor.Create(ActorType.KNIGHT, t.row, t.col).attrs[AttrType.HOSTILE] = 1;
						}
						break;
					}
			}
		}
	}
}
