using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>The group itself — who is in it, and who changes that. [28]</summary>
    public sealed class Party
    {
        private readonly List<int> _members = new List<int>();

        internal Party(int id, int leaderCharacterId)
        {
            Id = id;
            LeaderCharacterId = leaderCharacterId;
            // The leader is always member zero when created, and an empty group is never made.
            _members.Add(leaderCharacterId);
        }

        public int Id { get; }
        public int LeaderCharacterId { get; private set; }

        public int Count => _members.Count;
        public IReadOnlyList<int> Members => _members;
        public bool Contains(int characterId) => _members.Contains(characterId);

        /// <summary>How drops here are decided.</summary>
        public PartyLootMode LootMode { get; private set; }

        /// <summary>Who had the drop the last time anyone was asked.</summary>
        public int LastLootCharacterId { get; private set; }

        /// <summary>How many round-robin drops this group has decided. Wraps; never resets within the group.</summary>
        public uint LootTurns { get; private set; }

        internal bool SetLootMode(PartyLootMode mode)
        {
            if (LootMode == mode) return false;
            LootMode = mode;
            return true;
        }

        /// <summary>
        /// The member a drop goes to now, in roster order from right after the
        /// one it last went to — so the first drop goes to the first in the
        /// roster, and being present is the only way to be asked at all.
        /// Zero when nobody here is near enough to take it.
        /// </summary>
        internal int TakeLootTurn(IReadOnlyList<int> present)
        {
            int size = _members.Count;
            // If the last taker has left, IndexOf gives -1, and the count starts again from the
            // top of the roster.
            int start = _members.IndexOf(LastLootCharacterId) + 1;
            for (int i = 0; i < size; i++)
            {
                int id = _members[(start + i) % size];
                for (int j = 0; j < present.Count; j++)
                {
                    if (present[j] != id) continue;
                    LastLootCharacterId = id;
                    // It counts only turns actually given; a drop nobody present could take leaves
                    // it and the last taker alone.
                    LootTurns++;
                    return id;
                }
            }
            return 0;
        }

        internal void Add(int characterId) => _members.Add(characterId);

        /// <summary>Hand the group to a member. Nobody else moves — it is a choice, not a shuffle.</summary>
        internal bool TryMakeLeader(int characterId)
        {
            if (!_members.Contains(characterId)) return false;
            LeaderCharacterId = characterId;
            return true;
        }

        /// <summary>
        /// Losing the leader must not leave the group without one, or nobody
        /// could kick the rest out of it.
        /// </summary>
        internal void Remove(int characterId)
        {
            if (!_members.Remove(characterId)) return;
            if (LeaderCharacterId == characterId && _members.Count > 0)
                LeaderCharacterId = _members[0];
        }
    }

    /// <summary>
    /// The server's one truth about who is grouped with whom.
    ///
    /// Two characters share a party only when there is a party they both stand
    /// in, and nothing else.
    /// </summary>
    public sealed class PartyTable
    {
        private readonly Dictionary<int, Party> _parties = new Dictionary<int, Party>();
        private readonly Dictionary<int, Party> _byCharacter = new Dictionary<int, Party>();
        private int _nextId = 1;

        public int Count => _parties.Count;

        public bool TryGetForCharacter(int characterId, out Party party)
            => _byCharacter.TryGetValue(characterId, out party);

        public bool TryGetById(int partyId, out Party party)
            => _parties.TryGetValue(partyId, out party);

        /// <summary>True only when both stand in the same party. A real character is always with itself.</summary>
        public bool AreTogether(int a, int b)
        {
            // Character 0 is nobody and is never with anyone, itself included.
            if (a == b) return a != 0;
            return _byCharacter.TryGetValue(a, out var party) && party.Contains(b);
        }

        public PartyResult TryCreate(int leaderCharacterId, out Party party)
        {
            party = null;

            if (_byCharacter.ContainsKey(leaderCharacterId)) return PartyResult.AlreadyInAParty;

            party = new Party(_nextId++, leaderCharacterId);
            _parties[party.Id] = party;
            _byCharacter[leaderCharacterId] = party;
            return PartyResult.Ok;
        }

        public PartyResult TryJoin(Party party, int characterId)
        {
            if (_byCharacter.ContainsKey(characterId)) return PartyResult.AlreadyInAParty;

            // Ten members at most, the leader counted.
            if (party.Count >= 10) return PartyResult.PartyFull;

            // The party passed in is assumed to be listed in this table; that isn't checked here.
            party.Add(characterId);
            _byCharacter[characterId] = party;
            return PartyResult.Ok;
        }

        public bool Leave(int characterId)
        {
            if (!_byCharacter.TryGetValue(characterId, out var party)) return false;

            _byCharacter.Remove(characterId);
            party.Remove(characterId);

            // A group of one ends: the last member is taken off too and no longer counts as in a
            // party.
            if (party.Count < 2) Disband(party);
            return true;
        }

        public void Disband(Party party)
        {
            var members = party.Members;
            // Members is read only, so the list the party holds is left as it was.
            for (int i = 0; i < members.Count; i++) _byCharacter.Remove(members[i]);
            _parties.Remove(party.Id);
        }
    }

    /// <summary>
    /// The client's mirror of its own party: who is in it and who is asking.
    /// Read-only apart from the drain.
    /// </summary>
    public sealed class PartyBook
    {
        private readonly List<PartyMember> _members = new List<PartyMember>();

        public int PartyId { get; private set; }
        public int LeaderCharacterId { get; private set; }

        public PartyLootMode LootMode { get; private set; }
        public uint LootTurns { get; private set; }
        public int LastLootCharacterId { get; private set; }

        public IReadOnlyList<PartyMember> Members => _members;
        public bool InAParty => PartyId != 0;

        public int InvitedByCharacterId { get; private set; }
        public string InvitedByName { get; private set; } = string.Empty;
        public bool HasInvite => InvitedByCharacterId != 0;

        /// <summary>The outcome of the party's last decision — failures included.</summary>
        public PartyResult LastResult { get; private set; }

        /// <summary>Increments on every decision, so a failure repeated reads as fresh.</summary>
        public int ResultSerial { get; private set; }

        public bool Contains(int characterId)
        {
            for (int i = 0; i < _members.Count; i++)
                if (_members[i].CharacterId == characterId) return true;
            return false;
        }

        /// <summary>Only the leader decides who stays, and who takes the next drop.</summary>
        public bool IsLeader(int characterId) => InAParty && LeaderCharacterId == characterId;

        public string NameOf(int characterId)
        {
            for (int i = 0; i < _members.Count; i++)
                if (_members[i].CharacterId == characterId) return _members[i].Name;
            return null;
        }

        public void Poll(WorldClient client)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));

            while (client.TryDequeueParty(out var message))
            {
                // Each message is the whole party picture, so the members are replaced outright
                // rather than merged.
                PartyId = message.PartyId;
                LeaderCharacterId = message.LeaderCharacterId;
                LootMode = message.LootMode;
                LootTurns = message.LootTurns;
                LastLootCharacterId = message.LastLootCharacterId;
                _members.Clear();
                if (message.Members != null) _members.AddRange(message.Members);
                LastResult = message.Result;
                // Counted per message, so two failures in a row with the same result still show as
                // two.
                ResultSerial++;
            }

            while (client.TryDequeuePartyInvite(out var invite))
            {
                // A later invite replaces an earlier one; only the last asker is kept.
                InvitedByCharacterId = invite.FromCharacterId;
                InvitedByName = invite.FromName ?? string.Empty;
            }
        }

        public void Clear()
        {
            PartyId = 0;
            LeaderCharacterId = 0;
            LootMode = PartyLootMode.FreeForAll;
            LootTurns = 0;
            LastLootCharacterId = 0;
            _members.Clear();
            InvitedByCharacterId = 0;
            InvitedByName = string.Empty;
            LastResult = PartyResult.Ok;
            ResultSerial = 0;
        }
    }
}
