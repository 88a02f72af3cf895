/*
 * Works out which character's swing caused a hit on an entity, and caches the answer by hit
 * sequence so a repeated report resolves the same way. Resolve checks the cache and otherwise
 * calls Claim. Claim tries the local character first, keeping its blow kind, then the other
 * characters in the swing log, downgrading their kind to Normal. TryClaim accepts a swing only if
 * it targets this entity, falls inside a tick window around its expected landing, and is not the
 * swing last claimed for that character.
 */
using System.Collections.Generic;
namespace GameCore;
public sealed class BlowAttribution
{
	public const int EarlyTicks = 3;
	public const int LateTicks = 20;
	/// <summary>
	/// Only the newest 64 sequences stay cached; _order keeps their arrival order so the oldest can
	/// be evicted.
	/// </summary>
	private const int Remembered = 64;
	private readonly Dictionary<int, Blow> _resolved = new Dictionary<int, Blow>();
	private readonly Queue<int> _order = new Queue<int>();
	/// <summary>
	/// Per character, the Count and ArrivedTick of the last swing claimed. A swing matching both is
	/// the same swing, so it cannot be credited for a second hit.
	/// </summary>
	private readonly Dictionary<int, (int Count, uint ArrivedTick)> _spent = new Dictionary<int, (int, uint)>();
	public Blow Resolve(SwingLog swings, int localCharacterId, int entityId, int sequence, uint hitTick)
	{
		// A cached result is returned even when it is an unclaimed default, so a sequence that
		// found no swing is not retried.
		if (_resolved.TryGetValue(sequence, out var existing))
		{
			return existing;
		}
		Blow blow = Claim(swings, localCharacterId, entityId, hitTick);
		_resolved[sequence] = blow;
		_order.Enqueue(sequence);
		// A sequence is queued only once, because a cached sequence returns early above. The 65th
		// distinct sequence therefore evicts the first.
		if (_order.Count > Remembered)
		{
			_resolved.Remove(_order.Dequeue());
		}
		return blow;
	}
	public void Clear()
	{
		_resolved.Clear();
		_order.Clear();
		_spent.Clear();
	}
	private Blow Claim(SwingLog swings, int localCharacterId, int entityId, uint hitTick)
	{
		if (swings == null)
		{
			return default(Blow);
		}
		if (TryClaim(swings, localCharacterId, entityId, hitTick, keepKind: true, out var blow))
		{
			return blow;
		}
		IReadOnlyList<int> characters = swings.Characters;
		for (int i = 0; i < characters.Count; i++)
		{
			int characterId = characters[i];
			if (characterId != localCharacterId && TryClaim(swings, characterId, entityId, hitTick, keepKind: false, out var other))
			{
				return other;
			}
		}
		return default(Blow);
	}
	private bool TryClaim(SwingLog swings, int characterId, int entityId, uint hitTick, bool keepKind, out Blow blow)
	{
		blow = default(Blow);
		if (!swings.TryGet(characterId, out var swing) || swing.Target.Kind != TargetKind.Entity || swing.Target.Id != entityId)
		{
			return false;
		}
		if (_spent.TryGetValue(characterId, out (int Count, uint ArrivedTick) spent) && spent.Count == swing.Count && spent.ArrivedTick == swing.ArrivedTick)
		{
			return false;
		}
		uint expected = swing.ExpectedLandingTick;
		// With expected = 100, hits on ticks 97 through 120 are accepted. Tick 96 is too early and
		// tick 121 too late.
		if (hitTick + EarlyTicks < expected || hitTick > expected + LateTicks)
		{
			return false;
		}
		// The swing is marked as spent only once every check has passed.
		_spent[characterId] = (swing.Count, swing.ArrivedTick);
		blow = new Blow(characterId, swing.Animation, keepKind ? swing.Kind : BlowKind.Normal);
		return true;
	}
	public readonly struct Blow
	{
		public int CharacterId { get; }
		public AttackAnimation Animation { get; }
		public BlowKind Kind { get; }
		public bool IsClaimed => Animation != AttackAnimation.None;
		internal Blow(int characterId, AttackAnimation animation, BlowKind kind)
		{
			CharacterId = characterId;
			Animation = animation;
			Kind = kind;
		}
	}
}
