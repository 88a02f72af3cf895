/*
 * Simulates a network link inside one process: a server and any number of client endpoints
 * exchange messages through in-memory FIFO queues, with no sockets or serialization. Every message
 * in either direction is wrapped with a ready step, which is the shared step counter plus a fixed
 * delay. A receive call hands a message over only once the counter has reached that step, so the
 * server's calls to Advance pace delivery both ways. Server-bound traffic from all endpoints goes
 * into one shared queue drained by TryDequeueEvent. Each endpoint owns one queue per client-bound
 * message type, which the Send and Broadcast methods fill. Endpoints are found by peer id,
 * assigned from 1 upward in creation order and never reused, because endpoints are only ever added
 * to the list.
 */
using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>An in-process link between a server and its clients.</summary>
    public sealed class LoopbackTransport : IServerTransport
    {
        /// <summary>
        /// Fixed number of steps added to the clock whenever a message is stamped. Because it is
        /// readonly and the clock only grows, the ready steps along any one queue never decrease,
        /// which is what lets every receive method inspect just the head of a queue.
        /// </summary>
        private readonly int _delaySteps;
        /// <summary>
        /// Shared step counter read by the hub and, through the _hub reference, by every endpoint.
        /// It starts at 0, and Advance is the only code that changes it, by one per call.
        /// </summary>
        private long _clock;
        /// <summary>
        /// One FIFO holds all client-to-server traffic. The server therefore sees events from
        /// different peers in exactly the order they were queued, whichever endpoint sent them.
        /// </summary>
        private readonly Queue<Delayed<ServerEvent>> _serverEvents =
            new Queue<Delayed<ServerEvent>>();
        /// <summary>
        /// Every endpoint ever created, in creation order. Entries stay after a disconnect, so
        /// broadcasts skip them by their Disconnected flag rather than by removal. The list length
        /// also yields the next peer id.
        /// </summary>
        private readonly List<Endpoint> _endpoints = new List<Endpoint>();

        /// <summary>Creates the local link, optionally delaying every delivery.</summary>
        /// <param name="deliveryDelaySteps">Steps before either side may receive.</param>
        public LoopbackTransport(int deliveryDelaySteps = 0)
        {
            // A negative delay is rejected with ArgumentOutOfRangeException. Zero is allowed and
            // means a message can be received in the same step it was sent, because its ready step
            // equals the current clock.
            if (deliveryDelaySteps < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(deliveryDelaySteps));
            }
            // Example: with a delay of 2, a message sent when the clock is 5 is stamped ready at
            // 7. It stays hidden from every receive call until Advance has run twice more.
            _delaySteps = deliveryDelaySteps;
        }

        /// <summary>Advances one transport step; the server drives this once per tick.</summary>
        public void Advance()
        {
            // Nothing is delivered here; receivers compare against the new value on their next
            // call. With a nonzero delay, messages never come due unless this is called. With zero
            // delay, delivery does not depend on it at all.
            _clock++;
        }

        /// <summary>Creates a client endpoint on this link.</summary>
        /// <param name="name">Diagnostic name for logs.</param>
        /// <returns>A client transport connected to this hub.</returns>
        public IClientTransport CreateClient(string name = "local")
        {
            // The peer id comes from the list size before adding, so the first client gets 1, the
            // second 2, and so on. Nothing is ever removed, so no two endpoints share an id. The
            // endpoint keeps this hub as its back reference for the clock and the server queue.
            Endpoint endpoint = new Endpoint(this, _endpoints.Count + 1, name);
            // Registration happens at creation, not at Connect. The new endpoint is therefore
            // already a target for broadcasts and per-peer sends, since its Disconnected flag
            // starts false.
            _endpoints.Add(endpoint);
            // No PeerConnected event is queued here. The server learns of this peer only when the
            // client calls Connect on the returned object.
            return endpoint;
        }

        /// <summary>Receives the next server event, if one is due this step; false otherwise.</summary>
        /// <param name="evt">Receives the next event.</param>
        /// <returns>True when an event was produced this step.</returns>
        public bool TryDequeueEvent(out ServerEvent evt)
        {
            // Count is tested first because Peek on an empty Queue throws
            // InvalidOperationException. Only the head is inspected: ready steps never decrease
            // along the queue, so a head that is not yet due means nothing behind it is due
            // either.
            if (_serverEvents.Count > 0 && _serverEvents.Peek().ReadyAt <= _clock)
            {
                // Hands over one event per call. The server must keep calling until this returns
                // false to drain everything that has come due this step.
                evt = _serverEvents.Dequeue().Item;
                return true;
            }
            // On false the out value is the type's default and carries no event. Nothing is
            // dequeued, so a not-yet-due head is offered again on a later call.
            evt = default;
            return false;
        }

        /// <summary>Sends a welcome message to a connected client.</summary>
        /// <param name="peerId">The peer's connection identifier.</param>
        /// <param name="message">The message to send.</param>
        public void SendWelcome(int peerId, in WelcomeMessage message)
        {
            // An unknown peer id makes FindEndpoint return null, and the null-conditional drops
            // the message without error. Per-peer sends do not look at Disconnected, so a message
            // for a disconnected endpoint is still queued. Its receive methods withhold it while
            // the flag is set.
            FindEndpoint(peerId)?.Welcomes.Enqueue(Delay(in message));
        }

        /// <summary>Sends a snapshot to a connected client.</summary>
        /// <param name="peerId">The peer's connection identifier.</param>
        /// <param name="snapshot">The snapshot to send.</param>
        public void SendSnapshot(int peerId, in SnapshotMessage snapshot)
        {
            // Uses the same lookup and stamping as the welcome path. Snapshots sit in their own
            // FIFO, so their order relative to other message types on the client is decided by the
            // order the client polls its queues, not by the order they were sent.
            FindEndpoint(peerId)?.Snapshots.Enqueue(Delay(in snapshot));
        }

        /// <summary>Sends a chat message to every connected client.</summary>
        /// <param name="message">The chat message to send.</param>
        public void BroadcastChat(in ChatMessage message)
        {
            // Walks every endpoint ever created, including ones that never called Connect. It
            // enqueues into each one whose Disconnected flag is clear.
            for (int i = 0; i < _endpoints.Count; i++)
            {
                if (!_endpoints[i].Disconnected)
                {
                    // Delay runs once per recipient, but the clock cannot move inside the loop, so
                    // every copy carries the same ready step. Example: two connected endpoints and
                    // one disconnected yield two queued copies.
                    _endpoints[i].Chats.Enqueue(Delay(in message));
                }
            }
        }

        /// <summary>Sends a chat message to one connected peer. Silently dropped if the peer is gone.</summary>
        public void SendChat(int peerId, in ChatMessage message)
        {
            // Targeted chat shares the Chats queue with broadcasts. A client therefore reads
            // direct and broadcast lines as one sequence, in the order the hub queued them.
            FindEndpoint(peerId)?.Chats.Enqueue(Delay(in message));
        }

        /// <summary>Sends the authoritative player roster to every connected client.</summary>
        /// <param name="roster">The roster snapshot to send.</param>
        public void BroadcastRoster(in RosterMessage roster)
        {
            // Applies the same recipient filter as BroadcastChat. Each endpoint that is not
            // flagged disconnected gets its own entry in its Rosters queue.
            for (int i = 0; i < _endpoints.Count; i++)
            {
                if (!_endpoints[i].Disconnected)
                {
                    _endpoints[i].Rosters.Enqueue(Delay(in roster));
                }
            }
        }

        /// <summary>Sends one connected peer its current party state.</summary>
        public void SendParty(int peerId, in PartyMessage message)
        {
            // Party state goes to one endpoint's Parties queue and is silently dropped when the id
            // matches no endpoint.
            FindEndpoint(peerId)?.Parties.Enqueue(Delay(in message));
        }

        /// <summary>Sends one connected peer a pending invite from another character.</summary>
        public void SendPartyInvite(int peerId, in PartyInviteMessage message)
        {
            // Invites use their own queue, separate from Parties, so a client reads them
            // independently of party snapshots.
            FindEndpoint(peerId)?.PartyInvites.Enqueue(Delay(in message));
        }

        /// <summary>Sends a skill snapshot to one connected client.</summary>
        public void SendSkills(int peerId, in SkillsMessage message)
        {
            // Skill snapshots are stamped with the current clock plus the delay, exactly like
            // every other client-bound type.
            FindEndpoint(peerId)?.Skills.Enqueue(Delay(in message));
        }

        /// <summary>Sends a quest snapshot to one connected client.</summary>
        public void SendQuestLog(int peerId, in QuestLogMessage message)
        {
            // Quest snapshots go to the QuestLogs queue of the matching endpoint only.
            FindEndpoint(peerId)?.QuestLogs.Enqueue(Delay(in message));
        }

        /// <summary>Sends a training reward notice to one connected client.</summary>
        public void SendXpGain(int peerId, in XpGainMessage message)
        {
            // Reward notices are queued separately from skill snapshots. A client can therefore
            // see a notice in a different step than the skills it relates to when it polls the
            // queues unevenly.
            FindEndpoint(peerId)?.XpGains.Enqueue(Delay(in message));
        }

        /// <summary>Sends a world interaction result to one connected client.</summary>
        public void SendInteraction(int peerId, in InteractionMessage message)
        {
            // Interaction results are routed by peer id alone; an id with no endpoint drops the
            // result.
            FindEndpoint(peerId)?.Interactions.Enqueue(Delay(in message));
        }

        /// <summary>Sends an inventory snapshot to one connected client.</summary>
        public void SendInventory(int peerId, in InventoryMessage message)
        {
            // Inventory and equipment snapshots travel in separate queues. A client that polls
            // both in one step gets each independently, with no ordering between them.
            FindEndpoint(peerId)?.Inventories.Enqueue(Delay(in message));
        }

        /// <summary>Sends the equipped-gear snapshot to one connected client.</summary>
        public void SendEquipment(int peerId, in EquipmentMessage message)
        {
            // Fills the Equipment queue; the same lookup and drop-on-unknown-id rule as every
            // per-peer send applies.
            FindEndpoint(peerId)?.Equipment.Enqueue(Delay(in message));
        }

        /// <summary>Sends an entity spawn notice to one connected client.</summary>
        public void SendEntitySpawn(int peerId, in EntitySpawnMessage message)
        {
            // Spawn and despawn notices use separate queues. A client that drains spawns before
            // despawns within a step sees them in that order, whatever order the server sent them
            // in.
            FindEndpoint(peerId)?.EntitySpawns.Enqueue(Delay(in message));
        }

        /// <summary>Sends an entity despawn notice to one connected client.</summary>
        public void SendEntityDespawn(int peerId, in EntityDespawnMessage message)
        {
            // Despawns for one entity land in EntityDespawns, apart from its spawn and health
            // messages.
            FindEndpoint(peerId)?.EntityDespawns.Enqueue(Delay(in message));
        }

        /// <summary>Sends an entity health snapshot to one connected client.</summary>
        public void SendEntityHealth(int peerId, in EntityHealthMessage message)
        {
            // Entity health goes to one peer; a broadcast form for this type does not exist in the
            // hub.
            FindEndpoint(peerId)?.EntityHealth.Enqueue(Delay(in message));
        }

        /// <summary>Sends a combat event to one connected client.</summary>
        public void SendCombat(int peerId, in CombatMessage message)
        {
            // Combat events are per-peer, so each client receives only what the server addresses
            // to it.
            FindEndpoint(peerId)?.Combat.Enqueue(Delay(in message));
        }

        /// <summary>Sends the one-shot swing cue to every connected client.</summary>
        /// <param name="message">The attacker and direction.</param>
        public void BroadcastSwing(in SwingMessage message)
        {
            // Swing cues go to every endpoint not flagged disconnected, unlike the per-peer entity
            // swing further down, which targets one id.
            for (int i = 0; i < _endpoints.Count; i++)
            {
                if (!_endpoints[i].Disconnected)
                {
                    // Each recipient gets its own queued copy with the same ready step.
                    _endpoints[i].Swings.Enqueue(Delay(in message));
                }
            }
        }

        /// <summary>Sends an entity swing cue to one connected client.</summary>
        public void SendEntitySwing(int peerId, in EntitySwingMessage message)
        {
            // Entity swings fill a queue separate from player swings, so the two cue kinds are
            // read through different receive methods.
            FindEndpoint(peerId)?.EntitySwings.Enqueue(Delay(in message));
        }

        /// <summary>Sends an enemy-strike cue to one connected client.</summary>
        public void SendEntityStrike(int peerId, in EntityStrikeMessage message)
        {
            // Strike cues go to one peer's EntityStrikes queue.
            FindEndpoint(peerId)?.EntityStrikes.Enqueue(Delay(in message));
        }

        /// <summary>Sends an impact cue for a player who cannot see the attacker.</summary>
        public void SendEntityImpact(int peerId, in EntityImpactMessage message)
        {
            // Impact cues use their own queue, distinct from strikes, so a client reads them
            // through TryReceiveEntityImpact.
            FindEndpoint(peerId)?.EntityImpacts.Enqueue(Delay(in message));
        }

        /// <summary>Sends a camp-cleared notice to one connected client.</summary>
        public void SendCampCleared(int peerId, in CampClearedMessage message)
        {
            // Camp-cleared notices are per-peer and dropped silently for an unknown id.
            FindEndpoint(peerId)?.CampClears.Enqueue(Delay(in message));
        }

        /// <summary>Sends a projectile cue to every connected client.</summary>
        public void BroadcastPlayerCast(in PlayerCastMessage message)
        {
            // Projectile cues reach every endpoint whose flag is clear, including endpoints
            // created but not yet connected.
            for (int i = 0; i < _endpoints.Count; i++)
            {
                if (!_endpoints[i].Disconnected)
                {
                    _endpoints[i].PlayerCasts.Enqueue(Delay(in message));
                }
            }
        }

        /// <summary>Broadcasts a spawned ground effect.</summary>
        public void BroadcastGroundEffect(in GroundEffectMessage message)
        {
            // Ground effects follow the same broadcast loop and stamping as the other cue
            // broadcasts.
            for (int i = 0; i < _endpoints.Count; i++)
            {
                if (!_endpoints[i].Disconnected)
                {
                    _endpoints[i].GroundEffects.Enqueue(Delay(in message));
                }
            }
        }

        /// <summary>Broadcasts an ongoing channel state.</summary>
        public void BroadcastPlayerChannel(in PlayerChannelMessage message)
        {
            // Channel state is broadcast into each recipient's PlayerChannels queue. Repeated
            // broadcasts queue up rather than replacing one another.
            for (int i = 0; i < _endpoints.Count; i++)
            {
                if (!_endpoints[i].Disconnected)
                {
                    _endpoints[i].PlayerChannels.Enqueue(Delay(in message));
                }
            }
        }

        /// <summary>Sends a close-range ability flash cue.</summary>
        public void BroadcastAbilityStrike(in AbilityStrikeMessage message)
        {
            // Ability flash cues are broadcast the same way and read one per call on the client.
            for (int i = 0; i < _endpoints.Count; i++)
            {
                if (!_endpoints[i].Disconnected)
                {
                    _endpoints[i].AbilityStrikes.Enqueue(Delay(in message));
                }
            }
        }

        /// <summary>Sends an emote cue to every connected client.</summary>
        public void BroadcastPlayerEmote(in PlayerEmoteMessage message)
        {
            // Emote cues from any player reach all endpoints whose Disconnected flag is clear.
            for (int i = 0; i < _endpoints.Count; i++)
            {
                if (!_endpoints[i].Disconnected)
                {
                    _endpoints[i].PlayerEmotes.Enqueue(Delay(in message));
                }
            }
        }

        /// <summary>Sends a level-up announcement to every connected client.</summary>
        public void BroadcastPlayerLevelUp(in PlayerLevelUpMessage message)
        {
            // Level-up announcements are broadcast to every endpoint not flagged disconnected.
            for (int i = 0; i < _endpoints.Count; i++)
            {
                if (!_endpoints[i].Disconnected)
                {
                    _endpoints[i].PlayerLevelUps.Enqueue(Delay(in message));
                }
            }
        }

        /// <summary>Sends a combat-status change to one connected client.</summary>
        public void SendPlayerHealth(int peerId, in PlayerHealthMessage message)
        {
            // Status changes go only to the named peer.
            FindEndpoint(peerId)?.PlayerHealth.Enqueue(Delay(in message));
        }

        /// <summary>Sends a feedback-point snapshot to one connected client.</summary>
        public void SendPlayerFeedbackPoints(int peerId, in PlayerFeedbackPointsMessage message)
        {
            // Feedback-point snapshots fill the PlayerFeedbackPoints queue of one endpoint.
            FindEndpoint(peerId)?.PlayerFeedbackPoints.Enqueue(Delay(in message));
        }

        /// <summary>Sends an energy snapshot to one connected client.</summary>
        public void SendPlayerEnergy(int peerId, in PlayerEnergyMessage message)
        {
            // Energy and mana travel in separate queues, so their snapshots are read
            // independently.
            FindEndpoint(peerId)?.PlayerEnergy.Enqueue(Delay(in message));
        }

        /// <summary>Sends a mana snapshot to one connected client.</summary>
        public void SendPlayerMana(int peerId, in PlayerManaMessage message)
        {
            // Mana snapshots queue up in send order; nothing here keeps only the newest one.
            FindEndpoint(peerId)?.PlayerMana.Enqueue(Delay(in message));
        }

        /// <summary>Sends one connected client its own server-confirmed facing.</summary>
        public void SendPlayerFacing(int peerId, in PlayerFacingMessage message)
        {
            // The facing confirmation goes to one peer only.
            FindEndpoint(peerId)?.PlayerFacing.Enqueue(Delay(in message));
        }

        /// <summary>Sends a next-blow cue to one connected client.</summary>
        public void SendNextBlow(int peerId, in NextBlowMessage message)
        {
            // Next-blow cues are queued per peer and read one per call.
            FindEndpoint(peerId)?.NextBlows.Enqueue(Delay(in message));
        }

        /// <summary>Sends an authoritative ability cooldown snapshot to one connected client.</summary>
        public void SendAbilityCooldown(int peerId, in AbilityCooldownMessage message)
        {
            // Cooldown snapshots for one client are queued in send order; older ones are not
            // discarded.
            FindEndpoint(peerId)?.AbilityCooldowns.Enqueue(Delay(in message));
        }

        /// <summary>Sends a dialogue view to one connected client.</summary>
        public void SendDialogue(int peerId, in DialogueMessage message)
        {
            // Dialogue views go to one peer's Dialogues queue.
            FindEndpoint(peerId)?.Dialogues.Enqueue(Delay(in message));
        }

        /// <summary>Sends a shop view to one connected client.</summary>
        public void SendShop(int peerId, in ShopMessage message)
        {
            // Shop views are routed by peer id like every other per-peer send.
            FindEndpoint(peerId)?.Shops.Enqueue(Delay(in message));
        }

        /// <summary>Sends a crafting view to one connected client.</summary>
        public void SendCrafting(int peerId, in CraftingMessage message)
        {
            // Crafting views go to the Craftings queue of the matching endpoint.
            FindEndpoint(peerId)?.Craftings.Enqueue(Delay(in message));
        }

        /// <summary>Sends a wardrobe view to one connected client.</summary>
        public void SendWardrobe(int peerId, in WardrobeMessage message)
        {
            // Wardrobe views are per-peer; appearance changes that others must see use
            // BroadcastAppearance instead.
            FindEndpoint(peerId)?.Wardrobes.Enqueue(Delay(in message));
        }

        /// <summary>Sends a bank view to one connected client.</summary>
        public void SendBank(int peerId, in BankMessage message)
        {
            // Bank views go only to the named peer.
            FindEndpoint(peerId)?.Banks.Enqueue(Delay(in message));
        }

        /// <summary>Sends a trade view to one connected client.</summary>
        public void SendTrade(int peerId, in TradeMessage message)
        {
            // Trade views and trade requests below use separate queues.
            FindEndpoint(peerId)?.Trades.Enqueue(Delay(in message));
        }

        /// <summary>Notifies a client that someone has asked to trade.</summary>
        public void SendTradeRequest(int peerId, in TradeRequestMessage message)
        {
            // Requests are queued even for an endpoint that is disconnected, but they stay
            // unreadable until it connects again.
            FindEndpoint(peerId)?.TradeRequests.Enqueue(Delay(in message));
        }

        /// <summary>Sends a fishing spot view to one connected client.</summary>
        public void SendFishing(int peerId, in FishingMessage message)
        {
            // Fishing spot views go to one peer's Fishings queue.
            FindEndpoint(peerId)?.Fishings.Enqueue(Delay(in message));
        }

        /// <summary>Sends a fishing-pose cue to every connected client.</summary>
        public void BroadcastFishingPose(in FishingPoseMessage message)
        {
            // The broadcast and the per-peer echo below both feed the same FishingPoses queue, so
            // a client can receive both, in the order they were queued.
            for (int i = 0; i < _endpoints.Count; i++)
            {
                if (!_endpoints[i].Disconnected)
                {
                    _endpoints[i].FishingPoses.Enqueue(Delay(in message));
                }
            }
        }

        /// <summary>Sends the acting client its own fishing-pose echo.</summary>
        public void SendFishingPose(int peerId, in FishingPoseMessage message)
        {
            // Shares the FishingPoses queue with the broadcast above. No check stops one peer from
            // getting both a broadcast copy and an echo.
            FindEndpoint(peerId)?.FishingPoses.Enqueue(Delay(in message));
        }

        /// <summary>Sends a gathering-pose cue to every connected client.</summary>
        public void BroadcastGatherPose(in GatherPoseMessage message)
        {
            // Gathering poses use the same broadcast loop. Recipients read them from the
            // GatherPoses queue, which the echo below also fills.
            for (int i = 0; i < _endpoints.Count; i++)
            {
                if (!_endpoints[i].Disconnected)
                {
                    _endpoints[i].GatherPoses.Enqueue(Delay(in message));
                }
            }
        }

        /// <summary>Sends the acting client its own gathering-pose echo.</summary>
        public void SendGatherPose(int peerId, in GatherPoseMessage message)
        {
            // The echo lands in the same GatherPoses queue as broadcast copies.
            FindEndpoint(peerId)?.GatherPoses.Enqueue(Delay(in message));
        }

        /// <summary>Sends a mining-vein cue to every connected client.</summary>
        public void BroadcastVein(in VeinMessage message)
        {
            // Vein cues are broadcast into each recipient's Veins queue, which is also the target
            // of SendVein.
            for (int i = 0; i < _endpoints.Count; i++)
            {
                if (!_endpoints[i].Disconnected)
                {
                    _endpoints[i].Veins.Enqueue(Delay(in message));
                }
            }
        }

        /// <summary>Sends the acting client its own mining-vein echo.</summary>
        public void SendVein(int peerId, in VeinMessage message)
        {
            // Shares the Veins queue with the broadcast, in the order the hub queued them.
            FindEndpoint(peerId)?.Veins.Enqueue(Delay(in message));
        }

        /// <summary>Sends a fish-picture cue to every connected client.</summary>
        public void BroadcastFish(in FishMessage message)
        {
            // Fish cues have only this broadcast form in the hub; no per-peer send exists for this
            // type.
            for (int i = 0; i < _endpoints.Count; i++)
            {
                if (!_endpoints[i].Disconnected)
                {
                    _endpoints[i].Fishes.Enqueue(Delay(in message));
                }
            }
        }

        /// <summary>Sends a shared station-storage view to one connected client.</summary>
        public void SendStationStorage(int peerId, in StationStorageMessage message)
        {
            // Station storage views go to one peer; what is shared between players is not handled
            // here.
            FindEndpoint(peerId)?.StationStorages.Enqueue(Delay(in message));
        }

        /// <summary>Tells one connected client what it is carrying.</summary>
        public void SendCarried(int peerId, in CarriedMessage message)
        {
            // Carried-item notices go to the named peer's Carried queue.
            FindEndpoint(peerId)?.Carried.Enqueue(Delay(in message));
        }

        /// <summary>Sends a blessing view to one connected client.</summary>
        public void SendBlessing(int peerId, in BlessingMessage message)
        {
            // Blessing views are per-peer and dropped for an unknown id.
            FindEndpoint(peerId)?.Blessings.Enqueue(Delay(in message));
        }

        /// <summary>Sends an outfitter view to one connected client.</summary>
        public void SendOutfitter(int peerId, in OutfitterMessage message)
        {
            // Outfitter views go to one endpoint's Outfitters queue.
            FindEndpoint(peerId)?.Outfitters.Enqueue(Delay(in message));
        }

        /// <summary>Sends a station-kit view to one connected client.</summary>
        public void SendStationKit(int peerId, in StationKitMessage message)
        {
            // Station-kit and station-fill views travel in separate queues.
            FindEndpoint(peerId)?.StationKits.Enqueue(Delay(in message));
        }

        /// <summary>Sends a station-fill view to one connected client.</summary>
        public void SendStationFill(int peerId, in StationFillMessage message)
        {
            // Station-fill views are queued per peer in send order.
            FindEndpoint(peerId)?.StationFills.Enqueue(Delay(in message));
        }

        /// <summary>Sends a collection page to one connected client.</summary>
        public void SendCollection(int peerId, in CollectionMessage message)
        {
            // Collection pages go to one peer's Collections queue.
            FindEndpoint(peerId)?.Collections.Enqueue(Delay(in message));
        }

        /// <summary>Sends an appearance update to every connected client.</summary>
        public void BroadcastAppearance(in AppearanceMessage message)
        {
            // Appearance broadcasts and per-peer snapshots share the Appearances queue on each
            // client.
            for (int i = 0; i < _endpoints.Count; i++)
            {
                if (!_endpoints[i].Disconnected)
                {
                    _endpoints[i].Appearances.Enqueue(Delay(in message));
                }
            }
        }

        /// <summary>Sends an appearance snapshot to one connected client.</summary>
        public void SendAppearance(int peerId, in AppearanceMessage message)
        {
            // Lands in the same queue as broadcast appearance updates, so a client cannot tell the
            // two apart by queue.
            FindEndpoint(peerId)?.Appearances.Enqueue(Delay(in message));
        }

        /// <summary>Sends a ground item spawn notice to one connected client.</summary>
        public void SendGroundItemSpawn(int peerId, in GroundItemSpawnMessage message)
        {
            // Ground item spawn and despawn notices use separate queues, as with entities.
            FindEndpoint(peerId)?.GroundItemSpawns.Enqueue(Delay(in message));
        }

        /// <summary>Sends a ground item despawn notice to one connected client.</summary>
        public void SendGroundItemDespawn(int peerId, in GroundItemDespawnMessage message)
        {
            // Despawns are per-peer and dropped silently when the id matches no endpoint.
            FindEndpoint(peerId)?.GroundItemDespawns.Enqueue(Delay(in message));
        }

        /// <summary>Disconnects a peer, optionally telling it why.</summary>
        /// <param name="peerId">The peer's connection identifier.</param>
        /// <param name="reason">Why the server refused it, or <see cref="RefusalReason.None"/>.</param>
        public void Disconnect(int peerId, RefusalReason reason)
        {
            // Looks the peer up by id; an id with no endpoint is ignored.
            Endpoint endpoint = FindEndpoint(peerId);
            // Kick marks the endpoint disconnected and records the reason but queues no
            // PeerDisconnected event. The server's own event stream therefore does not report a
            // disconnect it started.
            endpoint?.Kick(reason);
        }

        /// <summary>
        /// Linear scan over every endpoint ever created, returning the first match or null. Its
        /// cost grows with the number of clients created, not only the ones connected.
        /// </summary>
        private Endpoint FindEndpoint(int peerId)
        {
            for (int i = 0; i < _endpoints.Count; i++)
            {
                // Ids are unique, so the first match is the only match.
                if (_endpoints[i].PeerId == peerId)
                {
                    return _endpoints[i];
                }
            }
            // Null is the not-found signal that every per-peer send absorbs with the
            // null-conditional operator.
            return null;
        }

        /// <summary>
        /// The ready step is fixed at send time as clock plus delay, and later Advance calls only
        /// decide whether it has come due. Example: clock 3 with delay 1 gives ReadyAt 4, so the
        /// message is receivable once the clock reaches 4.
        /// </summary>
        private Delayed<T> Delay<T>(in T item)
        {
            return new Delayed<T>
            {
                ReadyAt = _clock + _delaySteps,
                Item = item,
            };
        }

        /// <summary>
        /// Only endpoints call this, through their _hub reference. Client-to-server events are
        /// therefore delayed by the same number of steps as server-to-client messages.
        /// </summary>
        private void EnqueueServerEvent(in ServerEvent evt)
        {
            // Wraps the event with its ready step and appends it to the shared server queue.
            _serverEvents.Enqueue(Delay(in evt));
        }

        /// <summary>
        /// Calls made through IServerTransport land on these explicit implementations. They forward
        /// to the public methods so both call paths share one behavior.
        /// </summary>
        void IServerTransport.SendWelcome(int peerId, in WelcomeMessage message)
        {
            SendWelcome(peerId, in message);
        }

        /// <summary>
        /// Like every forwarder below, this adds no checks or stamping of its own; all behavior
        /// lives in the public method.
        /// </summary>
        void IServerTransport.SendSnapshot(int peerId, in SnapshotMessage snapshot)
        {
            SendSnapshot(peerId, in snapshot);
        }

        /// <summary>
        /// Broadcast forwarders keep the skip-disconnected rule of the public methods.
        /// </summary>
        void IServerTransport.BroadcastChat(in ChatMessage message)
        {
            BroadcastChat(in message);
        }

        void IServerTransport.SendChat(int peerId, in ChatMessage message)
        {
            SendChat(peerId, in message);
        }

        void IServerTransport.BroadcastRoster(in RosterMessage roster)
        {
            BroadcastRoster(in roster);
        }

        void IServerTransport.SendParty(int peerId, in PartyMessage message)
        {
            SendParty(peerId, in message);
        }

        void IServerTransport.SendPartyInvite(int peerId, in PartyInviteMessage message)
        {
            SendPartyInvite(peerId, in message);
        }

        void IServerTransport.SendSkills(int peerId, in SkillsMessage message)
        {
            SendSkills(peerId, in message);
        }

        void IServerTransport.SendXpGain(int peerId, in XpGainMessage message)
        {
            SendXpGain(peerId, in message);
        }

        void IServerTransport.SendQuestLog(int peerId, in QuestLogMessage message)
        {
            SendQuestLog(peerId, in message);
        }

        void IServerTransport.SendInteraction(int peerId, in InteractionMessage message)
        {
            SendInteraction(peerId, in message);
        }

        void IServerTransport.SendInventory(int peerId, in InventoryMessage message)
        {
            SendInventory(peerId, in message);
        }

        void IServerTransport.SendEquipment(int peerId, in EquipmentMessage message)
        {
            SendEquipment(peerId, in message);
        }

        void IServerTransport.SendEntitySpawn(int peerId, in EntitySpawnMessage message)
        {
            SendEntitySpawn(peerId, in message);
        }

        void IServerTransport.SendEntityDespawn(int peerId, in EntityDespawnMessage message)
        {
            SendEntityDespawn(peerId, in message);
        }

        void IServerTransport.SendEntityHealth(int peerId, in EntityHealthMessage message)
        {
            SendEntityHealth(peerId, in message);
        }

        void IServerTransport.SendCombat(int peerId, in CombatMessage message)
        {
            SendCombat(peerId, in message);
        }

        /// <summary>
        /// Forwards to the public broadcast, which stamps one copy per reachable endpoint.
        /// </summary>
        void IServerTransport.BroadcastSwing(in SwingMessage message)
        {
            BroadcastSwing(in message);
        }

        void IServerTransport.SendEntitySwing(int peerId, in EntitySwingMessage message)
        {
            SendEntitySwing(peerId, in message);
        }

        void IServerTransport.SendEntityStrike(int peerId, in EntityStrikeMessage message)
        {
            SendEntityStrike(peerId, in message);
        }

        void IServerTransport.SendEntityImpact(int peerId, in EntityImpactMessage message)
        {
            SendEntityImpact(peerId, in message);
        }

        void IServerTransport.SendCampCleared(int peerId, in CampClearedMessage message)
        {
            SendCampCleared(peerId, in message);
        }

        void IServerTransport.BroadcastPlayerCast(in PlayerCastMessage message)
        {
            BroadcastPlayerCast(in message);
        }

        void IServerTransport.BroadcastGroundEffect(in GroundEffectMessage message)
        {
            BroadcastGroundEffect(in message);
        }

        void IServerTransport.BroadcastPlayerChannel(in PlayerChannelMessage message)
        {
            BroadcastPlayerChannel(in message);
        }

        void IServerTransport.BroadcastAbilityStrike(in AbilityStrikeMessage message)
        {
            BroadcastAbilityStrike(in message);
        }

        void IServerTransport.BroadcastPlayerEmote(in PlayerEmoteMessage message)
        {
            BroadcastPlayerEmote(in message);
        }

        void IServerTransport.BroadcastPlayerLevelUp(in PlayerLevelUpMessage message)
        {
            BroadcastPlayerLevelUp(in message);
        }

        void IServerTransport.SendPlayerHealth(int peerId, in PlayerHealthMessage message)
        {
            SendPlayerHealth(peerId, in message);
        }

        void IServerTransport.SendPlayerFeedbackPoints(int peerId, in PlayerFeedbackPointsMessage message)
        {
            SendPlayerFeedbackPoints(peerId, in message);
        }

        void IServerTransport.SendPlayerEnergy(int peerId, in PlayerEnergyMessage message)
        {
            SendPlayerEnergy(peerId, in message);
        }

        void IServerTransport.SendPlayerMana(int peerId, in PlayerManaMessage message)
        {
            SendPlayerMana(peerId, in message);
        }

        void IServerTransport.SendPlayerFacing(int peerId, in PlayerFacingMessage message)
        {
            SendPlayerFacing(peerId, in message);
        }

        void IServerTransport.SendDialogue(int peerId, in DialogueMessage message)
        {
            SendDialogue(peerId, in message);
        }

        void IServerTransport.SendShop(int peerId, in ShopMessage message)
        {
            SendShop(peerId, in message);
        }

        void IServerTransport.SendCrafting(int peerId, in CraftingMessage message)
        {
            SendCrafting(peerId, in message);
        }

        void IServerTransport.SendWardrobe(int peerId, in WardrobeMessage message)
        {
            SendWardrobe(peerId, in message);
        }

        void IServerTransport.SendBank(int peerId, in BankMessage message)
        {
            SendBank(peerId, in message);
        }

        void IServerTransport.SendTrade(int peerId, in TradeMessage message)
        {
            SendTrade(peerId, in message);
        }

        void IServerTransport.SendTradeRequest(int peerId, in TradeRequestMessage message)
        {
            SendTradeRequest(peerId, in message);
        }

        void IServerTransport.SendFishing(int peerId, in FishingMessage message)
        {
            SendFishing(peerId, in message);
        }

        void IServerTransport.BroadcastFishingPose(in FishingPoseMessage message)
        {
            BroadcastFishingPose(in message);
        }

        /// <summary>
        /// Forwards the echo; it shares the FishingPoses queue with the broadcast forwarder above.
        /// </summary>
        void IServerTransport.SendFishingPose(int peerId, in FishingPoseMessage message)
        {
            SendFishingPose(peerId, in message);
        }

        void IServerTransport.BroadcastGatherPose(in GatherPoseMessage message)
        {
            BroadcastGatherPose(in message);
        }

        void IServerTransport.SendGatherPose(int peerId, in GatherPoseMessage message)
        {
            SendGatherPose(peerId, in message);
        }

        void IServerTransport.BroadcastVein(in VeinMessage message)
        {
            BroadcastVein(in message);
        }

        void IServerTransport.SendVein(int peerId, in VeinMessage message)
        {
            SendVein(peerId, in message);
        }

        void IServerTransport.BroadcastFish(in FishMessage message)
        {
            BroadcastFish(in message);
        }

        void IServerTransport.SendStationStorage(int peerId, in StationStorageMessage message)
        {
            SendStationStorage(peerId, in message);
        }

        void IServerTransport.SendCarried(int peerId, in CarriedMessage message)
        {
            SendCarried(peerId, in message);
        }

        void IServerTransport.SendBlessing(int peerId, in BlessingMessage message)
        {
            SendBlessing(peerId, in message);
        }

        void IServerTransport.SendOutfitter(int peerId, in OutfitterMessage message)
        {
            SendOutfitter(peerId, in message);
        }

        void IServerTransport.SendStationKit(int peerId, in StationKitMessage message)
        {
            SendStationKit(peerId, in message);
        }

        void IServerTransport.SendStationFill(int peerId, in StationFillMessage message)
        {
            SendStationFill(peerId, in message);
        }

        void IServerTransport.SendCollection(int peerId, in CollectionMessage message)
        {
            SendCollection(peerId, in message);
        }

        void IServerTransport.BroadcastAppearance(in AppearanceMessage message)
        {
            BroadcastAppearance(in message);
        }

        void IServerTransport.SendAppearance(int peerId, in AppearanceMessage message)
        {
            SendAppearance(peerId, in message);
        }

        void IServerTransport.SendGroundItemSpawn(int peerId, in GroundItemSpawnMessage message)
        {
            SendGroundItemSpawn(peerId, in message);
        }

        void IServerTransport.SendGroundItemDespawn(int peerId, in GroundItemDespawnMessage message)
        {
            SendGroundItemDespawn(peerId, in message);
        }

        /// <summary>
        /// Forwards to the public cooldown send; its position in this list has no effect on
        /// behavior.
        /// </summary>
        void IServerTransport.SendAbilityCooldown(int peerId, in AbilityCooldownMessage message)
        {
            SendAbilityCooldown(peerId, in message);
        }

        void IServerTransport.SendNextBlow(int peerId, in NextBlowMessage message)
        {
            SendNextBlow(peerId, in message);
        }

        /// <summary>
        /// One client's side of the link. It writes server-bound events into the hub's shared queue
        /// and reads its own per-type queues, which the hub fills. Its Disconnected flag gates both
        /// directions: sends return early and receives report nothing while it is set.
        /// </summary>
        private sealed class Endpoint : IClientTransport
        {
            /// <summary>
            /// Back reference used for the shared clock and for EnqueueServerEvent. As a nested
            /// class, the endpoint can read the hub's private _clock directly.
            /// </summary>
            private readonly LoopbackTransport _hub;
            /// <summary>
            /// Forwarded only in the PeerConnected event; every other event carries just the peer
            /// id.
            /// </summary>
            private readonly string _name;
            /// <summary>
            /// Assigned by the hub at creation and matched by FindEndpoint to route per-peer sends.
            /// </summary>
            public readonly int PeerId;
            /// <summary>
            /// Public so the hub's broadcast loops can skip this endpoint. It starts false, so a
            /// freshly created endpoint counts as reachable before Connect. Disconnect and Kick set
            /// it; Connect clears it.
            /// </summary>
            public bool Disconnected;
            /// <summary>
            /// One FIFO per client-bound message type. The hub enqueues into them directly and the
            /// matching TryReceive method dequeues. Messages left here while the endpoint is
            /// disconnected are not discarded and become receivable again once Connect clears the
            /// flag.
            /// </summary>
            public readonly Queue<Delayed<WelcomeMessage>> Welcomes = new Queue<Delayed<WelcomeMessage>>();
            public readonly Queue<Delayed<SnapshotMessage>> Snapshots = new Queue<Delayed<SnapshotMessage>>();
            public readonly Queue<Delayed<ChatMessage>> Chats = new Queue<Delayed<ChatMessage>>();
            public readonly Queue<Delayed<RosterMessage>> Rosters = new Queue<Delayed<RosterMessage>>();
            public readonly Queue<Delayed<SkillsMessage>> Skills = new Queue<Delayed<SkillsMessage>>();
            public readonly Queue<Delayed<QuestLogMessage>> QuestLogs = new Queue<Delayed<QuestLogMessage>>();
            public readonly Queue<Delayed<XpGainMessage>> XpGains = new Queue<Delayed<XpGainMessage>>();
            public readonly Queue<Delayed<InteractionMessage>> Interactions = new Queue<Delayed<InteractionMessage>>();
            public readonly Queue<Delayed<InventoryMessage>> Inventories = new Queue<Delayed<InventoryMessage>>();
            public readonly Queue<Delayed<EquipmentMessage>> Equipment = new Queue<Delayed<EquipmentMessage>>();
            public readonly Queue<Delayed<EntitySpawnMessage>> EntitySpawns = new Queue<Delayed<EntitySpawnMessage>>();
            public readonly Queue<Delayed<EntityDespawnMessage>> EntityDespawns = new Queue<Delayed<EntityDespawnMessage>>();
            public readonly Queue<Delayed<DialogueMessage>> Dialogues = new Queue<Delayed<DialogueMessage>>();
            public readonly Queue<Delayed<ShopMessage>> Shops = new Queue<Delayed<ShopMessage>>();
            public readonly Queue<Delayed<CraftingMessage>> Craftings = new Queue<Delayed<CraftingMessage>>();
            public readonly Queue<Delayed<BankMessage>> Banks = new Queue<Delayed<BankMessage>>();
            public readonly Queue<Delayed<TradeMessage>> Trades = new Queue<Delayed<TradeMessage>>();
            public readonly Queue<Delayed<TradeRequestMessage>> TradeRequests = new Queue<Delayed<TradeRequestMessage>>();
            public readonly Queue<Delayed<FishingMessage>> Fishings = new Queue<Delayed<FishingMessage>>();
            public readonly Queue<Delayed<StationStorageMessage>> StationStorages = new Queue<Delayed<StationStorageMessage>>();
            public readonly Queue<Delayed<CarriedMessage>> Carried = new Queue<Delayed<CarriedMessage>>();
            public readonly Queue<Delayed<BlessingMessage>> Blessings = new Queue<Delayed<BlessingMessage>>();
            public readonly Queue<Delayed<OutfitterMessage>> Outfitters = new Queue<Delayed<OutfitterMessage>>();
            public readonly Queue<Delayed<StationKitMessage>> StationKits = new Queue<Delayed<StationKitMessage>>();
            public readonly Queue<Delayed<StationFillMessage>> StationFills = new Queue<Delayed<StationFillMessage>>();
            public readonly Queue<Delayed<CollectionMessage>> Collections = new Queue<Delayed<CollectionMessage>>();
            /// <summary>
            /// The fishing-pose, gather-pose, vein and appearance queues each receive both
            /// broadcast copies and per-peer echoes.
            /// </summary>
            public readonly Queue<Delayed<FishingPoseMessage>> FishingPoses = new Queue<Delayed<FishingPoseMessage>>();
            public readonly Queue<Delayed<GatherPoseMessage>> GatherPoses = new Queue<Delayed<GatherPoseMessage>>();
            public readonly Queue<Delayed<VeinMessage>> Veins = new Queue<Delayed<VeinMessage>>();
            public readonly Queue<Delayed<FishMessage>> Fishes = new Queue<Delayed<FishMessage>>();
            public readonly Queue<Delayed<WardrobeMessage>> Wardrobes = new Queue<Delayed<WardrobeMessage>>();
            public readonly Queue<Delayed<AppearanceMessage>> Appearances = new Queue<Delayed<AppearanceMessage>>();
            public readonly Queue<Delayed<EntityHealthMessage>> EntityHealth = new Queue<Delayed<EntityHealthMessage>>();
            public readonly Queue<Delayed<CombatMessage>> Combat = new Queue<Delayed<CombatMessage>>();
            public readonly Queue<Delayed<SwingMessage>> Swings = new Queue<Delayed<SwingMessage>>();
            public readonly Queue<Delayed<EntitySwingMessage>> EntitySwings = new Queue<Delayed<EntitySwingMessage>>();
            public readonly Queue<Delayed<EntityStrikeMessage>> EntityStrikes = new Queue<Delayed<EntityStrikeMessage>>();
            public readonly Queue<Delayed<EntityImpactMessage>> EntityImpacts = new Queue<Delayed<EntityImpactMessage>>();
            public readonly Queue<Delayed<CampClearedMessage>> CampClears = new Queue<Delayed<CampClearedMessage>>();
            public readonly Queue<Delayed<PlayerCastMessage>> PlayerCasts = new Queue<Delayed<PlayerCastMessage>>();
            public readonly Queue<Delayed<GroundEffectMessage>> GroundEffects = new Queue<Delayed<GroundEffectMessage>>();
            public readonly Queue<Delayed<PlayerChannelMessage>> PlayerChannels = new Queue<Delayed<PlayerChannelMessage>>();
            public readonly Queue<Delayed<AbilityStrikeMessage>> AbilityStrikes = new Queue<Delayed<AbilityStrikeMessage>>();
            public readonly Queue<Delayed<PlayerEmoteMessage>> PlayerEmotes = new Queue<Delayed<PlayerEmoteMessage>>();
            public readonly Queue<Delayed<PlayerLevelUpMessage>> PlayerLevelUps = new Queue<Delayed<PlayerLevelUpMessage>>();
            public readonly Queue<Delayed<AbilityCooldownMessage>> AbilityCooldowns = new Queue<Delayed<AbilityCooldownMessage>>();
            public readonly Queue<Delayed<NextBlowMessage>> NextBlows = new Queue<Delayed<NextBlowMessage>>();
            public readonly Queue<Delayed<PlayerHealthMessage>> PlayerHealth = new Queue<Delayed<PlayerHealthMessage>>();
            public readonly Queue<Delayed<PlayerFeedbackPointsMessage>> PlayerFeedbackPoints = new Queue<Delayed<PlayerFeedbackPointsMessage>>();
            public readonly Queue<Delayed<PlayerEnergyMessage>> PlayerEnergy = new Queue<Delayed<PlayerEnergyMessage>>();
            public readonly Queue<Delayed<PlayerManaMessage>> PlayerMana = new Queue<Delayed<PlayerManaMessage>>();
            public readonly Queue<Delayed<PlayerFacingMessage>> PlayerFacing = new Queue<Delayed<PlayerFacingMessage>>();
            public readonly Queue<Delayed<GroundItemSpawnMessage>> GroundItemSpawns = new Queue<Delayed<GroundItemSpawnMessage>>();
            public readonly Queue<Delayed<GroundItemDespawnMessage>> GroundItemDespawns = new Queue<Delayed<GroundItemDespawnMessage>>();
            public readonly Queue<Delayed<PartyMessage>> Parties = new Queue<Delayed<PartyMessage>>();
            public readonly Queue<Delayed<PartyInviteMessage>> PartyInvites = new Queue<Delayed<PartyInviteMessage>>();

            /// <summary>
            /// Creates the endpoint without connecting it. State keeps its enum default, and no
            /// event reaches the server until Connect.
            /// </summary>
            public Endpoint(LoopbackTransport hub, int peerId, string name)
            {
                _hub = hub;
                PeerId = peerId;
                _name = name;
            }

            /// <summary>Connection state.</summary>
            public ClientConnectionState State { get; private set; }

            /// <summary>Why the server refused the connection.</summary>
            public RefusalReason LastRefusal { get; private set; }

            /// <summary>Link statistics; a no-op for the in-process transport.</summary>
            public LinkStatistics Statistics { get { return default(LinkStatistics); } }

            /// <summary>Polls the link; a no-op for the in-process transport.</summary>
            public void Poll()
            {
                // The in-process link has no socket to service; receipt is time-gated
                // in the Try* methods below.
            }

            /// <summary>Connects this client to the hub.</summary>
            public void Connect()
            {
                // Clearing the flag first reopens both directions, including any messages queued
                // for this endpoint while it was disconnected.
                Disconnected = false;
                // Resets the refusal, so a reason left by an earlier Kick does not survive a
                // reconnect.
                LastRefusal = RefusalReason.None;
                State = ClientConnectionState.Connected;
                // Nothing guards against connecting twice, so each call queues another
                // PeerConnected event with this endpoint's id and name. The event is stamped like
                // any message and reaches the server only after the delay.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.PeerConnected,
                    PeerId = PeerId,
                    Name = _name,
                });
            }

            /// <summary>Disconnects this client from the hub.</summary>
            public void Disconnect()
            {
                // Makes a second call a no-op, so this path queues at most one PeerDisconnected
                // per connection. After a Kick the flag is already set, so no event is queued.
                if (Disconnected)
                {
                    return;
                }
                Disconnected = true;
                State = ClientConnectionState.Disconnected;
                // Queued after the flag is set. EnqueueServerEvent does not check the flag, which
                // is why this event still goes out.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.PeerDisconnected,
                    PeerId = PeerId,
                });
            }

            /// <summary>Closes the link on the server's behalf, recording the reason.</summary>
            public void Kick(RefusalReason reason)
            {
                // Unlike Disconnect, this sets the flag unconditionally and queues no server
                // event. It is reached from the hub's Disconnect, so the server already holds the
                // information.
                Disconnected = true;
                State = ClientConnectionState.Disconnected;
                // Recorded for the client to read through LastRefusal, and kept until the next
                // Connect resets it.
                LastRefusal = reason;
            }

            /// <summary>Sends player input to the server.</summary>
            /// <param name="message">The input to send.</param>
            public void SendInput(in InputMessage message)
            {
                // Every client send starts with this guard, so a disconnected or kicked endpoint
                // drops the call silently rather than throwing.
                if (Disconnected)
                {
                    return;
                }
                // Inputs share the server queue with chat and actions, so the server sees them
                // interleaved in send order with everything else from every peer.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.Input,
                    PeerId = PeerId,
                    Input = message,
                });
            }

            /// <summary>Receives a welcome message, if one is available.</summary>
            /// <param name="message">Receives the message.</param>
            /// <returns>True when a message was available.</returns>
            public bool TryReceiveWelcome(out WelcomeMessage message)
            {
                // Three checks run in order: the endpoint must not be disconnected, the queue must
                // be non-empty so Peek cannot throw, and the shared clock must have reached the
                // head's ready step. Example: ReadyAt 7 with clock 6 returns false; after one
                // Advance it returns true.
                if (!Disconnected && Welcomes.Count > 0 && Welcomes.Peek().ReadyAt <= _hub._clock)
                {
                    message = Welcomes.Dequeue().Item;
                    return true;
                }
                // A false result leaves the out value at its default. Nothing is dequeued, so the
                // same message is offered again on a later call.
                message = default;
                return false;
            }

            /// <summary>Receives a snapshot, if one is available.</summary>
            /// <param name="snapshot">Receives the snapshot.</param>
            /// <returns>True when a snapshot was available.</returns>
            public bool TryReceiveSnapshot(out SnapshotMessage snapshot)
            {
                // Snapshots are handed out one per call in send order. A client that wants only
                // the newest must loop until this returns false.
                if (!Disconnected && Snapshots.Count > 0 && Snapshots.Peek().ReadyAt <= _hub._clock)
                {
                    snapshot = Snapshots.Dequeue().Item;
                    return true;
                }
                snapshot = default;
                return false;
            }

            /// <summary>Sends a chat message to the server.</summary>
            /// <param name="text">The raw text to send.</param>
            public void SendChat(string text, ChatChannel channel, int targetId)
            {
                if (Disconnected)
                {
                    return;
                }
                // A null text becomes an empty string before queuing, so the server never receives
                // a null chat body. Channel and target id pass through unchecked.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.Chat,
                    PeerId = PeerId,
                    Text = text ?? string.Empty,
                    Channel = channel,
                    TargetId = targetId,
                });
            }

            /// <summary>Sends a party action to the server.</summary>
            public void SendPartyAction(PartyAction action, int characterId)
            {
                if (Disconnected)
                {
                    return;
                }
                // Wraps the action and the character id in a PartyActionMessage; no validation is
                // done here.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.PartyAction,
                    PeerId = PeerId,
                    PartyAction = new PartyActionMessage
                    {
                        Action = action,
                        CharacterId = characterId,
                    },
                });
            }

            /// <summary>Sends a trade action to the server.</summary>
            public void SendTradeAction(TradeAction action, int characterId)
            {
                if (Disconnected)
                {
                    return;
                }
                // Trade actions have their own event type, separate from offers and retracts
                // below, although all three share the server queue and so keep their relative
                // order.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.TradeAction,
                    PeerId = PeerId,
                    TradeAction = new TradeActionMessage
                    {
                        Action = action,
                        CharacterId = characterId,
                    },
                });
            }

            /// <summary>Sends one bag slot and quantity to the active trade.</summary>
            public void SendTradeOffer(int bagSlot, int quantity)
            {
                if (Disconnected)
                {
                    return;
                }
                // Bag slot and quantity are passed as given; neither is range-checked on this
                // side.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.TradeOffer,
                    PeerId = PeerId,
                    TradeOffer = new TradeOfferMessage
                    {
                        BagSlot = bagSlot,
                        Quantity = quantity,
                    },
                });
            }

            /// <summary>Removes one bag slot from the active trade.</summary>
            public void SendTradeRetract(int bagSlot)
            {
                if (Disconnected)
                {
                    return;
                }
                // Carries only the bag slot, with no quantity.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.TradeRetract,
                    PeerId = PeerId,
                    TradeRetract = new TradeRetractMessage { BagSlot = bagSlot },
                });
            }

            /// <summary>Receives a trade snapshot, if one is available.</summary>
            public bool TryReceiveTrade(out TradeMessage message)
            {
                // Trade snapshots and trade requests sit in separate queues, so a client may see a
                // request before or after a snapshot depending on which it polls first.
                if (!Disconnected && Trades.Count > 0 && Trades.Peek().ReadyAt <= _hub._clock)
                {
                    message = Trades.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a trade request, if one is available.</summary>
            public bool TryReceiveTradeRequest(out TradeRequestMessage message)
            {
                // Uses the same three-part gate as every receive method: connected, non-empty,
                // head due.
                if (!Disconnected && TradeRequests.Count > 0 && TradeRequests.Peek().ReadyAt <= _hub._clock)
                {
                    message = TradeRequests.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a party snapshot, if one is available.</summary>
            public bool TryReceiveParty(out PartyMessage message)
            {
                // Party snapshots are read in send order; stale ones are not skipped
                // automatically.
                if (!Disconnected && Parties.Count > 0 && Parties.Peek().ReadyAt <= _hub._clock)
                {
                    message = Parties.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a pending party invite, if one is available.</summary>
            public bool TryReceivePartyInvite(out PartyInviteMessage message)
            {
                // Invites wait here until read or until the endpoint disconnects, which hides them
                // without removing them.
                if (!Disconnected && PartyInvites.Count > 0 && PartyInvites.Peek().ReadyAt <= _hub._clock)
                {
                    message = PartyInvites.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a chat message, if one is available.</summary>
            /// <param name="message">Receives the chat message.</param>
            public bool TryReceiveChat(out ChatMessage message)
            {
                // Broadcast and targeted chat arrive here mixed, in the order the hub queued them.
                if (!Disconnected && Chats.Count > 0 && Chats.Peek().ReadyAt <= _hub._clock)
                {
                    message = Chats.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a roster snapshot, if one is available.</summary>
            /// <param name="roster">Receives the roster.</param>
            public bool TryReceiveRoster(out RosterMessage roster)
            {
                // Each queued roster is a full snapshot, read one per call.
                if (!Disconnected && Rosters.Count > 0 && Rosters.Peek().ReadyAt <= _hub._clock)
                {
                    roster = Rosters.Dequeue().Item;
                    return true;
                }
                roster = default;
                return false;
            }

            /// <summary>Asks the server for one character's current skill summary.</summary>
            /// <param name="characterId">The character to describe.</param>
            public void RequestSkills(int characterId)
            {
                if (Disconnected)
                {
                    return;
                }
                // Carries only the character id. The hub's SendSkills fills the queue that
                // TryReceiveSkills reads.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.SkillsRequest,
                    PeerId = PeerId,
                    SkillsRequest = new SkillsRequestMessage { CharacterId = characterId },
                });
            }

            /// <summary>Receives a skill snapshot, if one is available.</summary>
            /// <param name="message">Receives the snapshot.</param>
            public bool TryReceiveSkills(out SkillsMessage message)
            {
                // A due head is dequeued and returned; a head that is not yet due blocks the rest
                // of this queue until the clock catches up.
                if (!Disconnected && Skills.Count > 0 && Skills.Peek().ReadyAt <= _hub._clock)
                {
                    message = Skills.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a quest snapshot, if one is available.</summary>
            /// <param name="message">Receives the snapshot.</param>
            public bool TryReceiveQuestLog(out QuestLogMessage message)
            {
                // Quest snapshots follow the same gate and one-per-call rule.
                if (!Disconnected && QuestLogs.Count > 0 && QuestLogs.Peek().ReadyAt <= _hub._clock)
                {
                    message = QuestLogs.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a training reward notice, if one is available.</summary>
            /// <param name="message">Receives the notice.</param>
            public bool TryReceiveXpGain(out XpGainMessage message)
            {
                // Reward notices are read one per call and are independent of the skills queue.
                if (!Disconnected && XpGains.Count > 0 && XpGains.Peek().ReadyAt <= _hub._clock)
                {
                    message = XpGains.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Sends a world interaction to the server.</summary>
            public void Interact(in InteractTarget target, InteractionOption option)
            {
                if (Disconnected)
                {
                    return;
                }
                // The target is copied into the message from the in parameter, and the option
                // passes through unchanged.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.Interact,
                    PeerId = PeerId,
                    Interact = new InteractMessage { Target = target, Option = option },
                });
            }

            /// <summary>Receives a world interaction result, if one is available.</summary>
            /// <param name="message">Receives the result.</param>
            public bool TryReceiveInteraction(out InteractionMessage message)
            {
                // Interaction results wait behind the shared clock like every other type.
                if (!Disconnected && Interactions.Count > 0 && Interactions.Peek().ReadyAt <= _hub._clock)
                {
                    message = Interactions.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives an entity spawn notice, if one is available.</summary>
            /// <param name="message">Receives the notice.</param>
            public bool TryReceiveEntitySpawn(out EntitySpawnMessage message)
            {
                // Spawns are read independently of despawns, since each type has its own queue.
                if (!Disconnected && EntitySpawns.Count > 0 && EntitySpawns.Peek().ReadyAt <= _hub._clock)
                {
                    message = EntitySpawns.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives an entity despawn notice, if one is available.</summary>
            /// <param name="message">Receives the notice.</param>
            public bool TryReceiveEntityDespawn(out EntityDespawnMessage message)
            {
                // Despawn notices are handed out in the order the hub queued them.
                if (!Disconnected && EntityDespawns.Count > 0 && EntityDespawns.Peek().ReadyAt <= _hub._clock)
                {
                    message = EntityDespawns.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives an entity health snapshot, if one is available.</summary>
            public bool TryReceiveEntityHealth(out EntityHealthMessage message)
            {
                // Health snapshots are read one per call with the usual gate.
                if (!Disconnected && EntityHealth.Count > 0 && EntityHealth.Peek().ReadyAt <= _hub._clock)
                {
                    message = EntityHealth.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives an ability cooldown snapshot, if one is available.</summary>
            public bool TryReceiveAbilityCooldown(out AbilityCooldownMessage message)
            {
                // Cooldown snapshots are read in send order, oldest first.
                if (!Disconnected && AbilityCooldowns.Count > 0 && AbilityCooldowns.Peek().ReadyAt <= _hub._clock)
                {
                    message = AbilityCooldowns.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a next-blow cue, if one is available.</summary>
            public bool TryReceiveNextBlow(out NextBlowMessage message)
            {
                // Next-blow cues follow the same connected, non-empty, due checks.
                if (!Disconnected && NextBlows.Count > 0 && NextBlows.Peek().ReadyAt <= _hub._clock)
                {
                    message = NextBlows.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Asks the server to run a shared ability.</summary>
            public void ActivateAbility(int abilityId, in InteractTarget target, float groundX, float groundZ)
            {
                if (Disconnected)
                {
                    return;
                }
                // Packs the ability id, the target and both ground coordinates into one message.
                // The ground position is sent whatever the target holds.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.ActivateAbility,
                    PeerId = PeerId,
                    ActivateAbility = new ActivateAbilityMessage
                    {
                        AbilityId = abilityId,
                        Target = target,
                        GroundX = groundX,
                        GroundZ = groundZ,
                    },
                });
            }

            /// <summary>Receives a combat event, if one is available.</summary>
            /// <param name="message">Receives the event.</param>
            public bool TryReceiveCombat(out CombatMessage message)
            {
                // Combat events are read oldest first, one per call.
                if (!Disconnected && Combat.Count > 0 && Combat.Peek().ReadyAt <= _hub._clock)
                {
                    message = Combat.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a swing cue, if one is available.</summary>
            public bool TryReceiveSwing(out SwingMessage message)
            {
                // Swing cues from broadcasts are read here; entity swings use the separate queue
                // below.
                if (!Disconnected && Swings.Count > 0 && Swings.Peek().ReadyAt <= _hub._clock)
                {
                    message = Swings.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives an entity swing cue, if one is available.</summary>
            public bool TryReceiveEntitySwing(out EntitySwingMessage message)
            {
                // Reads the per-peer entity swing queue.
                if (!Disconnected && EntitySwings.Count > 0 && EntitySwings.Peek().ReadyAt <= _hub._clock)
                {
                    message = EntitySwings.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives an enemy-strike cue, if one is available.</summary>
            public bool TryReceiveEntityStrike(out EntityStrikeMessage message)
            {
                // Strike cues are read with the same gate as every other type.
                if (!Disconnected && EntityStrikes.Count > 0 && EntityStrikes.Peek().ReadyAt <= _hub._clock)
                {
                    message = EntityStrikes.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives an impact cue, if one is available.</summary>
            public bool TryReceiveEntityImpact(out EntityImpactMessage message)
            {
                // Impact cues are read independently of strike cues.
                if (!Disconnected && EntityImpacts.Count > 0 && EntityImpacts.Peek().ReadyAt <= _hub._clock)
                {
                    message = EntityImpacts.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a camp-cleared notice, if one is available.</summary>
            public bool TryReceiveCampCleared(out CampClearedMessage message)
            {
                // Camp-cleared notices are read one per call.
                if (!Disconnected && CampClears.Count > 0 && CampClears.Peek().ReadyAt <= _hub._clock)
                {
                    message = CampClears.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a player projectile cue, if one is available.</summary>
            public bool TryReceivePlayerCast(out PlayerCastMessage message)
            {
                // Projectile cues from broadcasts are read in the order they were queued.
                if (!Disconnected && PlayerCasts.Count > 0 && PlayerCasts.Peek().ReadyAt <= _hub._clock)
                {
                    message = PlayerCasts.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a spawned ground effect, if one is available.</summary>
            public bool TryReceiveGroundEffect(out GroundEffectMessage message)
            {
                // Ground effects queued by the broadcast come out here, oldest first.
                if (!Disconnected && GroundEffects.Count > 0 && GroundEffects.Peek().ReadyAt <= _hub._clock)
                {
                    message = GroundEffects.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives an ongoing channel state, if one is available.</summary>
            public bool TryReceivePlayerChannel(out PlayerChannelMessage message)
            {
                // Channel states queue up, so a client reading one per step can fall behind
                // repeated broadcasts.
                if (!Disconnected && PlayerChannels.Count > 0 && PlayerChannels.Peek().ReadyAt <= _hub._clock)
                {
                    message = PlayerChannels.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives an ability flash cue, if one is available.</summary>
            public bool TryReceiveAbilityStrike(out AbilityStrikeMessage message)
            {
                // Ability flash cues are read one per call.
                if (!Disconnected && AbilityStrikes.Count > 0 && AbilityStrikes.Peek().ReadyAt <= _hub._clock)
                {
                    message = AbilityStrikes.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a player emote cue, if one is available.</summary>
            public bool TryReceivePlayerEmote(out PlayerEmoteMessage message)
            {
                // Emote cues from every player arrive in this one queue.
                if (!Disconnected && PlayerEmotes.Count > 0 && PlayerEmotes.Peek().ReadyAt <= _hub._clock)
                {
                    message = PlayerEmotes.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a level-up announcement, if one is available.</summary>
            public bool TryReceivePlayerLevelUp(out PlayerLevelUpMessage message)
            {
                // Level-up announcements are read with the usual gate.
                if (!Disconnected && PlayerLevelUps.Count > 0 && PlayerLevelUps.Peek().ReadyAt <= _hub._clock)
                {
                    message = PlayerLevelUps.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }


            /// <summary>Receives a combat-status change, if one is available.</summary>
            public bool TryReceivePlayerHealth(out PlayerHealthMessage message)
            {
                // Status changes addressed to this peer are read oldest first.
                if (!Disconnected && PlayerHealth.Count > 0 && PlayerHealth.Peek().ReadyAt <= _hub._clock)
                {
                    message = PlayerHealth.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a feedback-point snapshot, if one is available.</summary>
            public bool TryReceivePlayerFeedbackPoints(out PlayerFeedbackPointsMessage message)
            {
                // The same checks are split over two lines: connected, non-empty, then head due.
                if (!Disconnected && PlayerFeedbackPoints.Count > 0
                    && PlayerFeedbackPoints.Peek().ReadyAt <= _hub._clock)
                {
                    message = PlayerFeedbackPoints.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives an energy snapshot, if one is available.</summary>
            public bool TryReceivePlayerEnergy(out PlayerEnergyMessage message)
            {
                // Energy snapshots come out in send order, independent of mana.
                if (!Disconnected && PlayerEnergy.Count > 0 && PlayerEnergy.Peek().ReadyAt <= _hub._clock)
                {
                    message = PlayerEnergy.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a mana snapshot, if one is available.</summary>
            public bool TryReceivePlayerMana(out PlayerManaMessage message)
            {
                // Mana snapshots are read one per call.
                if (!Disconnected && PlayerMana.Count > 0 && PlayerMana.Peek().ReadyAt <= _hub._clock)
                {
                    message = PlayerMana.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a facing confirmation, if one is available.</summary>
            public bool TryReceivePlayerFacing(out PlayerFacingMessage message)
            {
                // Facing confirmations are read oldest first.
                if (!Disconnected && PlayerFacing.Count > 0 && PlayerFacing.Peek().ReadyAt <= _hub._clock)
                {
                    message = PlayerFacing.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Reports a dialogue choice to the server.</summary>
            /// <param name="optionId">The chosen option id.</param>
            public void ChooseDialogue(int nodeId, uint optionId)
            {
                if (Disconnected)
                {
                    return;
                }
                // The node id travels with the option id; neither is checked here.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.DialogueChoose,
                    PeerId = PeerId,
                    DialogueChoose = new DialogueChooseMessage { NodeId = nodeId, OptionId = optionId },
                });
            }

            /// <summary>Receives a dialogue view, if one is available.</summary>
            /// <param name="message">Receives the message.</param>
            public bool TryReceiveDialogue(out DialogueMessage message)
            {
                // Dialogue views are read one per call once due.
                if (!Disconnected
                    && Dialogues.Count > 0
                    && Dialogues.Peek().ReadyAt <= _hub._clock)
                {
                    message = Dialogues.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Reports a shop buy intent to the server.</summary>
            /// <param name="itemId">The item to buy.</param>
            public void BuyFromShop(int itemId)
            {
                if (Disconnected)
                {
                    return;
                }
                // Sends only the item id; no quantity is part of a buy.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.ShopBuy,
                    PeerId = PeerId,
                    ShopBuy = new ShopBuyMessage { ItemId = itemId },
                });
            }

            /// <summary>Reports a shop sell intent to the server.</summary>
            /// <param name="bagSlot">The bag slot to sell.</param>
            public void SellToShop(int bagSlot)
            {
                if (Disconnected)
                {
                    return;
                }
                // A sell names a bag slot, not an item id, unlike the buy above.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.ShopSell,
                    PeerId = PeerId,
                    ShopSell = new ShopSellMessage { BagSlot = bagSlot },
                });
            }

            /// <summary>Reports the intent to close the server's shop.</summary>
            public void CloseShop()
            {
                if (Disconnected)
                {
                    return;
                }
                // Close requests carry nothing beyond the event type and peer id.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.ShopClose,
                    PeerId = PeerId,
                });
            }

            /// <summary>Receives a shop view, if one is available.</summary>
            /// <param name="message">Receives the message.</param>
            public bool TryReceiveShop(out ShopMessage message)
            {
                // Shop views are read oldest first.
                if (!Disconnected
                    && Shops.Count > 0
                    && Shops.Peek().ReadyAt <= _hub._clock)
                {
                    message = Shops.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Reports a craft intent to the server.</summary>
            /// <param name="recipeId">The recipe to make.</param>
            /// <param name="count">How many, 0..255.</param>
            public void Craft(int recipeId, int count)
            {
                if (Disconnected)
                {
                    return;
                }
                // Clamps into the byte range before the cast so the value cannot wrap: -3 becomes
                // 0, 300 becomes 255, and 12 stays 12. Without the clamp, casting 300 to byte
                // would give 44.
                int clamped = count < 0 ? 0 : (count > byte.MaxValue ? byte.MaxValue : count);
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.Craft,
                    PeerId = PeerId,
                    Craft = new CraftMessage { RecipeId = recipeId, Count = (byte)clamped },
                });
            }

            /// <summary>Reports the intent to close the server's crafting table.</summary>
            public void CloseCrafting()
            {
                if (Disconnected)
                {
                    return;
                }
                // Like the other close requests, this carries only the peer id.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.CraftClose,
                    PeerId = PeerId,
                });
            }

            /// <summary>Receives a crafting view, if one is available.</summary>
            /// <param name="message">Receives the message.</param>
            public bool TryReceiveCrafting(out CraftingMessage message)
            {
                // Crafting views are read one per call.
                if (!Disconnected
                    && Craftings.Count > 0
                    && Craftings.Peek().ReadyAt <= _hub._clock)
                {
                    message = Craftings.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Reports a piece choice to the server's wardrobe.</summary>
            public void SetPiece(AppearanceSlot slot, int pieceId)
            {
                if (Disconnected)
                {
                    return;
                }
                // Slot and piece id are forwarded unchanged. Each wardrobe choice has its own
                // event type rather than one shared message.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.SetPiece,
                    PeerId = PeerId,
                    SetPiece = new SetPieceMessage { Slot = slot, PieceId = pieceId },
                });
            }

            /// <summary>Reports a skin tone choice to the server's wardrobe.</summary>
            public void SetSkinTone(SkinTone tone)
            {
                if (Disconnected)
                {
                    return;
                }
                // Sends the chosen skin tone as its own SetSkinTone event.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.SetSkinTone,
                    PeerId = PeerId,
                    SetSkinTone = new SetSkinToneMessage { Tone = tone },
                });
            }

            /// <summary>Reports a hair tone choice to the server's wardrobe.</summary>
            public void SetHairTone(HairTone tone)
            {
                if (Disconnected)
                {
                    return;
                }
                // Hair tone changes use a separate event type from skin tone.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.SetHairTone,
                    PeerId = PeerId,
                    SetHairTone = new SetHairToneMessage { Tone = tone },
                });
            }

            /// <summary>Reports a body build choice to the server's wardrobe.</summary>
            public void SetBodyType(BodyType body)
            {
                if (Disconnected)
                {
                    return;
                }
                // Body type is sent in its own message, independent of the other appearance
                // choices.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.SetBodyType,
                    PeerId = PeerId,
                    SetBodyType = new SetBodyTypeMessage { Body = body },
                });
            }

            /// <summary>Reports the intent to close the server's wardrobe.</summary>
            public void CloseWardrobe()
            {
                if (Disconnected)
                {
                    return;
                }
                // Closing the wardrobe sends only the event type and peer id.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.WardrobeClose,
                    PeerId = PeerId,
                });
            }

            /// <summary>Receives a wardrobe view, if one is available.</summary>
            /// <param name="message">Receives the message.</param>
            public bool TryReceiveWardrobe(out WardrobeMessage message)
            {
                // Wardrobe views are read with the usual gate.
                if (!Disconnected
                    && Wardrobes.Count > 0
                    && Wardrobes.Peek().ReadyAt <= _hub._clock)
                {
                    message = Wardrobes.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Reports a bank deposit intent to the server.</summary>
            /// <param name="bagSlot">The backpack slot to deposit from.</param>
            /// <param name="quantity">How many to deposit.</param>
            public void DepositToBank(int bagSlot, int quantity)
            {
                if (Disconnected)
                {
                    return;
                }
                // Bag slot and quantity pass through unchecked, including zero or negative
                // quantities.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.BankDeposit,
                    PeerId = PeerId,
                    BankDeposit = new BankDepositMessage { BagSlot = bagSlot, Quantity = quantity },
                });
            }

            /// <summary>Reports a bank withdrawal intent to the server.</summary>
            /// <param name="bankSlot">The bank slot to withdraw from.</param>
            /// <param name="quantity">How many to withdraw.</param>
            public void WithdrawFromBank(int bankSlot, int quantity)
            {
                if (Disconnected)
                {
                    return;
                }
                // A withdrawal names a bank slot, not a bag slot, and passes the quantity
                // unchecked.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.BankWithdraw,
                    PeerId = PeerId,
                    BankWithdraw = new BankWithdrawMessage { BankSlot = bankSlot, Quantity = quantity },
                });
            }

            /// <summary>Reports the intent to close the server's bank.</summary>
            public void CloseBank()
            {
                if (Disconnected)
                {
                    return;
                }
                // The close request carries no payload.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.BankClose,
                    PeerId = PeerId,
                });
            }

            /// <summary>Reports a deposit-everything intent to the server's bank.</summary>
            public void DepositBagToBank()
            {
                if (Disconnected)
                {
                    return;
                }
                // A bulk deposit carries no slot list; only the event type and peer id are sent.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.BankDepositBag,
                    PeerId = PeerId,
                });
            }

            /// <summary>Reports a deposit-everything-worn intent to the server's bank.</summary>
            public void DepositWornToBank()
            {
                if (Disconnected)
                {
                    return;
                }
                // A worn-item deposit is likewise sent without any slot detail.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.BankDepositWorn,
                    PeerId = PeerId,
                });
            }

            /// <summary>Reports a quest-rewind intent to the server.</summary>
            /// <param name="questId">The quest to rewind.</param>
            /// <param name="stepId">The step to rewind to.</param>
            public void RewindQuest(int questId, uint stepId)
            {
                if (Disconnected)
                {
                    return;
                }
                // The step id is unsigned, so a negative step cannot be expressed in this message.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.QuestRewind,
                    PeerId = PeerId,
                    QuestRewind = new QuestRewindMessage { QuestId = questId, StepId = stepId },
                });
            }

            /// <summary>Reports a cast-line intent to the server's fishing spot.</summary>
            public void CastLine()
            {
                if (Disconnected)
                {
                    return;
                }
                // Casting a line sends only the event type and peer id.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.FishingCast,
                    PeerId = PeerId,
                });
            }

            /// <summary>
            /// Queues a PutDown event carrying only the peer id, guarded like every other client
            /// send.
            /// </summary>
            public void PutDown()
            {
                if (Disconnected)
                {
                    return;
                }
                _hub.EnqueueServerEvent(new ServerEvent { Type = ServerEventType.PutDown, PeerId = PeerId });
            }

            /// <summary>
            /// Queues a StationTake event with the station slot and quantity, both as given.
            /// </summary>
            public void TakeFromStation(int slot, int quantity)
            {
                if (Disconnected)
                {
                    return;
                }
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.StationTake,
                    PeerId = PeerId,
                    StationTake = new StationTakeMessage { Slot = slot, Quantity = quantity },
                });
            }

            /// <summary>
            /// Queues a StationStorageClose event carrying only the peer id.
            /// </summary>
            public void CloseStationStorage()
            {
                if (Disconnected)
                {
                    return;
                }
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.StationStorageClose,
                    PeerId = PeerId,
                });
            }

            /// <summary>Receives a bank view, if one is available.</summary>
            /// <param name="message">Receives the message.</param>
            public bool TryReceiveBank(out BankMessage message)
            {
                // Bank views are read one per call.
                if (!Disconnected
                    && Banks.Count > 0
                    && Banks.Peek().ReadyAt <= _hub._clock)
                {
                    message = Banks.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives the carried-item notice, if one is available.</summary>
            public bool TryReceiveCarried(out CarriedMessage message)
            {
                // Carried notices are read oldest first.
                if (!Disconnected && Carried.Count > 0 && Carried.Peek().ReadyAt <= _hub._clock)
                {
                    message = Carried.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a blessing view, if one is available.</summary>
            public bool TryReceiveBlessing(out BlessingMessage message)
            {
                // Blessing views follow the usual gate.
                if (!Disconnected && Blessings.Count > 0 && Blessings.Peek().ReadyAt <= _hub._clock)
                {
                    message = Blessings.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Reports a station-part choice to the server's outfitter.</summary>
            public void SetStationPart(StationPartSlot slot, int partId)
            {
                if (Disconnected)
                {
                    return;
                }
                // Slot and part id pass through unchanged.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.SetStationPart,
                    PeerId = PeerId,
                    SetStationPart = new SetStationPartMessage { Slot = slot, PartId = partId },
                });
            }

            /// <summary>Reports the intent to close the server's outfitter.</summary>
            public void CloseOutfitter()
            {
                if (Disconnected)
                {
                    return;
                }
                // The close request carries no payload.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.OutfitterClose,
                    PeerId = PeerId,
                });
            }

            /// <summary>Receives an outfitter view, if one is available.</summary>
            public bool TryReceiveOutfitter(out OutfitterMessage message)
            {
                // Outfitter views are read one per call.
                if (!Disconnected
                    && Outfitters.Count > 0
                    && Outfitters.Peek().ReadyAt <= _hub._clock)
                {
                    message = Outfitters.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a station-kit view, if one is available.</summary>
            public bool TryReceiveStationKit(out StationKitMessage message)
            {
                // Station-kit views are read independently of station-fill views.
                if (!Disconnected
                    && StationKits.Count > 0
                    && StationKits.Peek().ReadyAt <= _hub._clock)
                {
                    message = StationKits.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a station-fill view, if one is available.</summary>
            public bool TryReceiveStationFill(out StationFillMessage message)
            {
                // Station-fill views are read oldest first.
                if (!Disconnected && StationFills.Count > 0 && StationFills.Peek().ReadyAt <= _hub._clock)
                {
                    message = StationFills.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a collection page, if one is available.</summary>
            public bool TryReceiveCollection(out CollectionMessage message)
            {
                // Collection pages are read one per call.
                if (!Disconnected && Collections.Count > 0 && Collections.Peek().ReadyAt <= _hub._clock)
                {
                    message = Collections.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a station-storage view, if one is available.</summary>
            public bool TryReceiveStationStorage(out StationStorageMessage message)
            {
                // Storage views are read with the usual gate.
                if (!Disconnected
                    && StationStorages.Count > 0
                    && StationStorages.Peek().ReadyAt <= _hub._clock)
                {
                    message = StationStorages.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a fishing spot view, if one is available.</summary>
            public bool TryReceiveFishing(out FishingMessage message)
            {
                // Fishing spot views are read one per call.
                if (!Disconnected
                    && Fishings.Count > 0
                    && Fishings.Peek().ReadyAt <= _hub._clock)
                {
                    message = Fishings.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a fishing-pose cue, if one is available.</summary>
            public bool TryReceiveFishingPose(out FishingPoseMessage message)
            {
                // Returns broadcast poses and the acting client's own echo from the same queue.
                if (!Disconnected
                    && FishingPoses.Count > 0
                    && FishingPoses.Peek().ReadyAt <= _hub._clock)
                {
                    message = FishingPoses.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a gathering-pose cue, if one is available.</summary>
            public bool TryReceiveGatherPose(out GatherPoseMessage message)
            {
                // Gathering poses from broadcasts and echoes come out together, in queue order.
                if (!Disconnected
                    && GatherPoses.Count > 0
                    && GatherPoses.Peek().ReadyAt <= _hub._clock)
                {
                    message = GatherPoses.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a mining-vein cue, if one is available.</summary>
            public bool TryReceiveVein(out VeinMessage message)
            {
                // Vein cues, broadcast or echoed, are read from one queue.
                if (!Disconnected
                    && Veins.Count > 0
                    && Veins.Peek().ReadyAt <= _hub._clock)
                {
                    message = Veins.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a fish-picture cue, if one is available.</summary>
            public bool TryReceiveFish(out FishMessage message)
            {
                // Fish cues come only from broadcasts.
                if (!Disconnected
                    && Fishes.Count > 0
                    && Fishes.Peek().ReadyAt <= _hub._clock)
                {
                    message = Fishes.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives an appearance snapshot, if one is available.</summary>
            public bool TryReceiveAppearance(out AppearanceMessage message)
            {
                // Appearance snapshots and broadcast updates are read from the same queue.
                if (!Disconnected
                    && Appearances.Count > 0
                    && Appearances.Peek().ReadyAt <= _hub._clock)
                {
                    message = Appearances.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Sends an item-drop intent to the server.</summary>
            public void DropItem(int bagSlot)
            {
                if (Disconnected)
                {
                    return;
                }
                // A drop names one bag slot and carries no quantity.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.DropItem,
                    PeerId = PeerId,
                    DropItem = new DropItemMessage { BagSlot = bagSlot },
                });
            }

            /// <summary>Sends a bag-slot move intent to the server.</summary>
            public void MoveItem(int fromSlot, int toSlot)
            {
                if (Disconnected)
                {
                    return;
                }
                // Both slots are sent as given; a move onto the same slot is not filtered here.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.MoveItem,
                    PeerId = PeerId,
                    MoveItem = new MoveItemMessage { FromSlot = fromSlot, ToSlot = toSlot },
                });
            }
            /// <summary>Sends an eat intent to the server.</summary>
            public void EatItem(int bagSlot)
            {
                if (Disconnected)
                {
                    return;
                }
                // An eat request names one bag slot.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.EatItem,
                    PeerId = PeerId,
                    EatItem = new EatItemMessage { BagSlot = bagSlot },
                });
            }

            /// <summary>
            /// Queues a ReadItem event naming one bag slot. Like the other item actions, it is
            /// dropped while disconnected.
            /// </summary>
            public void ReadItem(int bagSlot)
            {
                if (Disconnected)
                {
                    return;
                }
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.ReadItem,
                    PeerId = PeerId,
                    ReadItem = new ReadItemMessage { BagSlot = bagSlot },
                });
            }

            /// <summary>
            /// Queues an Emote event on the server queue. The hub's BroadcastPlayerEmote is what
            /// fills the PlayerEmotes queue this client reads.
            /// </summary>
            public void Emote(EmoteId emote)
            {
                if (Disconnected)
                {
                    return;
                }
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.Emote,
                    PeerId = PeerId,
                    Emote = new EmoteMessage { Emote = emote },
                });
            }

            /// <summary>
            /// Queues a LevelUp event with a skill and level toward the server. This runs
            /// client-to-server and is separate from the PlayerLevelUps queue that the hub's
            /// broadcast fills.
            /// </summary>
            public void ShowLevelUp(SkillId skill, int level)
            {
                if (Disconnected)
                {
                    return;
                }
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.LevelUp,
                    PeerId = PeerId,
                    LevelUp = new LevelUpMessage { Skill = skill, Level = level },
                });
            }

            /// <summary>Receives a ground item spawn notice, if one is available.</summary>
            public bool TryReceiveGroundItemSpawn(out GroundItemSpawnMessage message)
            {
                // Ground item spawns are read independently of despawns.
                if (!Disconnected && GroundItemSpawns.Count > 0 && GroundItemSpawns.Peek().ReadyAt <= _hub._clock)
                {
                    message = GroundItemSpawns.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives a ground item despawn notice, if one is available.</summary>
            public bool TryReceiveGroundItemDespawn(out GroundItemDespawnMessage message)
            {
                // Ground item despawns are read oldest first.
                if (!Disconnected && GroundItemDespawns.Count > 0 && GroundItemDespawns.Peek().ReadyAt <= _hub._clock)
                {
                    message = GroundItemDespawns.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Sends a use-on intent to the server.</summary>
            public void UseItem(int fromSlot, int onSlot)
            {
                if (Disconnected)
                {
                    return;
                }
                // Both the source slot and the slot it is used on are forwarded unchecked.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.UseItem,
                    PeerId = PeerId,
                    UseItem = new UseItemMessage { FromSlot = fromSlot, OnSlot = onSlot },
                });
            }

            /// <summary>Receives an inventory snapshot, if one is available.</summary>
            public bool TryReceiveInventory(out InventoryMessage message)
            {
                // Inventory snapshots are read one per call.
                if (!Disconnected && Inventories.Count > 0 && Inventories.Peek().ReadyAt <= _hub._clock)
                {
                    message = Inventories.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Receives the equipped-gear snapshot, if one is available.</summary>
            public bool TryReceiveEquipment(out EquipmentMessage message)
            {
                // Equipment snapshots are read independently of inventory snapshots.
                if (!Disconnected && Equipment.Count > 0 && Equipment.Peek().ReadyAt <= _hub._clock)
                {
                    message = Equipment.Dequeue().Item;
                    return true;
                }
                message = default;
                return false;
            }

            /// <summary>Sends an equip intent to the server.</summary>
            public void Equip(int bagSlot)
            {
                if (Disconnected)
                {
                    return;
                }
                // Equip names a bag slot, while Unequip below names an equip slot, so the two
                // requests are not symmetric.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.Equip,
                    PeerId = PeerId,
                    Equip = new EquipMessage { BagSlot = bagSlot },
                });
            }

            /// <summary>Sends an unequip intent to the server.</summary>
            public void Unequip(EquipSlot slot)
            {
                if (Disconnected)
                {
                    return;
                }
                // The equip slot passes through unchanged.
                _hub.EnqueueServerEvent(new ServerEvent
                {
                    Type = ServerEventType.Unequip,
                    PeerId = PeerId,
                    Unequip = new UnequipMessage { Slot = slot },
                });
            }

            /// <summary>
            /// Interface calls are forwarded to the public method, so the Disconnected guard and
            /// the stamping stay in one place.
            /// </summary>
            void IClientTransport.SendInput(in InputMessage message)
            {
                SendInput(in message);
            }

            /// <summary>
            /// Forwards the in target without copying it here.
            /// </summary>
            void IClientTransport.Interact(in InteractTarget target, InteractionOption option)
            {
                Interact(in target, option);
            }

            void IClientTransport.ActivateAbility(int abilityId, in InteractTarget target,
                float groundX, float groundZ)
            {
                // Passes every argument straight to the public ActivateAbility.
                ActivateAbility(abilityId, in target, groundX, groundZ);
            }
        }

        /// <summary>
        /// Pairs a message with the step at which it becomes receivable. As a struct it is stored
        /// inline in each queue, and Peek returns a copy, which is enough because receivers only
        /// read ReadyAt before dequeuing.
        /// </summary>
        private struct Delayed<T>
        {
            /// <summary>
            /// An absolute step on the shared clock, not a countdown. It is compared with &lt;=, so
            /// a message is due from exactly that step onward.
            /// </summary>
            public long ReadyAt;
            /// <summary>
            /// The payload that Dequeue hands back in TryDequeueEvent and in every TryReceive
            /// method.
            /// </summary>
            public T Item;
        }
    }
}
