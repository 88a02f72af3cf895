using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore;

/// <summary>
/// The client half of prediction. Decides what a key press means and tracks
/// the interaction the server reports. It does NOT simulate movement; this
/// class only predicts WHETHER an interaction would be allowed to start.
///
/// Prediction here is advisory and cosmetic: the prediction can show an
/// option the server refuses, and the server's answer always arrives in
/// <see cref="WorldClient.TryDequeueInteraction"/>.
/// </summary>
public sealed class InteractionState
{
    /// <summary>How long an end notice waits before vanishing, in the same clock <see cref="Update"/> advances.</summary>
    public const double NoticeSeconds = 3.0;

    /// <summary>The active TARGET — an Entity, a GroundItem, or a Placement, and EMPTY when nothing is in hand.</summary>
    public InteractTarget ActiveTarget { get; private set; }

    /// <summary>
    /// The active PLACEMENT's id — the Placement alternative of
    /// <see cref="ActiveTarget"/>, or 0 whenever the target is empty or names
    /// another kind. Derived, not stored, so the two can never drift apart.
    /// </summary>
    public int ActiveId => ActiveTarget.Kind == TargetKind.Placement ? ActiveTarget.Id : 0;

    /// <summary>The active option, or <see cref="InteractionOption.None"/> when nothing is in hand.</summary>
    public InteractionOption ActiveOption { get; private set; } = InteractionOption.None;

    /// <summary>
    /// Why the last interaction ENDED, while its notice is still up.
    /// <see cref="InteractionEnd.None"/> when nothing is pending — including while an
    /// interaction runs, and when one ended by being stopped.
    /// </summary>
    public InteractionEnd LastEnd { get; private set; } = InteractionEnd.None;

    /// <summary>
    /// Whether an interaction was in hand when the last server message arrived.
    /// </summary>
    public bool LastEndWasRunning { get; private set; }

    /// <summary>
    /// The clock checked against <see cref="_noticeExpiresAt"/> — the sum of the
    /// elapsed seconds handed to <see cref="Update"/>.
    /// </summary>
    private double _clock;
    private double _noticeExpiresAt;

    private readonly List<Faced> _faced = new();

    /// <summary>The client that last gave this state a tick.</summary>
    private WorldClient _drainedFor;

    /// <summary>Whether an interaction is in hand at all.</summary>
    public bool IsInteracting => !ActiveTarget.IsEmpty;

    /// <summary>
    /// Drains the client's interaction echoes into the state, then lets its
    /// notice expire.
    /// </summary>
    public void Update(WorldClient client, double elapsedSeconds)
    {
        // The clock advances before the client check, so the notice timing stays on one continuous
        // clock even across a client change.
        _clock += elapsedSeconds;

        // The echoes and the notice belong to the CLIENT they arrived on, not
        // to whoever the state is later pointed at.
        if (!ReferenceEquals(client, _drainedFor))
        {
            _drainedFor = client;
            ActiveTarget = InteractTarget.None;
            ActiveOption = InteractionOption.None;
            LastEnd = InteractionEnd.None;
            LastEndWasRunning = false;
            _noticeExpiresAt = 0;
        }

        // Passing null still resets the state through the check above, then drains nothing.
        if (client == null) return;

        while (client.TryDequeueInteraction(out InteractionMessage accepted))
        {
            // Sampled before the message overwrites the target, so this records whether something
            // was running before this reply.
            bool endedRunning = IsInteracting;

            ActiveTarget = accepted.Target;
            ActiveOption = accepted.Option;
            LastEndWasRunning = endedRunning;

            // Only a reply with an empty target and a real reason starts a notice; being stopped
            // ends silently.
            if (accepted.Target.IsEmpty
                && accepted.Reason != InteractionEnd.None
                && accepted.Reason != InteractionEnd.Stopped)
            {
                LastEnd = accepted.Reason;
                _noticeExpiresAt = _clock + NoticeSeconds;
            }
            else
            {
                LastEnd = InteractionEnd.None;
                _noticeExpiresAt = 0;
            }
        }

        // Checked after draining, so a notice raised in this same call with a positive
        // NoticeSeconds survives at least until a later tick.
        if (LastEnd != InteractionEnd.None && _clock >= _noticeExpiresAt)
            LastEnd = InteractionEnd.None;
    }

    /// <summary>
    /// Picks the nearest placement within its own radius whose definition has a
    /// default option. <paramref name="id"/> is its server-assigned id, 0 when
    /// nothing is found or the client is not ready.
    /// </summary>
    public bool TryGetTarget(WorldClient client, out int id, out Interactable interactable, out InteractableDef def)
    {
        id = 0;
        interactable = default;
        def = null;

        if (client == null || !client.IsReady) return false;

        Vector3 at = client.PredictedState.Position;
        InteractableSet interactables = client.Interactables;
        float best = float.PositiveInfinity;

        for (int i = 0; i < interactables.Count; i++)
        {
            Interactable candidate = interactables.At(i);
            float distanceSquared = candidate.DistanceSquaredTo(at);
            // Radius is compared squared to avoid a square root. The >= check means that of two
            // equally near candidates, the first in index order wins.
            if (distanceSquared > candidate.Radius * candidate.Radius || distanceSquared >= best)
                continue;

            // Placement ids are index + 1, the same rule InteractableSet.TryGet uses.
            if (client.TryGetPlacementDef(i + 1, out Interactable knownInteractable, out InteractableDef knownDef)
                && knownDef.DefaultOption != InteractionOption.None)
            {
                best = distanceSquared;
                id = i + 1;
                interactable = candidate;
                def = knownDef;
            }
        }

        return id != 0;
    }

    /// <summary>
    /// Which interaction a key press means: while one is in hand, the press is
    /// consumed with no new target; otherwise an active selection's verb, then
    /// the faced target, then the nearest placement, then the nearer of the
    /// nearest ground item and the nearest actionable entity.
    /// </summary>
    /// <param name="client">The session every geometric read goes through; null decides nothing.</param>
    /// <param name="entities">The entity table, read for people within reach; null is read as empty.</param>
    /// <param name="groundItems">The ground-item table, read for goods within reach; null is read as empty.</param>
    /// <param name="selection">An active selection; null decides exactly as one with no target.</param>
    /// <param name="target">The target the press lands on, or <see cref="InteractTarget.None"/>.</param>
    /// <param name="option">The option for <paramref name="target"/>, or <see cref="InteractionOption.None"/>.</param>
    public bool TryResolveKeyPress(
        WorldClient client,
        EntityTable entities,
        GroundItemTable groundItems,
        Selection selection,
        out InteractTarget target,
        out InteractionOption option)
    {
        target = InteractTarget.None;
        option = InteractionOption.None;

        // A press while something is running returns true with an empty target, so it is consumed
        // and nothing new starts.
        if (IsInteracting)
            return true;

        // A SELECTION answers first, with its verb re-derived through the same
        // rule a hover would use (VerbFor below).
        if (selection != null && selection.HasTarget)
        {
            // A selection whose verb comes back None falls through to the facing and distance
            // picks rather than swallowing the press.
            option = VerbFor(client, entities, selection.Target);
            if (option != InteractionOption.None)
            {
                target = selection.Target;
                return true;
            }

            option = InteractionOption.None;
        }

        // A FACED target answers next; the nearest-distance picks below cover
        // only what nothing faced claimed.
        if (TryGetFacedTarget(client, entities, groundItems, out target, out option))
            return true;

        if (TryGetTarget(client, out int placementId, out _, out InteractableDef def))
        {
            target = InteractTarget.Placement(placementId);
            option = def.DefaultOption;
            // The nearest placement is always chosen over entities and ground items once one is
            // found, even when those are closer.
            return option != InteractionOption.None;
        }

        bool entityInRange = TryGetEntityTarget(client, entities, out int entityId, out EntityDef person, out float entityDistance);
        // A ground item wins only when it is strictly nearer, so an entity at the same distance is
        // preferred. Both distances are squared, so comparing them directly is sound.
        if (TryGetGroundItemTarget(client, groundItems, out int groundItemId, out float groundItemDistance)
            && (!entityInRange || groundItemDistance < entityDistance))
        {
            target = InteractTarget.GroundItem(groundItemId);
            option = InteractionOption.PickUp;
            return true;
        }

        if (entityInRange)
        {
            target = InteractTarget.Entity(entityId);
            option = InteractVerb(person);
            // An entity with no usable verb leaves the press unresolved and returns false.
            if (option != InteractionOption.None) return true;
        }

        return false;
    }

    /// <summary>
    /// Among every interaction TARGET (entity, placement, or ground item)
    /// standing inside this player's front cone right now, the faced one
    /// closest to dead-ahead and NEAREST among those — whichever kind — with
    /// its option. False when nothing nameable is both faced and in range.
    /// </summary>
    /// <remarks>
    /// Near-equally-faced (within <see cref="InteractionRules.EquallyFacedDegrees"/>)
    /// decides by distance alone.
    /// </remarks>
    private bool TryGetFacedTarget(WorldClient client, EntityTable entities, GroundItemTable groundItems,
        out InteractTarget target, out InteractionOption option)
    {
        target = InteractTarget.None;
        option = InteractionOption.None;
        // The list is shared across calls and cleared first, so candidates from an earlier press
        // never linger.
        _faced.Clear();

        if (client == null || !client.IsReady) return false;

        CharacterState self = client.PredictedState;
        Vector3 at = self.Position;
        float radians = self.Yaw * (float)(Math.PI * 2.0 / 65536.0);
        float forwardX = MathF.Sin(radians);
        float forwardZ = MathF.Cos(radians);

        InteractableSet interactables = client.Interactables;
        for (int i = 0; i < interactables.Count; i++)
        {
            Interactable candidate = interactables.At(i);
            float distanceSquared = candidate.DistanceSquaredTo(at);
            if (distanceSquared > candidate.Radius * candidate.Radius) continue;
            if (!client.TryGetPlacementDef(i + 1, out Interactable knownInteractable, out InteractableDef def)
                || def.DefaultOption == InteractionOption.None) continue;

            Consider(in at, in candidate.Position, forwardX, forwardZ, distanceSquared,
                InteractTarget.Placement(i + 1), def.DefaultOption);
        }

        if (entities != null)
            foreach (int id in entities.Ids)
            {
                if (!entities.TryGet(id, out EntityTable.Known known) || known.Def == null) continue;

                InteractionOption verb = InteractVerb(known.Def);
                if (verb == InteractionOption.None) continue;
                if (!client.TryGetEntityRenderState(id, out Vector3 entityAt, out float _)) continue;

                float distanceSquared = Vector3.DistanceSquared(entityAt, at);
                // Four metres, matching InteractionRules.TalkRange and the entity range used by
                // TryGetEntityTarget and IsInRange.
                if (distanceSquared > InteractionRules.TalkRange * InteractionRules.TalkRange) continue;

                Consider(in at, in entityAt, forwardX, forwardZ, distanceSquared, InteractTarget.Entity(id), verb);
            }

        if (groundItems != null)
        {
            // The same two metres as InteractionRules.PickUpRange.
            const float pickUpRange = InteractionRules.PickUpRange;

            foreach (int id in groundItems.Ids)
            {
                if (!groundItems.TryGet(id, out GroundItemTable.Known known)) continue;

                Vector3 itemAt = known.Position;
                float distanceSquared = Vector3.DistanceSquared(itemAt, at);
                if (distanceSquared > pickUpRange * pickUpRange) continue;

                Consider(in at, in itemAt, forwardX, forwardZ, distanceSquared, InteractTarget.GroundItem(known.GroundItemId), InteractionOption.PickUp);
            }
        }

        if (_faced.Count == 0) return false;
        // The same ten degrees as InteractionRules.EquallyFacedDegrees.
        const float equalAngleEpsilon = InteractionRules.EquallyFacedDegrees; // degrees — tolerance for "same as the min".
        float least = float.PositiveInfinity;
        for (int i = 0; i < _faced.Count; i++) least = MathF.Min(least, _faced[i].Degrees);

        float nearest = float.PositiveInfinity;
        for (int i = 0; i < _faced.Count; i++)
        {
            Faced faced = _faced[i];
            // Every candidate within ten degrees of the best angle is in play, and among those the
            // nearest wins. So a closer target slightly off-centre beats a farther one dead ahead.
            if (faced.Degrees > least + equalAngleEpsilon) continue;
            // The >= check means that of two equally near candidates, the earliest added wins:
            // placements first, then entities, then ground items.
            if (faced.DistanceSquared >= nearest) continue;
            nearest = faced.DistanceSquared;
            target = faced.Target;
            option = faced.Option;
        }
        return true;
    }

    /// <summary>
    /// Records one candidate — an entity, a ground item, or a placement — when
    /// it lies inside the facing cone, with its option, its angle off facing
    /// and its squared distance.
    /// </summary>
    private void Consider(in Vector3 from, in Vector3 at, float forwardX, float forwardZ,
        float distanceSquared, InteractTarget target, InteractionOption option)
    {
        float degrees = InteractionRules.DegreesOffFacing(in from, forwardX, forwardZ, in at);
        if (degrees > InteractionRules.FacingHalfAngleDegrees) return;
        _faced.Add(new Faced { Target = target, Option = option, Degrees = degrees, DistanceSquared = distanceSquared });
    }

    /// <summary>The pick with no selection.</summary>
    public bool TryResolveKeyPress(WorldClient client, EntityTable entities, GroundItemTable groundItems, out InteractTarget target, out InteractionOption option)
        => TryResolveKeyPress(client, entities, groundItems, null, out target, out option);

    /// <summary>The pick with no entity table, no ground items and no selection.</summary>
    public bool TryResolveKeyPress(WorldClient client, out InteractTarget target, out InteractionOption option)
        => TryResolveKeyPress(client, null, null, null, out target, out option);

    /// <summary>
    /// The option a given target answers to, in the same bars the pick uses:
    /// a dropped good is PickUp, a placement carries its own default, a person
    /// answers with <see cref="InteractVerb"/>.
    /// </summary>
    /// <param name="client">The session every kind is read through; null decides nothing.</param>
    /// <param name="entities">The entity table an Entity target is read from.</param>
    /// <param name="target">Whatever a key press resolved to, or nothing.</param>
    public static InteractionOption VerbFor(WorldClient client, EntityTable entities, in InteractTarget target)
    {
        if (client == null || target.IsEmpty) return InteractionOption.None;

        switch (target.Kind)
        {
            case TargetKind.Entity:
                // The first lookup only rules out an absent entity; a present entry with a null
                // definition still yields None through InteractVerb.
                if (entities == null || !entities.TryGet(target.Id, out var _)) return InteractionOption.None;
                return InteractVerb(entities.TryGet(target.Id, out EntityTable.Known known) ? known.Def : null);

            case TargetKind.GroundItem:
                // Any ground-item target answers PickUp without checking that the item still
                // exists.
                return InteractionOption.PickUp;

            case TargetKind.Placement:
                if (!client.TryGetPlacementDef(target.Id, out Interactable _, out InteractableDef def)) return InteractionOption.None;
                return def.DefaultOption;

            default:
                return InteractionOption.None;
        }
    }

    /// <summary>
    /// Whether a target is still close enough to stand near: an entity within
    /// four metres, a ground item within pick-up range, a placement within its
    /// own radius.
    /// </summary>
    public static bool IsInRange(WorldClient client, GroundItemTable groundItems, in InteractTarget target)
    {
        if (client == null || !client.IsReady || target.IsEmpty) return false;
        var at = client.PredictedState.Position;

        switch (target.Kind)
        {
            case TargetKind.Entity:
                return client.TryGetEntityRenderState(target.Id, out var entityPosition, out _)
                    && Vector3.DistanceSquared(entityPosition, at) <= InteractionRules.TalkRange * InteractionRules.TalkRange;

            case TargetKind.GroundItem:
                return groundItems != null
                    && groundItems.TryGet(target.Id, out GroundItemTable.Known known)
                    && Vector3.DistanceSquared(known.Position, at)
                        <= InteractionRules.PickUpRange * InteractionRules.PickUpRange;

            case TargetKind.Placement:
                // Reads the placement directly, without the definition check the pick uses, so a
                // placement with no known definition can still be in range.
                if (!client.Interactables.TryGet(target.Id, out Interactable placement)) return false;
                float placementRadius = placement.Radius;
                return placement.DistanceSquaredTo(at) <= placementRadius * placementRadius;

            default:
                return false;
        }
    }

    /// <summary>
    /// The nearest dropped good the ground-item table finds for this player's
    /// position. False with nothing dropped there.
    /// </summary>
    public bool TryGetGroundItemTarget(WorldClient client, GroundItemTable groundItems, out int groundItemId, out float distanceSquared)
    {
        groundItemId = 0;
        distanceSquared = float.PositiveInfinity;

        if (client == null || !client.IsReady || groundItems == null) return false;
        return groundItems.TryFindNearest(client.PredictedState.Position, out groundItemId, out distanceSquared);
    }

    /// <summary>
    /// The nearest entity within four metres that has an option this surface
    /// can act on right now.
    /// </summary>
    /// <param name="client">The session every position is read through; null finds nothing.</param>
    /// <param name="entities">The world's dynamic occupants; null finds nothing.</param>
    /// <param name="entityId">The nearest actionable one's id, 0 when none.</param>
    /// <param name="def">Its definition, null when none.</param>
    /// <param name="distanceSquared"><c>PositiveInfinity</c> with nothing found.</param>
    public bool TryGetEntityTarget(WorldClient client, EntityTable entities, out int entityId, out EntityDef def, out float distanceSquared)
    {
        entityId = 0;
        def = null;
        distanceSquared = float.PositiveInfinity;

        if (client == null || !client.IsReady || entities == null) return false;
        Vector3 at = client.PredictedState.Position;
        const float actionRangeSquared = InteractionRules.TalkRange * InteractionRules.TalkRange;

        foreach (int id in entities.Ids)
        {
            if (!entities.TryGet(id, out EntityTable.Known known) || known.Def == null) continue;
            if (InteractVerb(known.Def) == InteractionOption.None) continue;
            if (!client.TryGetEntityRenderState(id, out Vector3 entityAt, out float _)) continue;

            float squared = Vector3.DistanceSquared(entityAt, at);
            if (squared > actionRangeSquared) continue;
            // Strict comparison keeps the first of two equally near entities in the table's order.
            if (squared >= distanceSquared) continue;

            distanceSquared = squared;
            entityId = id;
            def = known.Def;
        }

        return entityId != 0;
    }

    /// <summary>
    /// The verb an entity answers to: the first option in its own list that is
    /// neither <see cref="InteractionOption.None"/> nor
    /// <see cref="InteractionOption.Attack"/>, or None when there is none.
    /// </summary>
    public static InteractionOption InteractVerb(EntityDef def)
    {
        if (def == null) return InteractionOption.None;
        for (int i = 0; i < def.OptionCount; i++)
        {
            InteractionOption option = def.OptionAt(i);
            // Attack is never offered by a key press; the first other non-None option in the list
            // wins.
            if (option == InteractionOption.None || option == InteractionOption.Attack) continue;
            return option;
        }
        return InteractionOption.None;
    }

    private struct Faced
    {
        public InteractTarget Target;
        public InteractionOption Option;
        public float Degrees;
        public float DistanceSquared;
    }
}
