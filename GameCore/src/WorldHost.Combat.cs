using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore {
    public sealed partial class WorldHost {
        /// <summary>
        /// Drain's heal follows it: the caster and every member of the caster's party within ten
        /// yards. The share is the host's to decide, since it knows who is grouped.
        /// </summary>
        private void HealAround(Peer caster, Vector3 casterAt, int amount) {
            // One scratch list reused for every heal.
            _drainHealScratch.Clear();
            // The caster is always healed, in or out of a party, and always first.
            _drainHealScratch.Add(caster.CharacterId);
            if (_parties.TryGetForCharacter(caster.CharacterId, out Party party)) {
                // Squared range, so no square root is taken: a member 6 yards east and 8 north is
                // 100 away squared, which is exactly inside.
                float range2 = 10f * 10f;
                IReadOnlyList<int> members = party.Members;
                for (int i = 0; i < members.Count; i++) {
                    int memberId = members[i];
                    // The caster was added above; skipping them here keeps them from being healed
                    // twice.
                    if (memberId == caster.CharacterId ||
                        !_world.TryGetState(memberId, out CharacterState member)) {
                        continue;
                    }
                    float dx = member.Position.X - casterAt.X;
                    float dz = member.Position.Z - casterAt.Z;
                    // The horizontal distance only.
                    if (dx * dx + dz * dz <= range2) {
                        _drainHealScratch.Add(memberId);
                    }
                }
            }
            for (int i = 0; i < _drainHealScratch.Count; i++) {
                HealCharacter(_drainHealScratch[i], amount);
            }
        }

        private void EndChannel(int characterId) {
            if (!_channels.TryGetValue(characterId, out Channel channel)) {
                return;
            }
            // Removed before broadcasting. The zero duration tells clients the channel has ended.
            _channels.Remove(characterId);
            _transport.BroadcastPlayerChannel(new PlayerChannelMessage {
                CharacterId = characterId,
                Ability = (byte)channel.Ability,
                TargetId = channel.TargetId,
                DurationTicks = 0
            });
        }

        private void OnChat(int peerId, string text, ChatChannel channel, int targetId) {
            if (!_peers.TryGetValue(peerId, out Peer peer)) {
                return;
            }
            string clean = PlayerText.SanitizeMessage(text);
            if (clean.Length == 0) {
                return;
            }
            // A sentence and a command pass the same rate gate.
            if (!TrySpendCredit(ref peer.ChatPaidThrough, ChatCostTicks, ChatBurst)) {
                return;
            }
            if (clean[0] == '/') {
                RunCommand(peer, clean);
                return;
            }
            // The character is the speaker, named from the character and never from the message. A
            // party message needs a party, and a whisper goes to one other live player.
            ChatMessage speech = new ChatMessage {
                CharacterId = peer.CharacterId,
                Name = peer.Name,
                Text = clean,
                Channel = channel
            };
            // Resolved before anything is sent, since the roster both decides whether the message
            // may go at all and says who hears it.
            Party party = null;
            // A party message from someone in no party is dropped rather than sent as public chat.
            if (channel == ChatChannel.Party && !_parties.TryGetForCharacter(peer.CharacterId, out party)) {
                return;
            }
            Peer recipient = null;
            if (channel == ChatChannel.Whisper) {
                // An unknown target or a whisper to oneself is dropped.
                if (!_peersByCharacter.TryGetValue(targetId, out recipient) || recipient == peer) {
                    return;
                }
            }
            // On the wire the whisper's target is an id; the name is filled in here.
            if (recipient != null) {
                speech.Target = recipient.Name;
            }
            // Every delivered message is logged with its sanitised text, before sending.
            _logger.InfoFields("chat.sent", new[] {
                new WorldLogField("characterId", peer.CharacterId.ToString()),
                new WorldLogField("name", peer.Name),
                new WorldLogField("channel", channel.ToString()),
                new WorldLogField("target", recipient != null ? recipient.Name : string.Empty),
                new WorldLogField("message", clean)
            });
            if (channel == ChatChannel.Party) {
                BroadcastToParty(party, in speech);
            } else if (channel == ChatChannel.Whisper) {
                // The recipient and the sender hear it, and nobody else does.
                _transport.SendChat(recipient.PeerId, in speech);
                // The sender gets a copy so their own client shows the whisper with its resolved
                // target name.
                _transport.SendChat(peer.PeerId, in speech);
            } else {
                _transport.BroadcastChat(in speech);
            }
        }

        /// <summary>
        /// Commands run only in a debug world or for an administrator; anyone else's slash message
        /// is dropped silently, after having already spent chat credit.
        /// </summary>
        private void RunCommand(Peer peer, string message) {
            bool administrator = RoleOf(peer.CharacterId) == UserRole.Administrator;
            if (!DebugCommands && !administrator) {
                return;
            }
            // The log entry and the audit record are written before the command is parsed, so an
            // unrecognised or malformed command is still recorded.
            _logger.InfoFields("command.executed", new[] {
                new WorldLogField("characterId", peer.CharacterId.ToString()),
                new WorldLogField("name", peer.Name),
                new WorldLogField("authority", administrator ? "administrator" : "debug-world"),
                new WorldLogField("command", message)
            });
            if (_store is IAdminCommandAuditSink auditSink) {
                // A failing audit sink is logged and does not stop the command from running.
                try {
                    auditSink.RecordAdminCommand(new AdminCommandAudit(
                        peer.CharacterId, message, administrator));
                } catch (Exception exception) {
                    _logger.Error("command.audit_failed", $"characterId={peer.CharacterId} error=\"{exception.Message}\"");
                }
            }
            // Split on single spaces, so a double space yields an empty part and the count-based
            // matches below fail.
            string[] parts = message.Split(' ');
            if (parts.Length == 3 && string.Equals(parts[0], "/xp", StringComparison.OrdinalIgnoreCase)
                && Skill.TryParse(parts[1], out SkillId skill)
                && int.TryParse(parts[2], out int amount)) {
                GrantXp(peer.CharacterId, skill, amount, XpSource.Debug);
                return;
            }
            if (parts.Length == 3 && string.Equals(parts[0], "/give", StringComparison.OrdinalIgnoreCase)
                && _defs.Items.TryGetByKey(parts[1], out ItemDef item)
                && int.TryParse(parts[2], out int quantity)) {
                GrantItem(peer.CharacterId, item.Id, quantity, ItemSource.Debug);
                return;
            }
            if (parts.Length == 2 && string.Equals(parts[0], "/hurt", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(parts[1], out int damage)) {
                DamageCharacter(peer.CharacterId, damage);
                return;
            }
            if (parts.Length >= 2 && string.Equals(parts[0], "/tp", StringComparison.OrdinalIgnoreCase)) {
                RunTeleportCommand(peer, parts);
                return;
            }
            if (parts.Length == 3 && string.Equals(parts[0], "/quest", StringComparison.OrdinalIgnoreCase)) {
                RunQuestCommand(peer, parts[1], parts[2]);
            }
        }

        /// <summary>
        /// The trailing three parts are tried as coordinates first. Four parts move the sender, and
        /// more than four name the player to move. For example "/tp Ann Lee 10 0 5" moves the
        /// player named "Ann Lee".
        /// </summary>
        private bool RunTeleportCommand(Peer sender, string[] parts) {
            if (parts.Length >= 4
                && TryParseCoordinate(parts[parts.Length - 3], out float x)
                && TryParseCoordinate(parts[parts.Length - 2], out float y)
                && TryParseCoordinate(parts[parts.Length - 1], out float z)) {
                Peer moved = sender;
                if (parts.Length == 4
                    || TryFindPeerByName(string.Join(" ", parts, 1, parts.Length - 4), out moved)) {
                    return TeleportCharacter(moved, new Vector3(x, y, z));
                }
            }
            // Failing that, every split of the remaining words into two names is tried, longest
            // first name first. The first split where both names resolve to exactly one player
            // wins.
            for (int split = parts.Length - 2; split >= 1; split--) {
                if (TryFindPeerByName(string.Join(" ", parts, 1, split), out Peer movedPeer)
                    && TryFindPeerByName(string.Join(" ", parts, 1 + split, parts.Length - 1 - split), out Peer joinedPeer)) {
                    return TeleportToPlayer(movedPeer, joinedPeer);
                }
            }
            // A lone name moves the sender to that player.
            return TryFindPeerByName(string.Join(" ", parts, 1, parts.Length - 1), out Peer target)
                && TeleportToPlayer(sender, target);
        }

        private bool TeleportToPlayer(Peer moved, Peer joined) {
            // Moving a player onto themselves is refused.
            return moved != joined
                && _world.TryGetState(joined.CharacterId, out CharacterState target)
                && TeleportCharacter(moved, target.Position);
        }

        private bool TeleportCharacter(Peer peer, Vector3 destination) {
            // With fatigue rules on, a destination outside the world's bounds is refused.
            return (!FatigueRules.Enabled || _content.IsWithinBounds(destination.X, destination.Z))
                && MoveCharacter(peer.CharacterId, destination);
        }

        private static bool TryParseCoordinate(string text, out float value) {
            // Invariant culture so a comma is never read as the decimal point. Infinities and NaN
            // are refused, since float.TryParse accepts them.
            return float.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)
                && float.IsFinite(value);
        }

        /// <summary>
        /// Matching ignores case. A name shared by two or more players finds nobody, so an
        /// ambiguous name never picks one at random.
        /// </summary>
        private bool TryFindPeerByName(string name, out Peer found) {
            found = null;
            foreach (Peer candidate in _peers.Values) {
                if (!string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                if (found != null) {
                    found = null;
                    return false;
                }
                found = candidate;
            }
            return found != null;
        }

        /// <summary>
        /// The host's collection catalogue, built from the content definitions on first use.
        /// </summary>
        private CollectionCatalogue Catalogue {
            get {
                // Built lazily once and cached; later changes to the definitions are not picked
                // up.
                return _collectionCatalogue ?? (_collectionCatalogue = CollectionCatalogue.Build(_defs));
            }
        }

        /// <summary>
        /// The collection log of a character in the world, or null for a character that is not.
        /// </summary>
        public CollectionLog CollectionOf(int characterId) {
            // Returns null for a character with no peer, so callers must check.
            return _peersByCharacter.TryGetValue(characterId, out Peer peer) ? peer.Collection : null;
        }

        /// <summary>
        /// Sends one player the whole collection: every catalogue slot with its progress.
        /// </summary>
        private void SendCollection(Peer peer) {
            CollectionCatalogue catalogue = Catalogue;
            // A shared scratch list; ToArray below copies it, so the message does not alias it.
            _collectionEntries.Clear();
            for (int i = 0; i < catalogue.Count; i++) {
                CollectionSlot slot = catalogue.At(i);
                // A slot with no progress recorded sends an empty entry.
                peer.Collection.TryGet(slot.ItemId, out CollectionProgress progress);
                _collectionEntries.Add(new CollectionEntry {
                    Section = slot.Section,
                    ItemId = slot.ItemId,
                    PlaceDefId = slot.PlaceDefId,
                    Count = progress.Count,
                    BiggestGrams = progress.BiggestGrams
                });
            }
            // Marked before sending so later changes know to resend the full collection.
            peer.CollectionSent = true;
            _transport.SendCollection(peer.PeerId, new CollectionMessage { Entries = _collectionEntries.ToArray() });
        }

        /// <summary>
        /// Notes in the collection whatever uncounted collectible the player holds - inventory,
        /// equipment and, when asked, the bank.
        /// </summary>
        private void NoteHeldCollectibles(Peer peer, bool includeBank) {
            CollectionCatalogue catalogue = Catalogue;
            bool changed = false;
            for (int i = 0; i < catalogue.Count; i++) {
                CollectionSlot slot = catalogue.At(i);
                // Counted sections are tracked by catches, not by holding, and items already noted
                // are skipped.
                if (CollectionSections.IsCounted(slot.Section) || peer.Collection.Has(slot.ItemId)) {
                    continue;
                }
                // Inventory and equipment always count; the bank only when asked.
                bool held = peer.Inventory.CountOf(slot.ItemId) > 0
                    || peer.Equipment.IsWearing(slot.ItemId)
                    || (includeBank && peer.Record.Bank.CountOf(slot.ItemId) > 0);
                // Note returns whether the log changed, so a resend happens only on real news.
                if (held && peer.Collection.Note(slot.ItemId)) {
                    changed = true;
                }
            }
            // Only a player who has already been sent the collection needs the update; the first
            // send carries everything.
            if (changed && peer.CollectionSent) {
                SendCollection(peer);
            }
        }

        /// <summary>
        /// Records a catch against the peer's log, and resends the collection if it changed and
        /// they have been sent it before.
        /// </summary>
        private void RecordCatch(Peer peer, int itemId, int quantity, int grams) {
            if (peer.Collection.RecordCatch(itemId, quantity, grams) && peer.CollectionSent) {
                SendCollection(peer);
            }
        }

        /// <summary>
        /// Spends an armed critical on a share of damage, if one is pending.
        /// </summary>
        private static int SpendCritical(Peer peer, int share, out BlowKind kind) {
            // The armed critical is consumed by the first share that asks, so it applies once.
            if (!peer.PendingCritical) {
                kind = BlowKind.Normal;
                return share;
            }
            peer.PendingCritical = false;
            kind = BlowKind.Critical;
            return CombatRules.ApplyCrit(share);
        }

        private void SendNextBlow(Peer peer) {
            // A swing already due shows zero rather than wrapping the unsigned subtraction.
            uint ticks = peer.NextSwingTick > _world.Tick ? (uint)(peer.NextSwingTick - _world.Tick) : 0u;
            // The interval goes with the timer so the client can draw the swing dial. Without a
            // recorded interval it falls back to the current weapon's profile.
            int interval;
            if (peer.SwingIntervalTicks <= 0) {
                AttackProfile profile = CombatRules.ProfileFor(peer.Equipment, _defs.Items, peer.Skills);
                interval = profile.SwingTicks;
            } else {
                interval = peer.SwingIntervalTicks;
            }
            // Which abilities are armed for the next blow, so the client can show them.
            _armedScratch.Clear();
            if (peer.PendingCritical) {
                _armedScratch.Add((byte)AbilityId.EmpowerNextBlow);
            }
            if (peer.PendingSiphon) {
                _armedScratch.Add((byte)AbilityId.SiphonNextBlow);
            }
            _transport.SendNextBlow(peer.PeerId, new NextBlowMessage {
                Ticks = ticks > ushort.MaxValue ? ushort.MaxValue : (ushort)ticks,
                IntervalTicks = interval > ushort.MaxValue ? ushort.MaxValue : (ushort)interval,
                QuickenedTicks = (ushort)Math.Min(SwiftStrikeTicksLeft(peer), ushort.MaxValue),
                Armed = _armedScratch.ToArray()
            });
        }

        private void OnAttack(Peer peer, in InteractTarget target, InteractionOption option) {
            // Attack requests pass a rate gate of their own.
            if (!TrySpendCredit(ref peer.AttackPaidThrough, AttackCostTicks, AttackBurst)) {
                return;
            }
            BeginFight(peer, in target, option);
        }

        private bool BeginFight(Peer peer, in InteractTarget target, InteractionOption option) {
            if (!_entities.TryGet(target.Id, out Entity entity) || !MaySee(peer, entity)
                || !entity.Def.Offers(option) || !CombatRules.AcceptsAgainstEntity(entity.Def, option, out _)) {
                StopFighting(peer, CombatEnd.Unavailable);
                return false;
            }
            // An entity returning to its anchor cannot be fought.
            if (entity.IsReturning) {
                StopFighting(peer, CombatEnd.Evading);
                return false;
            }
            if (!_world.TryGetState(peer.CharacterId, out CharacterState state)) {
                StopFighting(peer, CombatEnd.Unavailable);
                return false;
            }
            AttackProfile profile = CombatRules.ProfileFor(peer.Equipment, _defs.Items, peer.Skills);
            // The fight starts at the exact weapon range; per-swing checks allow a yard more.
            if (!WithinReach(entity, state.Position, profile.Range, BodySize.Player)) {
                StopFighting(peer, CombatEnd.OutOfRange);
                return false;
            }
            peer.Fighting = InteractTarget.Entity(entity.Id);
            _transport.SendCombat(peer.PeerId, new CombatMessage {
                Target = peer.Fighting,
                Reason = CombatEnd.None
            });
            return true;
        }

        /// <summary>
        /// One tick of player swings. A swing with wind-up or travel time is queued as a pending
        /// blow and lands later; an instant one is applied here.
        /// </summary>
        private void StepCombat() {
            foreach (KeyValuePair<int, Peer> pair in _peers) {
                Peer peer = pair.Value;
                // A taunt holds the player on the taunting entity until its swings are spent.
                if (peer.TauntedSwingsLeft > 0 && peer.Fighting.Id != peer.TauntedBy) {
                    peer.Fighting = InteractTarget.Entity(peer.TauntedBy);
                }
                if (peer.Fighting.IsEmpty) {
                    continue;
                }
                bool tauntedSwing = peer.TauntedSwingsLeft > 0 && peer.Fighting.Id == peer.TauntedBy;
                if (!_entities.TryGet(peer.Fighting.Id, out Entity entity)) {
                    ClearTaunt(peer);
                    StopFighting(peer, CombatEnd.Unavailable);
                    continue;
                }
                // An entity that has gone home cannot be struck.
                if (entity.IsReturning) {
                    ClearTaunt(peer);
                    StopFighting(peer, CombatEnd.Evading);
                    continue;
                }

                AttackProfile profile = CombatRules.ProfileFor(peer.Equipment, _defs.Items, peer.Skills);
                if (!_world.TryGetState(peer.CharacterId, out CharacterState state)) {
                    // A player with no world state ends the fight, but their taunt is kept.
                    StopFighting(peer, CombatEnd.OutOfRange);
                    continue;
                }

                // Reach is checked at every swing, with a yard of slack over the reach the fight
                // began at.
                float reach = profile.Range + 1f;
                // A taunted swing ignores reach, a channel and facing, so the forced swings always
                // go off.
                if (!tauntedSwing && !WithinReach(entity, state.Position, reach, BodySize.Player)) {
                    StopFighting(peer, CombatEnd.OutOfRange);
                    continue;
                }
                if (_world.Tick < peer.NextSwingTick) {
                    continue;
                }
                // A channel holds the swing, unless a taunt forces it.
                if (!tauntedSwing && IsChanneling(peer)) {
                    continue;
                }
                // The player has to face the target to swing at it. Yaw is in 65536ths of a turn.
                if (!tauntedSwing && !CombatRules.IsFacing(state.Position, state.Yaw * 9.58738e-05f,
                        entity.State.Position, entity.Def.Body)) {
                    continue;
                }
                // The pending critical is passed into the roll and cleared whether or not it
                // fired.
                int damage = profile.Roll(ref _combatRng, DefenceOf(entity), peer.PendingCritical, out BlowKind kind);
                peer.PendingCritical = false;
                // Siphon turns the blow into healing for the attacker; none of it lands.
                int siphoned = 0;
                if (peer.PendingSiphon) {
                    peer.PendingSiphon = false;
                    siphoned = damage;
                    damage = 0;
                }
                // A taunted swing is turned back on the player who throws it.
                int reflected = 0;
                if (tauntedSwing) {
                    // Siphon is applied first, so a siphoned taunted swing reflects nothing.
                    reflected = damage;
                    damage = 0;
                }
                int healthBefore = entity.Health;
                int windUp = AttackAnimations.WindUpTicks(profile.Animation);
                int travel = CombatRules.ProjectileTravelTicks(AttackAnimations.ProjectileSpeed(profile.Animation),
                    state.Position, entity.State.Position);
                int delay = windUp + travel;
                bool delayed = delay > 0;
                bool dead = false;
                // Only an instant blow damages now; a delayed one is checked when it lands.
                if (!delayed && !_entities.TryDamage(entity.Id, damage, peer.CharacterId, state.Position, out dead)) {
                    StopFighting(peer, CombatEnd.Unavailable);
                    continue;
                }
                if (peer.Energy.Gain(Abilities.EnergyPerBlow)) {
                    SendEnergy(peer);
                }
                // The taunted swings but the last come every 20 ticks; the last returns to the
                // normal swing wait.
                int swinging = tauntedSwing && peer.TauntedSwingsLeft > 1
                    ? EntitySpecials.TauntSwingTicks : Abilities.SwiftStrikeWait(profile.SwingTicks, SwiftStrikeTicksLeft(peer));
                peer.NextSwingTick = _world.Tick + (uint)swinging;
                peer.SwingIntervalTicks = swinging;
                SendNextBlow(peer);
                _transport.BroadcastSwing(new SwingMessage {
                    CharacterId = peer.CharacterId,
                    Animation = profile.Animation,
                    Target = peer.Fighting,
                    TravelTicks = (ushort)travel,
                    Kind = kind
                });
                if (siphoned > 0) {
                    HealCharacter(peer.CharacterId, siphoned);
                }
                if (tauntedSwing) {
                    if (reflected > 0) {
                        StrikeCharacter(peer, reflected, profile.DealsMagicDamage, entity.Id);
                    }
                    // Each taunted swing wipes the player's cooldowns.
                    peer.Cooldowns.Clear();
                    SendCooldowns(peer);
                    if (peer.TauntedSwingsLeft > 0) {
                        peer.TauntedSwingsLeft--;
                        if (peer.TauntedSwingsLeft == 0) {
                            ClearTaunt(peer);
                        }
                    }
                }
                if (delayed) {
                    // The blow records the attacker's position at the throw, not when it lands.
                    peer.PendingBlows.Add(new PendingBlow(entity.Id, damage, _world.Tick + (uint)delay,
                        profile.CombatSkill, state.Position, 0, 0));
                } else {
                    // Experience is owed for the health actually removed, so overkill earns none.
                    OweForDamage(entity, peer.CharacterId, profile.CombatSkill, healthBefore - entity.Health);
                    if (dead) {
                        SettleKill(entity, peer.CharacterId);
                        StopFighting(peer, CombatEnd.TargetDied);
                    }
                }
            }
        }

        /// <summary>
        /// Brings health down to the character's maximum when that maximum has fallen below it.
        /// </summary>
        private void ClampHealthToMaximum(Peer peer) {
            // A dead character stays dead: the floor of one below would otherwise raise them.
            int health = peer.Record.Health;
            if (health <= 0) {
                return;
            }
            int maximum = MaxHealthOf(peer);
            if (health <= maximum) {
                return;
            }
            // A maximum below one still leaves a living character at one health.
            peer.Record.Health = maximum < 1 ? 1 : maximum;
            // Sent, since the client's health figure follows this message.
            SendPlayerHealth(peer);
        }

        /// <summary>
        /// Writes the health resolved against the worn equipment back into the record.
        /// </summary>
        private void ResolveHealthForStorage(Peer peer) {
            peer.Record.Health = peer.Record.ResolveHealth(_defs.Items);
        }

        private int DefenceOf(Peer peer) {
            return peer.Record.WornStats(_defs.Items).Defence;
        }

        private static int DefenceOf(Entity entity) {
            return entity?.Def?.Combat?.Defence ?? 0;
        }

        // The cap on the health bar, from the character's skills and worn equipment.
        private int MaxHealthOf(Peer peer) {
            return CombatRules.MaxHealthFor(peer.Skills, peer.Record.WornStats(_defs.Items));
        }

        /// <summary>
        /// Lands every delayed blow whose arrival tick has come.
        /// </summary>
        private void StepPendingBlows() {
            foreach (KeyValuePair<int, Peer> pair in _peers) {
                List<PendingBlow> inFlight = pair.Value.PendingBlows;
                if (inFlight.Count == 0) {
                    continue;
                }
                int index = 0;
                // The index advances only past blows still in flight. A removed blow shifts the
                // next into the same slot.
                while (index < inFlight.Count) {
                    PendingBlow blow = inFlight[index];
                    if (_world.Tick < blow.ArriveTick) {
                        index++;
                        continue;
                    }
                    inFlight.RemoveAt(index);
                    // Landing may end the fight but does not add to this list while the loop runs.
                    LandBlow(pair.Value, in blow);
                }
            }
        }

        private void LandBlow(Peer peer, in PendingBlow blow) {
            // The target may be gone by now. Gone means the blow struck nothing.
            if (!_entities.TryGet(blow.TargetId, out Entity entity)) {
                return;
            }
            int before = entity.Health;
            if (!_entities.TryDamage(entity.Id, blow.Damage, peer.CharacterId, blow.From, out bool dead)) {
                return;
            }
            OweForDamage(entity, peer.CharacterId, blow.CombatSkill, before - entity.Health);
            if (dead) {
                SettleKill(entity, peer.CharacterId);
                // The fight is stopped only if it was still on this target; a switch to another
                // target survives a late kill.
                if (peer.Fighting.Kind == TargetKind.Entity && peer.Fighting.Id == entity.Id) {
                    StopFighting(peer, CombatEnd.TargetDied);
                }
                return;
            }
            // A blow that struck a living target applies its stun and bleed.
            if (blow.StunTicks > 0) {
                _entities.Stun(entity.Id, blow.StunTicks);
            }
            if (blow.BleedDamage > 0) {
                _entities.Bleed(entity.Id, peer.CharacterId, blow.BleedDamage, blow.CombatSkill);
            }
        }

        private void StepEntityAttacks() {
            // The ids are copied first, since a swing below can change the entity set.
            _entities.CopyIds(_attackingScratch);
            for (int index = 0; index < _attackingScratch.Count; index++) {
                if (!_entities.TryGet(_attackingScratch[index], out Entity entity)
                    || !entity.IsEngaged || entity.Engaged == 0 || entity.IsStunned || entity.SustainTicks > 0) {
                    continue;
                }
                AttackProfile profile = CombatRules.EnemyProfileFor(entity.Def.Combat);
                // An entity with no damage and no specials never attacks.
                if (profile.MaxDamage <= 0 && entity.Def.Combat?.Specials == null) {
                    continue;
                }
                if (!_peersByCharacter.TryGetValue(entity.Engaged, out Peer target)
                    || !_world.TryGetState(target.CharacterId, out CharacterState state)) {
                    continue;
                }

                // A target within reach keeps the entity engaged.
                bool inReach = CombatRules.IsWithinReach(entity.State.Position, entity.Def.Body, state.Position,
                    BodySize.Player, profile.Range);
                // Reach tops the engagement up to 100 ticks; it never shortens a longer one.
                if (inReach && entity.EngagedTicks < 100) {
                    entity.EngagedTicks = 100;
                }

                if (entity.SwingTicks > 0) {
                    entity.SwingTicks--;
                    // The strike is announced once, when the countdown enters the motion's
                    // wind-up; sustained specials are never announced here.
                    if (!entity.StrikeAnnounced && EntitySpecials.SustainTicks(entity.WindingUp) == 0
                        && entity.SwingTicks <= AttackAnimations.WindUpTicks(EntityMotion(entity))) {
                        AnnounceEntityStrike(entity);
                    }
                    if (entity.SwingTicks <= 0) {
                        LandEntitySwing(entity, target, state, profile);
                    }
                    // A swing in progress continues even if the target has left reach; only facing
                    // at landing decides a hit.
                    continue;
                }

                if (!inReach) {
                    continue;
                }

                EntitySpecial special = NextSpecialFor(entity);
                // A special that lands at a place is held back while the target is under the rock.
                if (EntitySpecials.LandsAtAPlace(special) && IsRockOn(target.CharacterId, entity.Id)) {
                    special = EntitySpecial.None;
                }
                // A special still cooling down gives way to the basic strike.
                if (special != EntitySpecial.None && EntitySpecials.CooldownTicks(special) > 0
                    && _world.Tick < entity.SpecialCooldownUntilTick) {
                    special = EntitySpecial.None;
                }
                if (special == EntitySpecial.None) {
                    // Only the basic strike waits for the swing timer; a ready special starts at
                    // once.
                    if (_world.Tick < entity.NextSwingTick) {
                        continue;
                    }
                    ThrowEntityBlow(entity, target, state, profile);
                    continue;
                }

                // The special's wind-up begins and is announced; LandEntitySwing resolves it when
                // the wind-up runs out.
                entity.WindingUp = special;
                entity.SwingTicks = EntitySpecials.WindUpTicks(special);
                int specialCooldown = EntitySpecials.CooldownTicks(special);
                if (specialCooldown > 0) {
                    entity.SpecialCooldownUntilTick = _world.Tick + (uint)specialCooldown;
                }
                entity.SwingTarget = target.CharacterId;
                entity.StrikeAnnounced = false;
                EntitySwingMessage windUpSwing = new EntitySwingMessage {
                    EntityId = entity.Id,
                    Special = (byte)special,
                    WindUpTicks = (ushort)entity.SwingTicks,
                    Reach = EntitySpecials.LandsAtAPlace(special) ? EntitySpecials.ImpactRadius(special)
                        : profile.Range * EntitySpecials.ReachMultiplier(special),
                    Target = target.CharacterId
                };
                SendToPeersSeeing(entity.Id, in windUpSwing);
            }
        }

        private void ThrowEntityBlow(Entity entity, Peer target, in CharacterState state, AttackProfile profile) {
            entity.WindingUp = EntitySpecial.None;
            entity.SwingTarget = target.CharacterId;
            // The next swing is timed from the throw, not from the landing.
            entity.NextSwingTick = _world.Tick + (uint)profile.SwingTicks;
            // The travel time is fixed at the throw, from the distance then.
            entity.SwingTravelTicks = CombatRules.ProjectileTravelTicks(
                AttackAnimations.ProjectileSpeed(EntityMotion(entity)),
                entity.State.Position, state.Position);
            entity.StrikeAnnounced = false;
            AnnounceEntityStrike(entity);
            entity.SwingTicks = AttackAnimations.WindUpTicks(EntityMotion(entity));
            // A motion with no wind-up lands in the same tick as the throw.
            if (entity.SwingTicks <= 0) {
                entity.SwingTicks = 0;
                LandEntitySwing(entity, target, state, profile);
            }
        }

        private void LandEntitySwing(Entity entity, Peer target, in CharacterState state, AttackProfile profile) {
            EntitySpecial special = entity.WindingUp;
            if (special == EntitySpecial.Taunt) {
                BeginTaunt(target, entity);
                FinishEntitySwing(entity, special, profile);
                return;
            }
            if (EntitySpecials.LandsAtAPlace(special)) {
                DropAtPlace(entity, special, profile);
                FinishEntitySwing(entity, special, profile);
                return;
            }
            if (EntitySpecials.SustainTicks(special) > 0) {
                BeginSustained(entity, special);
                FinishEntitySwing(entity, special, profile);
                return;
            }
            bool facing;
            Peer struck;
            if (special == EntitySpecial.None) {
                // A basic strike hits whoever it was aimed at, wherever they are now, as long as
                // they are still in the world.
                facing = _peersByCharacter.TryGetValue(entity.SwingTarget, out struck) &&
                         _world.TryGetState(struck.CharacterId, out _);
            } else {
                struck = target;
                // A special hits only if the target is still in its widened reach and inside its
                // arc at landing.
                facing = CombatRules.IsWithinReach(entity.State.Position, entity.Def.Body,
                             state.Position, BodySize.Player, profile.Range
                             * EntitySpecials.ReachMultiplier(special)) &&
                         CombatRules.IsFacing(entity.State.Position,
                             entity.State.Yaw * 9.58738e-05f, state.Position,
                             BodySize.Player, EntitySpecials.HalfArcRadians(special));
            }
            if (facing) {
                int damage = profile.Roll(ref _combatRng, DefenceOf(struck), out _)
                    * EntitySpecials.DamageMultiplier(special);
                // A provoked entity hits harder.
                if (entity.IsProvokedBy(struck.CharacterId)) {
                    damage = Abilities.ProvokedDamage(damage);
                }
                // A basic strike with travel time is launched and lands later; everything else
                // lands now.
                if (special == EntitySpecial.None && entity.SwingTravelTicks > 0) {
                    LaunchEntityBolt(entity, struck, damage, entity.SwingTravelTicks, profile.DealsMagicDamage);
                } else {
                    StrikeCharacter(struck, damage, profile.DealsMagicDamage, entity.Id);
                }
            }
            FinishEntitySwing(entity, special, profile);
        }

        private void FinishEntitySwing(Entity entity, EntitySpecial special, AttackProfile profile) {
            AdvanceSpecialRhythm(entity, special);
            entity.WindingUp = EntitySpecial.None;
            entity.SwingTarget = 0;
            entity.SwingTravelTicks = 0;
            if (special != EntitySpecial.None) {
                // After a special the basic swing timer restarts; a basic strike already set it
                // when thrown.
                entity.NextSwingTick = _world.Tick + (uint)profile.SwingTicks;
            }
        }

        private static AttackAnimation EntityMotion(Entity entity) {
            return entity.Def.Combat?.Attack ?? AttackAnimation.None;
        }

        private void AnnounceEntityStrike(Entity entity) {
            AttackAnimation motion = EntityMotion(entity);
            // Latched whether or not there is a motion to show.
            entity.StrikeAnnounced = true;
            if (motion == AttackAnimation.None) {
                return;
            }
            // A basic strike names its target and travel time; a special's strike names neither.
            bool following = entity.WindingUp == EntitySpecial.None;
            EntityStrikeMessage strike = new EntityStrikeMessage {
                EntityId = entity.Id,
                Animation = motion,
                Target = following ? entity.SwingTarget : 0,
                TravelTicks = following ? (ushort)Math.Min(entity.SwingTravelTicks, ushort.MaxValue) : (ushort)0
            };
            SendToPeersSeeing(entity.Id, in strike);
        }

        private static EntitySpecial NextSpecialFor(Entity entity) {
            IReadOnlyList<EntitySpecial> specials = entity.Def.Combat?.Specials;
            // The special comes due once enough swings have passed since the last one.
            int threshold = entity.SpecialDueAfter > 0 ? entity.SpecialDueAfter
                : 3;
            // When no count is set, a special comes due after three swings. The index wraps, so
            // the specials cycle.
            if (specials == null || entity.SwingsSinceSpecial < threshold) {
                return EntitySpecial.None;
            }
            return specials[entity.SpecialIndex % specials.Count];
        }

        private void AdvanceSpecialRhythm(Entity entity, EntitySpecial special) {
            EntitySpecials.AdvanceRhythm(entity, special, _combatRng.Next());
        }

        private void BeginTaunt(Peer peer, Entity entity) {
            peer.TauntedBy = entity.Id;
            peer.TauntedSwingsLeft = EntitySpecials.TauntSwings;
            peer.Fighting = InteractTarget.Entity(entity.Id);
            // The first forced swing is due this tick, at a 20-tick interval.
            peer.NextSwingTick = _world.Tick;
            peer.SwingIntervalTicks = EntitySpecials.TauntSwingTicks;
            // The taunted player's energy is filled and the forced fight is sent to them.
            if (peer.Energy.Fill()) {
                SendEnergy(peer);
            }
            _transport.SendCombat(peer.PeerId, new CombatMessage { Target = peer.Fighting, Reason = CombatEnd.None });
            SendNextBlow(peer);
        }

        private void RecordFallSpeeds() {
            foreach (KeyValuePair<int, Peer> pair in _peers) {
                Peer peer = pair.Value;
                // Downward speed is kept only while airborne and not swimming; a landing tick
                // reads the speed from the tick before.
                peer.FallSpeed = _world.TryGetState(peer.CharacterId, out CharacterState state)
                    && !state.OnGround && !state.Swimming && state.Velocity.Y < 0f
                    ? -state.Velocity.Y
                    : 0f;
            }
        }

        private void StepFallDamage() {
            foreach (KeyValuePair<int, Peer> pair in _peers) {
                Peer peer = pair.Value;
                // Damage is applied on the first grounded tick after a fall; landing in water
                // takes none.
                if (peer.FallSpeed <= 0f || !_world.TryGetState(peer.CharacterId, out CharacterState state)
                    || !state.OnGround || state.Swimming) {
                    continue;
                }
                int fall = CombatRules.FallDamageFor(peer.FallSpeed);
                if (fall > 0) {
                    DamageCharacter(peer.CharacterId, fall);
                }
            }
        }

        private void StepFatigue() {
            foreach (KeyValuePair<int, Peer> pair in _peers) {
                Peer peer = pair.Value;
                if (!_world.TryGetState(peer.CharacterId, out CharacterState state)) {
                    // A character not in the world has their fatigue reset.
                    peer.FatigueTicks = 0;
                    continue;
                }
                bool inside = _content.IsWithinBounds(state.Position.X, state.Position.Z);
                peer.FatigueTicks = FatigueRules.Advance(peer.FatigueTicks, inside);
                if (FatigueRules.ChargesOn(peer.FatigueTicks)) {
                    // The charge is worked out from the character's maximum health.
                    DamageCharacter(peer.CharacterId, FatigueRules.ChargeFor(MaxHealthOf(peer)));
                }
            }
        }

        /// <summary>
        /// A strike lands on a character. Returns whether the blow counted.
        /// </summary>
        private bool StrikeCharacter(Peer peer, int rawDamage, bool magic, int fromEntityId) {
            if (rawDamage <= 0) {
                return false;
            }
            EquipmentStats worn = peer.Record.WornStats(_defs.Items);
            int resist = magic ? worn.MagicResist : worn.Protection;
            int damage = CombatRules.MitigateDamage(rawDamage, resist);
            // Health before the blow, resolved against the worn equipment.
            int health = peer.Record.ResolveHealth(_defs.Items);
            if (!DamageCharacter(peer.CharacterId, damage)) {
                return false;
            }
            // Only the health actually removed counts, so a killing blow on 3 health earns for 3.
            int taken = damage < health ? damage : health;
            // Taking a blow earns Constitution, doubled, for the health it actually wore off.
            if (taken > 0) {
                int award = taken * CombatRules.ConstitutionXpPerDamageTaken;
                // Without a live attacker the award is granted at once; an attacker still in the
                // fight holds it as owed.
                if (!_entities.TryGet(fromEntityId, out Entity attacker)) {
                    GrantXp(peer.CharacterId, SkillId.Constitution, award, XpSource.Combat);
                } else if (!attacker.IsReturning) {
                    attacker.Owed.Add(peer.CharacterId, SkillId.Constitution, award);
                }
            }
            // Energy for taking a hit comes only if the character survives.
            if (peer.Record.ResolveHealth(_defs.Items) > 0 && damage < health && peer.Energy.Gain(Abilities.EnergyPerHitTaken)) {
                SendEnergy(peer);
            }
            return true;
        }

        /// <summary>
        /// One second of resource recovery: energy drains out of combat and mana comes back. Only
        /// on the second, so the messages it sends stay at a second's pace.
        /// </summary>
        private void StepResources() {
            // Runs once per 20 ticks.
            if (_world.Tick % SimConstants.TickRate != 0) {
                return;
            }
            foreach (KeyValuePair<int, Peer> pair in _peers) {
                Peer peer = pair.Value;
                bool idle = peer.Fighting.IsEmpty;
                if (idle && peer.Energy.Decay(Abilities.EnergyDecayPerSecond)) {
                    SendEnergy(peer);
                }
                // Mana comes back at 8 a second out of combat and 2 in it.
                if (peer.Mana.Regenerate(idle ? Abilities.ManaRegenPerSecondResting : Abilities.ManaRegenPerSecondFighting, CombatRules.MaxManaFor(peer.Skills))) {
                    SendMana(peer);
                }
            }
        }

        private void SendEnergy(Peer peer) {
            _transport.SendPlayerEnergy(peer.PeerId, new PlayerEnergyMessage {
                Value = (byte)peer.Energy.Value
            });
        }
    }
}
