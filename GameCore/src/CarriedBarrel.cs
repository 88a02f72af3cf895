/*
 * Mirrors the barrel the local character carries, rebuilt from carried messages drained from a
 * WorldClient. Each message replaces the whole state. Entries are built with their item
 * definitions, BarrelWorth holds per-skill XP after the bonus, and Worth holds this character's
 * share of that XP. Changing to a different client, or to null, resets to empty before anything is
 * drained.
 */
using System;
using System.Collections.Generic;
namespace GameCore;
public sealed class CarriedBarrel
{
	private readonly List<StationStorageSession.Entry> _entries = new List<StationStorageSession.Entry>();
	private readonly List<SkillXp> _worth = new List<SkillXp>();
	private readonly List<SkillXp> _barrelWorth = new List<SkillXp>();
	private WorldClient _drainedFor;
	public IReadOnlyList<StationStorageSession.Entry> Entries => _entries;
	public IReadOnlyList<SkillXp> Worth => _worth;
	public IReadOnlyList<SkillXp> BarrelWorth => _barrelWorth;
	/// <summary>
	/// Kept at 1 or more; Apply turns a zero or negative count from a message into 1.
	/// </summary>
	public int Sharers { get; private set; } = 1;
	public int FishCount
	{
		get
		{
			int total = 0;
			for (int i = 0; i < _entries.Count; i++)
			{
				total += _entries[i].Quantity;
			}
			return total;
		}
	}
	public bool IsCarrying => _entries.Count > 0;
	public int TotalXp => DeliveryRules.Total(_worth);
	public int BonusPermille { get; private set; }
	public HaulEvent BonusKind { get; private set; }
	public bool GoesBack { get; private set; }
	public void Update(WorldClient client)
	{
		// This is a reference comparison, so only a different client object (or null) triggers the
		// reset.
		if (client != _drainedFor)
		{
			_drainedFor = client;
			Reset();
		}
		if (client != null)
		{
			while (client.TryDequeueCarried(out var message))
			{
				Apply(client, in message);
			}
		}
	}
	private void Apply(WorldClient client, in CarriedMessage message)
	{
		// The three lists are cleared together so nothing from the previous message survives.
		_entries.Clear();
		_worth.Clear();
		_barrelWorth.Clear();
		Sharers = ((message.Sharers > 0) ? message.Sharers : 1);
		// A negative bonus from a message is treated as no bonus.
		BonusPermille = ((message.BonusPermille > 0) ? message.BonusPermille : 0);
		BonusKind = HaulEvents.FromByte(message.BonusKind);
		GoesBack = message.GoesBack;
		StorageSlot[] slots = message.Slots;
		if (slots != null)
		{
			for (int i = 0; i < slots.Length; i++)
			{
				client.Items.TryGet(slots[i].ItemId, out var definition);
				_entries.Add(new StationStorageSession.Entry(slots[i].Slot, slots[i].ItemId, slots[i].Quantity, definition));
				DeliveryRules.Add(definition, slots[i].Quantity, _barrelWorth);
			}
			// The bonus is applied to the whole barrel's XP per skill first, and only then split
			// among the sharers, so Worth is derived from the post-bonus figure.
			for (int k = 0; k < _barrelWorth.Count; k++)
			{
				_barrelWorth[k] = new SkillXp(_barrelWorth[k].Skill, DeliveryRules.WithBonus(_barrelWorth[k].Xp, BonusPermille));
				_worth.Add(new SkillXp(_barrelWorth[k].Skill, ShareRules.ShareOf(_barrelWorth[k].Xp, Sharers)));
			}
			// Sorting happens after the XP pass, so Entries ends up in slot order: slots 3, 1
			// become 1, 3.
			_entries.Sort((StationStorageSession.Entry left, StationStorageSession.Entry right) => left.Slot.CompareTo(right.Slot));
		}
	}
	private void Reset()
	{
		_entries.Clear();
		_worth.Clear();
		_barrelWorth.Clear();
		Sharers = 1;
		BonusPermille = 0;
		BonusKind = HaulEvent.None;
		GoesBack = false;
	}
}
