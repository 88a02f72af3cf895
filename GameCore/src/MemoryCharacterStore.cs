/*
 * Keeps characters in memory, indexed by name and by id, and creates each one with a fresh Spawn
 * record on its first checkout. A checkout holds the character until CheckIn. Flush and FlushPair
 * succeed only for characters that are checked out. Records cross the boundary only as clones, and
 * after each save the caller's record is marked clean.
 */
using System.Collections.Generic;
namespace GameCore;
public sealed class MemoryCharacterStore : ICharacterStore
{
	private sealed class Entry
	{
		public int Id;
		public CharacterRecord Data;
		public bool CheckedOut;
	}
	private readonly Dictionary<string, Entry> _byName = new Dictionary<string, Entry>();
	private readonly Dictionary<int, Entry> _byId = new Dictionary<int, Entry>();
	/// <summary>
	/// Ids start at 1, so the 0 returned by a Busy checkout matches no character.
	/// </summary>
	private int _nextId = 1;
	public CheckOutResult CheckOut(string name, out int characterId, out CharacterRecord record)
	{
		// A null name and an empty name map to the same character.
		name = name ?? string.Empty;
		if (!_byName.TryGetValue(name, out Entry entry))
		{
			entry = new Entry
			{
				Id = _nextId++,
				Data = CharacterRecord.Spawn()
			};
			_byName.Add(name, entry);
			_byId.Add(entry.Id, entry);
		}
		// A second checkout of the same name gets Busy, with id 0 and a null record.
		if (entry.CheckedOut)
		{
			characterId = 0;
			record = null;
			return CheckOutResult.Busy;
		}
		entry.CheckedOut = true;
		characterId = entry.Id;
		record = entry.Data.Clone();
		MarkClean(record);
		return CheckOutResult.Ok;
	}
	public FlushResult Flush(int characterId, CharacterRecord record)
	{
		if (record == null || !_byId.TryGetValue(characterId, out Entry entry) || !entry.CheckedOut)
		{
			return FlushResult.NotOwned;
		}
		entry.Data = record.Clone();
		MarkClean(record);
		return FlushResult.Saved;
	}
	public bool FlushPair(int firstId, CharacterRecord first, int secondId, CharacterRecord second)
	{
		// The same id twice is rejected. Both entries are checked before either is written, so
		// either both are saved or neither is.
		if (first == null || second == null || firstId == secondId)
		{
			return false;
		}
		if (!_byId.TryGetValue(firstId, out Entry one) || !one.CheckedOut)
		{
			return false;
		}
		if (!_byId.TryGetValue(secondId, out Entry other) || !other.CheckedOut)
		{
			return false;
		}
		one.Data = first.Clone();
		other.Data = second.Clone();
		MarkClean(first);
		MarkClean(second);
		return true;
	}
	public UserRole RoleOf(int characterId)
	{
		return UserRole.User;
	}
	public int FeedbackPointsOf(int characterId)
	{
		return 0;
	}
	public void CheckIn(int characterId, CharacterRecord record)
	{
		// An unknown id or a null record is ignored. The checked-out flag is not tested, so
		// CheckIn stores the record whenever the id exists.
		if (record != null && _byId.TryGetValue(characterId, out Entry entry))
		{
			entry.Data = record.Clone();
			entry.CheckedOut = false;
			MarkClean(record);
		}
	}
	private static void MarkClean(CharacterRecord record)
	{
		record.Skills.MarkClean();
		record.Inventory.MarkClean();
		record.Equipment.MarkClean();
		record.Bank.MarkClean();
		record.Quests.MarkClean();
		record.Collection.MarkClean();
	}
}
