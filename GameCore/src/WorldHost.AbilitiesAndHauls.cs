/*
 * Runs the server side of area abilities, dropped and picked-up ground items, events that strike a
 * character hauling a catch, health regeneration, and strikes that fall from above. Area abilities
 * become GroundEffect objects that Pulse turns into damage, knockback and energy for the caster.
 * Arcana Eruption queues an effect that StepGroundEffects pulses as it ages, while Leap and Arcane
 * Push pulse once. Ground items are shown per peer by diffing each peer's VisibleGroundItems
 * against a fresh id snapshot and sending only spawns and despawns. Haul events and falling
 * impacts are scheduled for a future tick in peer fields or in _impacts, and their Step methods
 * fire them once that tick has passed.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore;

public sealed partial class WorldHost
{
    /// <summary>
    /// Deals no damage itself: it queues a GroundEffect at peer.CastGround for StepGroundEffects to
    /// pulse later, then broadcasts the swing and the effect's area and duration. The effect
    /// carries damage scaled from the caster's attack damage and the combat skill to credit.
    /// Nothing happens unless the world holds a state for the caster.
    /// </summary>
    private void ResolveArcanaEruption(Peer peer)
    {
        if (!_world.TryGetState(peer.CharacterId, out var state))
        {
            return;
        }
        var profile = CombatRules.ProfileFor(AbilityId.ArcanaEruption, peer.Equipment, _defs.Items, peer.Skills);
        var damage = Abilities.ScaleByAttackDamage(profile.AttackDamage, Abilities.ArcanaEruptionMagicDamageScaling);
        _groundEffects.Add(new GroundEffect
        {
            Ability = AbilityId.ArcanaEruption,
            CharacterId = peer.CharacterId,
            Position = peer.CastGround,
            Damage = damage,
            Skill = profile.CombatSkill,
        });
        _transport.BroadcastSwing(new SwingMessage
        {
            CharacterId = peer.CharacterId,
            Animation = profile.Animation,
            Target = InteractTarget.None,
            TravelTicks = 0
        });
        _transport.BroadcastGroundEffect(new GroundEffectMessage
        {
            CharacterId = peer.CharacterId,
            Ability = (byte)AbilityId.ArcanaEruption,
            X = peer.CastGround.X,
            Y = peer.CastGround.Y,
            Z = peer.CastGround.Z,
            DurationTicks = (ushort)Abilities.GroundDurationTicks(AbilityId.ArcanaEruption),
        });
    }

    /// <summary>
    /// Walks the list backwards so that RemoveAt does not shift an entry that has not been visited
    /// yet. Age and PulsesDone are changed on the listed object itself, because a GroundEffect is a
    /// reference type (it is compared with null elsewhere).
    /// </summary>
    private void StepGroundEffects()
    {
        for (var index = _groundEffects.Count - 1; index >= 0; index--)
        {
            var effect = _groundEffects[index];
            // Age counts this effect's steps, so on the first step it is 1 and a pulse offset of 1
            // fires at once.
            effect.Age += 1;
            // At most three pulses per effect. The while loop fires every pulse that has come due,
            // so pulses that are late all fire in the same step. For example, with offsets 2, 6
            // and 10, pulse 1 fires at age 2, pulse 2 at age 6 and pulse 3 at age 10.
            while (effect.PulsesDone < 3)
            {
                var at = Abilities.PulseTickOffset(effect.Ability, effect.PulsesDone + 1);
                // A non-positive offset means the ability has no such pulse, and that stops
                // pulsing for good. An offset above Age waits for a later step.
                if (at <= 0 || at > effect.Age)
                {
                    break;
                }
                effect.PulsesDone += 1;
                Pulse(effect);
            }
            // Removal is checked after pulsing, so a pulse whose offset equals the duration still
            // fires before the effect is dropped.
            if (effect.Age >= Abilities.GroundDurationTicks(effect.Ability))
            {
                _groundEffects.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Applies one burst of an effect's damage to every attackable entity that the caster may see
    /// within the ability's radius. Damage, kills and credit go to the caster, so nothing happens
    /// if the caster is offline or has no state. Non-spell abilities give energy for each blow that
    /// lands, killed targets are settled, and survivors are pushed away from the effect's centre
    /// when the ability has a push distance.
    /// </summary>
    private void Pulse(GroundEffect effect)
    {
        if (!_peersByCharacter.TryGetValue(effect.CharacterId, out var peer)
            || !_world.TryGetState(effect.CharacterId, out var casterState))
        {
            return;
        }
        var radius = Abilities.GroundRadius(effect.Ability);
        if (radius <= 0f)
        {
            return;
        }
        // The ids are copied first and each one is looked up again with TryGet, so entities killed
        // or despawned during the loop are skipped instead of breaking the walk.
        _entities.CopyIds(_pulseScratch);
        var attenuates = !Abilities.IsSpell(effect.Ability);
        var restoredEnergy = false;
        var push = Abilities.PushDistance(effect.Ability);
        for (var i = 0; i < _pulseScratch.Count; i++)
        {
            if (!_entities.TryGet(_pulseScratch[i], out var entity) || !MaySee(peer, entity) || !entity.Def.Offers(InteractionOption.Attack) || !CombatRules.AcceptsAgainstEntity(entity.Def, InteractionOption.Attack, out var defence))
            {
                continue;
            }
            var dx = entity.State.Position.X - effect.Position.X;
            var dz = entity.State.Position.Z - effect.Position.Z;
            var reach = radius + entity.Def.Body.Radius;
            // Distance is measured on the ground plane only, so height is ignored. For example,
            // with a radius of 3 and a body radius of 0.5 the reach is 3.5. An entity at dx 3, dz
            // 2 has 13 > 12.25 and is skipped.
            if (dx * dx + dz * dz > reach * reach)
            {
                continue;
            }
            // Health is read before the hit so that OweForDamage is credited with the health
            // actually lost, not with the nominal effect damage.
            var healthBefore = entity.Health;
            if (!_entities.TryDamage(entity.Id, effect.Damage, peer.CharacterId, casterState.Position, out var killed))
            {
                continue;
            }
            if (attenuates)
            {
                // The |= keeps the flag true once any gain reports true, so one energy message is
                // sent after the loop no matter how many blows landed.
                restoredEnergy |= peer.Energy.Gain(Abilities.EnergyPerBlow);
            }
            OweForDamage(entity, peer.CharacterId, effect.Skill, healthBefore - entity.Health);
            if (killed)
            {
                SettleKill(entity, peer.CharacterId);
                // The caster stops fighting only when the dead entity was its current entity
                // target. A kill of some other entity leaves the fight alone.
                if (peer.Fighting.Kind == TargetKind.Entity && peer.Fighting.Id == entity.Id)
                {
                    StopFighting(peer, CombatEnd.TargetDied);
                }
                continue;
            }
            // Killed entities have already continued above, so only survivors are pushed.
            if (push <= 0f)
            {
                continue;
            }
            _entities.Push(entity.Id, effect.Position, push, Abilities.PushFlightTicks(effect.Ability));
        }
        if (restoredEnergy)
        {
            SendEnergy(peer);
        }
    }

    /// <summary>
    /// Starts a leap toward a clicked ground point and stores the pending slam in peer.Leap. The
    /// slam has damage and skill but no position yet: StepLeaps fills the position in when the leap
    /// ends. It refuses while a leap is already pending, and when the point is out of reach or no
    /// arc can be planned. On any refusal it returns false and changes nothing.
    /// </summary>
    private bool BeginLeap(Peer peer, float groundX, float groundZ)
    {
        if (peer.Leap != null)
        {
            return false;
        }
        if (!_world.TryGetState(peer.CharacterId, out var state))
        {
            return false;
        }
        // A click beyond the cap is pulled back to the cap along the same line.
        var dx0 = groundX - state.Position.X;
        var dz0 = groundZ - state.Position.Z;
        var toClick = MathF.Sqrt(dx0 * dx0 + dz0 * dz0);
        var maxReach = Abilities.LeapMaxRange;
        // For example, a character at the origin clicking (30, 40) is 50 away. With a cap of 10
        // the scale is 0.2, so the point becomes (6, 8) on the same line.
        if (toClick > maxReach && toClick > 0f)
        {
            var scale = maxReach / toClick;
            groundX = state.Position.X + dx0 * scale;
            groundZ = state.Position.Z + dz0 * scale;
        }
        // The landing height is the support height at the clamped point, searched from the
        // character's current height.
        var ground = _world.Collision.SupportHeightAt(groundX, groundZ, state.Position.Y);
        var landing = new Vector3(groundX, ground, groundZ);
        if (!Abilities.IsGroundPointInReach(AbilityId.Leap, in state, landing)
            || !LeapArc.TryPlan(state.Position, landing, out var launchVelocity, out var ticks))
        {
            return false;
        }
        var profile = CombatRules.ProfileFor(AbilityId.Leap, peer.Equipment, _defs.Items, peer.Skills);
        // The launched state and peer.Leap are set only after every check has passed, so a refused
        // leap leaves neither behind.
        _world.SetState(peer.CharacterId, LeapArc.Launch(in state, launchVelocity, ticks));
        peer.Leap = new GroundEffect
        {
            Ability = AbilityId.Leap,
            CharacterId = peer.CharacterId,
            Damage = Abilities.ScaleByAttackDamage(profile.AttackDamage, Abilities.LeapAttackDamageScaling),
            Skill = profile.CombatSkill,
        };
        return true;
    }

    /// <summary>
    /// Waits until the character's LeapTicks reaches zero, then consumes the pending slam. The slam
    /// is cleared before the ground check, so a leap that ends neither on ground nor swimming is
    /// dropped with no slam. The slam lands where the character actually ended up, not at the
    /// planned point.
    /// </summary>
    private void StepLeaps()
    {
        foreach (var kv in _peers)
        {
            var peer = kv.Value;
            if (peer.Leap == null)
            {
                continue;
            }
            if (!_world.TryGetState(peer.CharacterId, out var state))
            {
                // A character with no state loses its pending slam.
                peer.Leap = null;
                continue;
            }
            if (state.LeapTicks > 0)
            {
                continue;
            }
            var slam = peer.Leap;
            peer.Leap = null;
            if (!(state.OnGround || state.Swimming))
            {
                continue;
            }
            slam.Position = state.Position;
            LandLeap(peer, slam);
        }
    }

    /// <summary>
    /// The slam is never added to _groundEffects, so it pulses exactly once. The ground effect
    /// message only lets clients show the area for its duration.
    /// </summary>
    private void LandLeap(Peer peer, GroundEffect slam)
    {
        var profile = CombatRules.ProfileFor(AbilityId.Leap, peer.Equipment, _defs.Items, peer.Skills);
        _transport.BroadcastSwing(new SwingMessage
        {
            CharacterId = peer.CharacterId,
            Animation = profile.Animation,
            Target = InteractTarget.None,
            TravelTicks = 0
        });
        Pulse(slam);
        _transport.BroadcastGroundEffect(new GroundEffectMessage
        {
            CharacterId = peer.CharacterId,
            Ability = (byte)AbilityId.Leap,
            X = slam.Position.X,
            Y = slam.Position.Y,
            Z = slam.Position.Z,
            DurationTicks = (ushort)Abilities.GroundDurationTicks(AbilityId.Leap),
        });
    }

    /// <summary>
    /// A single pulse centred on the caster's current position. Any knockback comes from the
    /// ability's push distance inside Pulse. It returns true whenever the caster has a state,
    /// whether or not anything was hit.
    /// </summary>
    private bool ArcanePush(Peer peer)
    {
        if (!_world.TryGetState(peer.CharacterId, out var state))
        {
            return false;
        }
        var profile = CombatRules.ProfileFor(AbilityId.ArcanePush, peer.Equipment, _defs.Items, peer.Skills);
        var slam = new GroundEffect
        {
            Ability = AbilityId.ArcanePush,
            CharacterId = peer.CharacterId,
            Position = state.Position,
            Damage = Abilities.ScaleByAttackDamage(profile.AttackDamage, Abilities.ArcanePushMagicDamageScaling),
            Skill = profile.CombatSkill,
        };
        _transport.BroadcastSwing(new SwingMessage
        {
            CharacterId = peer.CharacterId,
            Animation = profile.Animation,
            Target = InteractTarget.None,
            TravelTicks = 0
        });
        Pulse(slam);
        _transport.BroadcastGroundEffect(new GroundEffectMessage
        {
            CharacterId = peer.CharacterId,
            Ability = (byte)AbilityId.ArcanePush,
            X = slam.Position.X,
            Y = slam.Position.Y,
            Z = slam.Position.Z,
            DurationTicks = (ushort)Abilities.GroundDurationTicks(AbilityId.ArcanePush),
        });
        return true;
    }

    /// <summary>
    /// The order is to verify the slot, remove the stack, save, and only after the save has landed
    /// place the stack on the ground. Credit is spent before the other checks, so a request that
    /// fails later still uses it up. Requests for an empty slot or an unknown item change nothing.
    /// </summary>
    private void OnDropItem(int peerId, int bagSlot)
    {
        if (!_peers.TryGetValue(peerId, out var peer))
        {
            return;
        }
        if (!TrySpendCredit(ref peer.DropPaidThrough, DropCostTicks, DropBurst))
        {
            return;
        }
        if (!_world.TryGetState(peer.CharacterId, out var state))
        {
            return;
        }
        var slotBefore = peer.Inventory.At(bagSlot);
        if (slotBefore.IsEmpty || !_defs.Items.TryGet(slotBefore.ItemId, out var dropDef))
        {
            return;
        }
        if (!peer.Inventory.TryRemoveAt(bagSlot, out var stack))
        {
            return;
        }
        if (!Flushes.Landed(Save(peer, false)))
        {
            // The removal was not saved: put the stack back instead of dropping it,
            // so a retry cannot duplicate the item.
            peer.Inventory.Load(bagSlot, stack.ItemId, stack.Quantity);
            SendInventory(peer);
            return;
        }
        // The stack appears at the dropper's feet and is recorded with the dropper's id and the
        // current tick.
        _groundItems.Drop(in stack, state.Position, peer.CharacterId, 0, _world.Tick);
        SendInventory(peer);
    }

    /// <summary>
    /// Each failed check ends the interaction with its own reason, and the item stays on the
    /// ground.
    /// </summary>
    private void OnPickUp(Peer peer, in InteractTarget target, InteractionOption option)
    {
        if (!InteractionRules.AcceptsAgainstGroundItem(option)
            || !_groundItems.TryGet(target.Id, out var item)
            || !CanSee(peer, in item))
        {
            Stop(peer, InteractionEnd.Unavailable);
            return;
        }
        // The 4 is a squared distance: the item must be within 2 units, measured in three
        // dimensions including height.
        if (!_world.TryGetState(peer.CharacterId, out var state) || Vector3.DistanceSquared(item.Position, state.Position) > 4f)
        {
            Stop(peer, InteractionEnd.OutOfRange);
            return;
        }
        if (!_defs.Items.TryGet(item.ItemId, out var def))
        {
            Stop(peer, InteractionEnd.Unavailable);
            return;
        }
        if (!peer.Inventory.HasRoomFor(def, item.Quantity))
        {
            // The item stays for the next one along.
            Stop(peer, InteractionEnd.InventoryFull);
            return;
        }
        // Taken rather than grabbed: a stack two hands reached is granted once.
        if (!_groundItems.TryTake(item.Id, out var taken))
        {
            Stop(peer, InteractionEnd.Unavailable);
            return;
        }
        // What is granted comes from the taken stack, not from the earlier lookup.
        GrantItem(peer.CharacterId, taken.ItemId, taken.Quantity, ItemSource.Gathering);
        Stop(peer, InteractionEnd.Stopped);
    }

    /// <summary>
    /// A public item is visible to everyone. While an item is private it is visible only to its
    /// owner, or to members of its owner's party when OwnerPartyId is not 0.
    /// </summary>
    private bool CanSee(Peer peer, in GroundItem item)
    {
        if (!item.IsPrivateAt(_world.Tick) || item.OwnerCharacterId == peer.CharacterId)
        {
            return true;
        }
        // While private, a stack owned by a party is visible to its members too.
        return item.OwnerPartyId != 0
            && _parties.TryGetForCharacter(peer.CharacterId, out var party)
            && party.Id == item.OwnerPartyId;
    }

    /// Whether this character, standing at viewpoint, is told that this item exists.
    /// alreadyVisible is passed on to the view test for an item the peer already knows.
    private bool IsToldAbout(Peer peer, in GroundItem item, Vector3 viewpoint, bool alreadyVisible)
        => CanSee(peer, in item) && InterestRules.IsInView(viewpoint, item.Position, alreadyVisible);

    /// Recomputes, for every peer with a viewpoint, which ground items it is told about.
    private void UpdateGroundItemVisibility()
    {
        if (_groundItems.HasChurn)
        {
            // Churn is drained into the per-tick spawned, despawned and went-public lists before
            // visibility is worked out.
            _groundItems.DrainChurn(_groundSpawnedThisTick, _groundDespawnedThisTick, _groundWentPublicThisTick);
        }
        // One snapshot of the ids, walked per peer.
        _groundIdScratch.Clear();
        _groundItems.CopyIds(_groundIdScratch);
        // Only peers with a viewpoint are updated. A peer without one keeps its previous
        // VisibleGroundItems unchanged.
        foreach (var kv in _peers)
        {
            var p = kv.Value;
            if (TryGetViewpoint(p, out var pos))
            {
                UpdateGroundItemVisibilityFor(p, pos);
            }
        }
    }

    /// <summary>
    /// Needs _groundIdScratch to have been filled by the caller. It builds the peer's new visible
    /// set, sends full descriptions only for newly visible items and ids only for items that
    /// stopped being visible, then replaces the peer's set. Items that vanished from _groundItems
    /// fall out of the new set, so they are despawned too.
    /// </summary>
    private void UpdateGroundItemVisibilityFor(Peer peer, Vector3 viewpoint)
    {
        _groundVisibleNowScratch.Clear();
        _groundSpawnScratch.Clear();
        _groundDespawnScratch.Clear();
        // The new set is capped at 128. Once it is full the remaining ids are not examined, so a
        // known item past the cap is despawned even if it is still in view.
        for (var i = 0; i < _groundIdScratch.Count && _groundVisibleNowScratch.Count < 128; i++)
        {
            var id = _groundIdScratch[i];
            if (!_groundItems.TryGet(id, out var item))
            {
                continue;
            }
            // Whether the peer already knew the item is passed on so that the view test can treat
            // known items differently.
            var wasVisible = peer.VisibleGroundItems.Contains(id);
            if (!IsToldAbout(peer, in item, viewpoint, wasVisible))
            {
                continue;
            }
            _groundVisibleNowScratch.Add(id);
            if (!wasVisible)
            {
                _groundSpawnScratch.Add(Describe(in item));
            }
        }
        foreach (var id in peer.VisibleGroundItems)
        {
            if (!_groundVisibleNowScratch.Contains(id))
            {
                _groundDespawnScratch.Add(id);
            }
        }
        // The existing set is cleared and refilled rather than replaced, so the peer keeps the
        // same collection object.
        peer.VisibleGroundItems.Clear();
        foreach (var id in _groundVisibleNowScratch)
        {
            peer.VisibleGroundItems.Add(id);
        }
        // Send only what changed.
        if (_groundSpawnScratch.Count > 0)
        {
            _transport.SendGroundItemSpawn(peer.PeerId, new GroundItemSpawnMessage
            {
                Items = _groundSpawnScratch.ToArray(),
            });
        }
        if (_groundDespawnScratch.Count > 0)
        {
            _transport.SendGroundItemDespawn(peer.PeerId, new GroundItemDespawnMessage
            {
                GroundItemIds = _groundDespawnScratch.ToArray(),
            });
        }
    }

    /// <summary>
    /// Sends one peer its ground items outside the regular update. It takes its own id snapshot,
    /// because _groundIdScratch may be stale here. The diff runs against VisibleGroundItems, so
    /// items the peer already knows are not sent again. When no ground items exist it returns
    /// before touching the peer's set.
    /// </summary>
    private void SendGroundItemSet(Peer peer)
    {
        if (_groundItems.Count == 0)
        {
            return;
        }
        if (!TryGetViewpoint(peer, out var viewpoint))
        {
            return;
        }
        _groundIdScratch.Clear();
        _groundItems.CopyIds(_groundIdScratch);
        UpdateGroundItemVisibilityFor(peer, viewpoint);
    }

    private static GroundItemSpawn Describe(in GroundItem item)
    {
        return new GroundItemSpawn
        {
            GroundItemId = item.Id,
            ItemId = item.ItemId,
            Quantity = item.Quantity,
            Position = item.Position,
        };
    }

    /// <summary>
    /// Clears any previous schedule, then possibly schedules one haul event between 100 and 240
    /// ticks ahead. A forced ambush wins outright. Otherwise the shoal's permille chance is rolled,
    /// and a weighted tier is picked from the tiers that can fire.
    /// </summary>
    private void ScheduleHaulEvent(Peer peer, FishingStation station)
    {
        peer.HaulEventAtTick = 0;
        peer.ScheduledHaulEvent = HaulEvent.None;
        peer.AmbushDefId = 0;
        // A rigged engagement takes the hauler now, event chance or not.
        var rigged = ForcedAmbushFor(peer);
        if (rigged != 0)
        {
            peer.ScheduledHaulEvent = HaulEvent.Ambush;
            peer.AmbushDefId = rigged;
            // A nonzero HaulEventAtTick is what marks an event as scheduled, and 0 means none.
            peer.HaulEventAtTick = _world.Tick + (uint)_fishingRng.NextInclusive(100, 240);
            return;
        }
        if (!TryResolve(station.ShoalId, out var interactable, out var definition) || definition is not FishingDef shoal)
        {
            return;
        }
        // The roll runs from 1 to 1000 and fires when it is at or below the chance. For example,
        // an EventChancePermille of 150 fires on rolls 1 to 150, which is 15%.
        if (shoal.EventChancePermille <= 0 || _fishingRng.NextInclusive(1, 1000) > shoal.EventChancePermille)
        {
            return;
        }
        CollectFirableEvents(shoal);
        var totalWeight = HaulEventTable.TotalWeight(_firableHaulEvents);
        if (totalWeight <= 0)
        {
            return;
        }
        // The roll is drawn from 1 to the total weight of the firable tiers only, so a tier left
        // out by CollectFirableEvents can never be picked.
        if (!HaulEventTable.TryPick(_firableHaulEvents, _fishingRng.NextInclusive(1, totalWeight), out var tier))
        {
            return;
        }
        peer.ScheduledHaulEvent = tier.Kind;
        // An entity def is kept only for an Ambush tier, so other kinds leave AmbushDefId at 0.
        peer.AmbushDefId = tier.Kind == HaulEvent.Ambush ? tier.EntityDefId : 0;
        peer.HaulEventAtTick = _world.Tick + (uint)_fishingRng.NextInclusive(100, 240);
    }

    /// Tiers with a positive weight, Ambush tiers only when they name a known enemy,
    /// in tier order.
    private void CollectFirableEvents(FishingDef shoal)
    {
        _firableHaulEvents.Clear();
        var table = shoal.Events;
        // A shoal with no table yields an empty list, so the total weight is 0 and no event is
        // scheduled.
        for (var i = 0; table != null && i < table.Count; i++)
        {
            var tier = table.At(i);
            if (tier.Weight <= 0)
            {
                continue;
            }
            if (tier.Kind == HaulEvent.Ambush && (tier.EntityDefId == 0 || !_defs.Entities.TryGet(tier.EntityDefId, out _)))
            {
                continue;
            }
            _firableHaulEvents.Add(tier);
        }
    }

    /// <summary>
    /// Sweeps at most once every 20 ticks, so an event fires up to 19 ticks after its scheduled
    /// tick. Due peers are collected first and sprung only after the walk over _peers has finished.
    /// </summary>
    private void StepHaulEvents()
    {
        if (_world.Tick - _haulEventsSweptAt < 20)
        {
            return;
        }
        _haulEventsSweptAt = _world.Tick;
        foreach (var kv in _peers)
        {
            var peer = kv.Value;
            if (peer.HaulEventAtTick != 0 && _world.Tick >= peer.HaulEventAtTick)
            {
                _haulEventsDue.Add(peer);
            }
        }
        if (_haulEventsDue.Count == 0)
        {
            return;
        }
        for (var i = 0; i < _haulEventsDue.Count; i++)
        {
            SpringHaulEvent(_haulEventsDue[i]);
        }
        _haulEventsDue.Clear();
    }

    private void SpringHaulEvent(Peer peer)
    {
        // The schedule is cleared before the checks, so an event that comes due after the catch is
        // no longer carried is used up and does nothing.
        var pending = peer.ScheduledHaulEvent;
        peer.HaulEventAtTick = 0;
        peer.ScheduledHaulEvent = HaulEvent.None;
        if (peer.Carrying == null || !_world.TryGetState(peer.CharacterId, out var state))
        {
            return;
        }
        // Any other kind, such as None, does nothing.
        switch (pending)
        {
            case HaulEvent.Ambush:
                SpringAmbush(peer, in state);
                break;
            case HaulEvent.Blessing:
                SpringBlessing(peer, in state);
                break;
        }
    }

    /// Places attackers of the scheduled kind around the hauler and provokes them onto it.
    private void SpringAmbush(Peer peer, in CharacterState state)
    {
        var defId = peer.AmbushDefId;
        // The def id is used up on every spring, even one that places nobody.
        peer.AmbushDefId = 0;
        if (!_defs.Entities.TryGet(defId, out var def))
        {
            return;
        }
        // Attackers from an earlier spring still standing: no second wave.
        if (AmbushSurvivors(peer) > 0)
        {
            return;
        }
        // Asks for two attackers. The id list is created on first use and reused after that, so
        // survivors from the last spring stay tracked.
        PlaceAmbushers(def, in state, peer.CharacterId, 2, peer.AmbushEntityIds ??= new List<int>());
    }

    /// Up to count fresh attackers of def, provoked onto characterId, spread over the
    /// eight sectors from a random start; a sector with no place for one is skipped.
    private void PlaceAmbushers(EntityDef def, in CharacterState state, int characterId, int count, List<int> into)
    {
        var start = _fishingRng.NextInclusive(0, 7);
        for (var n = 0; n < count; n++)
        {
            // Spreads the attackers evenly around the compass. The multiplication happens before
            // the integer division. With count 2 and start 5, n 0 gives sector 5 and n 1 gives (5
            // + 4) % 8 = 1, the opposite side.
            var sector = (start + n * 8 / count) % 8;
            if (TryPlaceAmbusher(in state, sector, out var where))
            {
                // Each attacker spawns facing the hauler and is at once provoked onto the hauler's
                // character.
                var spawned = _entities.Spawn(def, where, InputCommand.QuantizeAngle(Facing.Toward(where, state.Position)), -1, state.Position);
                into.Add(spawned.Id);
                _entities.Provoke(spawned.Id, characterId, state.Position);
            }
        }
    }

    /// A dry, open spot in the given sector, tried from the farthest distance inwards,
    /// whose ground is not too far above or below the hauler.
    private bool TryPlaceAmbusher(in CharacterState state, int sector, out Vector3 where)
    {
        // A sector is a 45° step, with X taken from the sine and Z from the cosine, so sector 0
        // points along +Z and sector 2 along +X. The three tries are at distances 6, 4 and 2.
        var angle = sector * (Math.PI / 4.0);
        var dx = (float)Math.Sin(angle);
        var dz = (float)Math.Cos(angle);
        var playerY = state.Position.Y;
        const float bodyRadius = 0.5f;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var d = 6f * (3 - attempt) / 3f;
            var x = state.Position.X + dx * d;
            var z = state.Position.Z + dz * d;
            // A spot is rejected when its ground is under water or when it is solid at half the
            // player's height above the hauler's feet.
            if (_content.Collision.IsGroundUnderWater(x, z, playerY)
                || _content.Collision.IsSolidAt(x, playerY + BodySize.Player.Height * 0.5f, z))
            {
                continue;
            }
            var ground = _content.Collision.SupportHeightAt(x, z, playerY);
            // The allowed height gap grows with distance: up to 6.5 at distance 6, 4.5 at distance
            // 4 and 2.5 at distance 2.
            if (Math.Abs(ground - playerY) > d * 1f + bodyRadius)
            {
                continue;
            }
            where = new Vector3(x, ground, z);
            return true;
        }
        where = default;
        return false;
    }

    /// One of an ambush's entities fell: once none of them stands, the hauler still
    /// carrying a catch earns the ambush bonus.
    private void NoteAmbushCasualty(int entityId)
    {
        foreach (var kv in _peers)
        {
            var peer = kv.Value;
            if (peer.AmbushEntityIds == null || !peer.AmbushEntityIds.Contains(entityId))
            {
                continue;
            }
            if (AmbushSurvivors(peer) > 0)
            {
                return; // One still standing: nothing yet.
            }
            // Clearing the list means later ambushes are no longer blocked by these attackers.
            peer.AmbushEntityIds.Clear();
            if (peer.Carrying == null)
            {
                return; // The catch is no longer carried.
            }
            peer.HaulBonusPermille = 200;
            peer.HaulBonusKind = HaulEvent.Ambush;
            SendCarried(peer);
            return;
        }
    }

    // How many of the peer's ambushers still exist.
    private int AmbushSurvivors(Peer peer)
    {
        if (peer.AmbushEntityIds == null)
        {
            return 0;
        }
        var count = 0;
        for (var i = 0; i < peer.AmbushEntityIds.Count; i++)
        {
            if (_entities.TryGet(peer.AmbushEntityIds[i], out _))
            {
                count++;
            }
        }
        return count;
    }

    // Marks a dry spot near the hauler; only the hauler is told about it.
    private void SpringBlessing(Peer peer, in CharacterState state)
    {
        var start = _fishingRng.NextInclusive(0, 7);
        for (var n = 0; n < 8; n++)
        {
            var angle = ((start + n) % 8) * (Math.PI / 4.0);
            var x = state.Position.X + (float)Math.Sin(angle) * 8f;
            var z = state.Position.Z + (float)Math.Cos(angle) * 8f;
            if (_content.Collision.IsGroundUnderWater(x, z, state.Position.Y))
            {
                continue;
            }
            peer.BlessingX = x;
            peer.BlessingZ = z;
            peer.BlessingUntilTick = _world.Tick + 400;
            SendBlessing(peer);
            return;
        }
    }

    /// Grants the blessing bonus when the hauler reaches the marked spot; the mark is
    /// cleared when it expires or the catch is no longer carried.
    private void StepBlessingTouch()
    {
        foreach (var kv in _peers)
        {
            var peer = kv.Value;
            if (peer.BlessingUntilTick == 0)
            {
                continue;
            }
            if (_world.Tick >= peer.BlessingUntilTick || peer.Carrying == null || !_world.TryGetState(peer.CharacterId, out var state))
            {
                ClearBlessing(peer);
                SendBlessing(peer);
                continue;
            }
            var dx = state.Position.X - peer.BlessingX;
            var dz = state.Position.Z - peer.BlessingZ;
            if (dx * dx + dz * dz > 4f)
            {
                continue;
            }
            peer.HaulBonusPermille = 100;
            peer.HaulBonusKind = HaulEvent.Blessing;
            ClearBlessing(peer);
            SendBlessing(peer);
            SendCarried(peer);
        }
    }

    /// <summary>
    /// A BlessingUntilTick of 0 is what marks "no blessing", and StepBlessingTouch skips any peer
    /// with that value.
    /// </summary>
    private void ClearBlessing(Peer peer)
    {
        peer.BlessingUntilTick = 0;
        peer.BlessingX = 0;
        peer.BlessingZ = 0;
    }

    /// <summary>
    /// Active is derived from BlessingUntilTick, so a call made after ClearBlessing tells the
    /// client that the mark is gone.
    /// </summary>
    private void SendBlessing(Peer peer)
    {
        _transport.SendBlessing(peer.PeerId, new BlessingMessage
        {
            Active = peer.BlessingUntilTick != 0,
            X = peer.BlessingX,
            Z = peer.BlessingZ,
        });
    }

    /// <summary>
    /// Resets every haul event field and despawns the peer's listed ambushers. A blessing message
    /// is sent only when a blessing was active, so clients are not sent needless updates.
    /// </summary>
    private void EndHaulEvent(Peer peer)
    {
        peer.HaulEventAtTick = 0;
        peer.ScheduledHaulEvent = HaulEvent.None;
        peer.AmbushDefId = 0;
        peer.HaulBonusPermille = 0;
        peer.HaulBonusKind = HaulEvent.None;
        if (peer.BlessingUntilTick != 0)
        {
            ClearBlessing(peer);
            SendBlessing(peer);
        }
        if (peer.AmbushEntityIds == null)
        {
            return;
        }
        for (var i = 0; i < peer.AmbushEntityIds.Count; i++)
        {
            _entities.Despawn(peer.AmbushEntityIds[i]);
        }
        peer.AmbushEntityIds.Clear();
    }

    /// <summary>
    /// While a peer is fighting, or an engaged entity is pursuing its character, its RegenFromTick
    /// is pushed ahead on every tick. Healing happens only on ticks that are a multiple of
    /// TickRate. For example, with a 100-tick delay and the last combat tick at 1000, the earliest
    /// heal comes on the first multiple of TickRate at or after 1100.
    /// </summary>
    private void StepHealthRegen()
    {
        var tick = _world.Tick;
        var graceAppliedFromTick = tick + CombatRules.HealthRegenDelayTicks;
        foreach (var kv in _peers)
        {
            if (!kv.Value.Fighting.IsEmpty)
            {
                kv.Value.RegenFromTick = graceAppliedFromTick;
            }
        }
        // An entity engaged on a character holds off that character's regen too.
        _entities.CopyIds(_regenScratch);
        for (var i = 0; i < _regenScratch.Count; i++)
        {
            if (_entities.TryGet(_regenScratch[i], out var entity) && entity.IsEngaged && entity.Engaged != 0
                && _peersByCharacter.TryGetValue(entity.Engaged, out var pursued))
            {
                pursued.RegenFromTick = graceAppliedFromTick;
            }
        }
        // The grace update above runs on every tick, before this once-per-second gate.
        if (tick % SimConstants.TickRate != 0)
        {
            return;
        }
        foreach (var kv in _peers)
        {
            var peer = kv.Value;
            if (tick < peer.RegenFromTick)
            {
                continue;
            }
            HealCharacter(peer.CharacterId, CombatRules.HealthRegenPerSecond);
        }
    }

    /// Impacts still falling.
    public int ImpactsPending => _impacts.Count;

    /// Schedules a strike that lands on the swing target's current spot after the fall
    /// time, and warns the peers who see the entity.
    private void DropAtPlace(Entity entity, EntitySpecial special, AttackProfile profile)
    {
        // The swing target must be an online character with a state. Its position at this moment
        // is recorded as the fallback landing spot.
        if (!_peersByCharacter.TryGetValue(entity.SwingTarget, out var peer)
            || !_world.TryGetState(peer.CharacterId, out var state))
        {
            return;
        }
        // Max keeps the fall at one tick or more, so an impact never lands on the tick it is
        // scheduled.
        var ticks = Math.Max(1, EntitySpecials.FallTicks(special));
        var radius = EntitySpecials.ImpactRadius(special);
        _impacts.Add(new Impact
        {
            EntityId = entity.Id,
            Special = special,
            Target = peer.CharacterId,
            Position = state.Position,
            Radius = radius,
            LandsOnTick = _world.Tick + (uint)ticks,
            Profile = profile,
        });
        var position = state.Position;
        var entityId = entity.Id;
        // FallTicks is clamped to the ushort range before the cast so that a long fall cannot wrap
        // to a small value. Only peers who see the entity are warned.
        SendToPeersSeeing(entityId, new EntityImpactMessage
        {
            EntityId = entity.Id,
            Special = (byte)special,
            Position = position,
            Radius = radius,
            FallTicks = (ushort)Math.Min(ticks, ushort.MaxValue),
        });
    }

    /// <summary>
    /// A due impact is removed before it lands, and i is stepped back so that the entry shifted
    /// into its slot is not skipped.
    /// </summary>
    private void StepImpacts()
    {
        for (var i = 0; i < _impacts.Count; i++)
        {
            var impact = _impacts[i];
            if (impact.LandsOnTick > _world.Tick)
            {
                continue;
            }
            _impacts.RemoveAt(i);
            i--;
            LandImpact(in impact);
        }
    }

    /// <summary>
    /// The impact follows its target: it lands at the target's current position while the target is
    /// online with a state, and otherwise at the recorded spot. Everyone under it is collected
    /// first, then each peer is rolled against its own defence and scaled by the special's
    /// multiplier.
    /// </summary>
    private void LandImpact(in Impact impact)
    {
        var spot = impact.Position;
        if (_peersByCharacter.TryGetValue(impact.Target, out var followed)
            && _world.TryGetState(followed.CharacterId, out var followedState))
        {
            spot = followedState.Position;
        }
        _underImpact.Clear();
        foreach (var peer in _peersByCharacter.Values)
        {
            if (IsUnder(in impact, spot, peer))
            {
                _underImpact.Add(peer);
            }
        }
        for (var i = 0; i < _underImpact.Count; i++)
        {
            var peer = _underImpact[i];
            var rolled = impact.Profile.Roll(ref _combatRng, this.DefenceOf(peer), out var blow);
            var scaled = rolled * EntitySpecials.DamageMultiplier(impact.Special);
            StrikeCharacter(peer, scaled, impact.Profile.DealsMagicDamage, impact.EntityId);
        }
        _underImpact.Clear();
    }

    /// Whether the peer stands within the impact's radius of the spot, and not too far
    /// above or below it.
    private bool IsUnder(in Impact impact, Vector3 spot, Peer peer)
    {
        if (!_world.TryGetState(peer.CharacterId, out var state))
        {
            return false;
        }
        var position = state.Position;
        if (MathF.Abs(position.Y - spot.Y) > EntitySpecials.RockfallHeightTolerance)
        {
            return false;
        }
        var dx = position.X - spot.X;
        var dz = position.Z - spot.Z;
        var reach = impact.Radius + BodySize.Player.Radius;
        return dx * dx + dz * dz <= reach * reach;
    }

    /// Whether a falling impact targets the character, or another entity is winding up
    /// a strike that lands at the character's place.
    private bool IsRockOn(int characterId, int exceptEntity)
    {
        for (var i = 0; i < _impacts.Count; i++)
        {
            if (_impacts[i].Target == characterId)
            {
                return true;
            }
        }
        _entities.CopyIds(_rockScratch);
        for (var i = 0; i < _rockScratch.Count; i++)
        {
            if (_rockScratch[i] != exceptEntity
                && _entities.TryGet(_rockScratch[i], out var other)
                && other.SwingTicks > 0
                && EntitySpecials.LandsAtAPlace(other.WindingUp)
                && other.SwingTarget == characterId)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Each interrupted swing is sent to the peers who see the entity as a swing with zero wind-up,
    /// zero reach and no target. The drained list is cleared afterwards for the next tick.
    /// </summary>
    private void BroadcastInterruptions()
    {
        _entities.DrainInterruptions(_cutScratch);
        for (var i = 0; i < _cutScratch.Count; i++)
        {
            var cut = _cutScratch[i];
            var entityId = cut.EntityId;
            SendToPeersSeeing(entityId, new EntitySwingMessage
            {
                EntityId = cut.EntityId,
                Special = (byte)cut.Special,
                WindUpTicks = 0,
                Reach = 0f,
                Target = 0,
            });
        }
        _cutScratch.Clear();
    }

    /// Sends the message to every peer that can see the entity.
    private void SendToPeersSeeing(int entityId, in EntityImpactMessage message)
    {
        foreach (var (peerId, peer) in _peers)
        {
            if (!peer.VisibleEntities.Contains(entityId))
            {
                continue;
            }
            _transport.SendEntityImpact(peerId, in message);
        }
    }
}
