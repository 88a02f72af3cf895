using System;
using System.Collections.Generic;

namespace GameCore;

/// <summary>
/// The local player's hotbar as this client knows it: which abilities the worn gear grants, in the
/// player's own order, and the cooldowns, Energy and Mana the server last told it about.
///
/// A press is judged here by the same checks the server runs, in the same order, so a press the
/// server would refuse is refused at once with a reason, and nothing is sent.
/// </summary>
public sealed class AbilityBook
{
    private readonly Cooldowns _cooldowns = new Cooldowns();
    private readonly List<AbilityId> _granted = new List<AbilityId>();
    private readonly List<AbilityId> _slots = new List<AbilityId>();
    private readonly Dictionary<AbilityId, int> _activations = new Dictionary<AbilityId, int>();
    private WorldClient _polledFor;

    /// <summary>
    /// How much longer than this book's own countdown a cooldown the server reports must be to
    /// count as begun again. Covers the few ticks the two clocks drift by in flight.
    /// </summary>
    private const int RestartSlackTicks = 10;

    public Energy Energy { get; } = new Energy();

    public Mana Mana { get; private set; } = new Mana();

    public HotbarLayout Layout { get; } = new HotbarLayout();

    /// <summary>The abilities on the bar, slot 0 first.</summary>
    public IReadOnlyList<AbilityId> Slots => _slots;

    /// <summary>The ability in a slot; <see cref="AbilityId.None"/> for an empty or unknown one.</summary>
    public AbilityId At(int slot) => slot >= 0 && slot < _slots.Count ? _slots[slot] : AbilityId.None;

    /// <summary>
    /// How many casts of the ability the server has confirmed to this book. Only ever read for
    /// changes, so it starts at zero with every client.
    /// </summary>
    public int ActivationCount(AbilityId ability) => _activations.TryGetValue(ability, out int count) ? count : 0;

    /// <summary>Reads a saved layout (empty for the default) and lays the bar out by it.</summary>
    public void LoadLayout(string saved)
    {
        Layout.Load(saved);
        Layout.Arrange(_granted, _slots);
    }

    /// <summary>
    /// Trades the abilities in two slots; a slot past the last goes to the last. False, with
    /// nothing moved, when <paramref name="from"/> holds nothing or the move lands where it began.
    /// </summary>
    public bool Move(int from, int to)
    {
        if (from < 0 || from >= _slots.Count || to < 0) return false;
        if (to >= _slots.Count) to = _slots.Count - 1;
        if (to == from) return false;

        (_slots[from], _slots[to]) = (_slots[to], _slots[from]);
        Layout.Remember(_slots);
        return true;
    }

    /// <summary>
    /// Catches up with the server: the grants of what is worn now, then every cooldown, Energy and
    /// Mana message waiting. A different client starts the book afresh.
    /// </summary>
    public void Poll(WorldClient client, Loadout loadout)
    {
        if (!ReferenceEquals(client, _polledFor))
        {
            _polledFor = client;
            _cooldowns.Clear();
            _activations.Clear();
            Energy.Clear();
            Mana = new Mana();
        }

        AbilityGrants.Resolve(loadout?.Worn, client?.Items, _granted);
        Layout.Arrange(_granted, _slots);
        if (client == null) return;

        uint tick = client.LatestServerTick;
        while (client.TryDequeueAbilityCooldown(out AbilityCooldownMessage cooldowns))
        {
            Apply(in cooldowns, tick);
        }
        while (client.TryDequeuePlayerEnergy(out PlayerEnergyMessage energy))
        {
            Energy.Set(energy.Value);
        }
        while (client.TryDequeuePlayerMana(out PlayerManaMessage mana))
        {
            // Mana has no setter: spend down to the told value, or fill up to it.
            int change = mana.Mana - Mana.Value;
            if (change < 0) Mana.TrySpend(-change);
            else Mana.Fill(mana.Mana);
        }
    }

    /// <summary>
    /// The server sends the whole set after every cast. A cooldown that has begun again since the
    /// last set is that cast, confirmed.
    /// </summary>
    private void Apply(in AbilityCooldownMessage message, uint tick)
    {
        AbilityCooldown[] active = message.Active ?? Array.Empty<AbilityCooldown>();
        for (int i = 0; i < active.Length; i++)
        {
            if (active[i].RemainingTicks > _cooldowns.RemainingTicks(active[i].AbilityId, tick) + RestartSlackTicks)
            {
                var ability = (AbilityId)active[i].AbilityId;
                _activations[ability] = ActivationCount(ability) + 1;
            }
        }

        _cooldowns.Clear();
        for (int i = 0; i < active.Length; i++)
        {
            _cooldowns.Begin(active[i].AbilityId, tick, active[i].RemainingTicks);
        }
        _cooldowns.BeginGlobal(tick, message.GlobalTicks, message.GlobalLengthTicks);
    }

    /// <summary>Whether the ability is off cooldown and paid for, as the server would judge it.</summary>
    public bool CanActivate(AbilityId ability, uint tick)
        => _cooldowns.CanActivate(ability, tick)
            && Energy.CanAfford(Abilities.EnergyCost(ability))
            && Mana.CanAfford(Abilities.ManaCost(ability));

    /// <summary>A meal waits out the shared window, as on the server.</summary>
    public bool CanEat(uint tick) => _cooldowns.CanEat(tick);

    /// <summary>Which resource the slot's ability cannot be paid from right now, if either.</summary>
    public HotbarRefusal Shortfall(int slot)
    {
        AbilityId ability = At(slot);
        if (ability == AbilityId.None) return HotbarRefusal.None;
        if (!Energy.CanAfford(Abilities.EnergyCost(ability))) return HotbarRefusal.Energy;
        if (!Mana.CanAfford(Abilities.ManaCost(ability))) return HotbarRefusal.Mana;
        return HotbarRefusal.None;
    }

    /// <summary>
    /// How much of the slot's wait is left, 0-1, <paramref name="tickFraction"/> of a tick past
    /// <paramref name="tick"/>: its own cooldown, or the shared window when that ends later, which
    /// <paramref name="global"/> then says.
    /// </summary>
    public float SweepAt(int slot, uint tick, float tickFraction, out bool global)
    {
        global = false;
        AbilityId ability = At(slot);
        if (ability == AbilityId.None) return 0f;

        int own = _cooldowns.RemainingTicks((int)ability, tick);
        int shared = Abilities.IsOnGlobalCooldown(ability) ? _cooldowns.GlobalRemainingTicks(tick) : 0;
        if (shared > own)
        {
            global = true;
            return Left(shared - tickFraction, _cooldowns.GlobalLengthTicks(tick));
        }
        return Left(own - tickFraction, Math.Max(own, Abilities.CooldownTicks(ability)));
    }

    private static float Left(float ticks, int length)
        => length <= 0 || ticks <= 0f ? 0f : Math.Min(1f, ticks / length);

    /// <summary>Whole seconds of the slot's own cooldown still to run, rounded up; 0 when ready.</summary>
    public int CooldownSecondsLeft(int slot, uint tick)
    {
        AbilityId ability = At(slot);
        if (ability == AbilityId.None) return 0;
        int ticks = _cooldowns.RemainingTicks((int)ability, tick);
        return (ticks + SimConstants.TickRate - 1) / SimConstants.TickRate;
    }

    /// <summary>
    /// Judges a press of a slot. A target-needing ability pressed with nothing picked falls back
    /// on the fight under way, which is written back into <paramref name="target"/>. The checks
    /// run in the server's order: a target, Energy, Mana, then the ability's own cooldown and the
    /// shared one.
    /// </summary>
    public bool TryResolveSlotPress(int slot, CombatState combat, ref InteractTarget target, uint tick,
        out int abilityId, out InteractTarget resolved, out HotbarRefusal refusal)
    {
        AbilityId ability = At(slot);
        abilityId = (int)ability;
        resolved = InteractTarget.None;

        if (ability == AbilityId.None)
        {
            refusal = HotbarRefusal.Nothing;
            return false;
        }

        if (Abilities.NeedsTarget(ability) && target.IsEmpty && combat != null && combat.IsFighting)
        {
            target = combat.Target;
        }

        refusal = Abilities.NeedsTarget(ability) && target.IsEmpty ? HotbarRefusal.NoTarget : Shortfall(slot);
        if (refusal == HotbarRefusal.None)
        {
            if (!_cooldowns.IsReady((int)ability, tick)) refusal = HotbarRefusal.Cooldown;
            else if (!_cooldowns.CanActivate(ability, tick)) refusal = HotbarRefusal.GlobalCooldown;
        }
        if (refusal != HotbarRefusal.None) return false;

        resolved = target;
        return true;
    }
}
