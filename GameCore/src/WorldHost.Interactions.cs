/*
 * Validates and carries out what a connected player asks to do: use world placements, entities and
 * ground items, handle their bag and equipment, announce level-ups, run the outfitter and send
 * party invites. Each request handler first looks the peer up and spends that peer's rate credit,
 * then checks the target, the range, the skill and quest requirements before it changes any state.
 * Continuous interactions are kept on the Peer as InteractingWith and the gather counters, which
 * StepInteractions advances once per step until Stop clears them. Ore fields are filled with veins
 * dealt onto a subset of their spots in _dealtVeins, and TryResolve replaces a field's definition
 * with the vein dealt there. Every ending of an interaction goes through Stop, which tells the
 * client why and clears the held tool and the gather pose.
 */
using System;
using System.Collections.Generic;

namespace GameCore
{
    public sealed partial class WorldHost
    {
        void OnInteract(int peerId, in InteractTarget target, InteractionOption option)
        {
            Peer peer;
            if (!_peers.TryGetValue(peerId, out peer)) return;
            // Credit is spent before anything else is checked, so a request that is later refused
            // still counts against the peer's rate.
            if (!TrySpendCredit(ref peer.InteractPaidThrough, InteractCostTicks, InteractBurst)) return;

            // An empty target is the client cancelling: any conversation-style interaction, fight
            // and fishing session is ended at once.
            if (target.IsEmpty)
            {
                Stop(peer, InteractionEnd.Stopped);
                StopFighting(peer, CombatEnd.Stopped);
                StopFishing(peer, InteractionEnd.Stopped);
                return;
            }

            if (target.Kind == TargetKind.Entity)
            {
                switch (option)
                {
                    case InteractionOption.Talk:
                        OnTalk(peer, in target, option);
                        return;
                    case InteractionOption.Attack:
                        OnAttack(peer, in target, option);
                        return;
                    case InteractionOption.Fish:
                        // Fishing at an entity splits on whether its id is a fishing spot; any
                        // other entity id is handled as a placed station.
                        if (IsFishingSpot(target.Id))
                            OnFishAtSpot(peer, in target);
                        else
                            OnFishAtStation(peer, in target);
                        return;
                    case InteractionOption.Check:
                        OnCheckStation(peer, in target);
                        return;
                    case InteractionOption.PackUp:
                        OnPackUpStation(peer, in target);
                        return;
                    case InteractionOption.Haul:
                        OnHaulStation(peer, in target);
                        return;
                    case InteractionOption.Open:
                        OnOpenCampChest(peer, in target);
                        return;
                    default:
                        Stop(peer, InteractionEnd.Unavailable);
                        return;
                }
            }

            if (target.Kind == TargetKind.GroundItem)
            {
                OnPickUp(peer, in target, option);
                return;
            }

            if (target.Kind != TargetKind.Placement)
            {
                Stop(peer, InteractionEnd.Unavailable);
                return;
            }

            // From here on the target is a world placement, and its id is the key for _dealtVeins,
            // the mined-out counts and InteractingWith.
            int interactableId = target.Id;
            Interactable interactable;
            InteractableDef interactableDef;
            // TryResolve fails for an ore field with no vein dealt under it, so an empty spot
            // reads as Unavailable rather than as a requirement failure.
            if (!TryResolve(interactableId, out interactable, out interactableDef) ||
                !interactableDef.Offers(option) ||
                !InteractionRules.Accepts(interactableDef.Behaviour, option))
            {
                Stop(peer, InteractionEnd.Unavailable);
                return;
            }

            CharacterState state;
            // Range is tested on squared distances so that no square root is taken; with a Radius
            // of 2 a squared distance up to 4 passes and 4.1 is out of range.
            if (!_world.TryGetState(peer.CharacterId, out state) ||
                interactable.DistanceSquaredTo(state.Position) > interactable.Radius * interactable.Radius)
            {
                Stop(peer, InteractionEnd.OutOfRange);
                return;
            }

            SkillRequirement requirement = interactableDef.Requires;
            if (!requirement.IsMet(peer.Skills))
            {
                Stop(peer, InteractionEnd.NeedsLevel);
                return;
            }

            // Doors skip the quest requirement.
            if (interactableDef.Behaviour != InteractableBehaviour.Door)
            {
                QuestRequirement questRequirement = interactableDef.RequiresQuest;
                if (!questRequirement.IsMet(peer.Quests, _defs.Quests))
                {
                    Stop(peer, InteractionEnd.NeedsQuest);
                    return;
                }
            }

            // "A vein worked out for you has nothing left" is instanced, per character: one player's
            // dry vein is not the next player's.
            if (IsMinedOutFor(peer, interactableId))
            {
                Stop(peer, InteractionEnd.MinedOut);
                return;
            }

            // Non-continuous behaviours run once and return without setting InteractingWith, so
            // StepInteractions never sees them.
            if (!InteractionRules.IsContinuous(interactableDef.Behaviour))
            {
                switch (interactableDef.Behaviour)
                {
                    case InteractableBehaviour.Fish:
                        SetUpStation(peer, interactableId, interactableDef);
                        return;
                    case InteractableBehaviour.Collect:
                        OnDeliver(peer, in interactable, interactableDef);
                        return;
                    case InteractableBehaviour.Quest:
                        OnUseQuestObject(peer, in interactable, interactableDef);
                        return;
                    case InteractableBehaviour.Door:
                        OnEnterDoor(peer, in interactable, interactableDef);
                        return;
                    case InteractableBehaviour.Craft:
                        OpenCrafting(peer, interactableId, interactableDef);
                        return;
                    default:
                        Stop(peer, InteractionEnd.Stopped);
                        return;
                }
            }

            // Only gather definitions need a tool; other continuous behaviours start with tool 0
            // and draw nothing.
            GatherDef gather = interactableDef as GatherDef;
            int tool = 0;
            if (gather != null && !TryFindTool(peer, gather.RequiredTool, out tool))
            {
                Stop(peer, InteractionEnd.NeedsTool);
                return;
            }

            // GatherSinceTick starts the grace period in StepGather during which movement input
            // and facing are not yet checked.
            peer.InteractingWith = interactableId;
            peer.InteractingOption = option;
            peer.GatherTicks = 0;
            peer.GatherSinceTick = _world.Tick;
            // Reason None with the placement as target tells the client that the interaction has
            // started, the counterpart of the message Stop sends.
            _transport.SendInteraction(peer.PeerId, new InteractionMessage
            {
                Target = InteractTarget.Placement(interactableId),
                Option = option,
                Reason = InteractionEnd.None,
            });
            if (gather != null)
            {
                DrawGatherTool(peer, tool);
                PoseGatherer(peer, gather.Skill);
            }
        }

        /// <summary>The tool item a character is gathering with, or 0.</summary>
        public int GatherToolOf(int characterId)
        {
            // Peers are scanned one by one and the first peer with this character id answers; a
            // character with no peer yields 0, the same as holding no tool.
            foreach (var pair in _peers)
                if (pair.Value.CharacterId == characterId)
                    return pair.Value.GatherToolItemId;
            return 0;
        }

        void DrawGatherTool(Peer peer, int itemId)
        {
            // Called every gather step, so the early return keeps an unchanged tool from being
            // rebroadcast each tick.
            if (peer.GatherToolItemId == itemId) return;
            // Someone who arrives in between is told what this one is holding now, not the
            // appearance they were handed when they walked in.
            peer.GatherToolItemId = itemId;
            BroadcastAppearance(peer);
        }

        /// <summary>
        /// A gatherer may pose without a tool in their hand — casting a line to fish has no tool in
        /// it — so the pose it strikes is remembered separately rather than riding on the tool's
        /// appearance, which wouldn't pose anyone without one.
        /// </summary>
        void PoseGatherer(Peer peer, SkillId skill)
        {
            // Setting the same pose again broadcasts nothing; SkillId.None is the pose Stop uses
            // to clear it.
            if (peer.GatherPose == skill) return;
            peer.GatherPose = skill;
            _transport.BroadcastGatherPose(new GatherPoseMessage
            {
                CharacterId = peer.CharacterId,
                Skill = skill,
            });
        }

        /// <summary>
        /// Brings a newcomer up to date on the poses held by others, skipping the joiner's own
        /// character and anyone not posed, because only changes are broadcast after that.
        /// </summary>
        void SendGatherPoseSet(Peer joiner)
        {
            foreach (var pair in _peers)
            {
                Peer other = pair.Value;
                if (other.CharacterId == joiner.CharacterId) continue;
                if (other.GatherPose == SkillId.None) continue;
                _transport.SendGatherPose(joiner.PeerId, new GatherPoseMessage
                {
                    CharacterId = other.CharacterId,
                    Skill = other.GatherPose,
                });
            }
        }

        bool TryResolve(int interactableId, out Interactable interactable, out InteractableDef def)
        {
            def = null;
            // def stays null when the placement itself is unknown.
            if (!_content.Interactables.TryGet(interactableId, out interactable)) return false;
            if (!_defs.Interactables.TryGet(interactable.DefId, out def)) return false;
            // An ore field resolves to the vein dealt under it; until a vein is dealt under an id
            // there is nothing there to interact with.
            return def.Behaviour != InteractableBehaviour.OreField || TryResolveDealtVein(interactableId, out def);
        }

        /// <summary>
        /// For every peer with something in progress, the target is resolved again each step,
        /// because an ore vein can move or vanish between steps.
        /// </summary>
        void StepInteractions()
        {
            foreach (var pair in _peers)
            {
                Peer peer = pair.Value;
                if (peer.InteractingWith == 0) continue;
                Interactable interactable;
                InteractableDef def;
                if (!TryResolve(peer.InteractingWith, out interactable, out def))
                {
                    Stop(peer, InteractionEnd.Unavailable);
                    continue;
                }

                // The break distance is the start radius plus padding, so a player standing right
                // at the edge is not stopped the moment they begin; with a Radius of 2 and a
                // padding of 1 the limit is 3, compared as 9.
                float leeway = interactable.Radius + InteractionRules.BreakRangePadding;
                CharacterState state;
                if (!_world.TryGetState(peer.CharacterId, out state) ||
                    interactable.DistanceSquaredTo(state.Position) > leeway * leeway)
                {
                    Stop(peer, InteractionEnd.OutOfRange);
                    continue;
                }

                // Only gathering advances here; other continuous behaviours are held only to the
                // range check above.
                if (def.Behaviour == InteractableBehaviour.Gather)
                    StepGather(peer, in interactable, in state, def);
            }
        }

        void StepGather(Peer peer, in Interactable interactable, in CharacterState state, InteractableDef def)
        {
            GatherDef gather = def as GatherDef;
            if (gather == null)
            {
                Stop(peer, InteractionEnd.Unavailable);
                return;
            }

            // Until GatherMoveGraceTicks have passed since the start, neither a move input nor
            // facing away ends the gather.
            bool settled = _world.Tick - peer.GatherSinceTick >= InteractionRules.GatherMoveGraceTicks;
            InputCommand input;
            if (settled && _world.TryGetLastInput(peer.CharacterId, out input) && Abilities.AsksToMove(in input))
            {
                Stop(peer, InteractionEnd.Stopped);
                return;
            }
            if (settled && !InteractionRules.Faces(in state.Position, state.Yaw, in interactable.Position))
            {
                Stop(peer, InteractionEnd.TurnedAway);
                return;
            }

            // The tool is looked for again every step, so giving it away or dropping it mid-gather
            // stops the gather, and a different qualifying tool is shown if one is now chosen.
            int tool;
            if (!TryFindTool(peer, gather.RequiredTool, out tool))
            {
                Stop(peer, InteractionEnd.NeedsTool);
                return;
            }
            DrawGatherTool(peer, tool);

            // The counter counts up to the interval: with IntervalTicks 4, steps one to three
            // return here and the fourth step yields.
            if (++peer.GatherTicks < gather.IntervalTicks) return;

            ItemDef itemDef = null;
            // An ItemId of 0 means the gather gives only experience; a non-zero id with no
            // definition stops it as Unavailable.
            bool hasItem = gather.ItemId != 0 && _defs.Items.TryGet(gather.ItemId, out itemDef);
            if (gather.ItemId != 0 && !hasItem)
            {
                Stop(peer, InteractionEnd.Unavailable);
                return;
            }

            // Room is checked before the counter resets, so a full bag stops the gather without
            // granting experience.
            if (hasItem && !peer.Inventory.HasRoomFor(itemDef, gather.ItemQuantity))
            {
                Stop(peer, InteractionEnd.InventoryFull);
                return;
            }

            peer.GatherTicks = 0;
            // Experience is granted before the item, and is granted even when GrantItem then
            // fails.
            GrantXp(peer.CharacterId, gather.Skill, gather.Xp, XpSource.Gathering);

            // A catch is recorded only when the item really went into the bag, with a weight
            // rolled from the item's typical grams on the shared fishing random stream.
            if (hasItem && GrantItem(peer.CharacterId, gather.ItemId, gather.ItemQuantity, ItemSource.Gathering) &&
                CollectionCatalogue.IsCatch(gather))
            {
                RecordCatch(peer, gather.ItemId, gather.ItemQuantity,
                    FishWeight.Roll(TypicalGramsOf(gather.ItemId), ref _fishingRng));
            }

            // For an ordinary placement with no dealt vein TakeShare does nothing; for a vein it
            // may stop this peer as MinedOut.
            TakeShare(peer, peer.InteractingWith);

            // Loud skills let entities hear the gatherer's position as it was at the start of this
            // step.
            if (HearingRules.IsLoud(gather.Skill)) _entities.Hear(state.Position);
        }

        /// <summary>
        /// Used on every refusal and ending, even when nothing was in progress, so the client
        /// always gets a reason; the tool and pose broadcasts go out only if they were actually
        /// set.
        /// </summary>
        void Stop(Peer peer, InteractionEnd reason)
        {
            peer.InteractingWith = 0;
            peer.InteractingOption = InteractionOption.None;
            peer.GatherTicks = 0;
            _transport.SendInteraction(peer.PeerId, new InteractionMessage
            {
                Target = InteractTarget.None,
                Option = InteractionOption.None,
                Reason = reason,
            });
            DrawGatherTool(peer, 0);
            PoseGatherer(peer, SkillId.None);
        }

        /// <summary>
        /// Returns false when the character has no peer, the item id is unknown or the bag will not
        /// take the quantity; only on success is the bag sent to the client.
        /// </summary>
        public bool GrantItem(int characterId, int itemId, int quantity, ItemSource source)
        {
            Peer peer;
            if (!_peersByCharacter.TryGetValue(characterId, out peer)) return false;
            ItemDef def;
            if (!_defs.Items.TryGet(itemId, out def)) return false;
            if (!peer.Inventory.TryAdd(def, quantity, out _)) return false;
            SendInventory(peer);
            return true;
        }

        /// <summary>
        /// Null when the character has no connected peer; EquipmentOf below behaves the same.
        /// </summary>
        public Inventory InventoryOf(int characterId)
        {
            Peer peer;
            return _peersByCharacter.TryGetValue(characterId, out peer) ? peer.Inventory : null;
        }

        public Equipment EquipmentOf(int characterId)
        {
            Peer peer;
            return _peersByCharacter.TryGetValue(characterId, out peer) ? peer.Equipment : null;
        }

        void OnUseItem(int peerId, int fromSlot, int onSlot)
        {
            Peer peer;
            if (!_peers.TryGetValue(peerId, out peer)) return;
            if (!TrySpendCredit(ref peer.UseItemPaidThrough, UseItemCostTicks, UseItemBurst)) return;
            // Using a slot on itself is ignored, after the credit has already been spent.
            if (fromSlot == onSlot) return;

            ItemDef from, on;
            if (!TryResolveSlot(peer, fromSlot, out from) || !TryResolveSlot(peer, onSlot, out on)) return;

            TryCombine(peer, fromSlot, from, onSlot, on);
        }

        void OnMoveItem(int peerId, int fromSlot, int toSlot)
        {
            Peer peer;
            if (!_peers.TryGetValue(peerId, out peer)) return;
            if (!TrySpendCredit(ref peer.MoveItemPaidThrough, MoveItemCostTicks, MoveItemBurst)) return;
            // The bag is sent only when the move actually changed it.
            if (peer.Inventory.TryMove(fromSlot, toSlot)) SendInventory(peer);
        }

        bool TryResolveSlot(Peer peer, int slot, out ItemDef def)
        {
            def = null;
            ItemStack stack = peer.Inventory.At(slot);
            // False for an empty slot or for an item id with no definition, and def is left null
            // in both cases.
            return !stack.IsEmpty && _defs.Items.TryGet(stack.ItemId, out def);
        }

        bool TryCombine(Peer peer, int fromSlot, ItemDef from, int onSlot, ItemDef on) { return false; }

        void OnEatItem(int peerId, int bagSlot)
        {
            Peer peer;
            if (!_peers.TryGetValue(peerId, out peer)) return;
            if (!TrySpendCredit(ref peer.EatPaidThrough, EatCostTicks, EatBurst)) return;
            ItemDef def;
            if (!TryResolveSlot(peer, bagSlot, out def)) return;
            ConsumableDef consumable = def as ConsumableDef;
            if (consumable == null) return;
            // Every check comes before TryRemoveOne, so a refused bite costs no food.
            if (!peer.Cooldowns.CanEat(_world.Tick)) return;

            // Healing waits until one item has really been taken out of the slot.
            if (!peer.Inventory.TryRemoveOne(bagSlot, out _)) return;
            SendInventory(peer);
            HealCharacter(peer.CharacterId, consumable.HealAmount);
            // Eating starts the global cooldown for ChatCostTicks and pushes the next melee swing
            // back.
            peer.Cooldowns.BeginGlobal(_world.Tick, ChatCostTicks);
            SendCooldowns(peer);

            HoldTheSwingForABite(peer);
        }

        void HoldTheSwingForABite(Peer peer)
        {
            // The next swing is pushed out but never brought forward: at tick 100 eatenUntil is
            // 131, so a swing already due at 140 stays put, while one due at 110 moves to 131 with
            // an interval of 31.
            uint eatenUntil = _world.Tick + 1 + 30;
            if (peer.NextSwingTick >= eatenUntil) return;
            peer.NextSwingTick = eatenUntil;
            peer.SwingIntervalTicks = (int)(eatenUntil - _world.Tick);
            SendNextBlow(peer);
        }

        void OnReadItem(int peerId, int bagSlot)
        {
            Peer peer;
            if (!_peers.TryGetValue(peerId, out peer)) return;
            if (!TrySpendCredit(ref peer.ReadPaidThrough, ReadCostTicks, ReadBurst)) return;
            ItemDef def;
            if (!TryResolveSlot(peer, bagSlot, out def)) return;
            // Only readable items are recorded as read; any other item in the slot is ignored.
            if (!(def is ReadableDef)) return;
            RecordRead(peer, def);
        }

        void OnEquip(int peerId, int bagSlot)
        {
            Peer peer;
            if (!_peers.TryGetValue(peerId, out peer)) return;
            if (!TrySpendCredit(ref peer.EquipPaidThrough, EquipCostTicks, EquipBurst)) return;
            // Health is worked out again from the record and item definitions before the swap is
            // tried, whether or not the swap then succeeds.
            peer.Record.Health = peer.Record.ResolveHealth(_defs.Items);
            if (!peer.Equipment.TryEquip(peer.Inventory, bagSlot, _defs.Items, peer.Skills)) return;
            OnEquipmentChanged(peer);
        }

        void OnUnequip(int peerId, EquipSlot slot)
        {
            Peer peer;
            if (!_peers.TryGetValue(peerId, out peer)) return;
            if (!TrySpendCredit(ref peer.EquipPaidThrough, EquipCostTicks, EquipBurst)) return;
            peer.Record.Health = peer.Record.ResolveHealth(_defs.Items);
            if (!peer.Equipment.TryUnequip(peer.Inventory, slot, _defs.Items)) return;
            OnEquipmentChanged(peer);
        }

        /// <summary>
        /// Health is clamped first so that the appearance and bag sent afterwards match the new
        /// equipment's maximum.
        /// </summary>
        void OnEquipmentChanged(Peer peer)
        {
            ClampHealthToMaximum(peer);
            SendInventoryAndEquipment(peer);
        }

        void SendInventory(Peer peer)
        {
            Inventory bag = peer.Inventory;
            // The array is sized by UsedSlots and filled only with non-empty slots, so UsedSlots
            // must equal the number of non-empty stacks in slots 0 to 29 for the fill to fit
            // exactly.
            var slots = new InventorySlot[bag.UsedSlots];
            int count = 0;
            for (int i = 0; i < 30; i++)
            {
                ItemStack stack = bag.At(i);
                if (stack.IsEmpty) continue;
                slots[count++] = new InventorySlot { Slot = i, ItemId = stack.ItemId, Quantity = stack.Quantity };
            }
            _transport.SendInventory(peer.PeerId, new InventoryMessage { Slots = slots });
            // Every bag send also updates the held-collectible bookkeeping.
            NoteHeldCollectibles(peer, false);
        }

        void SendEquipment(Peer peer)
        {
            Equipment equipment = peer.Equipment;
            // The same sizing rule applies: UsedSlots must match the number of slots in
            // EquipSlots.All whose item id is non-zero.
            var entries = new EquipmentEntry[equipment.UsedSlots];
            int count = 0;
            for (int i = 0; i < EquipSlots.All.Length; i++)
            {
                EquipSlot slot = EquipSlots.All[i];
                int itemId = equipment.ItemIdAt(slot);
                if (itemId == 0) continue;
                entries[count++] = new EquipmentEntry { Slot = slot, ItemId = itemId };
            }
            _transport.SendEquipment(peer.PeerId, new EquipmentMessage { Slots = entries });
        }

        /// <summary>
        /// The owner gets bag and equipment and everyone gets the new appearance;
        /// OnEquipmentChanged relies on all three going out together.
        /// </summary>
        void SendInventoryAndEquipment(Peer peer)
        {
            SendInventory(peer);
            SendEquipment(peer);
            BroadcastAppearance(peer);
        }

        void OnLevelUp(int peerId, SkillId skill, int level)
        {
            Peer peer;
            if (!_peers.TryGetValue(peerId, out peer)) return;
            if (!TrySpendCredit(ref peer.LevelUpPaidThrough, LevelUpCostTicks, LevelUpBurst)) return;
            // The cast to byte checks the wire value against the defined skills before any lookup
            // uses it.
            if (!Skill.IsDefined((byte)skill)) return;
            int actual = peer.Skills.LevelOf(skill);
            int shown;
            // A skill with no recorded shown level reads as 0.
            peer.LevelsShown.TryGetValue(skill, out shown);
            // A reported level is announced only if the character has reached it and it is higher
            // than the last one shown: with actual 10 and shown 8, level 9 is accepted, a second 9
            // is refused and 11 is refused.
            if (level > actual || level <= shown) return;
            peer.LevelsShown[skill] = level;

            _transport.BroadcastPlayerLevelUp(new PlayerLevelUpMessage
            {
                CharacterId = peer.CharacterId,
                Skill = skill,
                Level = level,
            });
        }

        /// <summary>
        /// Shown levels start at the current levels, so only levels reached after this point pass
        /// OnLevelUp.
        /// </summary>
        static void SeedLevelsShown(Peer peer)
        {
            peer.LevelsShown.Clear();
            for (int i = 0; i < Skill.All.Length; i++)
            {
                SkillId skill = Skill.All[i];
                peer.LevelsShown[skill] = peer.Skills.LevelOf(skill);
            }
        }

        // ---------------------------------------------------------------------
        // Ore fields
        // ---------------------------------------------------------------------

        /// <summary>
        /// Which vein a placement is dealt under. False when no vein is dealt there.
        /// </summary>
        public bool TryGetDealtVein(int placementId, out int veinDefId)
        {
            DealtVein vein;
            if (_dealtVeins.TryGetValue(placementId, out vein))
            {
                veinDefId = vein.VeinDefId;
                return true;
            }
            veinDefId = 0;
            return false;
        }

        public int DealtVeinCount { get { return _dealtVeins.Count; } }

        void StepOreFields()
        {
            // Veins are dealt lazily on the first step rather than at construction, and only once.
            if (!_oreFieldsDealt)
            {
                _oreFieldsDealt = true;
                DealOreFields();
            }
            if (_dealtVeins.Count == 0) return;

            // Due veins are gathered into a list first because MoveVein removes from and adds to
            // _dealtVeins, which cannot change while it is being enumerated.
            List<DealtVein> due = null;
            foreach (var pair in _dealtVeins)
                if (_world.Tick >= pair.Value.MovesAtTick) (due ?? (due = new List<DealtVein>())).Add(pair.Value);
            for (int i = 0; due != null && i < due.Count; i++) MoveVein(due[i]);
        }

        void DealOreFields()
        {
            // Spots are grouped per ore-field definition id, and _oreFields keeps the order in
            // which each field was first met.
            var fields = new Dictionary<int, OreField>();
            for (int i = 0; i < _content.Interactables.Count; i++)
            {
                Interactable interactable = _content.Interactables.At(i);
                InteractableDef def;
                if (!_defs.Interactables.TryGet(interactable.DefId, out def) || !(def is OreFieldDef)) continue;
                OreField field;
                if (!fields.TryGetValue(def.Id, out field))
                {
                    field = new OreField { DefId = def.Id };
                    fields.Add(def.Id, field);
                    _oreFields.Add(field);
                }
                // A spot is stored as its index plus one, so placement ids start at 1 and never
                // collide with the 0 that InteractingWith uses for nothing.
                field.Spots.Add(i + 1);
            }
            for (int f = 0; f < _oreFields.Count; f++)
            {
                OreField field = _oreFields[f];
                InteractableDef def;
                if (!_defs.Interactables.TryGet(field.DefId, out def)) continue;
                OreFieldDef oreField = def as OreFieldDef;
                if (oreField == null) continue;
                // A field deals as many veins as its LiveCount allows, capped at its spot count:
                // LiveCount 3 over 5 spots deals 3, and LiveCount 4 over 2 spots deals 2.
                int veinsToDeal = Math.Min(oreField.LiveCount, field.Spots.Count);
                for (int i = 0; i < veinsToDeal; i++) DealVein(field, oreField, vacated: 0);
            }
        }

        /// <summary>
        /// Picks a free spot and a vein and puts them in. Returns false when either is missing.
        /// </summary>
        bool DealVein(OreField field, OreFieldDef oreField, int vacated)
        {
            // _freeSpots is a scratch list shared by every call and rebuilt from the field's spots
            // that hold no vein.
            _freeSpots.Clear();
            for (int i = 0; i < field.Spots.Count; i++)
                if (!_dealtVeins.ContainsKey(field.Spots[i])) _freeSpots.Add(field.Spots[i]);
            // Both random draws are made before either result is checked, so the ore random stream
            // advances even when no vein is dealt.
            int spotIndex = OreFieldRules.ChooseSpot(_freeSpots, vacated, ref _oreRng);
            int veinIndex = OreFieldRules.PickVein(oreField.Veins, ref _oreRng);
            if (spotIndex < 0 || veinIndex < 0) return false;

            OreFieldVein pick = oreField.Veins[veinIndex];
            var vein = new DealtVein
            {
                Spot = _freeSpots[spotIndex],
                Field = field,
                VeinDefId = pick.VeinDefId,
                Share = pick.Share,
                MovesAtTick = _world.Tick + (uint)OreFieldRules.StayTicks(oreField.StayTicks, ref _oreRng),
            };
            // Keyed by spot, the same placement id that interactions and TryResolveDealtVein look
            // up.
            _dealtVeins.Add(vein.Spot, vein);
            _transport.BroadcastVein(new VeinMessage { PlacementId = vein.Spot, VeinDefId = vein.VeinDefId });
            return true;
        }

        void MoveVein(DealtVein vein)
        {
            // Whoever's mid-swing at it loses their place with the vein.
            foreach (var pair in _peers)
                if (pair.Value.InteractingWith == vein.Spot) Stop(pair.Value, InteractionEnd.SpotMoved);

            _dealtVeins.Remove(vein.Spot);
            // A VeinDefId of 0 tells clients the spot is now empty.
            _transport.BroadcastVein(new VeinMessage { PlacementId = vein.Spot, VeinDefId = 0 });

            InteractableDef def;
            OreFieldDef oreField;
            if (_defs.Interactables.TryGet(vein.Field.DefId, out def) && (oreField = def as OreFieldDef) != null)
                DealVein(vein.Field, oreField, vacated: vein.Spot);
        }

        /// <summary>The vein dealt under this placement right now, for everything that names its target.</summary>
        bool TryResolveDealtVein(int placementId, out InteractableDef def)
        {
            def = null;
            DealtVein vein;
            return _dealtVeins.TryGetValue(placementId, out vein) && _defs.Interactables.TryGet(vein.VeinDefId, out def);
        }

        bool IsMinedOutFor(Peer peer, int placementId)
        {
            DealtVein vein;
            int taken;
            // Mined out means this character's taken count has reached the vein's Share: with a
            // Share of 3, the third take makes it true; other characters keep their own counts.
            return _dealtVeins.TryGetValue(placementId, out vein) &&
                   vein.Taken.TryGetValue(peer.CharacterId, out taken) && taken >= vein.Share;
        }

        void TakeShare(Peer peer, int placementId)
        {
            DealtVein vein;
            if (!_dealtVeins.TryGetValue(placementId, out vein)) return;
            int taken;
            vein.Taken.TryGetValue(peer.CharacterId, out taken);
            // With a Share of 2, the first take stores 1 and returns; the second stores 2 and
            // stops the peer.
            vein.Taken[peer.CharacterId] = ++taken;
            if (taken < vein.Share) return;

            // Their swing stops on it and stays stopped: mined out means what it looks like.
            Stop(peer, InteractionEnd.MinedOut);
            // Only the peer who used up their share is told the vein is mined out; others keep
            // seeing it live.
            _transport.SendVein(peer.PeerId,
                new VeinMessage { PlacementId = vein.Spot, VeinDefId = vein.VeinDefId, MinedOut = true });
        }

        void SendVeinSet(Peer joiner)
        {
            foreach (var pair in _dealtVeins)
            {
                DealtVein vein = pair.Value;
                int taken;
                _transport.SendVein(joiner.PeerId, new VeinMessage
                {
                    PlacementId = vein.Spot,
                    VeinDefId = vein.VeinDefId,
                    MinedOut = vein.Taken.TryGetValue(joiner.CharacterId, out taken) && taken >= vein.Share,
                });
            }
        }

        /// <summary>Fields whose LiveCount reaches their spot count.</summary>
        string ReportCrowdedOreFields()
        {
            // Spots are counted per ore-field definition with the same filter DealOreFields uses,
            // so the count matches what dealing will see.
            var spots = new Dictionary<int, int>();
            for (int p = 0; p < _content.Interactables.Count; p++)
            {
                int defId = _content.Interactables.At(p).DefId;
                InteractableDef def;
                if (!_defs.Interactables.TryGet(defId, out def) || !(def is OreFieldDef)) continue;
                int held;
                spots.TryGetValue(defId, out held);
                spots[defId] = held + 1;
            }
            List<string> crowded = null;
            foreach (var pair in spots)
            {
                InteractableDef def;
                OreFieldDef field;
                if (!_defs.Interactables.TryGet(pair.Key, out def) || (field = def as OreFieldDef) == null) continue;
                // A field is listed when LiveCount is at least its spot count, for example
                // LiveCount 3 over 3 spots.
                if (field.LiveCount >= pair.Value)
                    (crowded ?? (crowded = new List<string>()))
                        .Add(string.Format("'{0}' ({1} at once over {2} spot(s))", field.Key, field.LiveCount, pair.Value));
            }
            if (crowded != null)
                return string.Format("{0} ore field(s) deal as many veins at once as they have spots, so their veins ", crowded.Count) +
                       "never move anywhere new: " + string.Join(", ", crowded) + ". Place more spots or deal fewer at once, then Bake Collision or Bake Content.";
            // Null means no field is crowded.
            return null;
        }

        void OpenOutfitter(Peer peer)
        {
            // TalkingTo is read before EndDialogue runs, so the outfitter keeps the character that
            // was spoken to whatever EndDialogue does to it.
            InteractTarget who = peer.TalkingTo;
            EndDialogue(peer, DialogueEnd.Ended);
            peer.Outfitting = who;
            peer.OutfitterOpen = true;
            SendOutfitter(peer, OutfitterEnd.None);
        }

        void OnSetStationPart(int peerId, StationPartSlot slot, int partId)
        {
            Peer peer;
            if (!TryBeginFitting(peerId, out peer)) return;
            StationKit kit;
            StationKitRefusal why;
            if (!peer.Record.StationKit.TryWithPart(slot, partId, _defs.StationParts, peer.Skills, out kit, out why))
            {
                // Of the refusals, only a missing level is reported back; every other refusal is
                // dropped without a message.
                if (why == StationKitRefusal.NeedsLevel) SendOutfitter(peer, OutfitterEnd.NeedsLevel);
                return;
            }
            // An unchanged kit sends nothing.
            if (kit.Matches(peer.Record.StationKit)) return;

            peer.Record.StationKit = kit;
            SendOutfitter(peer, OutfitterEnd.None);
        }

        bool TryBeginFitting(int peerId, out Peer peer)
        {
            if (!_peers.TryGetValue(peerId, out peer)) return false;
            if (!TrySpendCredit(ref peer.OutfitterPaidThrough, OutfitterCostTicks, OutfitterBurst)) return false;
            // If the outfitter is not open, the client is sent a closed state and the request is
            // dropped.
            if (peer.OutfitterOpen) return true;
            EndOutfitter(peer, OutfitterEnd.Closed);
            return false;
        }

        void OnOutfitterClose(int peerId)
        {
            Peer peer;
            if (!_peers.TryGetValue(peerId, out peer)) return;
            if (!TrySpendCredit(ref peer.OutfitterPaidThrough, OutfitterCostTicks, OutfitterBurst)) return;
            EndOutfitter(peer, OutfitterEnd.Closed);
        }

        void SendOutfitter(Peer peer, OutfitterEnd reason)
        {
            _transport.SendOutfitter(peer.PeerId, new OutfitterMessage
            {
                IsOpen = peer.OutfitterOpen,
                Reason = reason,
                Outfitter = peer.Outfitting,
                Kit = peer.Record.StationKit,
            });
        }

        void EndOutfitter(Peer peer, OutfitterEnd reason)
        {
            // Closing resets the sent kit to StationKit.Default and the outfitter to None.
            peer.Outfitting = InteractTarget.None;
            peer.OutfitterOpen = false;
            _transport.SendOutfitter(peer.PeerId, new OutfitterMessage
            {
                IsOpen = false,
                Reason = reason,
                Outfitter = InteractTarget.None,
                Kit = StationKit.Default,
            });
        }

        /// <summary>
        /// Closes an open outfitter once the outfitter is gone or the player has walked out of
        /// range of where it stands.
        /// </summary>
        void StepOutfitters()
        {
            foreach (var pair in _peers)
            {
                Peer peer = pair.Value;
                if (!peer.OutfitterOpen) continue;
                Entity npc;
                if (!_entities.TryGet(peer.Outfitting.Id, out npc))
                {
                    EndOutfitter(peer, OutfitterEnd.OutOfRange);
                    continue;
                }
                // Passed to WithinTalkRange as extra reach, so a player may drift a little beyond
                // talk range before the outfitter closes.
                const float leeway = 5f;
                CharacterState state;
                if (!_world.TryGetState(peer.CharacterId, out state) ||
                    !WithinTalkRange(npc, state.Position, leeway))
                {
                    EndOutfitter(peer, OutfitterEnd.OutOfRange);
                }
            }
        }

        void OnPartyAction(int peerId, in PartyActionMessage message)
        {
            Peer peer;
            if (!_peers.TryGetValue(peerId, out peer)) return;
            // No credit is spent here; each party action that needs one spends it itself, and an
            // action not listed is ignored.
            switch (message.Action)
            {
                case PartyAction.Invite: InviteToParty(peer, message.CharacterId); break;
                case PartyAction.Accept: AcceptPartyInvite(peer); break;
                case PartyAction.Decline: DeclinePartyInvite(peer); break;
                case PartyAction.Leave: LeavePartyByRequest(peer); break;
                case PartyAction.Kick: KickFromParty(peer, message.CharacterId); break;
                case PartyAction.Disband: DisbandParty(peer); break;
                case PartyAction.Promote: PromotePartyLeader(peer, message.CharacterId); break;
                case PartyAction.LootFreeForAll: SetPartyLootMode(peer, PartyLootMode.FreeForAll); break;
                case PartyAction.LootTakeTurns: SetPartyLootMode(peer, PartyLootMode.TakeTurns); break;
            }
        }

        void SetPartyLootMode(Peer peer, PartyLootMode mode)
        {
            Party party;
            if (!_parties.TryGetForCharacter(peer.CharacterId, out party))
            {
                SendPartyTo(peer.CharacterId, PartyResult.NotInAParty);
                return;
            }
            if (party.LeaderCharacterId != peer.CharacterId)
            {
                SendPartyTo(peer.CharacterId, PartyResult.NotTheLeader);
                return;
            }
            // When SetLootMode reports false, only the caller gets an Ok result and the party is
            // not notified.
            if (!party.SetLootMode(mode)) { SendPartyTo(peer.CharacterId, PartyResult.Ok); return; }
            NotifyParty(party);
        }

        void InviteToParty(Peer peer, int characterId)
        {
            // The checks run in a fixed order, so an invite that fails several of them reports
            // only the first one it fails.
            if (characterId == peer.CharacterId)
            {
                SendPartyTo(peer.CharacterId, PartyResult.ThatIsYou);
                return;
            }
            Peer target;
            if (!_peersByCharacter.TryGetValue(characterId, out target))
            {
                SendPartyTo(peer.CharacterId, PartyResult.NoSuchCharacter);
                return;
            }
            Party party;
            if (_parties.TryGetForCharacter(characterId, out party))
            {
                SendPartyTo(peer.CharacterId, PartyResult.AlreadyInAParty);
                return;
            }
            // An inviter who is not in a party may invite; one who is must be its leader and have
            // fewer than 10 members.
            if (_parties.TryGetForCharacter(peer.CharacterId, out party))
            {
                if (party.LeaderCharacterId != peer.CharacterId)
                {
                    SendPartyTo(peer.CharacterId, PartyResult.NotTheLeader);
                    return;
                }
                if (party.Count >= 10)
                {
                    SendPartyTo(peer.CharacterId, PartyResult.PartyFull);
                    return;
                }
            }

            // Credit is spent only once every check has passed, so refused invites cost nothing.
            if (!TrySpendCredit(ref peer.InvitePaidThrough, InviteCostTicks, InviteBurst)) return;
            // A new invite replaces any invite the target already has, and it expires
            // InviteExpiryTicks after now.
            target.InvitedByCharacterId = peer.CharacterId;
            target.InviteExpiresAtTick = _world.Tick + InviteExpiryTicks;
            _transport.SendPartyInvite(target.PeerId, new PartyInviteMessage
            {
                FromCharacterId = peer.CharacterId,
                FromName = peer.Name,
            });
        }
    }
}
