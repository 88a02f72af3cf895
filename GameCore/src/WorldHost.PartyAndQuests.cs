/*
 * Runs party membership and the server side of quest progress. Party changes copy the member list
 * into _partyNotifyScratch before changing the party, so NotifyCopied also reaches members who
 * were just removed. SendPartyTo then builds a separate message for each recipient from that
 * recipient's current party. Quest spawns are swept on a throttle: stale spawn records are tidied,
 * each online peer's due spawns and arrivals are collected, and then spawned or recorded.
 * SendQuestLog forces the next sweep to run and refreshes hidden creatures and the party view.
 * Kills pass through SettleKill, which can count kill objectives and complete ambush steps for
 * witnesses.
 */
using System;
using System.Numerics;

namespace GameCore {
    public sealed partial class WorldHost {
        /// <summary>
        /// An invite counts only while its inviter id is nonzero and the tick has not passed its
        /// expiry. The invite is cleared on every path, including the failure replies, so a refused
        /// or stale invite cannot be accepted a second time.
        /// </summary>
        private void AcceptPartyInvite(WorldHost.Peer peer) {
            if (peer.InvitedByCharacterId == 0 || _world.Tick > peer.InviteExpiresAtTick) {
                ClearInvite(peer);
                SendPartyTo(peer.CharacterId, PartyResult.NoInvite);
                return;
            }
            // The inviter is read before ClearInvite, because ClearInvite zeroes
            // InvitedByCharacterId.
            int inviter = peer.InvitedByCharacterId;
            ClearInvite(peer);
            // The joiner must not already be in any party, whoever invited them.
            if (_parties.TryGetForCharacter(peer.CharacterId, out _)) {
                SendPartyTo(peer.CharacterId, PartyResult.AlreadyInAParty);
                return;
            }
            // The inviter must still be online. An offline inviter is reported to the joiner as
            // NoSuchCharacter.
            if (!_peersByCharacter.TryGetValue(inviter, out WorldHost.Peer leaderPeer)) {
                SendPartyTo(peer.CharacterId, PartyResult.NoSuchCharacter);
                return;
            }
            // An inviter with no party gets one created for them here. If the inviter is already
            // in a party, the invite is only honoured when the inviter leads it.
            if (!_parties.TryGetForCharacter(inviter, out Party party)) {
                PartyResult create = _parties.TryCreate(inviter, out party);
                if (create != PartyResult.Ok) {
                    SendPartyTo(peer.CharacterId, create);
                    return;
                }
            } else if (party.LeaderCharacterId != inviter) {
                SendPartyTo(peer.CharacterId, PartyResult.NotTheLeader);
                return;
            }
            // TryJoin can still refuse, for example because of limits enforced in the party store.
            // Its result goes back to the joiner only, and no member is notified.
            PartyResult result = _parties.TryJoin(party, peer.CharacterId);
            if (result != PartyResult.Ok) {
                SendPartyTo(peer.CharacterId, result);
                return;
            }
            // Every online member hears the new membership, including the newcomer.
            NotifyParty(party);
        }
        /// <summary>
        /// Clears the invite and answers Ok. SendPartyTo attaches whatever party the decliner is
        /// already in, or an empty party if they are in none.
        /// </summary>
        private void DeclinePartyInvite(WorldHost.Peer peer) {
            ClearInvite(peer);
            SendPartyTo(peer.CharacterId, PartyResult.Ok);
        }
        /// <summary>
        /// Zero in both fields is the "no invite" state that AcceptPartyInvite checks for. The peer
        /// is also sent an invite message with sender id 0.
        /// </summary>
        private void ClearInvite(WorldHost.Peer peer) {
            peer.InvitedByCharacterId = 0;
            peer.InviteExpiresAtTick = 0;
            _transport.SendPartyInvite(peer.PeerId, new PartyInviteMessage {FromCharacterId = 0, FromName = string.Empty});
        }
        /// <summary>
        /// LeaveParty returns false only when the character is in no party, so that is the only
        /// case that gets a reply here. A successful leave is reported through its notifications.
        /// </summary>
        private void LeavePartyByRequest(WorldHost.Peer peer) {
            if (!LeaveParty(peer.CharacterId)) {
                SendPartyTo(peer.CharacterId, PartyResult.NotInAParty);
            }
        }

        /// <summary>Removes one character from their party and tells the whole party what its membership now is, party dissolving if that removal left one member behind,
        /// which removes them too, so the lone survivor always hears the party empty.</summary>

        /// <returns>Whether that character was in a party at all.</returns>

        private bool LeaveParty(int characterId) {
            if (!_parties.TryGetForCharacter(characterId, out Party party)) {
                return false;
            }
            // The member list is copied before Leave changes the party, so the leaver and anyone
            // dropped by a resulting disband stay in the recipient list. SendPartyTo looks up each
            // recipient's party afresh, so anyone no longer in a party gets the empty message.
            _partyNotifyScratch.Clear();
            _partyNotifyScratch.AddRange(party.Members);
            _parties.Leave(characterId);
            // Everyone who was in the party hears where they stand, including a lone survivor whose party just disbanded, which they must hear as empty,
            // and the one who left.
            NotifyCopied();
            return true;
        }
        /// <summary>
        /// A kick needs three things, checked in order: the caller leads a party, the target is not
        /// the caller, and the target belongs to that party. The first failed check is the one
        /// reported.
        /// </summary>
        private void KickFromParty(WorldHost.Peer peer, int characterId) {
            if (!_parties.TryGetForCharacter(peer.CharacterId, out Party party)) {
                SendPartyTo(peer.CharacterId, PartyResult.NotInAParty);
                return;
            }
            if (party.LeaderCharacterId != peer.CharacterId) {
                SendPartyTo(peer.CharacterId, PartyResult.NotTheLeader);
                return;
            }
            if (characterId == peer.CharacterId) {
                SendPartyTo(peer.CharacterId, PartyResult.ThatIsYou);
                return;
            }
            if (!party.Contains(characterId)) {
                SendPartyTo(peer.CharacterId, PartyResult.NoSuchCharacter);
                return;
            }
            // The ex-member must also hear that they left before the disband, if no other member remains.
            LeaveParty(characterId);
        }
        /// <summary>
        /// Only the leader may disband. The member list is copied before Disband, so the
        /// notification list does not depend on what Disband leaves in party.Members.
        /// </summary>
        private void DisbandParty(WorldHost.Peer peer) {
            if (!_parties.TryGetForCharacter(peer.CharacterId, out Party party)) {
                SendPartyTo(peer.CharacterId, PartyResult.NotInAParty);
                return;
            }
            if (party.LeaderCharacterId != peer.CharacterId) {
                SendPartyTo(peer.CharacterId, PartyResult.NotTheLeader);
                return;
            }
            _partyNotifyScratch.Clear();
            _partyNotifyScratch.AddRange(party.Members);
            _parties.Disband(party);
            NotifyCopied();
        }
        /// <summary>
        /// Promotion has the same leader and self checks as a kick. TryMakeLeader returning false
        /// is reported as NoSuchCharacter.
        /// </summary>
        private void PromotePartyLeader(WorldHost.Peer peer, int characterId) {
            if (!_parties.TryGetForCharacter(peer.CharacterId, out Party party)) {
                SendPartyTo(peer.CharacterId, PartyResult.NotInAParty);
                return;
            }
            if (party.LeaderCharacterId != peer.CharacterId) {
                SendPartyTo(peer.CharacterId, PartyResult.NotTheLeader);
                return;
            }
            if (characterId == peer.CharacterId) {
                SendPartyTo(peer.CharacterId, PartyResult.ThatIsYou);
                return;
            }
            if (!party.TryMakeLeader(characterId)) {
                SendPartyTo(peer.CharacterId, PartyResult.NoSuchCharacter);
                return;
            }
            NotifyParty(party);
        }

        /// <summary>Tells every online member what <paramref name="party"/> now is, the bag again built per recipient because the names it names are per recipient.</summary>

        private void NotifyParty(Party party) {
            // The same copy-then-notify path as leave and disband is used here. SendPartyTo does
            // not touch _partyNotifyScratch, so the list stays stable while NotifyCopied walks it.
            _partyNotifyScratch.Clear();
            _partyNotifyScratch.AddRange(party.Members);
            NotifyCopied();
        }
        /// <summary>
        /// Every recipient gets result Ok with their own view of the party. Recipients who are
        /// offline are skipped inside SendPartyTo.
        /// </summary>
        private void NotifyCopied() {
            for (int i = 0; i < _partyNotifyScratch.Count; i++) {
                SendPartyTo(_partyNotifyScratch[i], PartyResult.Ok);
            }
        }

        /// <summary>Builds one member's bag and queues it</summary>

        private void SendPartyTo(int characterId, PartyResult result) {
            // A recipient who is not online is skipped without any reply.
            if (!_peersByCharacter.TryGetValue(characterId, out WorldHost.Peer recipient)) {
                return;
            }
            // A recipient in no party gets party id 0, leader 0 and no members, along with the
            // result. This matches PartyIdOf, which uses 0 to mean no party.
            if (!_parties.TryGetForCharacter(characterId, out Party party)) {
                _transport.SendParty(recipient.PeerId, new PartyMessage { Result = result, PartyId = 0, LeaderCharacterId = 0, Members = Array.Empty<PartyMember>() });
                return;
            }
            // Only members who are online are listed. A party of four with one member offline
            // sends three entries, so Members can be shorter than party.Members.
            _partyMemberScratch.Clear();
            System.Collections.Generic.IReadOnlyList<int> members = party.Members;
            for (int i = 0; i < members.Count; i++) {
                if (_peersByCharacter.TryGetValue(members[i], out WorldHost.Peer member)) {
                    _partyMemberScratch.Add(new PartyMember { CharacterId = member.CharacterId, Name = member.Name, Health = member.Record.ResolveHealth(_defs.Items), MaxHealth = MaxHealthOf(member), Quests = QuestPositionsOf(member) });
                }
            }
            // ToArray copies the scratch list, so _partyMemberScratch can be cleared and reused on
            // the next call.
            _transport.SendParty(recipient.PeerId, new PartyMessage {
                Result = result,
                PartyId = party.Id,
                LeaderCharacterId = party.LeaderCharacterId,
                LootMode = party.LootMode,
                LootTurns = party.LootTurns,
                LastLootCharacterId = party.LastLootCharacterId,
                Members = _partyMemberScratch.ToArray()
            });
        }
        /// <summary>
        /// Fills _partyQuestScratch from the member's log and returns a new array holding only each
        /// quest's id and step. An empty log returns the shared empty array, so nothing is
        /// allocated for it.
        /// </summary>
        private PartyQuestPosition[] QuestPositionsOf(WorldHost.Peer member) {
            member.Quests.CopyTo(_partyQuestScratch);
            if (_partyQuestScratch.Count == 0) {
                return Array.Empty<PartyQuestPosition>();
            }
            PartyQuestPosition[] result = new PartyQuestPosition[_partyQuestScratch.Count];
            for (int i = 0; i < result.Length; i++) {
                result[i] = new PartyQuestPosition { QuestId = _partyQuestScratch[i].QuestId, Step = _partyQuestScratch[i].Step };
            }
            return result;
        }

        /// <summary>Sends <paramref name="message"/> to every member of <paramref name="party"/> who is logged in</summary>

        private void BroadcastToParty(Party party, in ChatMessage message) {
            // Members who are offline are skipped. The same message value goes to each recipient.
            System.Collections.Generic.IReadOnlyList<int> members = party.Members;
            for (int i = 0; i < members.Count; i++) {
                if (_peersByCharacter.TryGetValue(members[i], out WorldHost.Peer peer)) {
                    _transport.SendChat(peer.PeerId, message);
                }
            }
        }


        /// <summary>Spawns the entities a person's quest steps call for (a host a quest sets against them, a character it summons) and records arrivals at places they reach,
        /// at most every twenty ticks unless a sweep is owed.</summary>

        private void StepQuestSpawns() {
            // The unchecked difference measures elapsed ticks even if the counter wraps. For
            // example, with Tick at 105 and the last sweep at 90 the gap is 15, so the sweep is
            // skipped unless one is owed. With Tick at 110 the gap is 20, so the sweep runs.
            if (!_questSweepOwed && unchecked(_world.Tick - _questSpawnsSweptAt) < 20) {
                return;
            }
            // The owed flag and the time stamp are reset before the work. A SendQuestLog during
            // this sweep sets the flag again, so the following call sweeps at once.
            _questSweepOwed = false;
            _questSpawnsSweptAt = _world.Tick;
            // Tidying runs before collecting, so records that were despawned or emptied no longer
            // count as live in HasLiveQuestSpawn below.
            TidyQuestSpawns();
            CollectQuestSpawnsDue();
            // Each arrival is recorded only while the peer is still on the step it was collected
            // for.
            for (int i = 0; i < _questArrivals.Count; i++) {
                QuestArrival arrival = _questArrivals[i];
                if (arrival.Peer.Quests.IsOn(arrival.QuestId, arrival.StepId)) {
                    RecordArrival(arrival.Peer, arrival.Place);
                }
            }
            _questArrivals.Clear();
            // HasLiveQuestSpawn stops a second spawn for the same quest, step and kind while one
            // the peer may see still has a surviving entity. A record added earlier in this loop
            // counts, so two due entries for one peer or party produce one spawn.
            for (int i = 0; i < _questSpawnsDue.Count; i++) {
                QuestSpawnDue due = _questSpawnsDue[i];
                if (HasLiveQuestSpawn(due.Peer, due.Quest.Id, due.Step.Id, due.IsAmbush)) {
                    continue;
                }
                if (due.IsAmbush) {
                    SpringQuestAmbush(due.Peer, due.Quest, due.Step);
                } else {
                    SummonQuestNpc(due.Peer, due.Quest, due.Step, due.At);
                }
            }
            _questSpawnsDue.Clear();
        }
        /// <summary>
        /// Rebuilds both due lists from scratch. It walks every online peer that has a viewpoint,
        /// and for each quest entry in that peer's log it checks whether the viewpoint lies inside
        /// a matching place.
        /// </summary>
        private void CollectQuestSpawnsDue() {
            _questSpawnsDue.Clear();
            _questArrivals.Clear();
            foreach (System.Collections.Generic.KeyValuePair<int, WorldHost.Peer> kv in _peers) {
                WorldHost.Peer peer = kv.Value;
                if (!TryGetViewpoint(peer, out System.Numerics.Vector3 viewpoint)) {
                    continue;
                }
                peer.Quests.CopyTo(_questWalk);
                for (int i = 0; i < _questWalk.Count; i++) {
                    QuestLogEntry entry = _questWalk[i];
                    // A step of uint.MaxValue is the value TryAdvanceQuest stores when a quest
                    // finishes, so finished quests are skipped, along with quests and steps
                    // missing from the definitions.
                    if (entry.Step == uint.MaxValue || !_defs.Quests.TryGet(entry.QuestId, out QuestDef quest)) {
                        continue;
                    }
                    if (!quest.TryGetStep(entry.Step, out QuestStep step)) {
                        continue;
                    }
                    // An ambush is due only when the step names a creature (AmbushDefId not 0) and
                    // the viewpoint is inside a place of the step's target definition.
                    if (step.Objective == QuestObjectiveKind.Ambush && step.AmbushDefId != 0
                        && TryNearestPlace(viewpoint, step.TargetId, out Interactable ambushPlace)) {
                        _questSpawnsDue.Add(new QuestSpawnDue { Peer = peer, Quest = quest, Step = step, IsAmbush = true, At = ambushPlace.Position });
                    }
                    if (step.Objective == QuestObjectiveKind.Reach
                        && TryNearestPlace(viewpoint, step.TargetId, out Interactable reachPlace)) {
                        _questArrivals.Add(new QuestArrival { Peer = peer, QuestId = quest.Id, StepId = step.Id, Place = reachPlace });
                    }
                    // A summon is checked separately from the objective, so one step can queue
                    // both an ambush and a summon in the same sweep.
                    if (step.HasSummon && TryNearestPlace(viewpoint, step.SummonAtDefId, out Interactable summonPlace)) {
                        _questSpawnsDue.Add(new QuestSpawnDue { Peer = peer, Quest = quest, Step = step, IsAmbush = false, At = summonPlace.Position });
                    }
                }
            }
        }
        /// <summary>
        /// Scans every placement of the given definition and keeps the nearest one whose radius
        /// contains the point. Comparing squared values avoids square roots. For example, with
        /// radius 5, a squared distance of 16 (4 units) is inside and 30 is outside, since 30 is
        /// greater than 25. When none match, place is left as default and the result is false.
        /// </summary>
        private bool TryNearestPlace(System.Numerics.Vector3 from, int defId, out Interactable place) {
            place = default;
            float best = float.PositiveInfinity;
            bool found = false;
            InteractableSet catalogue = _content.Interactables;
            for (int i = 0; i < catalogue.Count; i++) {
                Interactable candidate = catalogue.At(i);
                if (candidate.DefId != defId) {
                    continue;
                }
                float distanceSquared = candidate.DistanceSquaredTo(from);
                if (distanceSquared > candidate.Radius * candidate.Radius) {
                    continue;
                }
                if (distanceSquared < best) {
                    best = distanceSquared;
                    place = candidate;
                    found = true;
                }
            }
            return found;
        }
        /// <summary>
        /// A spawn counts as live for this peer when it matches quest, step and kind, the peer may
        /// see it under the owner and party rules, and at least one of its entities still exists.
        /// </summary>
        private bool HasLiveQuestSpawn(WorldHost.Peer peer, int questId, uint stepId, bool ambush) {
            for (int i = 0; i < _questSpawns.Count; i++) {
                WorldHost.QuestSpawn spawn = _questSpawns[i];
                if (spawn.QuestId != questId || spawn.StepId != stepId || spawn.IsAmbush != ambush) {
                    continue;
                }
                if (!MaySee(peer, spawn.OwnerCharacterId, spawn.OwnerPartyId)) {
                    continue;
                }
                if (Survivors(spawn) > 0) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Counts only the ids that the entity store still resolves. Ids of entities already gone
        /// are ignored rather than removed.
        /// </summary>
        private int Survivors(WorldHost.QuestSpawn spawn) {
            int count = 0;
            for (int i = 0; i < spawn.EntityIds.Count; i++) {
                if (_entities.TryGet(spawn.EntityIds[i], out _)) {
                    count++;
                }
            }
            return count;
        }
        /// <summary>
        /// Does nothing without the creature definition and the player's current state. The
        /// player's position is used to choose the replaced creature, and is given to Provoke as
        /// the position the ambusher reacts to.
        /// </summary>
        private void SpringQuestAmbush(WorldHost.Peer peer, QuestDef quest, QuestStep step) {
            if (!_defs.Entities.TryGet(step.AmbushDefId, out EntityDef creature) || !_world.TryGetState(peer.CharacterId, out CharacterState state)) {
                return;
            }
            WorldHost.QuestSpawn spawn = new WorldHost.QuestSpawn { QuestId = quest.Id, StepId = step.Id, IsAmbush = true, OwnerCharacterId = peer.CharacterId, OwnerPartyId = PartyIdOf(peer) };
            // A step with hidden definitions turns its first ambusher into the nearest hidden
            // creature. For a step with Count 3 and a hidden creature in view, one ambusher takes
            // its place and PlaceAmbushers is asked for the other 2.
            bool replacesHidden = step.HiddenDefIds.Length != 0;
            int remaining = step.Count;
            // A step that hides a creature springs its first ambusher from where the nearest hidden one stood.
            if (replacesHidden && remaining > 0 && TryFindReplaced(step, state.Position, out Entity replaced)) {
                System.Numerics.Vector3 at = replaced.State.Position;
                Entity ambusher = _entities.Spawn(creature, at, replaced.State.Yaw, -1, at);
                spawn.EntityIds.Add(ambusher.Id);
                _entities.Provoke(ambusher.Id, peer.CharacterId, state.Position);
                remaining--;
            }
            // Any ambushers left over after the replacement, or all of them when nothing was
            // replaced, are placed by PlaceAmbushers into the spawn's id list.
            if (remaining > 0) {
                PlaceAmbushers(creature, in state, peer.CharacterId, remaining, spawn.EntityIds);
            }
            // If nothing was spawned, no record is kept, so a later sweep finds no live spawn and
            // tries again.
            if (spawn.EntityIds.Count == 0) {
                return;
            }
            // Owner character and party are copied onto the spawned entities only for steps that
            // hide a creature.
            if (replacesHidden) {
                for (int i = 0; i < spawn.EntityIds.Count; i++) {
                    if (_entities.TryGet(spawn.EntityIds[i], out Entity entity)) {
                        entity.OwnerCharacterId = spawn.OwnerCharacterId;
                        entity.OwnerPartyId = spawn.OwnerPartyId;
                    }
                }
            }
            _questSpawns.Add(spawn);
            _logger.InfoFields("quest.ambush", new WorldLogField[] {
                new WorldLogField("characterId", peer.CharacterId.ToString()),
                new WorldLogField("quest", quest.Key),
                new WorldLogField("step", step.Label),
                new WorldLogField("creature", creature.Key),
                new WorldLogField("count", spawn.EntityIds.Count.ToString())
            });
        }
        /// <summary>
        /// Copies the entity ids into _replacedScratch before looking each one up. Only unowned
        /// entities count (OwnerCharacterId 0), and only those whose definition the step hides and
        /// that are in view from near. The nearest of these wins.
        /// </summary>
        private bool TryFindReplaced(QuestStep step, System.Numerics.Vector3 near, out Entity replaced) {
            replaced = null;
            float best = float.PositiveInfinity;
            _entities.CopyIds(_replacedScratch);
            for (int i = 0; i < _replacedScratch.Count; i++) {
                if (!_entities.TryGet(_replacedScratch[i], out Entity candidate) || candidate.OwnerCharacterId != 0) {
                    continue;
                }
                if (!step.Hides(candidate.Def.Id) || !InterestRules.IsInView(near, candidate.State.Position, false)) {
                    continue;
                }
                float distanceSquared = System.Numerics.Vector3.DistanceSquared(near, candidate.State.Position);
                if (distanceSquared < best) {
                    best = distanceSquared;
                    replaced = candidate;
                }
            }
            return replaced != null;
        }
        /// <summary>
        /// Skips the summon when the definition is missing, the player has no state, or the ground
        /// at the chosen place is under water. The NPC spawns facing the player, with the angle
        /// quantized, and is owned by the player and their party.
        /// </summary>
        private void SummonQuestNpc(WorldHost.Peer peer, QuestDef quest, QuestStep step, System.Numerics.Vector3 at) {
            if (!_defs.Entities.TryGet(step.SummonDefId, out EntityDef creature)
                || !_world.TryGetState(peer.CharacterId, out CharacterState state)
                || _content.Collision.IsGroundUnderWater(at.X, at.Z, at.Y)) {
                return;
            }
            Entity npc = _entities.Spawn(creature, at, InputCommand.QuantizeAngle(Facing.Toward(at, state.Position)), -1, default(System.Numerics.Vector3?));
            npc.OwnerCharacterId = peer.CharacterId;
            npc.OwnerPartyId = PartyIdOf(peer);
            WorldHost.QuestSpawn spawn = new WorldHost.QuestSpawn { QuestId = quest.Id, StepId = step.Id, IsAmbush = false, OwnerCharacterId = npc.OwnerCharacterId, OwnerPartyId = npc.OwnerPartyId };
            spawn.EntityIds.Add(npc.Id);
            _questSpawns.Add(spawn);
            _logger.InfoFields("quest.summon", new WorldLogField[] {
                new WorldLogField("characterId", peer.CharacterId.ToString()),
                new WorldLogField("quest", quest.Key),
                new WorldLogField("step", step.Label),
                new WorldLogField("creature", creature.Key)
            });
        }
        /// <summary>
        /// Returns 0 for a character in no party, the same "no party" value used in party messages.
        /// </summary>
        private int PartyIdOf(WorldHost.Peer peer) {
            return _parties.TryGetForCharacter(peer.CharacterId, out Party party) ? party.Id : 0;
        }
        /// <summary>
        /// Iterates backwards so RemoveAt does not skip the next record. Records with no surviving
        /// entities are dropped. Records that no one still wants are despawned, except a summon
        /// whose entity is in conversation, which is kept for a later sweep.
        /// </summary>
        private void TidyQuestSpawns() {
            for (int i = _questSpawns.Count - 1; i >= 0; i--) {
                WorldHost.QuestSpawn spawn = _questSpawns[i];
                PruneFallen(spawn);
                if (spawn.EntityIds.Count == 0) {
                    _questSpawns.RemoveAt(i);
                    continue;
                }
                if (IsWanted(spawn)) {
                    continue;
                }
                // A summoned character someone is still talking to stays until the conversation is over.
                if (spawn.IsAmbush || !IsBeingTalkedTo(spawn)) {
                    DespawnAll(spawn);
                    _questSpawns.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// A spawn is wanted while any online peer who may see it is on its quest step.
        /// </summary>
        private bool IsWanted(WorldHost.QuestSpawn spawn) {
            foreach (System.Collections.Generic.KeyValuePair<int, WorldHost.Peer> kv in _peers) {
                WorldHost.Peer peer = kv.Value;
                if (MaySee(peer, spawn.OwnerCharacterId, spawn.OwnerPartyId) && peer.Quests.IsOn(spawn.QuestId, spawn.StepId)) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// True when any surviving entity of the spawn reports IsAttending.
        /// </summary>
        private bool IsBeingTalkedTo(WorldHost.QuestSpawn spawn) {
            for (int i = 0; i < spawn.EntityIds.Count; i++) {
                if (_entities.TryGet(spawn.EntityIds[i], out Entity entity) && entity.IsAttending) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Backwards removal keeps the remaining indices valid while ids of entities no longer in
        /// the store are dropped.
        /// </summary>
        private void PruneFallen(WorldHost.QuestSpawn spawn) {
            for (int i = spawn.EntityIds.Count - 1; i >= 0; i--) {
                if (!_entities.TryGet(spawn.EntityIds[i], out _)) {
                    spawn.EntityIds.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// Clearing the id list afterwards makes Survivors return 0 and lets the record be dropped.
        /// </summary>
        private void DespawnAll(WorldHost.QuestSpawn spawn) {
            for (int i = 0; i < spawn.EntityIds.Count; i++) {
                _entities.Despawn(spawn.EntityIds[i]);
            }
            spawn.EntityIds.Clear();
        }
        /// <summary>
        /// Only the first record holding the dead entity's id is handled, then the method returns.
        /// When the last entity of a summon is gone, its record is simply removed. An ambush record
        /// whose quest or step no longer exists is removed without any progress.
        /// </summary>
        private void NoteQuestSpawnCasualty(Entity dead) {
            for (int i = 0; i < _questSpawns.Count; i++) {
                WorldHost.QuestSpawn spawn = _questSpawns[i];
                if (!spawn.EntityIds.Remove(dead.Id)) {
                    continue;
                }
                PruneFallen(spawn);
                if (!spawn.IsAmbush) {
                    if (spawn.EntityIds.Count == 0) {
                        _questSpawns.RemoveAt(i);
                    }
                    return;
                }
                if (!_defs.Quests.TryGet(spawn.QuestId, out QuestDef quest) || !quest.TryGetStep(spawn.StepId, out QuestStep step)) {
                    _questSpawns.RemoveAt(i);
                    return;
                }
                // Witnesses are peers who may see the spawn and still list the dead entity among
                // their visible entities.
                CollectQuestSpawnAudience(spawn, dead.Id, _questPresent);
                if (spawn.EntityIds.Count > 0) {
                    // Ambushers still stand: the witnesses only hear how many have fallen.
                    int fallen = step.Count - spawn.EntityIds.Count;
                    for (int j = 0; j < _questPresent.Count; j++) {
                        WorldHost.Peer witness = _questPresent[j];
                        if (witness.Quests.IsOn(quest.Id, step.Id)) {
                            witness.Quests.Set(quest.Id, step.Id, fallen, 0);
                            SendQuestLog(witness);
                        }
                    }
                    return;
                }
                // When the last ambusher falls, the record is removed first. Each witness then
                // tries to advance past the step without giving up items (takeNeed false).
                // Witnesses not on the step get NotOnStep and are unchanged.
                _questSpawns.RemoveAt(i);
                for (int j = 0; j < _questPresent.Count; j++) {
                    TryAdvanceQuest(_questPresent[j], quest, step.Id, false);
                }
                return;
            }
        }
        private void CollectQuestSpawnAudience(WorldHost.QuestSpawn spawn, int entityId, System.Collections.Generic.List<WorldHost.Peer> into) {
            into.Clear();
            foreach (System.Collections.Generic.KeyValuePair<int, WorldHost.Peer> kv in _peers) {
                WorldHost.Peer peer = kv.Value;
                if (MaySee(peer, spawn.OwnerCharacterId, spawn.OwnerPartyId) && peer.VisibleEntities.Contains(entityId)) {
                    into.Add(peer);
                }
            }
        }
        /// <summary>
        /// Each spawn owned by the leaving character passes to the first online peer who may see it
        /// and is on its step. The check uses the old owner and party before reassignment, and the
        /// choice follows dictionary order. Spawns with no such peer are despawned. Only entities
        /// reporting IsOwned get the new owner, and OwnerPartyId is left unchanged.
        /// </summary>
        private void EndQuestSpawnsOf(WorldHost.Peer leaver) {
            for (int i = _questSpawns.Count - 1; i >= 0; i--) {
                WorldHost.QuestSpawn spawn = _questSpawns[i];
                if (spawn.OwnerCharacterId != leaver.CharacterId) {
                    continue;
                }
                WorldHost.Peer heir = null;
                foreach (System.Collections.Generic.KeyValuePair<int, WorldHost.Peer> kv in _peers) {
                    WorldHost.Peer candidate = kv.Value;
                    if (MaySee(candidate, spawn.OwnerCharacterId, spawn.OwnerPartyId) && candidate.Quests.IsOn(spawn.QuestId, spawn.StepId)) {
                        heir = candidate;
                        break;
                    }
                }
                if (heir == null) {
                    DespawnAll(spawn);
                    _questSpawns.RemoveAt(i);
                    continue;
                }
                spawn.OwnerCharacterId = heir.CharacterId;
                for (int j = 0; j < spawn.EntityIds.Count; j++) {
                    if (_entities.TryGet(spawn.EntityIds[j], out Entity entity) && entity.IsOwned) {
                        entity.OwnerCharacterId = heir.CharacterId;
                    }
                }
            }
        }


        /// <summary>The quest log of a logged-in character, or null when they are not online.</summary>

        public QuestLog QuestLogOf(int characterId) {
            return _peersByCharacter.TryGetValue(characterId, out WorldHost.Peer peer) ? peer.Quests : null;
        }
        /// <summary>
        /// Hidden creatures are rebuilt first, and the sweep is marked owed so new step spawns do
        /// not wait out the twenty-tick throttle. The party is notified again because party
        /// messages carry each member's quest positions.
        /// </summary>
        private void SendQuestLog(WorldHost.Peer peer) {
            RefreshHiddenEntities(peer);
            _questSweepOwed = true;
            peer.Quests.CopyTo(_questEntries);
            _transport.SendQuestLog(peer.PeerId, new QuestLogMessage { Entries = _questEntries.ToArray() });
            if (_parties.TryGetForCharacter(peer.CharacterId, out Party party)) {
                NotifyParty(party);
            }
        }
        /// <summary>
        /// The set is rebuilt from nothing each call. Only steps of unfinished quests that are
        /// present in the definitions add their HiddenDefIds.
        /// </summary>
        private void RefreshHiddenEntities(WorldHost.Peer peer) {
            peer.HiddenEntityDefs.Clear();
            peer.Quests.CopyTo(_questWalk);
            for (int i = 0; i < _questWalk.Count; i++) {
                QuestLogEntry entry = _questWalk[i];
                if (entry.Step == uint.MaxValue || !_defs.Quests.TryGet(entry.QuestId, out QuestDef quest)) {
                    continue;
                }
                if (!quest.TryGetStep(entry.Step, out QuestStep step)) {
                    continue;
                }
                for (int j = 0; j < step.HiddenDefIds.Length; j++) {
                    peer.HiddenEntityDefs.Add(step.HiddenDefIds[j]);
                }
            }
        }

        /// <summary>Guards the load boundary against a quest log written by content the running build no longer carries: a retired step is set back to the quest's first step,
        /// and a retired mark to the step being carried.</summary>

        private void RepairQuestLog(WorldHost.Peer peer) {
            peer.Quests.CopyTo(_questWalk);
            for (int i = 0; i < _questWalk.Count; i++) {
                QuestLogEntry entry = _questWalk[i];
                // Entries for quests missing from the definitions are left untouched.
                if (!_defs.Quests.TryGet(entry.QuestId, out QuestDef quest)) {
                    continue;
                }
                uint step = entry.Step;
                if (step != uint.MaxValue && !quest.TryGetStep(step, out _)) {
                    // A quest whose FirstStepId is 0 leaves the entry unrepaired, its mark
                    // included.
                    if (quest.FirstStepId == 0) {
                        continue;
                    }
                    _logger.Warning("quest.repaired", $"characterId={peer.CharacterId} name=\"{peer.Name}\" quest=\"{quest.Key}\" "
                        + $"reason=step-retired step=\"{quest.StepAt(0).Label}\"");
                    step = quest.FirstStepId;
                }
                // A mark that no longer exists falls back to the step just settled, which may
                // itself be the repaired first step.
                uint reached = entry.Reached;
                if (reached != uint.MaxValue && !quest.TryGetStep(reached, out _)) {
                    _logger.Warning("quest.repaired", $"characterId={peer.CharacterId} name=\"{peer.Name}\" quest=\"{quest.Key}\" reason=mark-retired");
                    reached = step;
                }
                if (step != entry.Step || reached != entry.Reached) {
                    // The progress count is kept only when the step did not change. For example,
                    // if a retired step is reset to the first step, the count becomes 0 and the
                    // mark becomes Furthest(quest, reached, first).
                    peer.Quests.Set(quest.Id, step, step == entry.Step ? entry.Count : 0, Furthest(quest, reached, step));
                }
            }
        }
        /// <summary>
        /// Keeps reached when quest.IsAtOrPast(reached, carrying) holds, and otherwise returns the
        /// carried step.
        /// </summary>
        private static uint Furthest(QuestDef quest, uint reached, uint carrying) {
            return quest.IsAtOrPast(reached, carrying) ? reached : carrying;
        }
        /// <summary>
        /// Starting sets the first step with count 0 and mark 0, then sends the log, which also
        /// triggers a spawn sweep.
        /// </summary>
        private bool TryStartQuest(WorldHost.Peer peer, QuestDef quest) {
            if (!DialogueCondition.CanTakeOn(quest, peer.Skills, peer.Quests)) {
                return false;
            }
            peer.Quests.Set(quest.Id, quest.FirstStepId, 0, 0);
            SendQuestLog(peer);
            return true;
        }
        /// <summary>
        /// Checks run before any change: the step and its successor for the chosen exit exist, the
        /// peer is on the step, required items are held, and required equipment is worn. Apart from
        /// the item removal, which can still fail, state changes only after every check has passed.
        /// </summary>
        private WorldHost.QuestAdvance TryAdvanceQuest(WorldHost.Peer peer, QuestDef quest, uint stepId, bool takeNeed, uint exit = 0u) {
            if (quest == null || !quest.TryGetStep(stepId, out QuestStep current)) {
                return WorldHost.QuestAdvance.Unavailable;
            }
            if (!quest.TryGetNext(stepId, exit, out uint next)) {
                return WorldHost.QuestAdvance.Unavailable;
            }
            if (!peer.Quests.IsOn(quest.Id, stepId) || !peer.Quests.TryGet(quest.Id, out QuestProgress progress)) {
                return WorldHost.QuestAdvance.NotOnStep;
            }
            if (takeNeed && current.Objective == QuestObjectiveKind.Need && peer.Inventory.CountOf(current.TargetId) < current.Count) {
                return WorldHost.QuestAdvance.MissingNeed;
            }
            if (!DialogueCondition.IsWearingAll(peer.Equipment, current)) {
                return WorldHost.QuestAdvance.NotWearing;
            }

            // Step rewards are paid only when the mark equals this step. A peer who rewound, and
            // so kept a later mark, advances through earlier steps without being paid again.
            bool stepIsReached = progress.Reached == stepId;
            // Finishing is next == uint.MaxValue. Quest rewards also need the mark to be other
            // than uint.MaxValue. The first finish moves the mark to uint.MaxValue in the Set
            // below, so a later finish after a rewind pays nothing.
            bool finishes = next == uint.MaxValue && progress.Reached != uint.MaxValue;
            // Inventory room is checked before any required items are taken, so a NoRoom answer
            // leaves the inventory as it was.
            if ((stepIsReached && !HasRoomFor(peer, current.Rewards)) || (finishes && !HasRoomFor(peer, quest.Rewards))) {
                return WorldHost.QuestAdvance.NoRoom;
            }
            if (takeNeed && current.Objective == QuestObjectiveKind.Need && !peer.Inventory.TryRemove(current.TargetId, current.Count)) {
                return WorldHost.QuestAdvance.MissingNeed;
            }
            if (takeNeed && current.Objective == QuestObjectiveKind.Need) {
                SendInventory(peer);
            }
            if (stepIsReached) {
                PayRewards(peer, current.Rewards);
            }
            if (finishes) {
                PayRewards(peer, quest.Rewards);
            }
            // The count resets to 0. The mark moves to next only when this step was the mark, and
            // otherwise stays where it was.
            peer.Quests.Set(quest.Id, next, 0, stepIsReached ? next : progress.Reached);
            SendQuestLog(peer);
            return WorldHost.QuestAdvance.Advanced;
        }
        /// <summary>
        /// Ignores unknown peers, unknown quests or steps, and quests not in the peer's log. The
        /// mark is kept, which is what stops rewards on replayed steps from being paid twice.
        /// </summary>
        private void OnQuestRewind(int peerId, in QuestRewindMessage message) {
            if (!_peers.TryGetValue(peerId, out WorldHost.Peer peer)
                || !_defs.Quests.TryGet(message.QuestId, out QuestDef quest)
                || !quest.TryGetStep(message.StepId, out _)
                || !peer.Quests.TryGet(quest.Id, out QuestProgress progress)) {
                return;
            }
            // An unfinished quest may only rewind strictly backwards: the target must differ from
            // the current step, and the current step must be at or past it. A finished quest may
            // rewind to any known step.
            if (progress.Step != uint.MaxValue && (message.StepId == progress.Step || !quest.IsAtOrPast(progress.Step, message.StepId))) {
                return;
            }
            peer.Quests.Set(quest.Id, message.StepId, 0, progress.Reached);
            SendQuestLog(peer);
        }
        /// <summary>
        /// A null or empty reward list always has room. Item rewards with unknown definitions are
        /// skipped. Each item is checked on its own against the current inventory, not summed with
        /// the other items.
        /// </summary>
        private bool HasRoomFor(WorldHost.Peer peer, QuestReward[] rewards) {
            for (int i = 0; rewards != null && i < rewards.Length; i++) {
                if (rewards[i].IsItem && _defs.Items.TryGet(rewards[i].A, out ItemDef item) && !peer.Inventory.HasRoomFor(item, rewards[i].B)) {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// For XP rewards, A is the skill and B the amount, and a byte that is not a defined skill
        /// is ignored. For item rewards, A is the item and B the count. Other reward kinds do
        /// nothing here.
        /// </summary>
        private void PayRewards(WorldHost.Peer peer, QuestReward[] rewards) {
            for (int i = 0; rewards != null && i < rewards.Length; i++) {
                QuestReward reward = rewards[i];
                switch (reward.Kind) {
                case QuestRewardKind.Xp:
                    if (Skill.IsDefined((byte)reward.A)) {
                        GrantXp(peer.CharacterId, (SkillId)(byte)reward.A, reward.B, XpSource.Quest);
                    }
                    break;
                case QuestRewardKind.Item:
                    GrantItem(peer.CharacterId, reward.A, reward.B, ItemSource.Quest);
                    break;
                }
            }
        }
        /// <summary>
        /// The speaker must be able to start the quest. On a shared node each listening party
        /// member is then tried too, and a listener who cannot take the quest on is skipped without
        /// a reply.
        /// </summary>
        private bool StartQuestFromDialogue(WorldHost.Peer speaker, DialogueNode node, in DialogueOutcome outcome) {
            if (!_defs.Quests.TryGet(outcome.A, out QuestDef quest) || !TryStartQuest(speaker, quest)) {
                return false;
            }
            if (node.Shared) {
                CollectListeners(speaker, _questListeners);
                for (int i = 0; i < _questListeners.Count; i++) {
                    TryStartQuest(_questListeners[i], quest);
                }
            }
            return true;
        }
        private QuestAdvance AdvanceQuestFromDialogue(WorldHost.Peer speaker, DialogueNode node, in DialogueOutcome outcome) {
            if (!_defs.Quests.TryGet(outcome.A, out QuestDef quest)) {
                return QuestAdvance.Unavailable;
            }
            // Only the speaker hands over required items (takeNeed true). If the speaker does not
            // advance, listeners are not tried.
            QuestAdvance result = TryAdvanceQuest(speaker, quest, outcome.QuestStep, true, outcome.QuestExit);
            if (result != QuestAdvance.Advanced) {
                return result;
            }
            if (node.Shared) {
                CollectListeners(speaker, _questListeners);
                for (int i = 0; i < _questListeners.Count; i++) {
                    WorldHost.Peer listener = _questListeners[i];
                    // Listeners advance without giving up items. Only a NoRoom failure is reported
                    // back to the listener, and it does not affect the speaker's result.
                    if (TryAdvanceQuest(listener, quest, outcome.QuestStep, false, outcome.QuestExit) == QuestAdvance.NoRoom) {
                        SendListenerRefusal(listener, speaker, DialogueEnd.InventoryFull);
                    }
                }
            }
            return QuestAdvance.Advanced;
        }
        /// <summary>
        /// Listeners are online party members other than the speaker whose ListeningTo is the
        /// speaker's character id. A speaker with no party has none.
        /// </summary>
        private void CollectListeners(WorldHost.Peer speaker, System.Collections.Generic.List<WorldHost.Peer> into) {
            into.Clear();
            if (!_parties.TryGetForCharacter(speaker.CharacterId, out Party party)) {
                return;
            }
            System.Collections.Generic.IReadOnlyList<int> members = party.Members;
            for (int i = 0; i < members.Count; i++) {
                if (members[i] != speaker.CharacterId && _peersByCharacter.TryGetValue(members[i], out WorldHost.Peer member) && member.ListeningTo == speaker.CharacterId) {
                    into.Add(member);
                }
            }
        }
        /// <summary>
        /// RecordKill runs before the casualty handlers, so kill objectives are counted while
        /// witnesses are still on the step that an ambush completion may then advance.
        /// </summary>
        private void SettleKill(Entity entity, int killerCharacterId) {
            PayOwed(entity);
            DropLoot(entity, killerCharacterId);
            RecordKill(entity, killerCharacterId);
            NoteAmbushCasualty(entity.Id);
            NoteQuestSpawnCasualty(entity);
        }
        /// <summary>
        /// An offline killer, or a kill with no character as killer, credits no one.
        /// </summary>
        private void RecordKill(Entity entity, int killerCharacterId) {
            if (!_peersByCharacter.TryGetValue(killerCharacterId, out WorldHost.Peer killer)) {
                return;
            }
            // A kill counts for every member of the killer's party who could see it happen,
            // so a member who wandered off gains nothing from a fight they did not witness.
            CollectPartySeeing(killer, entity.Id, _questPresent);
            for (int i = 0; i < _questPresent.Count; i++) {
                AdvanceObjectives(_questPresent[i], QuestObjectiveKind.Kill, entity.Def.Id, 1, killer.Inventory);
            }
        }
        /// <summary>
        /// Whatever end RecordUse returns is the end of the interaction.
        /// </summary>
        private void OnUseQuestObject(WorldHost.Peer peer, in Interactable placement, InteractableDef def) {
            Stop(peer, RecordUse(peer, in placement, def));
        }
        private void OnEnterDoor(WorldHost.Peer peer, in Interactable placement, InteractableDef def) {
            // The use is recorded before the quest requirement is checked, so it is logged even
            // when the door refuses.
            RecordUse(peer, in placement, def);
            if (!def.RequiresQuest.IsMet(peer.Quests, _defs.Quests)) {
                Stop(peer, InteractionEnd.NeedsQuest);
                return;
            }
            if (!_world.TryGetState(peer.CharacterId, out CharacterState state)) {
                Stop(peer, InteractionEnd.Unavailable);
                return;
            }
            // The character is carried through the door: mirrored across its position, keeping their height.
            Vector3 beyond = new Vector3(2f * placement.Position.X - state.Position.X, state.Position.Y, 2f * placement.Position.Z - state.Position.Z);
            MoveCharacter(peer.CharacterId, beyond);
            Stop(peer, InteractionEnd.Stopped);
        }
    }
}
