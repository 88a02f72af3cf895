/*
 * Fits a synchronous ICharacterStore to the async interface by doing the work inside each Begin
 * call and queueing the result as a StoreCompletion for TryDequeueCompletion. The synchronous
 * members pass straight through to the inner store. Completions come out in the order their calls
 * began, and BeginCheckIn queues nothing.
 */
using System;
using System.Collections.Generic;
namespace GameCore;
/// <summary>
/// Kind tells which fields are filled. A CheckOut completion sets Token, CheckOut, CharacterId and
/// Record; a Flush completion sets Flush and CharacterId.
/// </summary>
public struct StoreCompletion
{
	public StoreCompletionKind Kind;
	public int Token;
	public CheckOutResult CheckOut;
	public FlushResult Flush;
	public int CharacterId;
	public CharacterRecord Record;
	public static StoreCompletion CheckedOut(int token, CheckOutResult result, int characterId, CharacterRecord record)
	{
		return new StoreCompletion
		{
			Kind = StoreCompletionKind.CheckOut,
			Token = token,
			CheckOut = result,
			CharacterId = characterId,
			Record = record
		};
	}
	public static StoreCompletion Flushed(int characterId, FlushResult result)
	{
		return new StoreCompletion
		{
			Kind = StoreCompletionKind.Flush,
			Flush = result,
			CharacterId = characterId
		};
	}
}
public sealed class InlineAsyncCharacterStore : IAsyncCharacterStore, ICharacterStore
{
	private readonly ICharacterStore _inner;
	private readonly Queue<StoreCompletion> _completions = new Queue<StoreCompletion>();
	public ICharacterStore Inner => _inner;
	public InlineAsyncCharacterStore(ICharacterStore inner)
	{
		_inner = inner ?? throw new ArgumentNullException("inner");
	}
	public CheckOutResult CheckOut(string name, out int characterId, out CharacterRecord record)
	{
		return _inner.CheckOut(name, out characterId, out record);
	}
	public FlushResult Flush(int characterId, CharacterRecord record)
	{
		return _inner.Flush(characterId, record);
	}
	public bool FlushPair(int firstId, CharacterRecord first, int secondId, CharacterRecord second)
	{
		return _inner.FlushPair(firstId, first, secondId, second);
	}
	public void CheckIn(int characterId, CharacterRecord record)
	{
		_inner.CheckIn(characterId, record);
	}
	public UserRole RoleOf(int characterId)
	{
		return _inner.RoleOf(characterId);
	}
	public int FeedbackPointsOf(int characterId)
	{
		return _inner.FeedbackPointsOf(characterId);
	}
	public void BeginCheckOut(int token, string name)
	{
		// The inner checkout finishes before this returns, so its completion is ready on the next
		// dequeue. The token lets the caller match the completion to its request.
		CheckOutResult result = _inner.CheckOut(name, out var characterId, out var record);
		_completions.Enqueue(StoreCompletion.CheckedOut(token, result, characterId, record));
	}
	public void BeginFlush(int characterId, CharacterRecord record)
	{
		_completions.Enqueue(StoreCompletion.Flushed(characterId, _inner.Flush(characterId, record)));
	}
	public void BeginCheckIn(int characterId, CharacterRecord record)
	{
		// No completion is queued for a check-in.
		_inner.CheckIn(characterId, record);
	}
	public bool TryDequeueCompletion(out StoreCompletion completion)
	{
		if (_completions.Count > 0)
		{
			completion = _completions.Dequeue();
			return true;
		}
		completion = default(StoreCompletion);
		return false;
	}
}
