/*
 * Persistence contract for character records: check a record out by name, flush one or two records
 * by id, check it back in, and look up role and feedback points. IAsyncCharacterStore adds void
 * Begin variants whose results are polled with TryDequeueCompletion, and StoreCompletionKind names
 * only CheckOut and Flush.
 */
namespace GameCore;

public interface ICharacterStore
{
    CheckOutResult CheckOut(string name, out int characterId, out CharacterRecord record);
    FlushResult Flush(int characterId, CharacterRecord record);
    bool FlushPair(int firstId, CharacterRecord first, int secondId, CharacterRecord second);
    void CheckIn(int characterId, CharacterRecord record);
    UserRole RoleOf(int characterId);
    int FeedbackPointsOf(int characterId);
}

public interface IAsyncCharacterStore : ICharacterStore
{
    void BeginCheckOut(int token, string name);
    void BeginFlush(int characterId, CharacterRecord record);
    void BeginCheckIn(int characterId, CharacterRecord record);
    bool TryDequeueCompletion(out StoreCompletion completion);
}

public enum StoreCompletionKind : byte
{
    CheckOut = 0,
    Flush = 1,
}

public enum UserRole
{
    User = 0,
    Administrator = 1,
}
