using System;
using System.Collections;
using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.Networking;

namespace GameClient
{
    /// <summary>
    /// Reads the account service's published world list and nothing else.
    ///
    /// <para>
    /// Panels populate their world box entirely from <see cref="Worlds"/>.  Selecting a world is
    /// separate from connecting and never changes the account-service address that supplied this
    /// list.
    /// </para>
    /// </summary>
    public sealed class WorldDirectory : MonoBehaviour
    {
        public enum Status
        {
            Idle,
            Loading,
            Succeeded,
            Failed,
        }

        [Serializable]
        private class WorldListResponse
        {
            public WorldResponse[] worlds;
        }

        [Serializable]
        private class WorldResponse
        {
            public string id;
            public string displayName;
            public string address;
            public int port;
            public int population;
            public bool populationKnown;
        }

        WorldInfo[] _worlds = Array.Empty<WorldInfo>();

        /// <summary>
        /// Replaced as a whole array, never edited in place; empty after any failure.
        /// </summary>
        public IReadOnlyList<WorldInfo> Worlds => _worlds;
        public Status State { get; private set; }
        public string Error { get; private set; } = string.Empty;

        /// <summary>
        /// Increments whenever a request finishes, succeeds or fails. Panel state machines use it to
        /// accept only the reply for their latest request and ignore an earlier one that is late or a
        /// duplicate.
        /// </summary>
        public int Generation { get; private set; }

        /// <summary>
        /// Submits one request, unless one is already loading. A blank address is a deliberate
        /// failure, not a local-host fallback.
        /// </summary>
        public void Refresh(string accountServiceUrl)
        {
            // A second Refresh while one is in flight is dropped, not queued.
            if (State == Status.Loading)
                return;

            StartCoroutine(Discover(accountServiceUrl));
        }

        IEnumerator Discover(string baseUrl)
        {
            // A blank address fails at once without ever entering Loading; Generation still moves
            // so waiting panels see a reply.
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                _worlds = Array.Empty<WorldInfo>();
                Error = "No account service is configured for server discovery.";
                State = Status.Failed;
                Generation++;
                yield break;
            }

            State = Status.Loading;
            Error = string.Empty;

            using (var request = UnityWebRequest.Get($"{baseUrl.TrimEnd('/')}/api/worlds"))
            {
                // Fifteen seconds; a timeout lands in the failure branch below like any other
                // network error.
                request.timeout = 15;
                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    _worlds = Array.Empty<WorldInfo>();
                    Error = $"Could not retrieve the world list from {baseUrl}. Check your connection and try again.";
                    State = Status.Failed;
                    Generation++;
                    yield break;
                }

                WorldListResponse response;
                try
                {
                    // JsonUtility throws on malformed text; that is caught and treated like a
                    // missing list.
                    response = JsonUtility.FromJson<WorldListResponse>(request.downloadHandler.text);
                }
                catch (Exception)
                {
                    response = null;
                }

                // A null response or a body with no "worlds" key are both rejected; an empty array
                // is a success with no worlds.
                if (response?.worlds == null)
                {
                    _worlds = Array.Empty<WorldInfo>();
                    Error = "The account server sent a world list this client did not understand.";
                    State = Status.Failed;
                    Generation++;
                    yield break;
                }

                var worlds = new WorldInfo[response.worlds.Length];
                for (int i = 0; i < response.worlds.Length; i++)
                {
                    var world = response.worlds[i];
                    // Copied field by field; missing JSON fields arrive as null strings, 0 or
                    // false.
                    worlds[i] = new WorldInfo
                    {
                        Id = world.id,
                        DisplayName = world.displayName,
                        Address = world.address,
                        Port = world.port,
                        Population = world.population,
                        PopulationKnown = world.populationKnown,
                    };
                }

                _worlds = worlds;
                State = Status.Succeeded;
                // Bumped last, after the list and State are set, so a panel seeing the new
                // generation reads a finished result.
                Generation++;
            }
        }
    }
}
