/*
 * Runs the host's per-request handlers and per-tick sweeps for abilities, banking, bleeds, camp
 * chests and life-drain channels. Each handler takes a peer id, finds the peer and charges that
 * action's rate credit before checking anything else. It then checks the request against world,
 * entity and item state, changes the peer or entity, and replies or broadcasts through the
 * transport. The Step methods run once per tick over all peers or entities and close out anything
 * no longer valid. Shared maps (_peers, _peersByCharacter, _channels, _campChests, _campTookPart)
 * and reusable scratch lists tie the handlers to the sweeps.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// The one place where the authoritative simulation runs.
    ///
    /// Embedders supply a transport, character store, and result logger.
    /// </summary>
    public sealed partial class WorldHost
    {
        /// <summary>
        /// The world tick is twenty per second, so 200 ticks is ten seconds between
        /// periodic flushes.
        /// </summary>
        public const int FlushIntervalTicks = 200;

        /// <summary>
        /// Ticks that may be applied in one update.
        ///
        /// <para>The simulation runs off an accumulator of elapsed time. Sixty is three
        /// seconds of game, so only a burst longer than that is capped.</para>
        /// </summary>
        public const int MaxCatchUpTicks = 60;

        /// <summary>The same cap expressed in the seconds an elapsed-time argument is.</summary>
        public const double MaxCatchUpSeconds = 3.0000000447034836;

        /// <summary>
        /// Ticks of credit handed out on the snapshot that answers serving the world.
        /// </summary>
        public const int SnapshotBurstTicks = 3;

        /// <summary>
        /// What one chat message costs, in ticks of credit, and how much credit may build
        /// up.
        /// </summary>
        private const int ChatCostTicks = 30;
        private const int ChatBurst = 4;

        /// <summary>
        /// What one group-party message costs, and how much credit may build up.
        /// </summary>
        private const int InviteCostTicks = 60;
        private const int InviteBurst = 10;

        /// <summary>
        /// How long an unanswered party invitation stays open.
        ///
        /// <para>One minute is long enough to read and answer an ask in the HUD and short
        /// enough that an ignored ask stops blocking.</para>
        /// </summary>
        private const int InviteExpiryTicks = SimConstants.TickRate * 60;

        /// <summary>
        /// What one inspect request costs, and how much credit may build up.
        /// </summary>
        private const int InspectCostTicks = 10;
        private const int InspectBurst = 8;

        /// <summary>
        /// What one interact request costs, and how much credit may build up.
        /// </summary>
        private const int InteractCostTicks = 10;
        private const int InteractBurst = 8;

        /// <summary>
        /// What one use-item request costs, and how much credit may build up.
        /// </summary>
        private const int UseItemCostTicks = 10;
        private const int UseItemBurst = 12;

        /// <summary>
        /// What one equip request costs, and how much credit may build up.
        /// </summary>
        private const int EquipCostTicks = 10;
        private const int EquipBurst = 12;

        /// <summary>
        /// What one dialogue answer costs, and how much credit may build up.
        /// </summary>
        private const int DialogueCostTicks = 10;
        private const int DialogueBurst = 16;

        /// <summary>
        /// What one drop request costs, and how much credit may build up.
        /// </summary>
        private const int DropCostTicks = 10;
        private const int DropBurst = 6;

        /// <summary>
        /// What one attack command costs, and how much credit may build up.
        /// </summary>
        private const int AttackCostTicks = 10;
        private const int AttackBurst = 12;

        /// <summary>
        /// What one ability activation costs, and how much credit may build up.
        /// </summary>
        private const int AbilityCostTicks = 5;
        private const int AbilityBurst = 20;

        /// <summary>
        /// What one shop request costs, and how much credit may build up.
        /// </summary>
        private const int ShopCostTicks = 10;
        private const int ShopBurst = 12;

        /// <summary>
        /// Cost and build-up pair for moving an item; at 2 ticks this is the cheapest cost in the
        /// set.
        /// </summary>
        private const int MoveItemCostTicks = 2;
        private const int MoveItemBurst = 24;

        /// <summary>
        /// What one eat costs, and how much credit may build up.
        /// </summary>
        private const int EatCostTicks = 5;
        private const int EatBurst = 16;

        /// <summary>
        /// What one read request costs, and how much credit may build up.
        /// </summary>
        private const int ReadCostTicks = 10;
        private const int ReadBurst = 6;

        /// <summary>
        /// What one appearance change costs, and how much credit may build up.
        /// </summary>
        private const int AppearanceCostTicks = 10;
        private const int AppearanceBurst = 6;

        /// <summary>
        /// What one bank request costs, and how much credit may build up.
        /// </summary>
        private const int BankCostTicks = 10;
        private const int BankBurst = 32;

        /// <summary>
        /// What one outfitter request costs, and how much credit may build up.
        /// </summary>
        private const int OutfitterCostTicks = 10;
        private const int OutfitterBurst = 6;

        /// <summary>
        /// What one craft request costs, and how much credit may build up.
        /// </summary>
        private const int CraftCostTicks = 10;
        private const int CraftBurst = 24;

        /// <summary>
        /// Authoritative simulation state; the tick count, character positions, last inputs and
        /// queued inputs read below all come from here.
        /// </summary>
        private readonly World _world;
        private readonly IServerTransport _transport;
        private readonly ICharacterStore _store;
        private readonly IAsyncCharacterStore _asyncStore;
        private readonly WorldContent _content;
        private readonly IWorldLogger _logger;
        private readonly ContentDefs _defs;
        /// <summary>
        /// Entity store used for lookup, damage, spawning and despawning chests, bleed bookkeeping
        /// and camp occupancy.
        /// </summary>
        private readonly EntityWorld _entities;
        /// <summary>
        /// Emote pair: a cost of 20 with a build-up of only 2.
        /// </summary>
        private const int EmoteCostTicks = 20;
        private const int EmoteBurst = 2;

        /// <summary>
        /// Ground items receive camp-chest loot, dropped with the opener's character id.
        /// </summary>
        private readonly GroundItemWorld _groundItems;
        /// <summary>
        /// Level-up pair, declared like the other cost and build-up constants.
        /// </summary>
        private const int LevelUpCostTicks = 5;
        private const int LevelUpBurst = 4;

        /// <summary>
        /// What one outgoing trade request costs, and how much credit may build up.
        /// </summary>
        private const int TradeRequestCostTicks = 10;
        private const int TradeRequestBurst = 4;

        /// <summary>How long an unanswered trade request stays open.</summary>
        private const int TradeRequestExpiryTicks = 200;

        private const int TradeCostTicks = 4;
        /// <summary>
        /// Derived from the cost, so it equals 10 × 4 = 40 and moves with TradeCostTicks if that
        /// changes.
        /// </summary>
        private const int TradeBurst = 10 * TradeCostTicks;

        /// <summary>How far from a camp chest its loot lands, towards the opener.</summary>
        private const float ChestSpitDistance = 1.2f;

        private CollectionCatalogue _collectionCatalogue;
        private bool _reportedVisibilityClamp;
        private uint _stationsSweptAt;
        private FishCover[] _fishCovers;
        private static int _rngsSeeded;
        private bool _fishingSpotsPlaced;
        private uint _haulEventsSweptAt;
        private bool _oreFieldsDealt;
        private uint _questSpawnsSweptAt;
        private bool _questSweepOwed;
        private bool _roamVeinsTold;
        private double _accumulator;
        private uint _lastFlushTick;

        /// <summary>
        /// Handles an ability request: validate, dispatch to the ability's routine, then charge
        /// cooldowns and resources only if that routine reports success. Rate credit is spent
        /// before the ability id is checked, so malformed or refused requests still use up credit.
        /// Energy and mana are only tested for affordability up front; the actual spend waits until
        /// after activation, so a refused target costs no resources.
        /// </summary>
        private void OnActivateAbility(int peerId, int abilityId, in InteractTarget target, float groundX, float groundZ)
        {
            if (!_peers.TryGetValue(peerId, out Peer peer))
                return;
            if (!TrySpendCredit(ref peer.AbilityPaidThrough, AbilityCostTicks, AbilityBurst))
                return;
            if (!Abilities.IsDefined(abilityId))
                return;

            var ability = (AbilityId)abilityId;
            if (!AbilityGrants.IsGranted(ability, peer.Equipment, _defs.Items))
                return;

            // An empty target on a continuous ability is read as a stop request. It ends the fight
            // and skips cooldowns and costs.
            if (target.IsEmpty && Abilities.IsContinuous(ability))
            {
                StopFighting(peer, CombatEnd.Stopped);
                return;
            }
            if (target.IsEmpty && Abilities.NeedsTarget(ability))
                return;
            if (!peer.Energy.CanAfford(Abilities.EnergyCost(ability)))
                return;
            if (!peer.Mana.CanAfford(Abilities.ManaCost(ability)))
                return;
            if (!peer.Cooldowns.CanActivate(ability, _world.Tick))
                return;

            // nextBlowChanged tracks whether the client's next-blow display needs refreshing.
            // EmpowerNextBlow and SiphonNextBlow always set it, and Backstab and Stagger set it
            // only when they succeed.
            bool activated;
            bool nextBlowChanged = false;
            switch (ability)
            {
                case AbilityId.BasicAttack:
                    activated = BeginFight(peer, in target, InteractionOption.Attack);
                    break;
                case AbilityId.EmpowerNextBlow:
                    peer.PendingCritical = true;
                    activated = true;
                    nextBlowChanged = true;
                    break;
                case AbilityId.SiphonNextBlow:
                    peer.PendingSiphon = true;
                    activated = true;
                    nextBlowChanged = true;
                    break;
                case AbilityId.Backstab:
                    activated = Backstab(peer, in target);
                    nextBlowChanged = activated;
                    break;
                case AbilityId.Sweep:
                    activated = BeginSweep(peer);
                    break;
                case AbilityId.ArcanaEruption:
                    activated = BeginArcanaEruption(peer, groundX, groundZ);
                    break;
                case AbilityId.Stagger:
                    activated = Stagger(peer, in target);
                    nextBlowChanged = activated;
                    break;
                case AbilityId.Provoke:
                    activated = Provoke(peer, in target);
                    break;
                case AbilityId.Leap:
                    activated = BeginLeap(peer, groundX, groundZ);
                    break;
                case AbilityId.Bleed:
                    activated = Bleed(peer, in target);
                    break;
                case AbilityId.ArcanePush:
                    activated = ArcanePush(peer);
                    break;
                case AbilityId.SwiftStrike:
                    activated = SwiftStrike(peer);
                    break;
                case AbilityId.LifeDrain:
                    activated = BeginLifeDrain(peer, in target);
                    break;
                case AbilityId.ArcaneBackshots:
                    activated = ArcaneBackshots(peer, in target);
                    break;
                default:
                    activated = false;
                    break;
            }
            // Unknown abilities and failed routines return here with no cooldown started and no
            // energy or mana spent.
            if (!activated)
                return;

            // Any ability that is not a channel cuts short a running channel. The routine has
            // already run, so a successful LifeDrain does not end the channel it just opened.
            if (!Abilities.IsChannel(ability))
                EndChannel(peer.CharacterId);

            peer.Cooldowns.Begin(abilityId, _world.Tick, Abilities.CooldownTicks(ability));
            peer.Cooldowns.BeginGlobal(_world.Tick, Abilities.GlobalCooldownTicks(ability));
            // Each spend is followed by a send of that pool, so the client sees the new value. A
            // zero cost skips both the spend and the message.
            if (Abilities.EnergyCost(ability) > 0)
            {
                peer.Energy.TrySpend(Abilities.EnergyCost(ability));
                SendEnergy(peer);
            }
            if (Abilities.ManaCost(ability) > 0)
            {
                peer.Mana.TrySpend(Abilities.ManaCost(ability));
                SendMana(peer);
            }
            SendCooldowns(peer);
            if (nextBlowChanged)
                SendNextBlow(peer);
        }

        /// <summary>
        /// Sends the peer its active cooldowns and the global cooldown. The scratch buffer is
        /// reused across calls and copied with ToArray, so the message does not share it. Tick
        /// counts are clamped before the ushort cast, so a value such as 70000 becomes 65535
        /// instead of wrapping round.
        /// </summary>
        private void SendCooldowns(Peer peer)
        {
            peer.Cooldowns.CopyActive(_cooldownScratch, _world.Tick);
            int globalRemaining = peer.Cooldowns.GlobalRemainingTicks(_world.Tick);
            int globalLength = peer.Cooldowns.GlobalLengthTicks(_world.Tick);
            var message = new AbilityCooldownMessage
            {
                Active = _cooldownScratch.ToArray(),
                GlobalTicks = (ushort)Math.Min(globalRemaining, ushort.MaxValue),
                GlobalLengthTicks = (ushort)Math.Min(globalLength, ushort.MaxValue),
            };
            _transport.SendAbilityCooldown(peer.PeerId, in message);
        }

        /// <summary>
        /// Queues a delayed magic hit on an attackable, visible, non-returning entity within the
        /// ability's range. The landing tick is one tick past now plus the animation delay. For
        /// example, at tick 1000 with a delay of 4 it lands at 1005, and the strike message reports
        /// 5. Because landsAt is always at least one tick ahead, the blow is always queued, never
        /// landed at once. The cast position is stored in the blow.
        /// </summary>
        private bool ArcaneBackshots(Peer peer, in InteractTarget target)
        {
            if (target.Kind != TargetKind.Entity
                || !_entities.TryGet(target.Id, out Entity entity)
                || !MaySee(peer, entity)
                || !entity.Def.Offers(InteractionOption.Attack)
                || !CombatRules.AcceptsAgainstEntity(entity.Def, InteractionOption.Attack, out CombatDef _)
                || entity.IsReturning)
                return false;

            if (!_world.TryGetState(peer.CharacterId, out CharacterState state)
                || !WithinReach(entity, state.Position, Abilities.TargetRange(AbilityId.ArcaneBackshots, 0f), in BodySize.Player))
                return false;

            AttackProfile profile = CombatRules.ProfileFor(AbilityId.ArcaneBackshots, peer.Equipment, _defs.Items, peer.Skills);
            int damage = Abilities.ScaleByAttackDamage(profile.AttackDamage, Abilities.ArcaneBackshotsMagicDamageScaling);
            // The extra 1u means LandsInTicks is never zero, even when LandsAfterTicks returns 0.
            uint landsAt = _world.Tick + 1u + (uint)Abilities.LandsAfterTicks(AbilityId.ArcaneBackshots, profile.Animation);

            var swing = new SwingMessage
            {
                CharacterId = peer.CharacterId,
                Animation = profile.Animation,
                Target = InteractTarget.None,
                TravelTicks = 0,
            };
            _transport.BroadcastSwing(in swing);

            var strike = new AbilityStrikeMessage
            {
                CharacterId = peer.CharacterId,
                Ability = (byte)AbilityId.ArcaneBackshots,
                TargetId = entity.Id,
                LandsInTicks = (ushort)(landsAt - _world.Tick),
            };
            _transport.BroadcastAbilityStrike(in strike);

            peer.PendingBlows.Add(new PendingBlow(entity.Id, damage, landsAt, profile.CombatSkill, state.Position, 0, 0));
            return true;
        }

        /// <summary>
        /// The banker is read from the dialogue before EndDialogue runs, then kept in Banking.
        /// StepBanks later range-checks against that entity.
        /// </summary>
        private void OpenBank(Peer peer)
        {
            InteractTarget banker = peer.TalkingTo;
            EndDialogue(peer, DialogueEnd.Ended);
            peer.Banking = banker;
            peer.BankOpen = true;
            SendBank(peer, BankEnd.None);
        }

        /// <summary>
        /// Returns null when the character has no connected peer.
        /// </summary>
        public Bank BankOf(int characterId)
        {
            if (!_peersByCharacter.TryGetValue(characterId, out Peer peer))
                return null;
            return peer.Bank;
        }

        /// <summary>
        /// Deposits up to the requested amount of the item in the chosen bag slot, pulling from
        /// other bag slots if that slot is short. The amount is clamped to the total held. For
        /// example, asking for 10 while holding 4 + 3 in two slots gives wanted = 7. The bank is
        /// checked for room for that whole amount before anything moves.
        /// </summary>
        private void OnBankDeposit(int peerId, int bagSlot, int quantity)
        {
            if (!TryBeginBanking(peerId, out Peer peer))
                return;

            ItemStack stack = peer.Inventory.At(bagSlot);
            if (stack.IsEmpty || quantity <= 0)
            {
                SendBank(peer, BankEnd.Unavailable);
                return;
            }
            if (!_defs.Items.TryGet(stack.ItemId, out ItemDef _))
            {
                SendBank(peer, BankEnd.Unavailable);
                return;
            }

            int held = peer.Inventory.CountOf(stack.ItemId);
            int wanted = quantity < held ? quantity : held;
            if (!peer.Bank.HasRoomFor(stack.ItemId, wanted))
            {
                SendBank(peer, BankEnd.Full);
                return;
            }

            // The chosen slot is drained first, then slots 0 to 29 in order, skipping the chosen
            // one. The loop stops once nothing remains.
            int remaining = wanted - BankFromSlot(peer, bagSlot, stack.ItemId, wanted);
            for (int slot = 0; remaining > 0 && slot < 30; slot++)
            {
                if (slot != bagSlot)
                    remaining -= BankFromSlot(peer, slot, stack.ItemId, remaining);
            }
            // If nothing moved, no inventory update is sent. A partial move sends the inventory
            // and still reports Unavailable.
            if (remaining == wanted)
            {
                SendBank(peer, BankEnd.Unavailable);
                return;
            }
            SendInventory(peer);
            SendBank(peer, remaining == 0 ? BankEnd.None : BankEnd.Unavailable);
        }

        /// <summary>
        /// Moves up to wanted items from one bag slot into the bank and returns how many moved, or
        /// 0. If the bank refuses the deposit, the slot is reloaded with the quantity read before
        /// the take, so the bag ends as it began.
        /// </summary>
        private static int BankFromSlot(Peer peer, int slot, int itemId, int wanted)
        {
            ItemStack stack = peer.Inventory.At(slot);
            if (stack.IsEmpty || stack.ItemId != itemId || wanted <= 0)
                return 0;

            int taken = wanted < stack.Quantity ? wanted : stack.Quantity;
            if (!TryTakeFromBag(peer, slot, itemId, taken))
                return 0;
            if (!peer.Bank.TryDeposit(itemId, taken))
            {
                peer.Inventory.Load(slot, itemId, stack.Quantity);
                return 0;
            }
            return taken;
        }

        /// <summary>
        /// Withdraws exactly the asked quantity from one bank slot. Unlike deposit there is no
        /// clamp, so asking for more than the slot holds is refused. Bag room is checked before the
        /// bank is touched.
        /// </summary>
        private void OnBankWithdraw(int peerId, int bankSlot, int quantity)
        {
            if (!TryBeginBanking(peerId, out Peer peer))
                return;

            ItemStack stack = peer.Bank.At(bankSlot);
            if (stack.IsEmpty || quantity <= 0 || quantity > stack.Quantity)
            {
                SendBank(peer, BankEnd.Unavailable);
                return;
            }
            if (!_defs.Items.TryGet(stack.ItemId, out ItemDef def))
            {
                SendBank(peer, BankEnd.Unavailable);
                return;
            }
            if (!peer.Inventory.HasRoomFor(def, quantity))
            {
                SendBank(peer, BankEnd.Full);
                return;
            }
            if (!peer.Bank.TryWithdraw(bankSlot, quantity, out int itemId))
            {
                SendBank(peer, BankEnd.Unavailable);
                return;
            }
            // If the bag takes fewer than expected, the shortfall goes back into the bank, and
            // both views are resent with Full.
            if (!peer.Inventory.TryAdd(def, quantity, out int added) || added != quantity)
            {
                peer.Bank.TryDeposit(itemId, quantity - added);
                SendInventory(peer);
                SendBank(peer, BankEnd.Full);
                return;
            }
            SendInventory(peer);
            SendBank(peer, BankEnd.None);
        }

        /// <summary>
        /// Tries every bag slot from 0 to 29 and deposits each whole stack on its own, so one
        /// failure does not stop the rest. Full overwrites any earlier reason, while Unavailable is
        /// set only when no reason exists yet. The final reason is therefore Full if any stack
        /// lacked room, else Unavailable if any failed, else None.
        /// </summary>
        private void OnBankDepositBag(int peerId)
        {
            if (!TryBeginBanking(peerId, out Peer peer))
                return;

            bool moved = false;
            BankEnd reason = BankEnd.None;
            for (int slot = 0; slot < 30; slot++)
            {
                ItemStack stack = peer.Inventory.At(slot);
                if (stack.IsEmpty)
                    continue;

                if (!_defs.Items.TryGet(stack.ItemId, out ItemDef _))
                {
                    if (reason == BankEnd.None)
                        reason = BankEnd.Unavailable;
                }
                else if (!peer.Bank.HasRoomFor(stack.ItemId, stack.Quantity))
                {
                    reason = BankEnd.Full;
                }
                else if (BankFromSlot(peer, slot, stack.ItemId, stack.Quantity) == 0)
                {
                    if (reason == BankEnd.None)
                        reason = BankEnd.Unavailable;
                }
                else
                {
                    moved = true;
                }
            }
            if (moved)
                SendInventory(peer);
            SendBank(peer, reason);
        }

        /// <summary>
        /// Banks each worn item, one per equipment slot, using the same reason order as the bag
        /// version: Full wins over Unavailable. If the bank refuses an item already taken off, it
        /// is put back into the same slot.
        /// </summary>
        private void OnBankDepositWorn(int peerId)
        {
            if (!TryBeginBanking(peerId, out Peer peer))
                return;

            bool moved = false;
            BankEnd reason = BankEnd.None;
            for (int i = 0; i < EquipSlots.All.Length; i++)
            {
                EquipSlot slot = EquipSlots.All[i];
                int itemId = peer.Equipment.ItemIdAt(slot);
                if (itemId == 0)
                    continue;

                if (!_defs.Items.TryGet(itemId, out ItemDef _))
                {
                    if (reason == BankEnd.None)
                        reason = BankEnd.Unavailable;
                }
                else if (!peer.Bank.HasRoomFor(itemId, 1))
                {
                    reason = BankEnd.Full;
                }
                else if (!peer.Equipment.TryTakeOff(slot, out int takenId))
                {
                    if (reason == BankEnd.None)
                        reason = BankEnd.Unavailable;
                }
                else if (!peer.Bank.TryDeposit(takenId, 1))
                {
                    peer.Equipment.Load(slot, takenId);
                    if (reason == BankEnd.None)
                        reason = BankEnd.Unavailable;
                }
                else
                {
                    moved = true;
                }
            }
            // Worn items changed, so the owner gets new equipment and others get the new
            // appearance.
            if (moved)
            {
                SendEquipment(peer);
                BroadcastAppearance(peer);
            }
            SendBank(peer, reason);
        }

        /// <summary>
        /// Closing charges bank credit but does not need the bank to be open. It always clears the
        /// bank state and replies Closed.
        /// </summary>
        private void OnBankClose(int peerId)
        {
            if (!_peers.TryGetValue(peerId, out Peer peer))
                return;
            if (!TrySpendCredit(ref peer.BankPaidThrough, BankCostTicks, BankBurst))
                return;
            EndBank(peer, BankEnd.Closed);
        }

        /// <summary>
        /// Shared gate for bank actions: peer known, credit spent, bank open. A request against a
        /// closed bank gets a Closed reply, which resets the client's view.
        /// </summary>
        private bool TryBeginBanking(int peerId, out Peer peer)
        {
            if (!_peers.TryGetValue(peerId, out peer))
                return false;
            if (!TrySpendCredit(ref peer.BankPaidThrough, BankCostTicks, BankBurst))
                return false;
            if (!peer.BankOpen)
            {
                EndBank(peer, BankEnd.Closed);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Takes quantity items from a slot by removing the whole stack and loading back the rest.
        /// For example, from 20 taking 5 removes 20 and reloads 15. It refuses a different item,
        /// too few items, or a non-positive quantity.
        /// </summary>
        private static bool TryTakeFromBag(Peer peer, int slot, int itemId, int quantity)
        {
            ItemStack stack = peer.Inventory.At(slot);
            if (stack.ItemId != itemId || stack.Quantity < quantity || quantity <= 0)
                return false;
            if (!peer.Inventory.TryRemoveAt(slot, out ItemStack removed))
                return false;
            if (removed.Quantity > quantity)
                peer.Inventory.Load(slot, itemId, removed.Quantity - quantity);
            return true;
        }

        /// <summary>
        /// Reports the bank as it stands, including the current open flag and banker, with the
        /// given reason.
        /// </summary>
        private void SendBank(Peer peer, BankEnd reason)
        {
            var message = new BankMessage
            {
                IsOpen = peer.BankOpen,
                Reason = reason,
                Banker = peer.Banking,
                Slots = BankSlotsOf(peer),
            };
            _transport.SendBank(peer.PeerId, in message);
        }

        /// <summary>
        /// Clears the banker and open flag before sending, so the client gets a closed view that
        /// still lists the bank's contents.
        /// </summary>
        private void EndBank(Peer peer, BankEnd reason)
        {
            peer.Banking = InteractTarget.None;
            peer.BankOpen = false;
            var message = new BankMessage
            {
                IsOpen = false,
                Reason = reason,
                Banker = InteractTarget.None,
                Slots = BankSlotsOf(peer),
            };
            _transport.SendBank(peer.PeerId, in message);
        }

        /// <summary>
        /// Lists only non-empty slots, each with its own slot index. The array is sized from
        /// UsedSlots, and the loop scans indexes 0 to 119.
        /// </summary>
        private static BankSlot[] BankSlotsOf(Peer peer)
        {
            Bank bank = peer.Bank;
            var slots = new BankSlot[bank.UsedSlots];
            int count = 0;
            for (int slot = 0; slot < 120; slot++)
            {
                ItemStack stack = bank.At(slot);
                if (!stack.IsEmpty)
                    slots[count++] = new BankSlot { Slot = slot, ItemId = stack.ItemId, Quantity = stack.Quantity };
            }
            return slots;
        }

        /// <summary>
        /// Per-tick check that closes any open bank whose banker entity is gone, whose character
        /// has no state, or whose banker is beyond the 5-unit talk range.
        /// </summary>
        private void StepBanks()
        {
            foreach (KeyValuePair<int, Peer> pair in _peers)
            {
                Peer peer = pair.Value;
                if (!peer.BankOpen)
                    continue;

                if (!_entities.TryGet(peer.Banking.Id, out Entity banker))
                {
                    EndBank(peer, BankEnd.OutOfRange);
                    continue;
                }

                float range = 5f;
                if (!_world.TryGetState(peer.CharacterId, out CharacterState state) || !WithinTalkRange(banker, state.Position, range))
                    EndBank(peer, BankEnd.OutOfRange);
            }
        }

        /// <summary>
        /// Starts an ordinary fight with the target first; if BeginFight refuses, the ability does
        /// not activate. The blow carries 0 direct damage, with the scaled bleed amount passed as
        /// the last argument. It is landed at once when the animation delay is 0 and queued
        /// otherwise. Each use also grants the per-blow energy.
        /// </summary>
        private bool Bleed(Peer peer, in InteractTarget target)
        {
            if (!BeginFight(peer, in target, InteractionOption.Attack))
                return false;
            if (!_entities.TryGet(target.Id, out Entity entity) || !_world.TryGetState(peer.CharacterId, out CharacterState state))
                return false;

            AttackProfile profile = CombatRules.ProfileFor(peer.Equipment, _defs.Items, peer.Skills);
            int bleedDamage = Abilities.ScaleByAttackDamage(profile.AttackDamage, Abilities.BleedAttackDamageScaling);
            if (peer.Energy.Gain(Abilities.EnergyPerBlow))
                SendEnergy(peer);

            int delay = Abilities.LandsAfterTicks(AbilityId.Bleed, profile.Animation);
            uint landsAt = _world.Tick + 1u + (uint)delay;
            // Pushes the peer's next swing to no earlier than the bleed's landing tick, and tells
            // the client only when this moves it later.
            if (peer.NextSwingTick < landsAt)
            {
                peer.NextSwingTick = landsAt;
                SendNextBlow(peer);
            }

            var swing = new SwingMessage
            {
                CharacterId = peer.CharacterId,
                Animation = profile.Animation,
                Target = InteractTarget.Entity(entity.Id),
                TravelTicks = 0,
            };
            _transport.BroadcastSwing(in swing);

            var blow = new PendingBlow(entity.Id, 0, landsAt, profile.CombatSkill, state.Position, 0, bleedDamage);
            if (delay > 0)
                peer.PendingBlows.Add(blow);
            else
                LandBlow(peer, in blow);
            return true;
        }

        /// <summary>
        /// Applies one bleed pulse per tick to each bleeding entity. Ids are copied into a scratch
        /// list first, so entities killed by a pulse can leave the live set without disturbing the
        /// loop. If the bleeder has gone offline or has no state, the bleed ends with no damage.
        /// </summary>
        private void StepBleeds()
        {
            _entities.CopyIds(_bleedingScratch);
            for (int i = 0; i < _bleedingScratch.Count; i++)
            {
                if (!_entities.TryGet(_bleedingScratch[i], out Entity entity) || !entity.IsBleeding)
                    continue;

                if (!_peersByCharacter.TryGetValue(entity.BleedBy, out Peer peer) || !_world.TryGetState(peer.CharacterId, out CharacterState state))
                {
                    EntityWorld.EndBleed(entity);
                    continue;
                }

                // The count is lowered before the pulse index is worked out. With a duration of 10
                // and 10 ticks left, the first pulse uses index 10 - 9 = 1.
                entity.BleedTicks--;
                int damage = Abilities.BleedPulseDamage(entity.BleedDamage, Abilities.BleedDurationTicks - entity.BleedTicks);
                SkillId skill = entity.BleedSkill;
                // The bleed ends on its last pulse, but that pulse's damage still lands below.
                if (entity.BleedTicks <= 0)
                    EntityWorld.EndBleed(entity);
                if (damage > 0)
                {
                    var blow = new PendingBlow(entity.Id, damage, _world.Tick, skill, state.Position, 0, 0);
                    LandBlow(peer, in blow);
                }
            }
        }

        /// <summary>
        /// Each tick marks camps with a player inside as occupied and records who was in combat
        /// there. A peer counts as in combat while fighting or before RegenFromTick is reached.
        /// Camp numbers are list index plus one. Drained changes are handled with restocks closing
        /// old chests before clears pay out.
        /// </summary>
        private void StepCampChests()
        {
            CampSet camps = _content.Camps;
            if (camps.Count == 0)
                return;

            uint tick = _world.Tick;
            foreach (KeyValuePair<int, Peer> pair in _peers)
            {
                Peer peer = pair.Value;
                if (!_world.TryGetState(peer.CharacterId, out CharacterState state))
                    continue;

                bool inCombat = !peer.Fighting.IsEmpty || tick < peer.RegenFromTick;
                for (int i = 0; i < camps.Count; i++)
                {
                    if (!camps.At(i).IsAt(state.Position.X, state.Position.Z))
                        continue;
                    int camp = i + 1;
                    _entities.MarkCampOccupied(camp);
                    if (inCombat)
                        TookPartIn(camp).Add(peer.CharacterId);
                }
            }

            _entities.DrainCampChanges(_campsCleared, _campsRestocked);
            for (int i = 0; i < _campsRestocked.Count; i++)
                CloseCampChest(_campsRestocked[i]);
            for (int i = 0; i < _campsCleared.Count; i++)
                PayOutCamp(_campsCleared[i]);
            _campsCleared.Clear();
            _campsRestocked.Clear();

            // Participation is forgotten once a camp is at peace, so only combat from the current
            // fight earns a share.
            foreach (KeyValuePair<int, HashSet<int>> pair in _campTookPart)
            {
                if (pair.Value.Count > 0 && _entities.IsCampAtPeace(pair.Key))
                    pair.Value.Clear();
            }
        }

        /// <summary>
        /// Returns the participant set for a camp, creating and storing an empty one on first use.
        /// </summary>
        private HashSet<int> TookPartIn(int camp)
        {
            if (!_campTookPart.TryGetValue(camp, out HashSet<int> tookPart))
            {
                tookPart = new HashSet<int>();
                _campTookPart.Add(camp, tookPart);
            }
            return tookPart;
        }

        /// <summary>
        /// Pays out a cleared camp to the participants still present. They must be online, have
        /// health above 0 and stand in the camp area. The participant set is cleared on every path,
        /// so each clear pays out at most once. At most 5 players get a share; everyone present is
        /// told the result.
        /// </summary>
        private void PayOutCamp(int camp)
        {
            _campTookPart.TryGetValue(camp, out HashSet<int> tookPart);
            CampArea area = _content.Camps.OfNumber(camp);
            if (area == null || area.Chest.IsNone || tookPart == null || tookPart.Count == 0)
            {
                tookPart?.Clear();
                return;
            }

            if (!_defs.Entities.TryGet(area.Chest.DefId, out EntityDef chestDef))
            {
                Console.Error.WriteLine($"Camp {camp} was cleared, but its chest names entity definition "
                    + $"{area.Chest.DefId}, which this server does not have. Re-bake content.");
                tookPart.Clear();
                return;
            }

            _campPresent.Clear();
            foreach (int characterId in tookPart)
            {
                if (_peersByCharacter.TryGetValue(characterId, out Peer peer)
                    && peer.Record.ResolveHealth(_defs.Items) > 0
                    && _world.TryGetState(characterId, out CharacterState state)
                    && area.IsAt(state.Position.X, state.Position.Z))
                    _campPresent.Add(characterId);
            }
            tookPart.Clear();
            if (_campPresent.Count == 0)
                return;

            // Sorting first makes the draw depend only on the random state and the ids, not on
            // HashSet order. The loop is a partial Fisher–Yates shuffle. With 7 present, positions
            // 0 to 4 each swap with a random pick from the rest, and those five take the shares.
            _campPresent.Sort();
            int shares = Math.Min(5, _campPresent.Count);
            if (_campPresent.Count > shares)
            {
                for (int i = 0; i < shares; i++)
                {
                    int pick = _combatRng.NextInclusive(i, _campPresent.Count - 1);
                    int picked = _campPresent[pick];
                    _campPresent[pick] = _campPresent[i];
                    _campPresent[i] = picked;
                }
            }

            CampChestSpot spot = area.Chest;
            Entity chest = _entities.Spawn(chestDef, spot.Position, spot.Yaw, -1, null);
            var campChest = new CampChest { Camp = camp, EntityId = chest.Id };
            for (int i = 0; i < shares; i++)
                campChest.Shares.Add(_campPresent[i]);
            _campChests.Add(chest.Id, campChest);

            // The participant count is clamped to 255 to fit the byte field.
            byte tookPartCount = (byte)Math.Min(255, _campPresent.Count);
            for (int i = 0; i < _campPresent.Count; i++)
            {
                if (!_peersByCharacter.TryGetValue(_campPresent[i], out Peer peer))
                    continue;
                var message = new CampClearedMessage
                {
                    Share = i < shares,
                    TookPart = tookPartCount,
                    Shares = (byte)shares,
                };
                _transport.SendCampCleared(peer.PeerId, in message);
            }
        }

        /// <summary>
        /// Removes the camp's participants and every chest spawned for it. Keys are gathered into a
        /// scratch list first because a Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        private void CloseCampChest(int camp)
        {
            if (_campTookPart.TryGetValue(camp, out HashSet<int> tookPart))
                tookPart.Clear();

            _campChestScratch.Clear();
            foreach (KeyValuePair<int, CampChest> pair in _campChests)
            {
                if (pair.Value.Camp == camp)
                    _campChestScratch.Add(pair.Key);
            }
            for (int i = 0; i < _campChestScratch.Count; i++)
            {
                _entities.Despawn(_campChestScratch[i]);
                _campChests.Remove(_campChestScratch[i]);
            }
        }

        /// <summary>
        /// Lets a shareholder open the chest once, within 4 units. Taken is marked before the roll,
        /// and loot is rolled separately for each opener. Items are dropped on the ground owned by
        /// the opener, and any whose definition is unknown are skipped.
        /// </summary>
        private void OnOpenCampChest(Peer peer, in InteractTarget target)
        {
            if (!_campChests.TryGetValue(target.Id, out CampChest campChest) || !_entities.TryGet(campChest.EntityId, out Entity chest))
            {
                Stop(peer, InteractionEnd.Unavailable);
                return;
            }
            if (!campChest.Shares.Contains(peer.CharacterId) || campChest.Taken.Contains(peer.CharacterId))
            {
                Stop(peer, InteractionEnd.NoShare);
                return;
            }
            if (!_world.TryGetState(peer.CharacterId, out CharacterState state) || !WithinTalkRange(chest, state.Position, 4f))
            {
                Stop(peer, InteractionEnd.OutOfRange);
                return;
            }

            campChest.Taken.Add(peer.CharacterId);
            _chestLootScratch.Clear();
            chest.Def.Contents?.Roll(ref _combatRng, _chestLootScratch);
            Vector3 landing = ChestLanding(chest.State.Position, state.Position);
            for (int i = 0; i < _chestLootScratch.Count; i++)
            {
                ItemStack loot = _chestLootScratch[i];
                if (_defs.Items.TryGet(loot.ItemId, out ItemDef _))
                    _groundItems.Drop(in loot, landing, peer.CharacterId, 0, _world.Tick);
            }
            _chestLootScratch.Clear();
            Stop(peer, InteractionEnd.Stopped);
        }

        /// <summary>
        /// The Count test skips the lookup when no camp chests exist.
        /// </summary>
        private bool IsChestOpenFor(int entityId, int characterId)
        {
            return _campChests.Count > 0
                && _campChests.TryGetValue(entityId, out CampChest campChest)
                && campChest.Taken.Contains(characterId);
        }

        /// <summary>
        /// Works out where chest loot lands, using horizontal distance only. Within 1.2 units it
        /// lands at the opener. Otherwise it lands 1.2 units from the chest toward the opener, at
        /// chest height. For example, a chest at (0,0,0) and an opener at (3,y,4) give distance 5,
        /// scale 0.24, and landing (0.72, 0, 0.96).
        /// </summary>
        private static Vector3 ChestLanding(Vector3 chest, Vector3 opener)
        {
            float dx = opener.X - chest.X;
            float dz = opener.Z - chest.Z;
            float distance = MathF.Sqrt(dx * dx + dz * dz);
            if (distance <= ChestSpitDistance)
                return opener;
            float scale = ChestSpitDistance / distance;
            return new Vector3(chest.X + dx * scale, chest.Y, chest.Z + dz * scale);
        }

        private bool IsChanneling(Peer peer)
        {
            return _channels.ContainsKey(peer.CharacterId);
        }

        /// <summary>
        /// Opens a LifeDrain channel, allowing only one per character. The caster must be able to
        /// hold a channel with the last input and must have no queued input asking to move. The
        /// target must be a visible, attackable, non-returning entity in range. The scaled damage
        /// and the cast position are stored as the channel's worth and anchor.
        /// </summary>
        private bool BeginLifeDrain(Peer peer, in InteractTarget target)
        {
            if (_channels.ContainsKey(peer.CharacterId))
                return false;

            if (target.Kind != TargetKind.Entity
                || !_entities.TryGet(target.Id, out Entity entity)
                || !MaySee(peer, entity)
                || !entity.Def.Offers(InteractionOption.Attack)
                || !CombatRules.AcceptsAgainstEntity(entity.Def, InteractionOption.Attack, out CombatDef _)
                || entity.IsReturning)
                return false;

            if (!_world.TryGetState(peer.CharacterId, out CharacterState state)
                || !_world.TryGetLastInput(peer.CharacterId, out InputCommand input)
                || !Abilities.CanHoldChannel(in state, in input)
                || _world.AnyInputWaiting(peer.CharacterId, waiting => Abilities.AsksToMove(in waiting)))
                return false;

            if (!WithinReach(entity, state.Position, Abilities.TargetRange(AbilityId.LifeDrain, 0f), in BodySize.Player))
                return false;

            AttackProfile profile = CombatRules.ProfileFor(AbilityId.LifeDrain, peer.Equipment, _defs.Items, peer.Skills);
            _channels[peer.CharacterId] = new Channel
            {
                Ability = AbilityId.LifeDrain,
                TargetId = entity.Id,
                Anchor = state.Position,
                Worth = Abilities.ScaleByAttackDamage(profile.AttackDamage, Abilities.LifeDrainMagicDamageScaling),
                Skill = profile.CombatSkill,
            };

            var message = new PlayerChannelMessage
            {
                CharacterId = peer.CharacterId,
                Ability = (byte)AbilityId.LifeDrain,
                TargetId = entity.Id,
                DurationTicks = (ushort)Abilities.ChannelTicks(AbilityId.LifeDrain),
            };
            _transport.BroadcastPlayerChannel(in message);
            return true;
        }

        /// <summary>
        /// Advances every channel by one tick. Keys are copied first because pulses and EndChannel
        /// remove entries, and a lookup skips any already gone. A channel ends if its peer, state
        /// or input is missing, if it can no longer be held, if the caster drifted from the anchor,
        /// or if the target is gone or beyond 11 units.
        /// </summary>
        private void StepChannels()
        {
            if (_channels.Count == 0)
                return;

            _channelScratch.Clear();
            _channelScratch.AddRange(_channels.Keys);
            for (int i = 0; i < _channelScratch.Count; i++)
            {
                int characterId = _channelScratch[i];
                if (!_channels.TryGetValue(characterId, out Channel channel))
                    continue;

                if (!_peersByCharacter.TryGetValue(characterId, out Peer peer)
                    || !_world.TryGetState(characterId, out CharacterState state)
                    || !_world.TryGetLastInput(characterId, out InputCommand input))
                {
                    EndChannel(characterId);
                    continue;
                }
                if (!Abilities.CanHoldChannel(in state, in input) || HasDrifted(channel.Anchor, state.Position))
                {
                    EndChannel(characterId);
                    continue;
                }
                if (!_entities.TryGet(channel.TargetId, out Entity entity) || !WithinReach(entity, state.Position, 11f, in BodySize.Player))
                {
                    EndChannel(characterId);
                    continue;
                }

                // Age rises before the pulse, so the first pulse uses age 1.
                channel.Age++;
                int damage = Abilities.LifeDrainPulseDamage(channel.Worth, channel.Age);
                if (damage > 0)
                    PulseLifeDrain(peer, channel, entity, state.Position, damage);
                // ContainsKey guards against a pulse that already ended the channel; otherwise the
                // channel ends once its age reaches the ability's channel length.
                if (_channels.ContainsKey(characterId) && channel.Age >= Abilities.ChannelTicks(channel.Ability))
                    EndChannel(characterId);
            }
        }

        /// <summary>
        /// Drift is a horizontal circle of radius 1.5 plus a vertical band of ±1.5. Moving 1 in X
        /// and 1.2 in Z gives 1 + 1.44 = 2.44, which is over 2.25, so it counts as drifted.
        /// </summary>
        private static bool HasDrifted(Vector3 anchor, Vector3 position)
        {
            float dx = position.X - anchor.X;
            float dz = position.Z - anchor.Z;
            float dy = position.Y - anchor.Y;
            float limit = 1.5f;
            return dx * dx + dz * dz > limit * limit || dy > limit || dy < -limit;
        }

        /// <summary>
        /// Damage dealt is measured from the change in health, so healing and credit match what
        /// actually landed. A pulse of 30 on an entity with 12 health counts as 12. A refused hit
        /// ends the channel. A kill settles the entity, ends the fight if this was the fight
        /// target, and ends the channel.
        /// </summary>
        private void PulseLifeDrain(Peer peer, Channel channel, Entity entity, Vector3 casterAt, int damage)
        {
            int healthBefore = entity.Health;
            if (!_entities.TryDamage(entity.Id, damage, peer.CharacterId, casterAt, out bool killed))
            {
                EndChannel(peer.CharacterId);
                return;
            }

            int dealt = healthBefore - entity.Health;
            if (dealt > 0)
            {
                OweForDamage(entity, peer.CharacterId, channel.Skill, dealt);
                HealAround(peer, casterAt, dealt);
            }
            if (killed)
            {
                SettleKill(entity, peer.CharacterId);
                if (peer.Fighting.Kind == TargetKind.Entity && peer.Fighting.Id == entity.Id)
                    StopFighting(peer, CombatEnd.TargetDied);
                EndChannel(peer.CharacterId);
            }
        }
    }
}
