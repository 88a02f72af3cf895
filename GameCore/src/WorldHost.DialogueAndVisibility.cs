/*
 * Runs several world-host services: enemy bolts that are settled on the tick they land, NPC
 * dialogue that party members can listen in on, per-peer entity visibility sent as batched spawn,
 * despawn and health messages, emotes and feedback points, a spawner diagnostic, and setting up
 * and fishing at party stands. The step methods read and write shared Peer fields such as
 * VisibleEntities, ListeningTo, DialogueNodeId and the fishing fields. The visibility set built
 * here is what CanSee, StepDialogues and the swing and strike fan-out later consult. Scratch lists
 * are reused across peers and cleared at the start of each use, so UpdateEntityVisibilityFor needs
 * _entityIdScratch filled first. Fishing runs from SetUpStation or OnFishAtStation through
 * TryBeginFishing into BeginFishing, and each cast then advances the phase.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;

namespace GameCore
{
    public sealed partial class WorldHost
    {
        // ------------------------------------------------------------------
        // Entity bolts
        //
        // An enemy's bolt is decided when it lands, not the tick it was fired, so a target that has
        // left by then is not struck.

        /// <summary>Bolts entities have in the air.</summary>
        public int EntityBoltsInFlight { get { return _entityBolts.Count; } }

        /// <summary>At least one tick, so a shot always travels and always has a target to read.</summary>
        private void LaunchEntityBolt(Entity entity, Peer target, int damage, int travelTicks, bool magic)
        {
            // Only ids are stored, so the target and its state are looked up again when the bolt
            // lands. Fired at tick 100 with travelTicks 0 or -3, it lands on tick 101; with 5 it
            // lands on 105.
            _entityBolts.Add(new EntityBolt
            {
                EntityId = entity.Id,
                Target = target.CharacterId,
                Damage = damage,
                Magic = magic,
                LandsOnTick = _world.Tick + (uint)(travelTicks < 1 ? 1 : travelTicks)
            });
        }

        /// <summary>Decides each bolt that has finished crossing.</summary>
        private void StepEntityBolts()
        {
            // Bolts that are not yet due are skipped. Due bolts are removed before they strike, so
            // a restart never settles the same bolt twice.
            for (int i = 0; i < _entityBolts.Count; i++)
            {
                EntityBolt bolt = _entityBolts[i];
                // A bolt lands on the first step where the tick has reached LandsOnTick, including
                // any later tick, so a skipped step does not lose it.
                if (bolt.LandsOnTick > _world.Tick) continue;
                // The decrement puts the index back so the next element, which slid into slot i,
                // is not skipped.
                _entityBolts.RemoveAt(i); i--;

                Peer target;
                CharacterState state;
                // A target that has gone offline or lost its world state makes the bolt vanish
                // without effect; it has already been removed above.
                if (!_peersByCharacter.TryGetValue(bolt.Target, out target)) continue;
                if (!_world.TryGetState(target.CharacterId, out state)) continue;

                // Striking may change the list of bolts, so start over rather than trust the index.
                int boltsBefore = _entityBolts.Count;
                StrikeCharacter(target, bolt.Damage, bolt.Magic, bolt.EntityId);
                // Setting -1 makes the loop's increment start again at 0.
                if (_entityBolts.Count != boltsBefore) i = -1;
            }
        }

        /// <summary>A bolt still in the air when its target leaves is forgotten with it.</summary>
        private void ForgetEntityBoltsAt(int characterId)
        {
            // Drops every bolt aimed at this character, whichever entity fired it.
            _entityBolts.RemoveAll(bolt => bolt.Target == characterId);
        }
        // ------------------------------------------------------------------
        // Dialogue

        private void ApplyOutcome(Peer peer, in DialogueOutcome outcome)
        {
            // What A and B mean depends on Kind: for GrantXp they are skill and amount, for
            // GrantItem item and quantity, for OpenShop A is the shop. Any kind not listed here
            // does nothing.
            switch (outcome.Kind)
            {
                case DialogueOutcomeKind.GrantXp:
                    // An A that is not a defined skill grants no XP at all, and nothing is
                    // reported.
                    if (Skill.IsDefined((byte)outcome.A))
                        GrantXp(peer.CharacterId, (SkillId)outcome.A, outcome.B, XpSource.Quest);
                    break;
                case DialogueOutcomeKind.GrantItem:
                    GrantItem(peer.CharacterId, outcome.A, outcome.B, ItemSource.Quest);
                    break;
                case DialogueOutcomeKind.OpenShop:
                    OpenShop(peer, outcome.A);
                    break;
                case DialogueOutcomeKind.OpenWardrobe:
                    OpenWardrobe(peer);
                    break;
                case DialogueOutcomeKind.OpenBank:
                    OpenBank(peer);
                    break;
                case DialogueOutcomeKind.OpenOutfitter:
                    OpenOutfitter(peer);
                    break;
            }
        }

        /// <summary>
        /// Sends the speaker its current node. If that node is marked Shared, listeners in the
        /// party are sent it too. Otherwise current listeners are ended but keep their declines.
        /// </summary>
        private void SendDialogue(Peer peer)
        {
            _transport.SendDialogue(peer.PeerId, new DialogueMessage
            {
                DialogueId = peer.DialogueId, NodeId = peer.DialogueNodeId, Speaker = peer.TalkingTo
            });
            DialogueDef def; DialogueNode node;
            // An unknown dialogue or node counts as not shared.
            bool shared = _defs.Dialogues.TryGet(peer.DialogueId, out def) &&
                          def.TryGetNode(peer.DialogueNodeId, out node) && node.Shared;
            if (shared) SendToListeners(peer); else EndListeners(peer, false);
        }

        /// <summary>
        /// Reports a refusal with the peer's current dialogue and node. None of the peer's dialogue
        /// state is changed.
        /// </summary>
        private void SendRefusal(Peer peer, DialogueEnd reason)
        {
            _transport.SendDialogue(peer.PeerId, new DialogueMessage
            {
                DialogueId = peer.DialogueId, NodeId = peer.DialogueNodeId,
                Reason = reason, Speaker = peer.TalkingTo
            });
        }

        /// <summary>
        /// Offers the node to each other party member who is online, has no dialogue of their own
        /// (node 0), is not listening to someone else, has not declined this speaker, and can see
        /// the NPC. Without a party nothing is sent.
        /// </summary>
        private void SendToListeners(Peer speaker)
        {
            if (!_parties.TryGetForCharacter(speaker.CharacterId, out Party party)) return;
            IReadOnlyList<int> members = party.Members;
            for (int i = 0; i < members.Count; i++)
            {
                if (members[i] == speaker.CharacterId) continue;
                if (!_peersByCharacter.TryGetValue(members[i], out Peer listener)) continue;
                if (listener.DialogueNodeId != 0) continue;
                if (listener.ListeningTo != 0 && listener.ListeningTo != speaker.CharacterId) continue;
                if (listener.DeclinedListeningTo == speaker.CharacterId) continue;
                if (!CanSee(listener, speaker.TalkingTo)) continue;
                // Marks the listener so StepDialogues can keep checking the link, and so another
                // speaker cannot take them over.
                listener.ListeningTo = speaker.CharacterId;
                _transport.SendDialogue(listener.PeerId, new DialogueMessage
                {
                    DialogueId = speaker.DialogueId, NodeId = speaker.DialogueNodeId,
                    Speaker = speaker.TalkingTo, Chooser = speaker.CharacterId
                });
            }
        }

        /// <summary>
        /// The refusal names the speaker's dialogue and node and sets Chooser, so the listener can
        /// tell whose conversation refused them.
        /// </summary>
        private void SendListenerRefusal(Peer listener, Peer speaker, DialogueEnd reason)
        {
            _transport.SendDialogue(listener.PeerId, new DialogueMessage
            {
                DialogueId = speaker.DialogueId, NodeId = speaker.DialogueNodeId,
                Reason = reason, Speaker = speaker.TalkingTo, Chooser = speaker.CharacterId
            });
        }

        /// <summary>
        /// True when the speaker has no party. Otherwise false as soon as any other member is
        /// offline or cannot see the speaker's NPC.
        /// </summary>
        private bool PartyGathered(Peer speaker)
        {
            if (!_parties.TryGetForCharacter(speaker.CharacterId, out Party party)) return true;
            IReadOnlyList<int> members = party.Members;
            for (int i = 0; i < members.Count; i++)
            {
                if (members[i] == speaker.CharacterId) continue;
                if (!_peersByCharacter.TryGetValue(members[i], out Peer listener) ||
                    !CanSee(listener, speaker.TalkingTo))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Placements are tested from the peer's own position with alreadyVisible false. Entities
        /// count only if they are in the peer's last visibility set. Any other kind, or a peer
        /// without state, cannot see.
        /// </summary>
        private bool CanSee(Peer peer, in InteractTarget target)
        {
            switch (target.Kind)
            {
                case TargetKind.Placement:
                    if (!_content.Interactables.TryGet(target.Id, out Interactable placement)) return false;
                    return _world.TryGetState(peer.CharacterId, out CharacterState placementState) &&
                           InterestRules.IsInView(placementState.Position, placement.Position, alreadyVisible: false);
                case TargetKind.Entity:
                    return peer.VisibleEntities.Contains(target.Id);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Does nothing for a peer who is not listening. When tell is set, the client gets an Ended
        /// message with no speaker.
        /// </summary>
        private void StopListening(Peer peer, bool tell)
        {
            if (peer.ListeningTo == 0) return;
            peer.ListeningTo = 0;
            if (tell) _transport.SendDialogue(peer.PeerId,
                new DialogueMessage { Reason = DialogueEnd.Ended, Speaker = InteractTarget.None });
        }

        /// <summary>
        /// Scans every peer, not only party members, so listeners who have since left the party are
        /// released too. clearDeclined lets earlier decliners be offered the next conversation.
        /// </summary>
        private void EndListeners(Peer speaker, bool clearDeclined)
        {
            foreach (KeyValuePair<int, Peer> entry in _peers)
            {
                Peer listener = entry.Value;
                if (listener.ListeningTo == speaker.CharacterId) StopListening(listener, true);
                if (clearDeclined && listener.DeclinedListeningTo == speaker.CharacterId)
                    listener.DeclinedListeningTo = 0;
            }
        }

        /// <summary>
        /// Listeners are ended first. DialogueNodeId 0 is what every other check here reads as "not
        /// in dialogue".
        /// </summary>
        private void EndDialogue(Peer peer, DialogueEnd reason)
        {
            EndListeners(peer, true);
            peer.TalkingTo = InteractTarget.None;
            peer.DialogueId = 0;
            peer.DialogueNodeId = 0;
            _transport.SendDialogue(peer.PeerId, new DialogueMessage { Reason = reason, Speaker = InteractTarget.None });
        }

        /// <summary>
        /// Runs once per peer each call. First it checks the peer's listening link, then the peer's
        /// own conversation.
        /// </summary>
        private void StepDialogues()
        {
            foreach (KeyValuePair<int, Peer> entry in _peers)
            {
                Peer peer = entry.Value;

                if (peer.ListeningTo != 0)
                {
                    // A listener is released when the speaker is gone, has left dialogue, is no
                    // longer in the same party, or the NPC has left the listener's view.
                    if (!_peersByCharacter.TryGetValue(peer.ListeningTo, out Peer speaker) ||
                        speaker.DialogueNodeId == 0 ||
                        !_parties.AreTogether(peer.CharacterId, speaker.CharacterId) ||
                        !CanSee(peer, speaker.TalkingTo))
                        StopListening(peer, true);
                }

                if (peer.DialogueNodeId == 0) continue;
                // The conversation ends as out of range when the NPC entity is gone or the peer is
                // no longer allowed to see it.
                if (!_entities.TryGet(peer.TalkingTo.Id, out Entity entity) || !MaySee(peer, entity))
                {
                    EndDialogue(peer, DialogueEnd.OutOfRange); continue;
                }
                const float DialogueRange = 5f;
                // At 5 m the squared limit is 25. A peer with no world state is also treated as
                // out of range.
                if (!_world.TryGetState(peer.CharacterId, out CharacterState state) ||
                    !WithinTalkRange(entity, state.Position, DialogueRange))
                {
                    EndDialogue(peer, DialogueEnd.OutOfRange); continue;
                }
                // Called only for conversations that passed every check, so the entity keeps
                // attending to this character.
                _entities.KeepAttending(peer.TalkingTo.Id, peer.CharacterId);
            }
        }

        private static bool WithinTalkRange(Entity entity, Vector3 position, float range)
        {
            // The test is inclusive: an offset of (3, 0, 4) gives 25, which equals 5 squared and
            // so is in range.
            return Vector3.DistanceSquared(entity.State.Position, position) <= range * range;
        }
        private void OnEmote(int peerId, EmoteId emote)
        {
            if (!_peers.TryGetValue(peerId, out Peer peer)) return;
            // Credit is spent before the emote is validated, so undefined or locked emotes still
            // use up the rate budget.
            if (!TrySpendCredit(ref peer.EmotePaidThrough, EmoteCostTicks, EmoteBurst)) return;
            if (!Emotes.IsDefined(emote)) return;

            int feedbackPoints = _store.FeedbackPointsOf(peer.CharacterId);
            // Emotes that need more feedback points than the character has are dropped without a
            // reply.
            if (feedbackPoints < Emotes.RequiredFeedbackPoints(emote)) return;

            // Sent to everyone. Value carries the point total only for the FeedbackScore emote and
            // is 0 otherwise.
            _transport.BroadcastPlayerEmote(new PlayerEmoteMessage
            {
                CharacterId = peer.CharacterId, Emote = emote,
                Value = emote == EmoteId.FeedbackScore ? feedbackPoints : 0
            });
        }

        public int FeedbackPointsOf(int characterId) { return _store.FeedbackPointsOf(characterId); }

        /// <summary>
        /// Records the value sent, so TellFeedbackPoints resends only after the stored total
        /// changes.
        /// </summary>
        private void SendFeedbackPoints(Peer peer)
        {
            int points = _store.FeedbackPointsOf(peer.CharacterId);
            peer.FeedbackPointsTold = points;
            _transport.SendPlayerFeedbackPoints(peer.PeerId,
                new PlayerFeedbackPointsMessage { Points = points });
        }

        /// <summary>
        /// Sends an update only to peers whose stored points differ from what they were last told.
        /// </summary>
        private void TellFeedbackPoints()
        {
            foreach (KeyValuePair<int, Peer> entry in _peers)
            {
                Peer peer = entry.Value;
                if (_store.FeedbackPointsOf(peer.CharacterId) != peer.FeedbackPointsTold)
                    SendFeedbackPoints(peer);
            }
        }

        /// <summary>
        /// alreadyVisible is passed on so InterestRules can treat entities the viewer already has
        /// differently from new ones.
        /// </summary>
        private static bool IsVisibleTo(Vector3 viewer, Entity entity, bool alreadyVisible)
        {
            return InterestRules.IsInView(viewer, entity.State.Position, alreadyVisible);
        }

        /// <summary>
        /// A hidden def affects only unowned entities. Owned entities are decided by their owner
        /// and party alone.
        /// </summary>
        private bool MaySee(Peer peer, Entity entity)
        {
            if (entity.OwnerCharacterId == 0 && peer.HiddenEntityDefs.Contains(entity.Def.Id))
                return false;
            return MaySee(peer, entity.OwnerCharacterId, entity.OwnerPartyId);
        }

        /// <summary>
        /// Owner 0 means anyone may see it. Otherwise only the owner, or a peer whose party id
        /// equals ownerPartyId, may. Example: owner party 7 and viewer in party 7 gives true; a
        /// viewer with no party gives false.
        /// </summary>
        private bool MaySee(Peer peer, int ownerCharacterId, int ownerPartyId)
        {
            if (ownerCharacterId == 0 || ownerCharacterId == peer.CharacterId) return true;
            return ownerPartyId != 0 &&
                   _parties.TryGetForCharacter(peer.CharacterId, out Party party) &&
                   party.Id == ownerPartyId;
        }

        /// <summary>
        /// The permission check runs first, so only entities the peer may see are range-tested.
        /// </summary>
        private bool IsToldAbout(Peer peer, Entity entity, Vector3 viewpoint, bool alreadyVisible)
        {
            return MaySee(peer, entity) && IsVisibleTo(viewpoint, entity, alreadyVisible);
        }

        /// <summary>
        /// Without world state there is no viewpoint. Such peers are skipped by the visibility
        /// update and SendEntitySet.
        /// </summary>
        private bool TryGetViewpoint(Peer peer, out Vector3 viewpoint)
        {
            if (_world.TryGetState(peer.CharacterId, out CharacterState state))
            {
                viewpoint = state.Position;
                return true;
            }
            viewpoint = default(Vector3);
            return false;
        }
        private EntitySnapshot[] CreateEntitySnapshotFor(Peer peer)
        {
            // An empty set returns the shared empty array rather than allocating a new one.
            if (peer.VisibleEntities.Count == 0) return Array.Empty<EntitySnapshot>();

            const int SnapshotLimit = 256;
            // ViewRangeMeters is only written into the warning here.
            const float ViewRangeMeters = 80f;
            int count = peer.VisibleEntities.Count;
            if (count > SnapshotLimit)
            {
                // The flag makes this warning appear once for the host, not once per peer per
                // snapshot.
                if (!_reportedVisibilityClamp)
                {
                    _reportedVisibilityClamp = true;
                    _logger.Warning("world.visibility_clamped",
                        $"visibleEntities={count} snapshotLimit={SnapshotLimit} " +
                        $"viewRangeMeters={ViewRangeMeters}");
                }
                count = SnapshotLimit;
            }

            EntitySnapshot[] snapshots = new EntitySnapshot[count];
            int n = 0;
            // Which 256 entities fit depends on the set's order. Missing entities use no slot, so
            // the walk goes on until count slots are filled or the set ends.
            foreach (int entityId in peer.VisibleEntities)
            {
                if (n == count) break;
                if (_entities.TryGet(entityId, out Entity entity))
                {
                    EntitySnapshot snapshot = EntityWorld.SnapshotOf(entity, peer.CharacterId);
                    snapshot.OpenedForViewer = IsChestOpenFor(entity.Id, peer.CharacterId);
                    snapshots[n++] = snapshot;
                }
            }
            // Example: 10 visible ids, 2 of them gone, fill 8 slots, and the array is shrunk to 8.
            if (n != snapshots.Length) Array.Resize(ref snapshots, n);
            return snapshots;
        }

        private void UpdateEntityVisibility()
        {
            // Without churn the health list is cleared so last tick's changes are not sent again.
            if (_entities.HasChurn)
                _entities.DrainChurn(_spawnedThisTick, _despawnedThisTick, _healthChangedThisTick);
            else
                _healthChangedThisTick.Clear();

            // The ids are copied once and shared by every peer this tick, so one peer's update
            // cannot disturb another's walk.
            _entityIdScratch.Clear();
            _entities.CopyIds(_entityIdScratch);

            foreach (KeyValuePair<int, Peer> entry in _peers)
            {
                Peer peer = entry.Value;
                if (TryGetViewpoint(peer, out Vector3 viewpoint))
                    UpdateEntityVisibilityFor(peer, viewpoint);
            }
        }

        private void UpdateEntityVisibilityFor(Peer peer, Vector3 viewpoint)
        {
            // These scratch collections are shared by every peer, so each call starts them empty.
            _visibleNowScratch.Clear();
            _entitySpawnScratch.Clear();
            _entityDespawnScratch.Clear();
            _stationKitScratch.Clear();
            _stationFillScratch.Clear();

            // Newcomers are gathered together and sent as one set, despawns as one id list. A rock
            // falling and three goblins arriving is one message, not four.
            for (int i = 0; i < _entityIdScratch.Count; i++)
            {
                int id = _entityIdScratch[i];
                if (!_entities.TryGet(id, out Entity entity)) continue; // died while walking the copy

                // Checking against the old set both passes the hysteresis flag and decides whether
                // this entity is a newcomer.
                bool alreadyVisible = peer.VisibleEntities.Contains(id);
                if (!IsToldAbout(peer, entity, viewpoint, alreadyVisible)) continue;

                _visibleNowScratch.Add(id);
                if (!alreadyVisible)
                {
                    _entitySpawnScratch.Add(Describe(entity));
                    // The stand and its contents are gear of their own, so a peer that arrives after
                    // the stand must be told about them too.
                    if (_stations.TryGetValue(id, out FishingStation station))
                    {
                        // A default kit is not sent. Fill is always sent for a newly seen stand.
                        if (!station.Kit.IsDefault)
                            _stationKitScratch.Add(new StationKitMessage { EntityId = id, Kit = station.Kit });
                        _stationFillScratch.Add(FillOf(station));
                    }
                }
            }

            // Anything seen last time but not now is despawned: gone, out of range, or no longer
            // permitted.
            foreach (int seen in peer.VisibleEntities)
                if (!_visibleNowScratch.Contains(seen)) _entityDespawnScratch.Add(seen);

            // The set is rebuilt in place, so code holding the peer sees the new contents.
            peer.VisibleEntities.Clear();
            foreach (int keep in _visibleNowScratch) peer.VisibleEntities.Add(keep);

            // The spawn goes out before station kit and fill, so the client knows the entity when
            // those arrive. Despawns follow.
            if (_entitySpawnScratch.Count > 0)
                _transport.SendEntitySpawn(peer.PeerId, new EntitySpawnMessage
                {
                    Entities = _entitySpawnScratch.ToArray()
                });
            for (int i = 0; i < _stationKitScratch.Count; i++)
                _transport.SendStationKit(peer.PeerId, _stationKitScratch[i]);
            for (int i = 0; i < _stationFillScratch.Count; i++)
                _transport.SendStationFill(peer.PeerId, _stationFillScratch[i]);
            if (_entityDespawnScratch.Count > 0)
                _transport.SendEntityDespawn(peer.PeerId, new EntityDespawnMessage
                {
                    EntityIds = _entityDespawnScratch.ToArray()
                });

            // Health goes only to peers who have the entity in their set after this update.
            if (_healthChangedThisTick.Count > 0)
            {
                _entityHealthScratch.Clear();
                for (int i = 0; i < _healthChangedThisTick.Count; i++)
                {
                    int id = _healthChangedThisTick[i];
                    if (!peer.VisibleEntities.Contains(id)) continue; // they will learn at spawn
                    if (!_entities.TryGet(id, out Entity entity)) continue;
                    _entityHealthScratch.Add(new EntityHealth { EntityId = entity.Id, Health = entity.Health });
                }
                if (_entityHealthScratch.Count > 0)
                    _transport.SendEntityHealth(peer.PeerId, new EntityHealthMessage
                    {
                        Entities = _entityHealthScratch.ToArray()
                    });
            }
        }

        // ------------------------------------------------------------------

        // Entity swings are sent to the peers that can see the entity: a client only plays an
        // animation it has been told about.
        private void SendToPeersSeeing(int entityId, in EntitySwingMessage message)
        {
            foreach (KeyValuePair<int, Peer> entry in _peers)
                if (entry.Value.VisibleEntities.Contains(entityId))
                    _transport.SendEntitySwing(entry.Key, message);
        }

        // Strikes fan out the same way as swings.
        private void SendToPeersSeeing(int entityId, in EntityStrikeMessage message)
        {
            foreach (KeyValuePair<int, Peer> entry in _peers)
                if (entry.Value.VisibleEntities.Contains(entityId))
                    _transport.SendEntityStrike(entry.Key, message);
        }

        /// <summary>
        /// Runs a full visibility pass for one peer with fresh ids. Entities the peer already has
        /// are not spawned again. It also sends any health changes already gathered for this tick.
        /// </summary>
        private void SendEntitySet(Peer peer)
        {
            if (_entities.Count == 0) return;
            // Without entities or a position, the peer's visible set is left as it was.
            if (!TryGetViewpoint(peer, out Vector3 viewpoint)) return;

            // Same rule as the tick: every entity is a candidate.
            _entityIdScratch.Clear();
            _entities.CopyIds(_entityIdScratch);
            UpdateEntityVisibilityFor(peer, viewpoint);
        }

        private static EntitySpawn Describe(Entity entity)
        {
            // A spawn carries position, yaw and current health, which is why health changes are
            // not resent for newly seen entities.
            return new EntitySpawn
            {
                EntityId = entity.Id, DefId = entity.DefId,
                Position = entity.State.Position, Yaw = entity.State.Yaw,
                Health = entity.Health
            };
        }

        private string ReportSpawnersWithNowhereToStand()
        {
            IReadOnlyList<int> standless = _entities.SpawnersWithNowhereToStand;
            IReadOnlyList<int> cutShort = _entities.SpawnersCutShort;
            // Returns null when there is nothing to report, and otherwise one or two sentences
            // joined by a space.
            if (standless.Count == 0 && cutShort.Count == 0) return null;

            var parts = new List<string>();
            if (standless.Count > 0)
                parts.Add($"{standless.Count} entity spawner(s) found nowhere their creature can stand within their " +
                          "radius, so they scatter unchecked: " + Describe(standless) +
                          ". Move the marker onto open floor and Bake Collision.");
            if (cutShort.Count > 0)
                parts.Add($"{cutShort.Count} entity spawner(s) reach more than 250000 places and " +
                          "stopped looking, so the far side of their ground is never used: " + Describe(cutShort) +
                          ". Shrink the radius or split the spawner.");
            return string.Join(" ", parts);
        }

        private string Describe(IReadOnlyList<int> spawners)
        {
            // Each entry is an index into the content's spawners. The name is the def's key, or
            // the numeric DefId when the def is unknown.
            var items = new List<string>(spawners.Count);
            foreach (int index in spawners)
            {
                EntitySpawner spawner = _content.Spawners.At(index);
                string name = _defs.Entities.TryGet(spawner.DefId, out EntityDef def)
                    ? def.Key : spawner.DefId.ToString();
                // The "0.#" format keeps at most one decimal: 12.34 prints as 12.3 and 5.0 as 5.
                items.Add($"'{name}' at ({spawner.Position.X:0.#}, {spawner.Position.Y:0.#}, {spawner.Position.Z:0.#})");
            }
            return string.Join(", ", items);
        }

        // ------------------------------------------------------------------
        // Fishing at a stand
        //
        // Which stand is yours, whether you hold a rod, and whether the stand has room for the catch.
        // ------------------------------------------------------------------

        /// <summary>The content's fish covers, copied out once on first use.</summary>
        private FishCover[] FishCovers()
        {
            // Built on first call. Later calls return the same array, so changes to the content
            // after that are not seen.
            if (_fishCovers == null)
            {
                FishCover[] covers = new FishCover[_content.FishCoverCount];
                for (int i = 0; i < covers.Length; i++) covers[i] = _content.GetFishCover(i);
                _fishCovers = covers;
            }
            return _fishCovers;
        }

        /// <summary>A distinct seed for every rng, so two made at the same moment do not walk the
        /// same sequence.</summary>
        private static uint NextRngSeed(uint salt)
        {
            // The counter is bumped with Interlocked, so two seeds made in the same millisecond
            // still differ. The counter times a constant is then XORed with the tick count and the
            // salt.
            int n = unchecked(Environment.TickCount ^ (int)salt ^ Interlocked.Increment(ref _rngsSeeded) * (int)0x9E3779B9u);
            uint h = unchecked((uint)n);
            // This xor-shift-multiply mix spreads every input bit across the result, so nearby
            // inputs give unrelated seeds.
            unchecked { h = (h ^ (h >> 16)) * 0x85EBCA6Bu; h = (h ^ (h >> 13)) * 0xC2B2AE35u; h ^= h >> 16; }
            return h;
        }
        
        private void SetUpStation(Peer peer, int shoalId, InteractableDef def)
        {
            // Fails as unavailable when the placement is not a fishing shoal, has no stand def, or
            // names an unknown entity def.
            if (!(def is FishingDef shoal) || shoal.StationDefId == 0 ||
                !_defs.Entities.TryGet(shoal.StationDefId, out EntityDef stationDef))
            { Stop(peer, InteractionEnd.Unavailable); return; }

            if (!_world.TryGetState(peer.CharacterId, out CharacterState at))
            { Stop(peer, InteractionEnd.Unavailable); return; }

            // One stand per party: at the shoal the party's stand already serves, setting up again
            // just starts fishing at it.
            if (TryFindStationFor(peer.CharacterId, out FishingStation existing))
            {
                // Reuses the party stand only at the same shoal and only while its entity exists.
                // Otherwise the answer is AlreadyBuilt, even when the old entity is gone.
                if (existing.ShoalId == shoalId && _entities.TryGet(existing.EntityId, out Entity there))
                    TryBeginFishing(peer, existing, InteractTarget.Entity(existing.EntityId), at.Position);
                else Stop(peer, InteractionEnd.AlreadyBuilt);
                return;
            }

            // The stand appears where the character stands, facing the same way.
            Entity entity = _entities.Spawn(stationDef, at.Position, at.Yaw);
            _stations.Add(entity.Id, new FishingStation
            {
                EntityId = entity.Id, OwnerCharacterId = peer.CharacterId,
                ShoalId = shoalId, PacksUpAtTick = _world.Tick + 60u * 60u,
                Kit = peer.Record.StationKit
            });
            Stop(peer, InteractionEnd.Stopped); // you do not fish yet, you have just set up
        }

        private bool TryFindStationFor(int characterId, out FishingStation found)
        {
            // Returns the first stand, in dictionary order, whose owner is in the same party as
            // this character.
            foreach (KeyValuePair<int, FishingStation> entry in _stations)
            {
                if (!_parties.AreTogether(entry.Value.OwnerCharacterId, characterId)) continue;
                found = entry.Value;
                return true;
            }
            found = null;
            return false;
        }

        private void OnFishAtStation(Peer peer, in InteractTarget target)
        {
            // A stand that is not registered, or whose entity is gone, is unavailable.
            if (!_stations.TryGetValue(target.Id, out FishingStation station) ||
                !_entities.TryGet(station.EntityId, out Entity stand))
            { Stop(peer, InteractionEnd.Unavailable); return; }

            if (!_parties.AreTogether(station.OwnerCharacterId, peer.CharacterId))
            { Stop(peer, InteractionEnd.NotYours); return; }

            // The peer must be within 4 m of the stand, inclusive.
            if (!_world.TryGetState(peer.CharacterId, out CharacterState at) ||
                !WithinStationRange(at.Position, stand, 4f))
            { Stop(peer, InteractionEnd.OutOfRange); return; }

            TryBeginFishing(peer, station, target, at.Position);
        }

        private void TryBeginFishing(Peer peer, FishingStation station, in InteractTarget target,
                                     Vector3 from)
        {
            // Using the stand again while already fishing at it changes nothing.
            if (peer.FishingAt.IsEmpty == false && peer.FishingAt.Id == target.Id) return;

            // The order of these checks decides which reason a peer hears when several would
            // apply.
            if (peer.Carrying != null) { Stop(peer, InteractionEnd.HandsFull); return; }

            // Stays 0 when the shoal cannot be resolved or is not a fishing def, so then no rod is
            // required.
            int rodFromBag = 0;
            if (TryResolve(station.ShoalId, out _, out InteractableDef shoalDef) &&
                shoalDef is FishingDef needRod && !TryFindTool(peer, needRod.RequiredTool, out rodFromBag))
            { Stop(peer, InteractionEnd.NeedsTool); return; }

            if (!HasRoomForAnotherLine(peer, station, shoalDef as FishingDef))
            { Stop(peer, InteractionEnd.StorageFull); return; }

            int pond = PondOf(station);
            // With yaw 0 this only asks whether the pond is in reach. A world without water bodies
            // skips the test.
            if (_content.Collision.WaterCount > 0 &&
                !FishingRules.TryFindHookNear(_content.Collision, pond, from, 0f, out _, out _))
            { Stop(peer, InteractionEnd.NoWater); return; }

            // Opens the share window from this tick before the line goes out.
            peer.FishingShareUntilTick = _world.Tick + (uint)ShareRules.ShareWindowTicks;
            BeginFishing(peer, target, from, pond, rodFromBag);
        }

        /// <summary>False once the hold plus the biggest catch of every line running would lose a
        /// fish.</summary>
        private bool HasRoomForAnotherLine(Peer peer, FishingStation station, FishingDef shoal)
        {
            // Each other peer already fishing at this stand is assumed to land this shoal's
            // largest catch, and so is the new line. Example: 3 stored, one other line, largest 2
            // gives 3 + 2 + 2 = 7, which is allowed; 5 stored gives 9, which is refused.
            int anotherLandsUp = LargestCatch(shoal);
            int projectedFish = FishIn(station.Storage);
            foreach (KeyValuePair<int, Peer> entry in _peers)
            {
                Peer other = entry.Value;
                if (other == peer || other.FishingAt.IsEmpty) continue;
                if (other.FishingAt.Id != station.EntityId) continue;
                projectedFish += LargestCatch(shoal);
            }
            return projectedFish + anotherLandsUp <= 8;
        }

        private static int LargestCatch(FishingDef shoal)
        {
            // With no shoal, and with an ItemQuantity of 0 or less, one fish is assumed. Example:
            // ItemQuantity 0 with catches of 2 and 3 gives 3.
            if (shoal == null) return 1;
            int most = shoal.ItemQuantity > 0 ? shoal.ItemQuantity : 1;
            for (int i = 0; shoal.Catches != null && i < shoal.Catches.Count; i++)
                most = Math.Max(most, shoal.Catches.At(i).Quantity);
            return most;
        }

        private int PondOf(FishingStation station)
        {
            // Returns -1 when the shoal cannot be resolved. Otherwise the water body is found from
            // the placement's X and Z only.
            if (!TryResolve(station.ShoalId, out Interactable placement, out _)) return -1;
            return _content.Collision.FindWaterBody(placement.Position.X, placement.Position.Z);
        }

        private static bool WithinStationRange(in Vector3 position, Entity body, float range)
        {
            // Inclusive, like WithinTalkRange: a distance of exactly range counts as inside.
            return (position - body.State.Position).LengthSquared() <= range * range;
        }

        public FishingPhase FishingPhaseOf(int characterId)
        {
            // Scans the peers linearly. A character who is not connected reports None.
            foreach (KeyValuePair<int, Peer> entry in _peers)
                if (entry.Value.CharacterId == characterId) return entry.Value.FishingPhase;
            return FishingPhase.None;
        }

        public int FishingRodOf(int characterId)
        {
            // Returns 0 when the character is not fishing or holds no rod.
            foreach (KeyValuePair<int, Peer> entry in _peers)
                if (entry.Value.CharacterId == characterId && !entry.Value.FishingAt.IsEmpty)
                { GearDef rod = RodInHand(entry.Value); return rod != null ? rod.Id : 0; }
            return 0;
        }

        public FishFight FishOf(int characterId)
        {
            // Null means the character is not connected, or is connected with no fight running.
            foreach (KeyValuePair<int, Peer> entry in _peers)
                if (entry.Value.CharacterId == characterId) return entry.Value.Fight;
            return null;
        }

        private void BeginFishing(Peer peer, in InteractTarget station, Vector3 from, int pond, int rodFromBag)
        {
            // The rod is compared before it is overwritten, so appearance is broadcast only when
            // the rod item changes, for example from 0 to 42.
            bool changedRod = peer.FishingRodItemId != rodFromBag;
            peer.FishingRodItemId = rodFromBag;
            peer.FishingAt = station;
            peer.FishingFrom = from;
            peer.FishingPond = pond;
            // Every per-cast field is reset, so nothing from an earlier line carries into this
            // one.
            peer.FishingPhase = FishingPhase.Ready;
            peer.PhaseStartTick = _world.Tick;
            peer.PhaseTicks = 0;
            peer.LuckScore = 0;
            peer.BiteSeed = 0;
            peer.HookX = 0f; peer.HookZ = 0f;
            peer.HookDry = false;
            peer.CircleX = 0f; peer.CircleZ = 0f;
            peer.CatchItemId = 0; peer.CatchQuantity = 0;
            peer.Fight = null;
            peer.FishSentTick = 0;
            SendFishing(peer, InteractionEnd.None); // pole in hand
            if (changedRod) BroadcastAppearance(peer);
        }

        private void OnFishCast(int peerId)
        {
            if (!_peers.TryGetValue(peerId, out Peer peer)) return;
            // Credit is spent before the pole check, so casts without a pole also use up the
            // budget.
            if (!TrySpendCredit(ref peer.InteractPaidThrough, InteractCostTicks, InteractBurst)) return;
            if (peer.FishingAt.IsEmpty) return; // a cast with no pole out does nothing

            switch (peer.FishingPhase)
            {
                case FishingPhase.Bite:
                    // Casting during Bite rolls a new seed and restarts the wait from this tick.
                    BeginBite(peer);
                    SendFishing(peer, InteractionEnd.None);
                    break;

                case FishingPhase.Take:
                    // A strike within 10 ticks of the Take phase starting counts as timely.
                    // Started at 500, a cast at 510 is timely and one at 511 is not.
                    StrikeFish(peer, _world.Tick - peer.PhaseStartTick <= 10u);
                    break;

                case FishingPhase.Still:
                    // Any phase not listed here ignores the cast.
                    StopFishing(peer, InteractionEnd.Stopped);
                    break;
            }
        }

        /// <summary>Throws the line from where the character stands. When the world has water and
        /// none of it is in reach, fishing stops instead.</summary>
        private bool ThrowLine(Peer peer, Entity body)
        {
            // The character's own state is preferred. The body's state is used when the character
            // has none.
            CharacterState who = _world.TryGetState(peer.CharacterId, out CharacterState own)
                ? own : body.State;
            Vector3 from = who.Position;
            // Yaw uses 65536 units per turn, so 16384 becomes π/2 radians.
            float yaw = who.Yaw * (float)(2.0 * Math.PI / 65536.0);

            CollisionWorld collision = _content.Collision;
            // With water bodies the hook is sought near the character. Without any, the plain
            // TryFindHook is used.
            peer.HookDry = collision.WaterCount > 0
                ? !FishingRules.TryFindHookNear(collision, peer.FishingPond, from, yaw, out peer.HookX, out peer.HookZ)
                : !FishingRules.TryFindHook(collision, peer.FishingPond, from, yaw, out peer.HookX, out peer.HookZ);
            // A dry hook stops fishing only when the world has water. Otherwise the bite still
            // begins.
            if (peer.HookDry && collision.WaterCount > 0)
            {
                // The pond is out of reach from here, so put the line away rather than waiting
                // for a bite that cannot come.
                StopFishing(peer, InteractionEnd.NoWater);
                Stop(peer, InteractionEnd.NoWater); // and put the pole away, or the next tick throws it again
                return false;
            }
            BeginBite(peer);
            return true;
        }

        private void BeginBite(Peer peer)
        {
            peer.FishingPhase = FishingPhase.Bite;
            peer.PhaseStartTick = _world.Tick;
            // ORing with 1 makes the seed odd and so never 0, the value BeginFishing resets it to.
            // The delay to the bite comes from this seed.
            peer.BiteSeed = _fishingRng.Next() | 1u;
            peer.PhaseTicks = FishingRules.BiteDelayTicks(peer.BiteSeed);
        }
    }
}
