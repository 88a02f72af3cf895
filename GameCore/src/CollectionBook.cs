/*
 * Holds the character's collection log as the latest server snapshot, plus what changed. Each
 * message replaces the whole entry array. After the first message, which only seeds the state,
 * items that newly gain a count are marked new and reported as Fills. Known items with a larger
 * BiggestGrams are reported as Bests. Both kinds carry rising Ids, and Version goes up on every
 * change so observers can detect updates cheaply.
 */
using System;
using System.Collections.Generic;
namespace GameCore;
public sealed class CollectionBook
{
	public struct Fill
	{
		public int ItemId;
		public CollectionSection Section;
		public long Id;
		public int Grams;
	}
	public struct Best
	{
		public int ItemId;
		public CollectionSection Section;
		public int Grams;
		public int PreviousGrams;
		public long Id;
	}
	/// <summary>
	/// Fills and Bests each keep the newest 16 and drop the oldest.
	/// </summary>
	private const int KeptFills = 16;
	private CollectionEntry[] _entries = Array.Empty<CollectionEntry>();
	private readonly HashSet<int> _new = new HashSet<int>();
	private readonly List<Fill> _fills = new List<Fill>();
	/// <summary>
	/// Ids start at 1 and are never reused, even after an event is dropped.
	/// </summary>
	private long _nextFillId = 1L;
	private readonly List<Best> _bests = new List<Best>();
	private long _nextBestId = 1L;
	private bool _heard;
	public int Version { get; private set; }
	public bool HasHeard => _heard;
	public int Count => _entries.Length;
	public CollectionEntry At(int index)
	{
		return _entries[index];
	}
	public IReadOnlyList<Fill> Fills => _fills;
	public IReadOnlyList<Best> Bests => _bests;
	public void Drain(WorldClient client)
	{
		if (client == null)
		{
			return;
		}
		while (client.TryDequeueCollection(out var message))
		{
			Apply(in message);
		}
	}
	public void Apply(in CollectionMessage message)
	{
		CollectionEntry[] entries = message.Entries ?? Array.Empty<CollectionEntry>();
		// The first snapshot produces no Fills or Bests, so the initial load is not reported as
		// new.
		if (_heard)
		{
			for (int i = 0; i < entries.Length; i++)
			{
				// The lookup reads the previous array, because it runs before the replacement
				// below. An entry with Count 0 counts as unknown. A count going from 0 to 2 is a
				// Fill; a count of 2 going to 3 with grams rising from 400 to 550 is a Best with
				// PreviousGrams 400.
				bool known = TryGetEntry(entries[i].ItemId, out var before) && before.Count > 0;
				if (entries[i].Count > 0 && !known)
				{
					_new.Add(entries[i].ItemId);
					_fills.Add(new Fill
					{
						ItemId = entries[i].ItemId,
						Section = entries[i].Section,
						Id = _nextFillId++,
						Grams = entries[i].BiggestGrams
					});
					if (_fills.Count > KeptFills)
					{
						_fills.RemoveAt(0);
					}
				}
				else if (known && entries[i].BiggestGrams > before.BiggestGrams)
				{
					_bests.Add(new Best
					{
						ItemId = entries[i].ItemId,
						Section = entries[i].Section,
						Grams = entries[i].BiggestGrams,
						PreviousGrams = before.BiggestGrams,
						Id = _nextBestId++
					});
					if (_bests.Count > KeptFills)
					{
						_bests.RemoveAt(0);
					}
				}
			}
		}
		_entries = entries;
		_heard = true;
		Version++;
	}
	public bool TryGetEntry(int itemId, out CollectionEntry entry)
	{
		// This is a linear scan; if ItemIds repeat, the first match wins.
		for (int i = 0; i < _entries.Length; i++)
		{
			if (_entries[i].ItemId == itemId)
			{
				entry = _entries[i];
				return true;
			}
		}
		entry = default(CollectionEntry);
		return false;
	}
	public int CountOf(int itemId)
	{
		for (int i = 0; i < _entries.Length; i++)
		{
			if (_entries[i].ItemId == itemId)
			{
				return _entries[i].Count;
			}
		}
		return 0;
	}
	public bool HasCollection(SkillId skill)
	{
		for (int i = 0; i < _entries.Length; i++)
		{
			if (CollectionSections.SkillOf(_entries[i].Section) == skill)
			{
				return true;
			}
		}
		return false;
	}
	public void SlotsOf(CollectionSection section, List<CollectionEntry> into)
	{
		into.Clear();
		for (int i = 0; i < _entries.Length; i++)
		{
			if (_entries[i].Section == section)
			{
				into.Add(_entries[i]);
			}
		}
	}
	/// <summary>
	/// Total counts every entry whose section belongs to the skill, and collected counts those
	/// among them with a count above zero.
	/// </summary>
	public void Tally(SkillId skill, out int collected, out int total)
	{
		collected = 0;
		total = 0;
		for (int i = 0; i < _entries.Length; i++)
		{
			if (CollectionSections.SkillOf(_entries[i].Section) == skill)
			{
				total++;
				if (_entries[i].Count > 0)
				{
					collected++;
				}
			}
		}
	}
	public bool IsNew(int itemId)
	{
		return _new.Contains(itemId);
	}
	public void ClearNew()
	{
		// Version changes only when there was something to clear.
		if (_new.Count != 0)
		{
			_new.Clear();
			Version++;
		}
	}
}
