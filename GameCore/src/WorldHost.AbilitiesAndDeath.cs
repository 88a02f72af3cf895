using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore
{
    public sealed partial class WorldHost
    {
        private void SendMana(Peer peer)
        {
            int mana = peer.Mana.Value;
            _transport.SendPlayerMana(peer.PeerId, new PlayerManaMessage
            {
                Mana = (ushort)(mana > ushort.MaxValue ? ushort.MaxValue : mana)
            });
        }

        public bool DamageCharacter(int characterId, int amount)
        {
            // Zero and negative amounts are refused, so this never heals.
            if (amount <= 0 || !_peersByCharacter.TryGetValue(characterId, out Peer? peer)) return false;

            int current = peer.Record.ResolveHealth(_defs.Items);
            // A character already at zero is not hit again, so a death is never processed twice.
            if (current <= 0) return false;

            current -= amount;
            peer.Record.Health = current < 0 ? 0 : current;
            // Any hit holds off regeneration for 100 ticks after the current tick.
            peer.RegenFromTick = _world.Tick + 100u;
            SendPlayerHealth(peer);

            if (peer.Record.Health <= 0) KillCharacter(peer);
            return true;
        }

        public bool HealCharacter(int characterId, int amount)
        {
            if (amount <= 0 || !_peersByCharacter.TryGetValue(characterId, out Peer? peer)) return false;

            int current = peer.Record.ResolveHealth(_defs.Items);
            // The dead cannot be healed; a character at or above maximum reports false.
            if (current <= 0) return false;
            int maximum = MaxHealthOf(peer);
            if (current >= maximum) return false;

            current += amount;
            peer.Record.Health = current > maximum ? maximum : current;
            SendPlayerHealth(peer);
            return true;
        }

        /// <summary>
        /// Place a character at a destination. The destination is re-measured against the walls
        /// and the ground under it.
        /// </summary>
        private bool MoveCharacter(int characterId, System.Numerics.Vector3 destination)
        {
            if (!_world.TryGetState(characterId, out CharacterState state)) return false;

            float x = destination.X;
            float z = destination.Z;
            // The height is measured once before the walls push the point and once after, because
            // the push can put it over different ground.
            float y = _world.Collision.SupportHeightAt(x, z, destination.Y);
            _world.Collision.ResolvePlacement(ref x, ref z, y, in BodySize.Player);

            y = _world.Collision.SupportHeightAt(x, z, y);

            _world.SetState(characterId, CharacterState.Spawn(new Vector3(x, y, z), state.Yaw, true));
            // After the server places the character, any leap still pending would start from the
            // old spot, so it is dropped.
            ForgetLeap(characterId);
            return true;
        }

        /// <summary>
        /// Drop a pending leap once the server has moved the character somewhere else.
        /// </summary>
        private void ForgetLeap(int characterId)
        {
            if (_peersByCharacter.TryGetValue(characterId, out Peer? peer)) peer.Leap = null;
        }

        /// <summary>
        /// Move a character to <paramref name="destination"/>, but only the ground they actually
        /// reached from <paramref name="from"/> — a move aimed through a wall lands at the wall.
        /// The move is refused when it covers less than <paramref name="clearance"/>, or when the
        /// landing climbs more than the distance travelled.
        /// </summary>
        private bool MoveCharacterFrom(int characterId, System.Numerics.Vector3 from, System.Numerics.Vector3 destination,
            float clearance)
        {
            if (!_world.TryGetState(characterId, out CharacterState state)) return false;

            float x = destination.X;
            float z = destination.Z;
            // The ground and wall check use the foot height at the starting point, not its raw Y.
            float atFootY = _world.Collision.SupportHeightAt(from.X, from.Z, from.Y);
            // The destination is clipped against the walls along the path from the start, so it
            // lands at the first wall crossed.
            _world.Collision.ResolveHorizontal(from.X, from.Z, ref x, ref z, atFootY, in BodySize.Player);

            float dx = x - from.X;
            float dz = z - from.Z;
            float moved = MathF.Sqrt(dx * dx + dz * dz);
            // A landing closer than the clearance counts as no move, so a wall hit right at the
            // start refuses the whole request.
            if (moved < clearance) return false;

            // Refuse a landing that rises more than it travels.
            float landsOn = _world.Collision.SupportHeightAt(x, z, atFootY);
            // A climb is allowed up to the distance moved: moving 2 along the ground may rise at
            // most 2.
            if (landsOn - atFootY > 1f * moved) return false;

            _world.SetState(characterId, CharacterState.Spawn(new Vector3(x, landsOn, z), state.Yaw, true));
            ForgetLeap(characterId);
            return true;
        }

        /// <summary>
        /// Turn a player to face <paramref name="target"/> as seen from <paramref name="from"/>.
        /// </summary>
        private void FacePlayerAt(Peer peer, Vector3 target, Vector3 from)
        {
            float dx = target.X - from.X;
            float dz = target.Z - from.Z;
            // Below this squared distance the two points are treated as the same, and the facing
            // is left as it was.
            if (dx * dx + dz * dz < 1e-6f) return;          // no defined direction to face
            // Atan2 is given (dx, dz) so that yaw 0 points along +Z, matching the Sin/Cos forward
            // used by BehindEntity.
            float yaw = MathF.Atan2(dx, dz);                // where the target stands, from the player
            _transport.SendPlayerFacing(peer.PeerId, new PlayerFacingMessage { Yaw = InputCommand.QuantizeAngle(yaw) });
        }

        /// <summary>
        /// A backstab resolves the tick the button was pressed. The attacker is moved behind the
        /// target and turned to face it, and then the damage is applied.
        /// </summary>
        private bool Backstab(Peer peer, in InteractTarget target)
        {
            if (!BeginFight(peer, in target, InteractionOption.Attack)) return false;

            if (!_entities.TryGet(target.Id, out Entity entity)
                || !_world.TryGetState(peer.CharacterId, out CharacterState state)) return false;

            AttackProfile profile = CombatRules.ProfileFor(peer.Equipment, _defs.Items, peer.Skills);
            int amount = SpendCritical(peer, Abilities.ScaleByAttackDamage(profile.AttackDamage, Abilities.BackstabAttackDamageScaling),
                out BlowKind blow);

            // A pending siphon turns the blow's damage into healing for the attacker.
            int refund = 0;
            // Siphon is single use: it is cleared here and turns this whole blow into healing, so
            // the target takes no damage.
            if (peer.PendingSiphon)
            {
                peer.PendingSiphon = false;
                refund = amount;
                amount = 0;
            }

            // Behind the target, but only when the move covers at least both bodies' radii.
            if (MoveCharacterFrom(peer.CharacterId, entity.State.Position, BehindEntity(entity),
                    entity.Def.Body.Radius + BodySize.Player.Radius))
            {
                // The state is read again because the move changed the position; this fresh
                // position is used for the damage and the facing.
                _world.TryGetState(peer.CharacterId, out state);
                FacePlayerAt(peer, entity.State.Position, state.Position);
            }

            // Health is taken before the damage so the xp owed matches what was really taken off,
            // even when the blow exceeds the health left.
            int health = entity.Health;
            if (!_entities.TryDamage(entity.Id, amount, peer.CharacterId, state.Position, out bool defeated))
            {
                StopFighting(peer, CombatEnd.Unavailable);
                return true;                // the move happened, so the request is not refused
            }
            if (peer.Energy.Gain(Abilities.EnergyPerBlow)) SendEnergy(peer);

            _transport.BroadcastSwing(new SwingMessage
            {
                CharacterId = peer.CharacterId, Animation = profile.Animation,
                Target = InteractTarget.Entity(entity.Id), TravelTicks = 0, Kind = blow
            });

            // The heal comes after the swing broadcast, and HealCharacter itself refuses a dead or
            // full attacker.
            if (refund > 0) HealCharacter(peer.CharacterId, refund);
            OweForDamage(entity, peer.CharacterId, profile.CombatSkill, health - entity.Health);
            if (defeated)
            {
                SettleKill(entity, peer.CharacterId);
                StopFighting(peer, CombatEnd.TargetDied);
            }
            return true;
        }

        /// <summary>
        /// A shield bash for three quarters of the weapon's damage. The energy is paid and the swing
        /// is broadcast at once; the blow itself lands after the ability's wind-up.
        /// </summary>
        private bool Stagger(Peer peer, in InteractTarget target)
        {
            if (!BeginFight(peer, in target, InteractionOption.Attack)) return false;

            if (!_entities.TryGet(target.Id, out Entity entity)
                || !_world.TryGetState(peer.CharacterId, out CharacterState state)) return false;

            AttackProfile profile = CombatRules.ProfileFor(peer.Equipment, _defs.Items, peer.Skills);
            int amount = SpendCritical(peer, Abilities.ScaleByAttackDamage(profile.AttackDamage, Abilities.StaggerAttackDamageScaling),
                out BlowKind blow);

            // A pending siphon turns the blow's damage into healing for the attacker.
            int refund = 0;
            if (peer.PendingSiphon)
            {
                peer.PendingSiphon = false;
                refund = amount;
                amount = 0;
            }

            // Energy is granted at the press, before the blow is resolved.
            if (peer.Energy.Gain(Abilities.EnergyPerBlow)) SendEnergy(peer);     // paid, not refunded on a miss

            // The blow owns the hand until it lands, so nothing begins while it is being thrown.
            // Without it a second request walks through in the window in between and is begun
            // before the first strike is made.
            int landsAfter = Abilities.LandsAfterTicks(AbilityId.Stagger, profile.Animation);
            // The lock runs to the tick the blow lands: one tick for this request plus the
            // wind-up, so with a wind-up of 3 on tick 100 nothing new begins before tick 104. It
            // only ever extends an existing lock and never shortens it.
            uint lockUntil = _world.Tick + 1u + (uint)landsAfter;
            if (peer.NextSwingTick < lockUntil) peer.NextSwingTick = lockUntil;

            _transport.BroadcastSwing(new SwingMessage
            {
                CharacterId = peer.CharacterId, Animation = AttackAnimation.Stagger,
                Target = InteractTarget.Entity(entity.Id), TravelTicks = 0, Kind = blow
            });

            if (refund > 0) HealCharacter(peer.CharacterId, refund);

            var strike = new PendingBlow(entity.Id, amount, lockUntil, profile.CombatSkill, state.Position,
                20, 0);
            // With a wind-up the blow is queued and lands later against the target; with none it
            // lands now, and the strike carries the same lock tick and the position taken at the
            // press.
            if (landsAfter > 0) peer.PendingBlows.Add(strike);
            else LandBlow(peer, in strike);
            return true;
        }

        /// <summary>
        /// Taunt a hostile target within reach into chasing the player.
        /// </summary>
        private bool Provoke(Peer peer, in InteractTarget target)
        {
            if (target.Kind != TargetKind.Entity
                || !_entities.TryGet(target.Id, out Entity entity)
                || !MaySee(peer, entity)
                || !entity.Def.Offers(InteractionOption.Attack)
                || !CombatRules.AcceptsAgainstEntity(entity.Def, InteractionOption.Attack, out _)
                || entity.IsReturning)
            {
                return false;
            }

            if (!_world.TryGetState(peer.CharacterId, out CharacterState state)) return false;
            if (!WithinReach(entity, state.Position, Abilities.TargetRange(AbilityId.Provoke, 0f),
                    in BodySize.Player)) return false;

            return _entities.Provoke(entity.Id, peer.CharacterId, state.Position, Abilities.ProvokeTicks);
        }

        /// <summary>
        /// Begin a sword sweep. The hit does not happen here: it resolves at the end of the cast,
        /// against the attacker's position and facing at that moment (see <see cref="StepCasts"/>).
        /// </summary>
        private bool BeginSweep(Peer peer)
        {
            // Only one cast at a time; a second request while one is running is refused.
            if (peer.CastTicksLeft > 0) return false;
            AttackProfile profile = CombatRules.ProfileFor(peer.Equipment, _defs.Items, peer.Skills);
            if (!_world.TryGetState(peer.CharacterId, out _)) return false;

            peer.Casting = AbilityId.Sweep;
            peer.CastTicksLeft = Abilities.CastTicks(AbilityId.Sweep);
            // The reach is fixed when the cast begins, so a weapon swapped mid-cast does not
            // change it.
            peer.CastReach = profile.Range * Abilities.ReachMultiplier(AbilityId.Sweep);

            _transport.BroadcastPlayerCast(new PlayerCastMessage
            {
                CharacterId = peer.CharacterId, Ability = (int)AbilityId.Sweep,
                CastTicks = (ushort)peer.CastTicksLeft, Reach = peer.CastReach
            });
            return true;
        }

        /// <summary>
        /// Step every running cast and resolve the ones that finish this tick.
        /// </summary>
        private void StepCasts()
        {
            foreach (Peer peer in _peers.Values)
            {
                // A cast with no ticks left is idle. The decrement lands each cast on the tick it
                // reaches zero, and it resolves only once.
                if (peer.CastTicksLeft <= 0) continue;
                if (--peer.CastTicksLeft > 0) continue;

                AbilityId finished = peer.Casting;
                // The cast is cleared before it resolves, so a resolve that starts a new cast is
                // not overwritten.
                peer.Casting = AbilityId.None;
                switch (finished)
                {
                    case AbilityId.Sweep: ResolveSweep(peer); break;
                    case AbilityId.ArcanaEruption: ResolveArcanaEruption(peer); break;
                }
            }
        }

        private void ResolveSweep(Peer peer)
        {
            if (!_world.TryGetState(peer.CharacterId, out CharacterState state)) return;

            AttackProfile profile = CombatRules.ProfileFor(peer.Equipment, _defs.Items, peer.Skills);
            int damage = Abilities.ScaleByAttackDamage(profile.AttackDamage, Abilities.SweepAttackDamageScaling);
            float reach = peer.CastReach;
            float halfArc = Abilities.HalfArcRadians(AbilityId.Sweep);
            // The yaw is quantized so that 32768 stands for a half turn, which this converts to
            // radians.
            float yaw = state.Yaw * (MathF.PI / 32768f);

            _transport.BroadcastSwing(new SwingMessage
            {
                CharacterId = peer.CharacterId, Animation = profile.Animation,
                Target = InteractTarget.None, TravelTicks = 0
            });

            // The ids are copied first so a kill, which can remove an entity from the set, does
            // not disturb the loop.
            _entities.CopyIds(_attackingScratch);
            bool refilled = false;
            for (int i = 0; i < _attackingScratch.Count; i++)
            {
                if (!_entities.TryGet(_attackingScratch[i], out Entity entity)) continue;
                if (!MaySee(peer, entity) || !entity.Def.Offers(InteractionOption.Attack)) continue;
                if (!CombatRules.AcceptsAgainstEntity(entity.Def, InteractionOption.Attack, out _)) continue;

                if (!CombatRules.IsWithinReach(state.Position, in BodySize.Player, entity.State.Position, entity.Def.Body, reach)) continue;
                if (!CombatRules.IsFacing(state.Position, yaw,
                        entity.State.Position, entity.Def.Body, halfArc)) continue;

                int before = entity.Health;
                if (!_entities.TryDamage(entity.Id, damage, peer.CharacterId, state.Position, out bool defeated)) continue;

                // Every hit builds energy; the update is sent once for the cast.
                refilled |= peer.Energy.Gain(Abilities.EnergyPerBlow);
                OweForDamage(entity, peer.CharacterId, profile.CombatSkill, before - entity.Health);

                if (defeated)
                {
                    SettleKill(entity, peer.CharacterId);
                    // Fighting stops only when the one killed was the current target; other kills
                    // in the sweep leave it running.
                    if (peer.Fighting.Kind == TargetKind.Entity && peer.Fighting.Id == entity.Id)
                        StopFighting(peer, CombatEnd.TargetDied);
                }
            }

            if (refilled) SendEnergy(peer);
        }

        private static Vector3 BehindEntity(Entity entity)
        {
            float yaw = entity.State.Yaw * (MathF.PI / 32768f);
            var forward = new Vector3(MathF.Sin(yaw), 0f, MathF.Cos(yaw));
            // The extra 0.25 keeps a gap between the two bodies. With radii 0.5 and 0.4 the
            // attacker stands 1.15 behind.
            float distance = entity.Def.Body.Radius + BodySize.Player.Radius + Abilities.BackstabGap;
            Vector3 p = entity.State.Position;
            return new Vector3(p.X - forward.X * distance, p.Y, p.Z - forward.Z * distance);
        }

        /// <summary>
        /// A dead character goes home: the spawn post, full health, everything in progress stopped.
        /// What was in their pack drops where they fell, once the save has landed.
        /// </summary>
        private void KillCharacter(Peer peer)
        {
            if (!_world.TryGetState(peer.CharacterId, out CharacterState fallen))
            {   // A fallen character with no body: restore the health and go.
                peer.Record.Health = MaxHealthOf(peer);
                SendPlayerHealth(peer);
                return;
            }
            Vector3 wasAt = fallen.Position;

            // Everything in progress is torn down before the pack is emptied, so no trade, shop,
            // fishing or pending blow can act on the items afterwards.
            StopFighting(peer, CombatEnd.Stopped);
            Stop(peer, InteractionEnd.Stopped);
            EndDialogue(peer, DialogueEnd.Ended);
            ClearTaunt(peer);
            peer.CastTicksLeft = 0;
            peer.Casting = AbilityId.None;
            peer.PendingBlows.Clear();
            ForgetEntityBoltsAt(peer.CharacterId);
            peer.Leap = null;
            EndChannel(peer.CharacterId);
            EndSwiftStrike(peer);
            peer.Energy.Clear();
            SendEnergy(peer);
            // Death refills mana to the skill maximum but empties energy.
            peer.Mana.Fill(CombatRules.MaxManaFor(peer.Skills));
            SendMana(peer);
            EndShop(peer, ShopEnd.Closed);
            CancelTrade(peer.CharacterId, TradeEnd.Cancelled, TradeEnd.None);
            StopFishing(peer, InteractionEnd.Stopped);
            _entities.DisengageAll(peer.CharacterId);

            // Empty the pack first, remembering the slot each stack came from.
            _deathDropScratch.Clear();
            // Every slot from 0 to 29 is tried; an empty slot simply adds nothing to the list.
            for (int slot = 0; slot < 30; slot++)
            {
                if (peer.Inventory.TryRemoveAt(slot, out ItemStack stack))
                    _deathDropScratch.Add(new DeathDrop { Slot = slot, Stack = stack });
            }

            // Health and position are reset before the save, so the saved record already shows the
            // character whole at the spawn post.
            peer.Record.Health = MaxHealthOf(peer);
            _world.SetState(peer.CharacterId, StandAtSpawn(fallen.Yaw));

            // Save first; if the save does not land, put the stacks back where they were.
            if (!Flushes.Landed(Save(peer, checkIn: false)))
            {
                // Each stack goes back into the slot it came out of, so the pack reads exactly as
                // it did before the death.
                for (int i = 0; i < _deathDropScratch.Count; i++)
                {
                    DeathDrop held = _deathDropScratch[i];
                    peer.Inventory.Load(held.Slot, held.Stack.ItemId, held.Stack.Quantity);
                }
                // Cleared here too, so no stale stacks are still in the scratch list when the next
                // death uses it.
                _deathDropScratch.Clear();
                SendInventory(peer);
                SendPlayerHealth(peer);
                return;
            }

            // Every drop is owned by the dead character and shared with no party.
            for (int i = 0; i < _deathDropScratch.Count; i++)
            {
                ItemStack stack = _deathDropScratch[i].Stack;
                _groundItems.Drop(in stack, wasAt, ownerCharacterId: peer.CharacterId,
                    ownerPartyId: 0, _world.Tick);
            }
            _deathDropScratch.Clear();

            SendInventory(peer);
            SendPlayerHealth(peer);
        }

        /// <summary>
        /// Roll an entity's drop table and put what it drops where it fell.
        ///
        /// The drop belongs to the killer. When the killer's party shares loot, the party rides
        /// along with each stack; otherwise the party's next member in turn among those who saw the
        /// kill — see <see cref="NextLootRecipient"/> — owns it.
        /// </summary>
        private void DropLoot(Entity entity, int killerCharacterId)
        {
            DropTable? drops = entity.Def.Combat?.Drops;
            if (drops == null) return;

            _lootScratch.Clear();
            drops.Roll(ref _combatRng, _lootScratch);

            // A table referring to an item no defs file carries is authored wrong, but that is no
            // reason to drop something the client cannot draw.
            for (int i = _lootScratch.Count - 1; i >= 0; i--)
            {
                // The loop walks backwards so a removal does not shift the entries still to be
                // checked.
                if (!_defs.Items.TryGet(_lootScratch[i].ItemId, out _)) _lootScratch.RemoveAt(i);
            }
            // A kill whose stacks were all removed drops nothing and leaves the loot turn where it
            // was.
            if (_lootScratch.Count == 0) return;

            int ownerCharacterId = killerCharacterId;
            int partyId = 0;
            if (_parties.TryGetForCharacter(killerCharacterId, out Party union))
            {
                if (union.LootMode == PartyLootMode.FreeForAll)
                {
                    // In shared mode the party id rides on each stack, and the killer stays the
                    // owner.
                    partyId = union.Id;
                }
                else if (_peersByCharacter.TryGetValue(killerCharacterId, out Peer? killer))
                {
                    // Who stood near enough to have seen it. One of them is the recipient — asked
                    // once, not once per stack, because the whole kill is one drop.
                    CollectPartySeeing(killer, entity.Id, _lootPresentScratch);
                    _lootPresentIds.Clear();
                    for (int i = 0; i < _lootPresentScratch.Count; i++)
                        _lootPresentIds.Add(_lootPresentScratch[i].CharacterId);

                    // The turn is taken once for the whole kill; 0 means no one present, and the
                    // killer keeps it.
                    int recipientId = union.TakeLootTurn(_lootPresentIds);
                    if (recipientId != 0) ownerCharacterId = recipientId;

                    // The turn order is party state too; everyone in it hears of the move at once.
                    NotifyParty(union);
                }
            }

            for (int i = 0; i < _lootScratch.Count; i++)
            {
                ItemStack stack = _lootScratch[i];
                _groundItems.Drop(in stack, entity.State.Position, ownerCharacterId, partyId, _world.Tick);
            }
            _lootScratch.Clear();
        }

        /// <summary>
        /// Tell a character where their health stands, and their party with them.
        /// </summary>
        private void SendPlayerHealth(Peer peer)
        {
            _transport.SendPlayerHealth(peer.PeerId, new PlayerHealthMessage
            {
                Health = peer.Record.ResolveHealth(_defs.Items)
            });

            // Party members are refreshed whenever this character's health is sent.
            if (_parties.TryGetForCharacter(peer.CharacterId, out Party party)) NotifyParty(party);
        }

        private static void ClearTaunt(Peer peer)
        {
            peer.TauntedBy = 0;
            peer.TauntedSwingsLeft = 0;
        }

        private void StopFighting(Peer peer, CombatEnd reason)
        {
            peer.Fighting = InteractTarget.None;
            _transport.SendCombat(peer.PeerId, new CombatMessage { Target = InteractTarget.None, Reason = reason });
        }

        /// <summary>
        /// Whether an entity is close enough to act on from a position.
        /// </summary>
        private static bool WithinReach(Entity entity, Vector3 position, float range, in BodySize attacker)
        {
            return CombatRules.IsWithinReach(position, in attacker, entity.State.Position, entity.Def.Body, range);
        }

        private void OpenCrafting(Peer peer, int interactableId, InteractableDef def)
        {
            if (def is not CraftingDef station)
            {
                EndCrafting(peer, CraftEnd.Unavailable);
                return;
            }

            peer.CraftingAt = InteractTarget.Placement(interactableId);
            peer.CraftingDefId = station.Id;
            SendCrafting(peer, CraftEnd.None);
        }

        private void OnCraft(int peerId, int recipeId, int count)
        {
            if (!_peers.TryGetValue(peerId, out Peer? peer)) return;
            // The spending here runs before the station lookup, so a request that is later refused
            // still uses up its credit.
            if (!TrySpendCredit(ref peer.CraftPaidThrough, CraftCostTicks, CraftBurst)) return;
            if (!TryGetOpenStation(peer, out CraftingDef? station)) return;

            if (!_defs.Recipes.TryGet(recipeId, out RecipeDef recipe) || !recipe.IsMadeAt(station.Id))
            {
                SendCrafting(peer, CraftEnd.Unavailable);
                return;
            }

            // The count is clamped to 1..255, so zero or a negative count still asks for one unit.
            int n = count < 1 ? 1 : (count > 255 ? 255 : count);

            if (station.Method == CraftMethod.Instant)
            {
                CraftNow(peer, recipe, n);
                return;
            }

            // Only instant stations craft on request; any other method is refused.
            SendCrafting(peer, CraftEnd.Unavailable);
        }

        /// <summary>
        /// Make up to <paramref name="count"/> of a recipe in one request, deducting for each unit
        /// in turn so the last one sees the inventory the ones before it produced.
        ///
        /// It stops at the first refusal, and keeps what was made: the player who asked for ten
        /// fletchings and had materials for four wants four, not a lesson about resource checks.
        /// And the refusal is sent even when nothing was made — otherwise the player's only record
        /// of having been refused is the absence of food in their pack.
        /// </summary>
        private void CraftNow(Peer peer, RecipeDef recipe, int count)
        {
            Inventory inventory = peer.Inventory;
            CraftEnd reason = CraftEnd.None;
            int made = 0;

            // Each unit is crafted against the inventory the previous units left behind, so
            // materials are never counted twice.
            for (int i = 0; i < count; i++)
            {
                reason = CraftingRules.TryCraft(recipe, peer.Skills, inventory, _defs.Items,
                    out Inventory after);
                // The first refusal ends the run, and the units made before it are kept.
                if (reason != CraftEnd.None) break;
                inventory = after;
                made++;
            }

            // When nothing was made, the reason is still sent, and the inventory and xp are left
            // untouched.
            if (made == 0)
            {
                SendCrafting(peer, reason);
                return;
            }

            peer.Record.Inventory = inventory;
            SendInventory(peer);

            // The recipe's base xp is paid per unit actually made.
            long total = (long)recipe.Xp * made;
            if (total > 0)
                GrantXp(peer.CharacterId, recipe.Requires.Skill, total > int.MaxValue ? int.MaxValue : (int)total,
                    XpSource.Crafting);

            // A short run reports why it stopped; a full run reports no reason.
            SendCrafting(peer, made < count ? reason : CraftEnd.None);
        }

        private void OnCraftClose(int peerId)
        {
            if (!_peers.TryGetValue(peerId, out Peer? peer)) return;
            if (!TrySpendCredit(ref peer.CraftPaidThrough, CraftCostTicks, CraftBurst)) return;
            EndCrafting(peer, CraftEnd.Closed);
        }

        private bool TryGetOpenStation(Peer peer, out CraftingDef station)
        {
            if (peer.CraftingDefId != 0
                && _defs.Interactables.TryGet(peer.CraftingDefId, out InteractableDef? config)
                && config is CraftingDef cooking)
            {
                station = cooking;
                return true;
            }

            station = null!;
            EndCrafting(peer, CraftEnd.Unavailable);
            return false;
        }

        private void SendCrafting(Peer peer, CraftEnd reason)
        {
            _transport.SendCrafting(peer.PeerId, new CraftingMessage
            {
                StationDefId = peer.CraftingDefId,
                Reason = reason,
                Station = peer.CraftingAt
            });
        }

        private void EndCrafting(Peer peer, CraftEnd reason)
        {
            peer.CraftingAt = InteractTarget.None;
            peer.CraftingDefId = 0;

            _transport.SendCrafting(peer.PeerId, new CraftingMessage
            {
                StationDefId = 0, Reason = reason, Station = InteractTarget.None
            });
        }

        private void StepCrafting()
        {
            foreach (Peer peer in _peers.Values)
            {
                if (peer.CraftingDefId == 0) continue;

                // A station that can no longer be resolved closes the crafting page, the same as
                // walking out of range.
                if (peer.CraftingAt.Kind != TargetKind.Placement
                    || !TryResolve(peer.CraftingAt.Id, out Interactable spot, out _))
                {
                    EndCrafting(peer, CraftEnd.Unavailable);
                    continue;
                }

                // The reach is the station radius plus one, compared squared so no square root is
                // taken. With a radius of 1.5 the limit is 2.5, and 6.25 squared.
                float reach = spot.Radius + 1f;
                if (!_world.TryGetState(peer.CharacterId, out CharacterState state)
                    || spot.DistanceSquaredTo(state.Position) > reach * reach)
                {
                    EndCrafting(peer, CraftEnd.OutOfRange);
                }
            }
        }

        /// <summary>
        /// Hand over everything carried at a collection site: every skill the load feeds pays xp,
        /// shared with whoever shares the haul.
        /// </summary>
        private void OnDeliver(Peer peer, in Interactable placement, InteractableDef def)
        {
            if (def is not CollectDef collector)
            {
                Stop(peer, InteractionEnd.Unavailable);
                return;
            }
            if (peer.Carrying == null)
            {
                Stop(peer, InteractionEnd.NothingToTake);
                return;
            }

            // A site refuses the whole load when any stack in it is something it does not take:
            // the player sees the load back in their hand and something to act on.
            Bank carrying = peer.Carrying;
            // Every slot is checked before anything changes, so a refused load stays in the
            // carrier's hand untouched.
            for (int i = 0; i < carrying.Capacity; i++)
            {
                ItemStack stack = carrying.At(i);
                if (!stack.IsEmpty && !Accepts(collector, stack.ItemId))
                {
                    Stop(peer, InteractionEnd.Unavailable);
                    return;
                }
            }

            // Every skill the load feeds pays, with the haul bonus applied. Measured here, before
            // the carried bank is released.
            DeliveryRules.ValueOf(carrying, _defs.Items, _earnedByDelivery);
            int bonus = peer.HaulBonusPermille;
            for (int i = 0; i < _earnedByDelivery.Count; i++)
                _earnedByDelivery[i] = new SkillXp(_earnedByDelivery[i].Skill,
                    DeliveryRules.WithBonus(_earnedByDelivery[i].Xp, bonus));

            // The total quantity is summed before the drop, for the same reason as the xp above.
            int carryingCount = 0;
            for (int i = 0; i < carrying.Capacity; i++) carryingCount += carrying.At(i).Quantity;

            DropCarried(peer);
            // The sharers are gathered after the bank is dropped and before any xp is granted, so
            // each grant is split among the same set.
            CollectFishingSharers(peer, _sharers);
            for (int i = 0; i < _earnedByDelivery.Count; i++)
                GrantCollectedShare(_earnedByDelivery[i].Skill, _earnedByDelivery[i].Xp, XpSource.Gathering);
            RecordDelivery(peer, collector, in placement, carryingCount);
            Stop(peer, InteractionEnd.Stopped);
        }

        /// <summary>
        /// Whether a collector takes this item. A site with nothing to feed is unconditional,
        /// and so is any item no defs file knows.
        /// </summary>
        private bool Accepts(CollectDef collector, int itemId)
        {
            // A site that feeds no skill takes anything.
            if (collector.Accepts == SkillId.None) return true;
            // An item no defs file knows is taken as well, not refused.
            if (!_defs.Items.TryGet(itemId, out ItemDef item)) return true;
            // Beyond those cases, only quarry items of the site's own skill are taken.
            return item is QuarryDef quarry && quarry.Skill == collector.Accepts;
        }

        private void DropCarried(Peer peer)
        {
            if (peer.Carrying == null) return;
            peer.Carrying = null;
            peer.CarryingPieceId = 0;
            peer.CarriedFrom = 0;
            EndHaulEvent(peer);
            BroadcastAppearance(peer);
            SendCarried(peer);
        }

        /// <summary>
        /// Tell the carrier what they are holding, who shares in it, the haul bonus, and whether
        /// putting it down returns it to its own station.
        /// </summary>
        private void SendCarried(Peer peer)
        {
            _transport.SendCarried(peer.PeerId, new CarriedMessage
            {
                Slots = StorageSlotsOf(peer.Carrying),
                Sharers = FishingSharerCount(peer),
                BonusPermille = peer.HaulBonusPermille,
                BonusKind = (byte)peer.HaulBonusKind,
                GoesBack = GoesBack(peer, out _)
            });
        }

        private void OnPutDown(int peerId)
        {
            if (!_peers.TryGetValue(peerId, out Peer? peer)) return;
            if (!TrySpendCredit(ref peer.InteractPaidThrough, InteractCostTicks, InteractBurst)) return;
            if (peer.Carrying == null) return;

            // A catch put down while it can go back to its own station is handed back to it whole.
            // The check happens before DropCarried, because the decision is about where the carried
            // bank came _from_, and that is gone after it.
            Bank carried = peer.Carrying;
            // This is measured before DropCarried, which clears CarriedFrom, so a later check
            // could never find the station.
            bool goesBack = GoesBack(peer, out FishingStation backTo);
            DropCarried(peer);
            if (goesBack)
            {
                // GoesBack only holds for a storage with no fish in it, so this assignment
                // replaces nothing that was there.
                backTo.Storage = carried;
                SendStorageToWatchers(backTo);
            }
        }

        /// <summary>
        /// Whether what is being carried is known to be a fish returning to its own place.
        /// </summary>
        /// <remarks>
        /// Only into a station whose storage holds no fish, so handing the bank back replaces
        /// nothing that is there.
        /// </remarks>
        private bool GoesBack(Peer peer, out FishingStation station)
        {
            station = null!;
            // Every clause must hold: something carried, a known source, that station still
            // existing, the carrier together with its owner, and no fish already in its storage.
            return peer.Carrying != null
                && peer.CarriedFrom != 0
                && _stations.TryGetValue(peer.CarriedFrom, out station!)
                && _parties.AreTogether(station.OwnerCharacterId, peer.CharacterId)
                && FishIn(station.Storage) == 0;
        }

        /// <summary>
        /// Refresh the haulers of a station whose own storage has just changed.
        /// </summary>
        private void SendCarriedToHaulersOf(int stationEntityId)
        {
            foreach (Peer peer in _peers.Values)
            {
                if (peer.Carrying != null && peer.CarriedFrom == stationEntityId) SendCarried(peer);
            }
        }

        private void OnTalk(Peer peer, in InteractTarget target, InteractionOption option)
        {
            if (!_entities.TryGet(target.Id, out Entity entity)
                || !MaySee(peer, entity)
                || !entity.Def.Offers(option)
                || !InteractionRules.AcceptsAgainstEntity(entity.Def, option, _defs.Dialogues, out DialogueDef? dialogue))
            {
                EndDialogue(peer, DialogueEnd.Unavailable);
                return;
            }

            if (!_world.TryGetState(peer.CharacterId, out CharacterState state)
                || !WithinTalkRange(entity, state.Position, InteractionRules.TalkRange))
            {
                EndDialogue(peer, DialogueEnd.OutOfRange);
                return;
            }

            // Any listening in progress is stopped before the new conversation takes over the
            // page.
            StopListening(peer, false);

            peer.TalkingTo = target;
            peer.DialogueId = dialogue!.Id;
            peer.DialogueNodeId = dialogue.RootNodeFor(condition =>
                ConditionHolds(peer, condition));

            // The one spoken to turns to whoever opened the conversation.
            _entities.AttendTo(target.Id, peer.CharacterId);

            SendDialogue(peer);
        }

        /// <summary>
        /// What this character's answers and purchases count as true about them — the same question
        /// asked of a node before it is shown and of an option before its outcome is committed.
        /// </summary>
        private bool ConditionHolds(Peer peer, DialogueCondition condition)
        {
            return condition.IsMet(peer.Skills, peer.Inventory, peer.Equipment, peer.Quests, _defs.Quests);
        }

        private void OnDialogueChoose(int peerId, int nodeId, uint optionId)
        {
            if (!_peers.TryGetValue(peerId, out Peer? peer)) return;
            if (!TrySpendCredit(ref peer.DialoguePaidThrough, DialogueCostTicks, DialogueBurst)) return;

            // Node 0 is the request to close the page.
            if (nodeId == 0)
            {
                // Closing the page while listening declines what was being listened to.
                if (peer.ListeningTo != 0)
                {
                    peer.DeclinedListeningTo = peer.ListeningTo;
                    peer.ListeningTo = 0;
                }

                EndDialogue(peer, DialogueEnd.Ended);
                return;
            }

            // Listening with no page open: there is nothing to be answering.
            if (peer.DialogueNodeId == 0 && peer.ListeningTo != 0) return;

            DialogueDef? currentDialogue;
            DialogueNode? currentNode;
            DialogueOption? chosenOption;
            if (peer.DialogueNodeId == 0
                || peer.DialogueNodeId != nodeId
                || !_defs.Dialogues.TryGet(peer.DialogueId, out currentDialogue)
                || !currentDialogue!.TryGetNode(nodeId, out currentNode)
                || !currentNode!.TryGetOption(optionId, out chosenOption))
            {
                EndDialogue(peer, DialogueEnd.Unavailable);
                return;
            }

            // The same gate the node was shown behind — asked again, because what was written has
            // moved on since. An option the player could not see cannot be chosen.
            if (!ConditionHolds(peer, chosenOption!.Condition))
            {
                EndDialogue(peer, DialogueEnd.Unavailable);
                return;
            }

            // A shared node waits until the party is gathered. Nothing changes on the refusal, so
            // the option is still on offer next press.
            DialogueNode? targetForSharing;
            // The gathering check applies only when moving from a node that is not shared into one
            // that is; a refusal changes nothing, so the choice can be tried again.
            if (!currentNode.Shared
                && chosenOption.TargetNodeId != 0
                && currentDialogue.TryGetNode(chosenOption.TargetNodeId, out targetForSharing)
                && targetForSharing!.Shared
                && !PartyGathered(peer))
            {
                SendRefusal(peer, DialogueEnd.PartyAbsent);
                return;
            }

            // The room check comes before any outcome is applied, so a full pack never loses the
            // granted item.
            if (chosenOption.Outcome.NeedsInventoryRoom)
            {
                if (!_defs.Items.TryGet(chosenOption.Outcome.A, out ItemDef? granted))
                {
                    EndDialogue(peer, DialogueEnd.Unavailable);
                    return;
                }
                if (!peer.Inventory.HasRoomFor(granted, chosenOption.Outcome.B))
                {
                    SendRefusal(peer, DialogueEnd.InventoryFull);
                    return;
                }
            }

            switch (chosenOption.Outcome.Kind)
            {
                case DialogueOutcomeKind.StartQuest:
                    if (!StartQuestFromDialogue(peer, currentNode, chosenOption.Outcome))
                    {
                        EndDialogue(peer, DialogueEnd.Unavailable);
                        return;
                    }
                    break;

                case DialogueOutcomeKind.AdvanceQuest:
                    QuestAdvance advanced = AdvanceQuestFromDialogue(peer, currentNode, chosenOption.Outcome);
                    if (advanced != QuestAdvance.Advanced)
                    {
                        // A quest step refused for room keeps the page open; any other refusal
                        // closes it.
                        if (advanced == QuestAdvance.NoRoom)
                        {
                            SendRefusal(peer, DialogueEnd.InventoryFull);
                            return;
                        }
                        EndDialogue(peer, DialogueEnd.Unavailable);
                        return;
                    }
                    break;

                default:
                    ApplyOutcome(peer, chosenOption.Outcome);
                    break;
            }

            // An option that leads to no node, or to one that is missing, ends the dialogue once
            // its outcome has been applied.
            if (chosenOption.TargetNodeId == 0 || !currentDialogue.TryGetNode(chosenOption.TargetNodeId, out _))
            {
                EndDialogue(peer, DialogueEnd.Ended);
                return;
            }

            peer.DialogueNodeId = chosenOption.TargetNodeId;
            SendDialogue(peer);
        }
    }
}
