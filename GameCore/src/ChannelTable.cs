/*
 * Tracks which characters are channelling an ability, driven by channel messages. A message with
 * zero duration ends the character's channel, and any other message replaces it, with the start
 * stamped from the local tick at arrival. An entry counts as gone once its duration has elapsed.
 * CopyActive prunes finished entries, while TryGet only hides them.
 */
using System.Collections.Generic;
namespace GameCore;
public sealed class ChannelTable
{
	public readonly struct Entry
	{
		public readonly int CharacterId;
		public readonly AbilityId Ability;
		public readonly int TargetId;
		public readonly uint StartedTick;
		public readonly int DurationTicks;
		public Entry(int characterId, AbilityId ability, int targetId, uint startedTick, int durationTicks)
		{
			CharacterId = characterId;
			Ability = ability;
			TargetId = targetId;
			StartedTick = startedTick;
			DurationTicks = durationTicks;
		}
		public bool IsOver(uint nowTick)
		{
			// A duration of zero or less counts as over at once.
			return DurationTicks <= 0 || Elapsed(nowTick) >= DurationTicks;
		}
		public float RemainingShare(uint nowTick)
		{
			if (DurationTicks <= 0)
			{
				return 0f;
			}
			// For a duration of 20 with 5 ticks elapsed, the share is 1 - 5/20 = 0.75. The result
			// is then clamped to the range 0 to 1.
			float share = 1f - (float)Elapsed(nowTick) / (float)DurationTicks;
			if (!(share < 0f))
			{
				if (!(share > 1f))
				{
					return share;
				}
				return 1f;
			}
			return 0f;
		}
		private int Elapsed(uint nowTick)
		{
			// A nowTick at or before the start gives 0 rather than letting the uint subtraction
			// wrap.
			if (nowTick <= StartedTick)
			{
				return 0;
			}
			return (int)(nowTick - StartedTick);
		}
	}
	private readonly Dictionary<int, Entry> _entries = new Dictionary<int, Entry>();
	public int Count => _entries.Count;
	public void Apply(in PlayerChannelMessage message, uint nowTick)
	{
		if (message.DurationTicks == 0)
		{
			_entries.Remove(message.CharacterId);
		}
		else
		{
			// StartedTick is the caller's nowTick, so the duration counts from when the message
			// was applied.
			_entries[message.CharacterId] = new Entry(message.CharacterId, (AbilityId)message.Ability, message.TargetId, nowTick, message.DurationTicks);
		}
	}
	public bool TryGet(int characterId, uint nowTick, out Entry entry)
	{
		if (_entries.TryGetValue(characterId, out entry) && !entry.IsOver(nowTick))
		{
			return true;
		}
		entry = default(Entry);
		return false;
	}
	public void CopyActive(List<Entry> into, uint nowTick)
	{
		into.Clear();
		// Finished keys are gathered and removed after the loop, because a Dictionary cannot be
		// modified during foreach. The list is created only if something has finished.
		List<int> finished = null;
		foreach (KeyValuePair<int, Entry> pair in _entries)
		{
			if (pair.Value.IsOver(nowTick))
			{
				if (finished == null)
				{
					finished = new List<int>();
				}
				finished.Add(pair.Key);
			}
			else
			{
				into.Add(pair.Value);
			}
		}
		if (finished != null)
		{
			for (int i = 0; i < finished.Count; i++)
			{
				_entries.Remove(finished[i]);
			}
		}
	}
	public void Clear()
	{
		_entries.Clear();
	}
}
