/*
 * Runs the server side of fishing: hooking and fighting fish at placed stations, still-fishing at
 * spots that relocate, and packing up stations nobody is near. Each tick the step methods advance
 * every angler's phase (Ready, Bite, Take, Pull, Circle or Still) by comparing the world tick with
 * the phase start, and they call StopFishing whenever a station, spot, target or range check
 * fails. StopFishing is the single place that clears a session's peer fields and tells clients. A
 * shared fishing random stream feeds every catch, weight, placement and throw roll, so the order
 * of the calls that draw from it matters. The arcana eruption cast at the end aims a ground point
 * and clamps it to reach.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore;

public sealed partial class WorldHost
{
    /// <summary>
    /// Sets the hook at a station: a find may surface first; otherwise a catch
    /// is rolled and the fight begins.
    /// </summary>
    private void StrikeFish(Peer peer, bool quick)
    {
        // Any missing station, station body, shoal definition or character state ends the strike
        // silently, with no message and the session left as it was.
        if (!_stations.TryGetValue(peer.FishingAt.Id, out FishingStation station)
            || !_entities.TryGet(station.EntityId, out Entity _)
            || !TryResolve(station.ShoalId, out Interactable _, out InteractableDef def)
            || def is not FishingDef shoal
            || !_world.TryGetState(peer.CharacterId, out CharacterState state))
            return;

        // A find replaces the fish entirely: when one is landed the line goes back to waiting and
        // no catch or fight is rolled.
        if (TryLandFind(peer, shoal, in state))
            return;

        // A quick strike rolls the catch table with luck 1 and a slow one with luck 0.
        RollCatch(peer, shoal, quick ? 1 : 0);
        // The weight is rolled after the catch so it uses the chosen item's typical grams; an item
        // that is not a quarry gives a typical weight of 0.
        peer.CatchGrams = FishWeight.Roll(TypicalGramsOf(peer.CatchItemId), ref _fishingRng);
        // Only a catch that differs from the shoal's default item takes its temperament from the
        // catch table; the default item, or a shoal without a table, always fights steadily.
        FishTemperament temperament = shoal.Catches != null && peer.CatchItemId != shoal.ItemId
            ? shoal.Catches.TemperamentOf(peer.CatchItemId)
            : FishTemperament.Steady;
        // The fight starts from the hook point and the angler's current position, bounded by the
        // collision world, the cast-from point and the pond index recorded when fishing began.
        peer.Fight = FishFight.Hook(
            peer.HookX, peer.HookZ,
            state.Position.X, state.Position.Z,
            temperament, peer.HookDry, _world.Tick, _content.Collision,
            state.Position.Y, peer.FishingFrom.X, peer.FishingFrom.Z,
            ref _fishingRng, FishCovers(), peer.FishingPond);
        // The fight's luck is copied into the peer so the next fishing message reports it.
        peer.LuckScore = peer.Fight.Luck;
        peer.FishingPhase = FishingPhase.Pull;
        peer.PhaseStartTick = _world.Tick;
        peer.PhaseTicks = 0;
        // The phase message goes to the angler and the pose to everyone; SendFish then broadcasts
        // the fish's first state.
        SendFishing(peer, InteractionEnd.None);
        SendFish(peer);
    }

    /// <summary>
    /// Rolls the shoal's finds; a find goes to the bag, or to the ground at the
    /// angler's feet when it won't fit, and the line goes back to waiting.
    /// </summary>
    private bool TryLandFind(Peer peer, FishingDef shoal, in CharacterState state)
    {
        if (shoal.Finds == null)
            return false;

        // Finds are always rolled with luck 0, whatever kind of strike triggered them.
        int foundId = shoal.Finds.Roll(0, peer.Skills, ref _fishingRng, out int quantity);
        // An id of 0 means nothing was found, and an id with no item definition is treated the
        // same way.
        if (foundId == 0 || !_defs.Items.TryGet(foundId, out ItemDef found))
            return false;
        // A rolled quantity of 0 or below still yields one item.
        if (quantity < 1)
            quantity = 1;

        // Find xp is granted before the item is placed, so it is earned even when the item ends up
        // on the ground.
        GrantXp(peer.CharacterId, shoal.Skill, FishingRules.FindXp(shoal.Xp), XpSource.Gathering);
        // The ground is used both when the bag has no room and when the grant itself fails;
        // GrantItem is never called once HasRoomFor has said no.
        bool onGround = !peer.Inventory.HasRoomFor(found, quantity)
            || !GrantItem(peer.CharacterId, foundId, quantity, ItemSource.Gathering);
        if (onGround)
        {
            var stack = new ItemStack { ItemId = foundId, Quantity = quantity };
            // The dropped stack lies at the angler's position and carries their character id.
            _groundItems.Drop(in stack, state.Position, peer.CharacterId, 0, _world.Tick);
        }
        BeginBite(peer);
        // The find's id, quantity and whether it went to the ground travel with this message;
        // other phase messages send 0, 0, false.
        SendFishing(peer, InteractionEnd.None, foundId, quantity, onGround);
        return true;
    }

    private void StopFishing(Peer peer, InteractionEnd reason)
    {
        // Calling this when no session exists does nothing, so it can be used freely on every
        // failure path.
        if (peer.FishingAt.IsEmpty)
            return;

        // Captured before Fight is cleared below, because that reset would otherwise hide whether
        // a fish broadcast needs cancelling.
        bool wasFighting = peer.Fight != null;
        peer.FishingAt = InteractTarget.None;
        peer.FishingFrom = default;
        peer.FishingPond = -1;
        peer.FishingPhase = FishingPhase.None;
        peer.PhaseTicks = 0;
        peer.LuckScore = 0;
        peer.BiteSeed = 0u;
        peer.HookX = 0f;
        peer.HookZ = 0f;
        peer.HookDry = false;
        peer.CircleX = 0f;
        peer.CircleZ = 0f;
        peer.CatchItemId = 0;
        peer.CatchQuantity = 0;
        peer.Fight = null;
        peer.FishSentTick = 0u;
        // The message goes out after the reset, so the client receives phase None, zero luck and
        // the end reason together.
        SendFishing(peer, reason);

        // Only a fight ever broadcast fish state, so only then do watchers need a FishMode.None
        // message to clear the fish.
        if (wasFighting)
        {
            var fish = new FishMessage
            {
                Tick = _world.Tick,
                CharacterId = peer.CharacterId,
                Mode = FishMode.None,
            };
            _transport.BroadcastFish(in fish);
        }

        // A rod taken from the bag for this session is dropped from the hand and the change in
        // appearance is broadcast.
        if (peer.FishingRodItemId != 0)
        {
            peer.FishingRodItemId = 0;
            BroadcastAppearance(peer);
        }
    }

    private void StepFishingSessions()
    {
        foreach (KeyValuePair<int, Peer> pair in _peers)
        {
            Peer peer = pair.Value;
            if (peer.FishingAt.IsEmpty)
                continue;

            // Spots are checked before stations, so a target id found among the spots always runs
            // the still-fishing step.
            if (_fishingSpots.TryGetValue(peer.FishingAt.Id, out FishingSpot spot))
            {
                StepStillFishing(peer, spot);
                continue;
            }

            if (!_stations.TryGetValue(peer.FishingAt.Id, out FishingStation station)
                || !_entities.TryGet(station.EntityId, out Entity body))
            {
                StopFishing(peer, InteractionEnd.Unavailable);
                continue;
            }

            if (!TryResolve(station.ShoalId, out Interactable _, out InteractableDef def)
                || def is not FishingDef shoal)
            {
                StopFishing(peer, InteractionEnd.Unavailable);
                continue;
            }

            // A missing character state is reported as out of range, like an angler who has
            // strayed too far.
            if (!_world.TryGetState(peer.CharacterId, out CharacterState state) || !OnTheLeash(peer, in state))
            {
                StopFishing(peer, InteractionEnd.OutOfRange);
                continue;
            }

            StepFishingPhase(peer, shoal, station, body, in state);
        }
    }

    /// <summary>
    /// While fighting, the angler must stay within 30 m of the fish; otherwise
    /// within 22 m of where they cast from.
    /// </summary>
    private static bool OnTheLeash(Peer peer, in CharacterState state)
    {
        if (peer.Fight != null)
        {
            float dx = state.Position.X - peer.Fight.X;
            float dz = state.Position.Z - peer.Fight.Z;
            // Squared distances avoid a square root: 900 is 30², so an angler 20 m east and 25 m
            // north of the fish (400 + 625 = 1025) is out of range.
            return dx * dx + dz * dz <= 900f;
        }
        // Unlike the fight check, this one subtracts full vectors, so height difference counts
        // too; 484 is 22².
        return (state.Position - peer.FishingFrom).LengthSquared() <= 484f;
    }

    private void StepFishingPhase(Peer peer, FishingDef shoal, FishingStation station, Entity body, in CharacterState state)
    {
        // Unsigned subtraction keeps elapsed correct even if the tick counter wraps between the
        // phase start and now.
        uint elapsed = _world.Tick - peer.PhaseStartTick;
        switch (peer.FishingPhase)
        {
            case FishingPhase.Ready:
                // After a 10-tick wind-up the line is thrown; a message is sent only when
                // ThrowLine reports success, otherwise it is tried again next tick.
                if (elapsed >= 10u && ThrowLine(peer, body))
                    SendFishing(peer, InteractionEnd.None);
                break;
            case FishingPhase.Bite:
                // PhaseTicks holds the bite's wait length; once it passes, the fish takes the bait
                // and a 20-tick window opens for the strike.
                if (elapsed >= (uint)peer.PhaseTicks)
                {
                    peer.FishingPhase = FishingPhase.Take;
                    peer.PhaseStartTick = _world.Tick;
                    peer.PhaseTicks = 20;
                    SendFishing(peer, InteractionEnd.None);
                }
                break;
            case FishingPhase.Take:
                // Missing the 20-tick window does not end the session; the line simply goes back
                // to waiting for another bite.
                if (elapsed > 20u)
                {
                    BeginBite(peer);
                    SendFishing(peer, InteractionEnd.None);
                }
                break;
            case FishingPhase.Pull:
            case FishingPhase.Circle:
                // Phases not named here, such as None or Still, are left untouched by this station
                // step.
                StepFight(peer, shoal, station, body, in state);
                break;
        }
    }

    private void StepFight(Peer peer, FishingDef shoal, FishingStation station, Entity body, in CharacterState state)
    {
        FishFight fight = peer.Fight;
        if (fight == null)
            return;

        FishEvent evt = fight.Step(
            _world.Tick, state.Position.X, state.Position.Z, _content.Collision,
            state.Position.Y, peer.FishingFrom.X, peer.FishingFrom.Z, ref _fishingRng);
        // Luck is refreshed every step so the next phase message reflects the fight's current
        // value.
        peer.LuckScore = fight.Luck;

        switch (evt)
        {
            case FishEvent.Caught:
                // Landing the catch ends the session, and Fight becomes null, so the return skips
                // the periodic fish broadcast below.
                LandCatch(peer, shoal, station);
                return;
            case FishEvent.Landed:
                peer.FishingPhase = FishingPhase.Circle;
                peer.PhaseStartTick = _world.Tick;
                // The point where the fish came out of the water becomes the circle sent to the
                // client.
                peer.CircleX = fight.X;
                peer.CircleZ = fight.Z;
                SendFishing(peer, InteractionEnd.None);
                break;
            case FishEvent.FloppedBack:
                peer.FishingPhase = FishingPhase.Pull;
                peer.PhaseStartTick = _world.Tick;
                SendFishing(peer, InteractionEnd.None);
                break;
        }

        // Fish state is broadcast on every event and otherwise at least once every 2 ticks;
        // FishSentTick is updated inside SendFish.
        if (evt != FishEvent.None || _world.Tick - peer.FishSentTick >= 2u)
            SendFish(peer);
    }

    private void SendFish(Peer peer)
    {
        FishFight fight = peer.Fight;
        if (fight == null)
            return;

        peer.FishSentTick = _world.Tick;
        // ModeTicks fits a ushort, so any mode lasting more than 65535 ticks reports 65535.
        uint modeTicks = _world.Tick - fight.ModeStartTick;
        var fish = new FishMessage
        {
            Tick = _world.Tick,
            CharacterId = peer.CharacterId,
            Mode = fight.Mode,
            ModeTicks = modeTicks > ushort.MaxValue ? ushort.MaxValue : (ushort)modeTicks,
            X = fight.X,
            Z = fight.Z,
            Heading = InputCommand.QuantizeAngle(fight.Heading),
            TargetX = fight.TargetX,
            TargetZ = fight.TargetZ,
            Progress = (byte)(Math.Max(0f, Math.Min(1f, fight.Progress)) * 255f),
            RunsLeft = (byte)Math.Max(0, fight.RunsLeft),
            RunsTotal = (byte)fight.RunsTotal,
            ItemId = peer.CatchItemId,
            Tension = (byte)(Math.Max(0f, Math.Min(1f, fight.Tension)) * 255f),
            Turning = (byte)(Math.Max(0f, Math.Min(1f, fight.Turning)) * 255f),
            Grams = IsOutOfTheWater(fight.Mode) ? peer.CatchGrams : 0,
        };
        _transport.BroadcastFish(in fish);
    }

    private void RollCatch(Peer peer, FishingDef shoal, int luck)
    {
        // The shoal's default item and quantity, with a minimum quantity of 1, stand unless the
        // catch table rolls a nonzero item.
        peer.CatchItemId = shoal.ItemId;
        peer.CatchQuantity = shoal.ItemQuantity > 0 ? shoal.ItemQuantity : 1;
        if (shoal.Catches == null)
            return;

        // The table roll takes luck, skills, the rod in hand and the shoal's requirements; a
        // rolled item also brings its own rolled quantity, which replaces the default.
        int itemId = shoal.Catches.Roll(luck, peer.Skills, CatchRod.Of(RodInHand(peer)), shoal.Requires, ref _fishingRng, out int quantity);
        if (itemId != 0)
        {
            peer.CatchItemId = itemId;
            peer.CatchQuantity = quantity;
        }
    }

    public static bool IsOutOfTheWater(FishMode mode)
    {
        return mode == FishMode.Air || mode == FishMode.Flop;
    }

    private int TypicalGramsOf(int itemId)
    {
        // Only quarry items carry a typical weight; id 0, an unknown id or any other item kind
        // yields 0.
        if (itemId != 0 && _defs.Items.TryGet(itemId, out ItemDef item) && item is QuarryDef quarry)
            return quarry.TypicalGrams;
        return 0;
    }

    private int WorthOf(int itemId)
    {
        // Gives the quarry's xp value, used as its worth; non-quarry and unknown items are worth
        // 0.
        if (itemId != 0 && _defs.Items.TryGet(itemId, out ItemDef item) && item is QuarryDef quarry)
            return quarry.Xp;
        return 0;
    }

    /// <summary>
    /// Banks a landed fish into the station's storage and shares the xp; the
    /// session ends either way.
    /// </summary>
    private void LandCatch(Peer peer, FishingDef shoal, FishingStation station)
    {
        int itemId = peer.CatchItemId;
        // A stored quantity of 0 or below is banked as 1.
        int quantity = peer.CatchQuantity > 0 ? peer.CatchQuantity : 1;
        // The live fight's luck is preferred; the peer's copy is only the fallback when no fight
        // exists.
        int luck = peer.Fight != null ? peer.Fight.Luck : peer.LuckScore;
        bool hasCatch = itemId != 0;

        // Both checks run before any xp is granted, so an unknown item or a full station ends the
        // session with no reward.
        if (hasCatch && !_defs.Items.TryGet(itemId, out ItemDef _))
        {
            StopFishing(peer, InteractionEnd.Unavailable);
            return;
        }
        if (hasCatch && !station.Storage.HasRoomFor(itemId, quantity))
        {
            StopFishing(peer, InteractionEnd.StorageFull);
            return;
        }

        // Opens the window during which this catch's xp can be shared before GrantSharedXp is
        // called.
        peer.FishingShareUntilTick = _world.Tick + (uint)ShareRules.ShareWindowTicks;
        // Catch xp combines the shoal's base xp with the worth of the item caught and of the
        // shoal's default item, then is scaled by luck.
        int xp = FishingRules.XpForFish(shoal.Xp, WorthOf(itemId), WorthOf(shoal.ItemId));
        GrantSharedXp(peer, shoal.Skill, FishingRules.CatchXp(xp, luck), XpSource.Gathering);

        // Xp is granted even for item id 0, but only a deposit that succeeds updates the storage
        // watchers and is recorded with its rolled weight.
        if (hasCatch && station.Storage.TryDeposit(itemId, quantity))
        {
            SendStorageToWatchers(station);
            RecordCatch(peer, itemId, quantity, peer.CatchGrams);
        }
        // Every path through a landed catch ends the session, with Stopped as the reason.
        StopFishing(peer, InteractionEnd.Stopped);
    }

    private void SendFishing(Peer peer, InteractionEnd reason)
    {
        SendFishing(peer, reason, 0, 0, false);
    }

    private void SendFishing(Peer peer, InteractionEnd reason, int foundItemId, int foundQuantity, bool foundOnGround)
    {
        var message = new FishingMessage
        {
            Station = peer.FishingAt,
            Reason = reason,
            Phase = peer.FishingPhase,
            Luck = (byte)peer.LuckScore,
            Seed = peer.BiteSeed,
            CircleX = peer.CircleX,
            CircleZ = peer.CircleZ,
            CatchItemId = peer.CatchItemId,
            FoundItemId = foundItemId,
            FoundQuantity = (byte)(foundQuantity < 0 ? 0 : foundQuantity > 255 ? 255 : foundQuantity),
            FoundOnGround = foundOnGround,
        };
        _transport.SendFishing(peer.PeerId, in message);
        // Every phase message to the angler is paired with a pose broadcast, so other players see
        // the same phase and hook point.
        BroadcastFishingPose(peer);
    }

    private void BroadcastFishingPose(Peer peer)
    {
        FishingPoseMessage pose = PoseOf(peer);
        _transport.BroadcastFishingPose(in pose);
    }

    private static FishingPoseMessage PoseOf(Peer peer)
    {
        return new FishingPoseMessage
        {
            CharacterId = peer.CharacterId,
            Phase = peer.FishingPhase,
            HookX = peer.HookX,
            HookZ = peer.HookZ,
        };
    }

    /// <summary>Tells a joiner about everyone else who is currently fishing.</summary>
    private void SendFishingPoseSet(Peer joiner)
    {
        foreach (KeyValuePair<int, Peer> pair in _peers)
        {
            Peer other = pair.Value;
            // The joiner is skipped, as is anyone whose phase is None, which StopFishing sets when
            // a session ends.
            if (other.CharacterId == joiner.CharacterId || other.FishingPhase == FishingPhase.None)
                continue;
            FishingPoseMessage pose = PoseOf(other);
            _transport.SendFishingPose(joiner.PeerId, in pose);
        }
    }

    /// <summary>
    /// Every 20 ticks, packs up stations whose body is gone or that nobody from
    /// the owner's party has been near for 3600 ticks.
    /// </summary>
    private void StepStations()
    {
        if (_stations.Count == 0)
            return;
        // The sweep runs at most once every 20 ticks; the first time it runs depends on the
        // starting value of _stationsSweptAt.
        if (_world.Tick - _stationsSweptAt < 20u)
            return;
        _stationsSweptAt = _world.Tick;

        // Ids are gathered first and packed up after the loop, because PackUp removes entries from
        // _stations, which cannot change while it is being enumerated.
        List<int> packUp = null;
        foreach (KeyValuePair<int, FishingStation> pair in _stations)
        {
            FishingStation station = pair.Value;
            if (!_entities.TryGet(station.EntityId, out Entity body))
                (packUp ??= new List<int>()).Add(pair.Key);
            else if (AnybodyNear(station, body))
                station.PacksUpAtTick = _world.Tick + 3600u;
            else if (_world.Tick >= station.PacksUpAtTick)
                (packUp ??= new List<int>()).Add(pair.Key);
        }

        if (packUp == null)
            return;
        for (int i = 0; i < packUp.Count; i++)
            PackUp(packUp[i]);
    }

    private bool AnybodyNear(FishingStation station, Entity body)
    {
        foreach (KeyValuePair<int, Peer> pair in _peers)
        {
            Peer peer = pair.Value;
            // Only characters whose party check with the station's owner succeeds keep it alive;
            // other players standing beside it do not count.
            if (!_parties.AreTogether(station.OwnerCharacterId, peer.CharacterId))
                continue;
            if (!peer.FishingAt.IsEmpty && peer.FishingAt.Id == station.EntityId)
                return true;
            // Within 25 m of the station body counts as near even when not fishing at it.
            if (_world.TryGetState(peer.CharacterId, out CharacterState state) && WithinStationRange(in state.Position, body, 25f))
                return true;
        }
        return false;
    }

    private void PackUp(int entityId)
    {
        if (!_stations.TryGetValue(entityId, out FishingStation station))
            return;

        foreach (KeyValuePair<int, Peer> pair in _peers)
        {
            Peer peer = pair.Value;
            // Anyone fishing at the station, or viewing its storage, is told it is unavailable
            // before the station disappears.
            if (!peer.FishingAt.IsEmpty && peer.FishingAt.Id == entityId)
                StopFishing(peer, InteractionEnd.Unavailable);
            if (!peer.CheckingStation.IsEmpty && peer.CheckingStation.Id == entityId)
                CloseStorage(peer, InteractionEnd.Unavailable);
        }
        _stations.Remove(entityId);
        _entities.Despawn(station.EntityId);
        // Called last, after the station is removed and its body despawned.
        SendCarriedToHaulersOf(entityId);
    }

    public bool TryGetFishingSpot(int placementId, out int entityId)
    {
        // Linear scan over all spots; the first spot made from the placement wins, and 0 with
        // false means none.
        foreach (KeyValuePair<int, FishingSpot> pair in _fishingSpots)
        {
            if (pair.Value.PlacementId == placementId)
            {
                entityId = pair.Key;
                return true;
            }
        }
        entityId = 0;
        return false;
    }

    private void StepFishingSpots()
    {
        // Spots are placed once, on the first step, rather than when the host is built.
        if (!_fishingSpotsPlaced)
        {
            _fishingSpotsPlaced = true;
            PlaceFishingSpots();
        }
        if (_fishingSpots.Count == 0)
            return;

        // Moves are collected first because MoveFishingSpot removes and adds entries in
        // _fishingSpots, which cannot happen during the enumeration.
        List<FishingSpot> moving = null;
        foreach (KeyValuePair<int, FishingSpot> pair in _fishingSpots)
        {
            if (_world.Tick >= pair.Value.MovesAtTick)
                (moving ??= new List<FishingSpot>()).Add(pair.Value);
        }
        for (int i = 0; moving != null && i < moving.Count; i++)
            MoveFishingSpot(moving[i]);
    }

    private void PlaceFishingSpots()
    {
        for (int i = 0; i < _content.Interactables.Count; i++)
        {
            // Placement ids are the content index plus one, so the first interactable is placement
            // 1.
            int placementId = i + 1;
            // Only gather placements marked as moving get a spot here.
            if (TryResolve(placementId, out Interactable placement, out InteractableDef def)
                && def is GatherDef gather && gather.Moves)
                PutOutSpot(placementId, in placement, gather, false, 0f, 0f);
        }
    }

    private bool PutOutSpot(int placementId, in Interactable placement, GatherDef gather, bool avoid, float avoidX, float avoidZ)
    {
        // Fails without side effects when the spot's entity definition is missing or no valid
        // water point is found.
        if (!_defs.Entities.TryGet(gather.SpotDefId, out EntityDef spotDef))
            return false;

        CollisionWorld collision = _content.Collision;
        int pond = collision.FindWaterBody(placement.Position.X, placement.Position.Z);
        if (!FishingSpotRules.TryPlace(collision, placement.Position, placement.Radius, pond, avoid, avoidX, avoidZ, ref _fishingRng, out float x, out float z))
            return false;

        // When the placement centre lies in no water body, the body under the chosen point is used
        // instead.
        int water = pond >= 0 ? pond : collision.FindWaterBody(x, z);
        // The spot sits on the water surface when one is found at that point, otherwise at the
        // placement's height.
        float y = collision.TryGetSurfaceOf(water, x, z, out float surface) ? surface : placement.Position.Y;
        Entity spot = _entities.Spawn(spotDef, new Vector3(x, y, z), 0, -1, null);
        _fishingSpots.Add(spot.Id, new FishingSpot
        {
            EntityId = spot.Id,
            PlacementId = placementId,
            MovesAtTick = _world.Tick + (uint)FishingSpotRules.StayTicks(gather.SpotStayTicks, ref _fishingRng),
        });
        return true;
    }

    private void MoveFishingSpot(FishingSpot spot)
    {
        // If the body is already gone the old position defaults to the origin, which is then what
        // the new placement avoids.
        float oldX = 0f;
        float oldZ = 0f;
        if (_entities.TryGet(spot.EntityId, out Entity body))
        {
            oldX = body.State.Position.X;
            oldZ = body.State.Position.Z;
        }

        foreach (KeyValuePair<int, Peer> pair in _peers)
        {
            Peer peer = pair.Value;
            // Anglers at the old spot are stopped with SpotMoved before it despawns.
            if (!peer.FishingAt.IsEmpty && peer.FishingAt.Id == spot.EntityId)
                StopFishing(peer, InteractionEnd.SpotMoved);
        }
        _fishingSpots.Remove(spot.EntityId);
        _entities.Despawn(spot.EntityId);

        // The replacement is a new entity with a new id, placed away from the old position; if
        // placement fails the spot simply stays gone.
        if (TryResolve(spot.PlacementId, out Interactable placement, out InteractableDef def)
            && def is GatherDef gather && gather.Moves)
            PutOutSpot(spot.PlacementId, in placement, gather, true, oldX, oldZ);
    }

    private bool IsFishingSpot(int entityId)
    {
        return _fishingSpots.ContainsKey(entityId);
    }

    private void OnFishAtSpot(Peer peer, in InteractTarget target)
    {
        if (!_fishingSpots.TryGetValue(target.Id, out FishingSpot spot)
            || !_entities.TryGet(spot.EntityId, out Entity body)
            || !TryResolve(spot.PlacementId, out Interactable _, out InteractableDef def)
            || def is not GatherDef gather
            || !gather.Moves)
        {
            Stop(peer, InteractionEnd.Unavailable);
            return;
        }

        // Starting needs the angler within 4 m of the spot; staying allows 5 m, so small drift
        // does not end a session straight away.
        if (!_world.TryGetState(peer.CharacterId, out CharacterState state) || !WithinStationRange(in state.Position, body, 4f))
        {
            Stop(peer, InteractionEnd.OutOfRange);
            return;
        }
        if (!def.Requires.IsMet(peer.Skills))
        {
            Stop(peer, InteractionEnd.NeedsLevel);
            return;
        }
        if (!def.RequiresQuest.IsMet(peer.Quests, _defs.Quests))
        {
            Stop(peer, InteractionEnd.NeedsQuest);
            return;
        }
        // Fishing the same spot again is ignored silently, but only after the range and
        // requirement checks have passed.
        if (!peer.FishingAt.IsEmpty && peer.FishingAt.Id == target.Id)
            return;
        if (peer.Carrying != null)
        {
            Stop(peer, InteractionEnd.HandsFull);
            return;
        }
        if (!TryFindTool(peer, gather.RequiredTool, out int rodFromBag))
        {
            Stop(peer, InteractionEnd.NeedsTool);
            return;
        }
        if (!HasRoomForAStillCatch(peer, gather))
        {
            Stop(peer, InteractionEnd.InventoryFull);
            return;
        }
        // A session elsewhere is ended only after every check has passed, so a refused attempt
        // leaves it running.
        if (!peer.FishingAt.IsEmpty)
            StopFishing(peer, InteractionEnd.Stopped);

        // The pond is taken from the spot's position, not from the angler's.
        int pond = _content.Collision.FindWaterBody(body.State.Position.X, body.State.Position.Z);
        BeginFishing(peer, in target, state.Position, pond, rodFromBag);
    }

    /// <summary>
    /// True when the tool is not needed, is worn, or sits in the bag; in the
    /// last case <paramref name="fromBag"/> is the best one found there.
    /// </summary>
    private bool TryFindTool(Peer peer, ToolKind kind, out int fromBag)
    {
        // fromBag stays 0 when no tool is needed or one is worn; only a bag tool sets it.
        fromBag = 0;
        if (kind == ToolKind.None)
            return true;
        if (WornTool(peer, kind) != null)
            return true;
        fromBag = BestToolInBag(peer, kind);
        return fromBag != 0;
    }

    private GearDef WornRod(Peer peer)
    {
        return WornTool(peer, ToolKind.FishingRod);
    }

    private GearDef WornTool(Peer peer, ToolKind kind)
    {
        // Only the weapon slot is looked at, so a tool worn in any other slot is not found.
        int itemId = peer.Equipment.ItemIdAt(EquipSlot.Weapon);
        if (itemId != 0 && _defs.Items.TryGet(itemId, out ItemDef item) && item is GearDef gear && gear.Tool == kind)
            return gear;
        return null;
    }

    /// <summary>
    /// The equippable tool of this kind in the bag with the best finer-fish
    /// bonus, the higher level requirement breaking ties.
    /// </summary>
    private int BestToolInBag(Peer peer, ToolKind kind)
    {
        GearDef best = null;
        for (int slot = 0; slot < Inventory.SlotCount; slot++)
        {
            ItemStack stack = peer.Inventory.At(slot);
            if (stack.IsEmpty || !_defs.Items.TryGet(stack.ItemId, out ItemDef item))
                continue;
            if (item is not GearDef gear || gear.Tool != kind || !Equipment.CanEquip(gear, peer.Skills))
                continue;
            // A candidate is skipped when its bonus is lower, or equal with a level requirement no
            // higher; for example, rods with bonuses 5 and 5 at levels 10 and 20 pick the level-20
            // one, and an exact tie keeps the earlier slot.
            if (best != null
                && (gear.FinerFishPercent < best.FinerFishPercent
                    || (gear.FinerFishPercent == best.FinerFishPercent && gear.Requires.Level <= best.Requires.Level)))
                continue;
            best = gear;
        }
        return best == null ? 0 : best.Id;
    }

    private GearDef RodInHand(Peer peer)
    {
        // A rod taken from the bag for this session is preferred over whatever the weapon slot
        // holds.
        if (peer.FishingRodItemId != 0
            && _defs.Items.TryGet(peer.FishingRodItemId, out ItemDef item)
            && item is GearDef rod && rod.IsFishingRod)
            return rod;
        return WornRod(peer);
    }

    private bool HasRoomForAStillCatch(Peer peer, GatherDef gather)
    {
        // No item to catch, or an item with no definition, counts as room; LandStillCatch stops
        // the session itself when the definition is missing.
        return gather.ItemId == 0
            || !_defs.Items.TryGet(gather.ItemId, out ItemDef item)
            || peer.Inventory.HasRoomFor(item, gather.ItemQuantity);
    }

    private void StepStillFishing(Peer peer, FishingSpot spot)
    {
        if (!_entities.TryGet(spot.EntityId, out Entity body)
            || !TryResolve(spot.PlacementId, out Interactable _, out InteractableDef def)
            || def is not GatherDef gather
            || !gather.Moves)
        {
            StopFishing(peer, InteractionEnd.Unavailable);
            return;
        }

        if (!_world.TryGetState(peer.CharacterId, out CharacterState state) || !WithinStationRange(in state.Position, body, 5f))
        {
            StopFishing(peer, InteractionEnd.OutOfRange);
            return;
        }

        // Unlike the station phases, Still never resets PhaseStartTick between catches, so elapsed
        // keeps growing through the whole session.
        uint elapsed = _world.Tick - peer.PhaseStartTick;
        switch (peer.FishingPhase)
        {
            case FishingPhase.Ready:
                if (elapsed >= 10u)
                {
                    ThrowOntoSpot(peer, body, gather);
                    SendFishing(peer, InteractionEnd.None);
                }
                break;
            case FishingPhase.Still:
                // After a 10-tick grace period, any movement input from the angler ends
                // still-fishing.
                if (elapsed >= 10u
                    && _world.TryGetLastInput(peer.CharacterId, out InputCommand input)
                    && Abilities.AsksToMove(in input))
                {
                    StopFishing(peer, InteractionEnd.Stopped);
                    return;
                }
                // PhaseTicks is a running total, so successive catches come at cumulative
                // deadlines.
                if (elapsed >= (uint)peer.PhaseTicks)
                    LandStillCatch(peer, gather);
                break;
        }
    }

    /// <summary>Drops the hook within 0.4 m of the spot and starts waiting for a catch.</summary>
    private void ThrowOntoSpot(Peer peer, Entity body, GatherDef gather)
    {
        // The top 24 bits of the random value scaled by 1/2^24 give a fraction in [0, 1), here
        // turned into a full-circle angle.
        float angle = (_fishingRng.Next() >> 8) * (1f / 16777216f) * (2f * MathF.PI);
        // Distance is uniform in length, not in area, so throws cluster towards the spot's centre.
        float distance = (_fishingRng.Next() >> 8) * (1f / 16777216f) * 0.4f;
        peer.HookX = body.State.Position.X + (float)Math.Sin(angle) * distance;
        peer.HookZ = body.State.Position.Z + (float)Math.Cos(angle) * distance;
        peer.HookDry = false;
        peer.FishingPhase = FishingPhase.Still;
        peer.PhaseStartTick = _world.Tick;
        // The first catch deadline is rolled from the gather's interval; later catches add to it.
        peer.PhaseTicks = FishingSpotRules.CatchTicks(gather.IntervalTicks, ref _fishingRng);
        // BiteSeed is 0 until the first catch, which sets it to a nonzero value.
        peer.BiteSeed = 0u;
        peer.CatchItemId = 0;
        peer.CatchQuantity = 0;
    }

    private void LandStillCatch(Peer peer, GatherDef gather)
    {
        ItemDef item = null;
        if (gather.ItemId != 0 && !_defs.Items.TryGet(gather.ItemId, out item))
        {
            StopFishing(peer, InteractionEnd.Unavailable);
            return;
        }
        // The tool and bag room are rechecked at every catch, because either can change during the
        // session.
        if (!TryFindTool(peer, gather.RequiredTool, out int _))
        {
            StopFishing(peer, InteractionEnd.NeedsTool);
            // Both the fishing session and the general interaction are ended with the same reason.
            Stop(peer, InteractionEnd.NeedsTool);
            return;
        }
        if (item != null && !peer.Inventory.HasRoomFor(item, gather.ItemQuantity))
        {
            StopFishing(peer, InteractionEnd.InventoryFull);
            Stop(peer, InteractionEnd.InventoryFull);
            return;
        }

        // Example: with a deadline of 50 and a new roll of 60, the next catch comes when elapsed
        // reaches 110.
        peer.PhaseTicks += FishingSpotRules.CatchTicks(gather.IntervalTicks, ref _fishingRng);
        // Setting the lowest bit keeps every catch seed nonzero, unlike the 0 set on the throw.
        peer.BiteSeed = _fishingRng.Next() | 1u;
        peer.CatchItemId = gather.ItemId;
        peer.CatchQuantity = gather.ItemId != 0 ? gather.ItemQuantity : 0;
        GrantXp(peer.CharacterId, gather.Skill, gather.Xp, XpSource.Gathering);
        // A catch is recorded only when the item was granted and the catalogue counts this gather
        // as a catch; its weight is rolled here, drawing from the fishing random stream.
        if (gather.ItemId != 0
            && GrantItem(peer.CharacterId, gather.ItemId, gather.ItemQuantity, ItemSource.Gathering)
            && CollectionCatalogue.IsCatch(gather))
            RecordCatch(peer, gather.ItemId, gather.ItemQuantity, FishWeight.Roll(TypicalGramsOf(gather.ItemId), ref _fishingRng));
        SendFishing(peer, InteractionEnd.None);
    }

    /// <summary>
    /// Names the moving still-fishing placements that can't find water beside
    /// a bank inside their circle, or null when all of them can.
    /// </summary>
    private string ReportUnplaceableFishingSpots()
    {
        List<string> unplaceable = null;
        // A private fixed-seed generator is used so the check gives the same answer each run and
        // draws nothing from the live fishing stream.
        var rng = new Xorshift32(388821u);
        for (int i = 0; i < _content.Interactables.Count; i++)
        {
            if (!TryResolve(i + 1, out Interactable placement, out InteractableDef def))
                continue;
            if (def is not GatherDef gather || !gather.Moves)
                continue;

            int pond = _content.Collision.FindWaterBody(placement.Position.X, placement.Position.Z);
            // Each moving placement is tested with the same placement rule the spots use, with
            // nothing to avoid.
            if (!FishingSpotRules.TryPlace(_content.Collision, placement.Position, placement.Radius, pond, false, 0f, 0f, ref rng, out float _, out float _))
                (unplaceable ??= new List<string>()).Add("'" + def.Key + "'");
        }

        if (unplaceable == null)
            return null;
        return string.Format("{0} still-fishing place(s) have no water beside a bank inside their circle: ", unplaceable.Count)
            + string.Join(", ", unplaceable)
            + ". Their spot will not appear — move the placement to the water's edge or widen its radius, and Bake Collision.";
    }

    /// <summary>
    /// Starts casting the eruption at a ground point, pulled in to 12 m of the
    /// caster when aimed further away.
    /// </summary>
    private bool BeginArcanaEruption(Peer peer, float groundX, float groundZ)
    {
        // A cast already in progress refuses a new one.
        if (peer.CastTicksLeft > 0)
            return false;
        if (!_world.TryGetState(peer.CharacterId, out CharacterState state))
            return false;

        float dx = groundX - state.Position.X;
        float dz = groundZ - state.Position.Z;
        float distance = MathF.Sqrt(dx * dx + dz * dz);
        float reach = Abilities.ArcanaEruptionMaxRange;
        // A point beyond reach is pulled back along the same line; for example, with a reach of 12
        // m and an aim 20 m away, the scale is 0.6 and the point lands 12 m out.
        if (distance > reach && distance > 0f)
        {
            float scale = reach / distance;
            groundX = state.Position.X + dx * scale;
            groundZ = state.Position.Z + dz * scale;
        }

        peer.Casting = AbilityId.ArcanaEruption;
        peer.CastTicksLeft = Abilities.CastTicks(AbilityId.ArcanaEruption);
        // The ground height comes from collision support under the point, searched from the
        // caster's own height.
        peer.CastGround = new Vector3(groundX, _world.Collision.SupportHeightAt(groundX, groundZ, state.Position.Y), groundZ);

        var cast = new PlayerCastMessage
        {
            CharacterId = peer.CharacterId,
            Ability = (int)AbilityId.ArcanaEruption,
            CastTicks = (ushort)peer.CastTicksLeft,
            Reach = 0f,
        };
        _transport.BroadcastPlayerCast(in cast);
        return true;
    }
}
