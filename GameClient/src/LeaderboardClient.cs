using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace GameClient
{
    /// <summary>
    /// Fetches the account-backed leaderboards and keeps the answer.
    ///
    /// The pages only ever read this cache; a board whose answer is not here yet is
    /// simply a board that says so.
    ///
    /// Categories
    /// ----------
    /// <c>overall</c> and <c>overall-xp</c> are the account totals; every other
    /// category is named on the server, and the board it gets back carries its own
    /// title and says whether it is a skill's.
    ///
    /// <see cref="Version"/> goes up whenever a fetch starts, fails or lands, so a
    /// page can tell that something it draws has changed.
    /// </summary>
    public sealed class LeaderboardClient : MonoBehaviour
    {
        public const string OverallLevelCategory = "overall";
        public const string OverallXpCategory = "overall-xp";

        private const string SkillKind = "skill";

        // How many rows one fetch asks for.
        public const int PageSize = 200;

        private const int TimeoutSeconds = 15;

        public enum Status
        {
            /// <summary>Nothing asked yet.</summary>
            Missing,
            Fetching,
            Ready,
            Failed,
        }

        /// <summary>One ranked character as the account server reports it.</summary>
        [Serializable]
        public class Entry
        {
            public int rank;
            public int characterId;
            public string characterName;
            public int level;
            public long xp;
            public int maxedSkills;
        }

        /// <summary>One cached board: what it is called, whether it is skill XP, and where it stands.</summary>
        public sealed class Board
        {
            public string Category;
            public string Title;

            /// <summary>Whether the category is a skill's rather than an account total.</summary>
            public bool IsSkill;

            /// <summary>Every character the server knows on it, not how many came down.</summary>
            public int TotalEntries;

            /// <summary>The rows that came down, in rank order: the top of the board.</summary>
            public IReadOnlyList<Entry> Entries;
            public float FetchedAt;
        }

        private sealed class Slot
        {
            public Status State;
            public Board Board;
            public string Error = string.Empty;
        }

        [Serializable]
        private class LeaderboardResponse
        {
            public string category;
            public string title;
            public string kind;
            public int offset;
            public int limit;
            public int totalEntries;
            public Entry[] entries;
        }

        [Serializable]
        private class ErrorResponse
        {
            public string error;
        }

        /// <summary>
        /// Ignores case, so "Overall" and "overall" share one slot and one fetch.
        /// </summary>
        private readonly Dictionary<string, Slot> _slots =
            new Dictionary<string, Slot>(StringComparer.OrdinalIgnoreCase);

        public int Version { get; private set; }

        /// <summary>Where a category stands; a category never asked for is <c>Missing</c>.</summary>
        public Status StateOf(string category) =>
            _slots.TryGetValue(category, out var slot) ? slot.State : Status.Missing;

        public Board BoardOf(string category) => _slots.TryGetValue(category, out var slot) ? slot.Board : null;

        /// <summary>Why the last fetch for a category failed, or an empty string.</summary>
        public string ErrorOf(string category) => _slots.TryGetValue(category, out var slot) ? slot.Error : string.Empty;

        /// <summary>
        /// Fetches a category only when its board is missing, failed, or older than
        /// <paramref name="maxAgeSeconds"/> — which is what opening a panel should ask
        /// for.
        /// </summary>
        public void FetchIfStale(string baseUrl, string category, float maxAgeSeconds)
        {
            if (!_slots.TryGetValue(category, out var slot))
            {
                Fetch(baseUrl, category);
                return;
            }
            switch (slot.State)
            {
            case Status.Fetching:
                return;
            // A Ready slot always has a Board, set in FetchRoutine before the state changes.
            // realtimeSinceStartup keeps counting while time is paused or scaled, so age is
            // measured in real seconds.
            case Status.Ready when Time.realtimeSinceStartup - slot.Board.FetchedAt < maxAgeSeconds:
                return;
            default:
                Fetch(baseUrl, category);
                return;
            }
        }

        /// <summary>Fetches a category, unless one is already in flight for it.</summary>
        public void Fetch(string baseUrl, string category)
        {
            // An empty url or category makes no slot, so the category still reads as Missing.
            if (string.IsNullOrEmpty(baseUrl) || string.IsNullOrEmpty(category))
            {
                return;
            }
            if (!_slots.TryGetValue(category, out var slot))
            {
                slot = new Slot();
                _slots[category] = slot;
            }
            if (slot.State == Status.Fetching)
            {
                // The fetch already asked for is the right one: two requests for
                // the same category racing would settle the slot on whichever
                // answered last.
                return;
            }
            slot.State = Status.Fetching;
            // The old Board is kept while fetching, so a page can keep drawing the last answer
            // until the new one lands.
            slot.Error = string.Empty;
            Version++;

            // One page of PageSize rows from the top of the board.
            var url = $"{baseUrl.TrimEnd('/')}/api/leaderboards" +
                      $"?category={UnityWebRequest.EscapeURL(category)}&limit={PageSize}";
            // The slot object is passed along rather than looked up again by name, so the answer
            // lands in this slot.
            StartCoroutine(FetchRoutine(url, category, slot));
        }

        private IEnumerator FetchRoutine(string url, string category, Slot slot)
        {
            using var request = UnityWebRequest.Get(url);
            request.timeout = TimeoutSeconds;
            request.SetRequestHeader("Accept", "application/json");
            // The request is disposed when the coroutine ends; if this object is destroyed
            // mid-flight, the slot stays Fetching.
            yield return request.SendWebRequest();

            if (request.result == UnityWebRequest.Result.ConnectionError
                || request.result == UnityWebRequest.Result.DataProcessingError)
            {
                Fail(slot, "Could not reach the account server.");
                yield break;
            }
            // ProtocolError is not caught above, so any status except 200 ends up here, and a
            // non-200 that did connect shows the server's message.
            if (request.responseCode != 200)
            {
                // The server's own error body when it has one, so a refusal
                // says what the refusal said rather than an HTTP number.
                Fail(slot, ReadError(request.downloadHandler.text, request.responseCode));
                yield break;
            }

            LeaderboardResponse response;
            try
            {
                response = JsonUtility.FromJson<LeaderboardResponse>(request.downloadHandler.text);
            }
            catch (Exception)
            {
                response = null;
            }
            // JsonUtility returns null for a null or empty body, and a body without an entries
            // array counts as unreadable rather than as an empty board.
            if (response == null || response.entries == null)
            {
                Fail(slot, "The account server's answer could not be read.");
                yield break;
            }

            slot.Board = new Board
            {
                Category = !string.IsNullOrEmpty(response.category) ? response.category : category,
                Title = response.title ?? string.Empty,
                IsSkill = response.kind == SkillKind,
                TotalEntries = response.totalEntries,
                Entries = response.entries,
                FetchedAt = Time.realtimeSinceStartup,
            };
            slot.Error = string.Empty;
            // The state turns Ready only after Board is set, so a reader that sees Ready always
            // finds a board.
            slot.State = Status.Ready;
            Version++;
        }

        /// <summary>
        /// Keeps the last good Board, so BoardOf can still return something for a Failed category.
        /// </summary>
        private void Fail(Slot slot, string message)
        {
            slot.Error = message;
            slot.State = Status.Failed;
            Version++;
        }

        private static string ReadError(string body, long statusCode)
        {
            try
            {
                var error = JsonUtility.FromJson<ErrorResponse>(body);
                // An error body that is JSON but has no error field falls through to the HTTP
                // number too.
                if (error != null && !string.IsNullOrEmpty(error.error))
                {
                    return error.error;
                }
            }
            catch (Exception)
            {
                // Not JSON - say what the HTTP number says rather than nothing.
            }
            return $"The account server refused the request (HTTP {statusCode}).";
        }
    }
}
