/*
 * Keeps one client-local target and, on each poll, drops it once it no longer resolves in the
 * client it was picked in. The static helpers answer existence, position and display name for each
 * target kind (entity, ground item or placement). TryCycle picks the next interactable entity
 * within CycleRange, nearest first. Target, the client it was chosen in and the candidate buffers
 * are the only state, so Poll should run every frame before Target is read.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace GameCore
{
    /// <summary>
    /// The player&#39;s intent toward the world.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Selection is client-local and never networked. It serves combat and shop targeting,
    /// while the server remains authoritative.
    /// </para>
    /// </remarks>
    public sealed class Selection
    {
        /// <summary>
        /// How far, in world units, Tab will reach for the next target.
        /// </summary>
        public const float CycleRange = 30f;

        public InteractTarget Target { get; private set; }

        public bool HasTarget { get { return !Target.IsEmpty; } }

        /// <summary>
        /// The client the current selection belongs to. Poll compares it by reference to notice a
        /// reconnect or a change of world.
        /// </summary>
        private WorldClient _selectedIn;

        public void Poll(WorldClient client, EntityTable entities, GroundItemTable groundItems)
        {
            if (!ReferenceEquals(client, _selectedIn))
            {
                // Going from no client to the first client keeps a target chosen beforehand.
                // Changing from one client to another, or losing the client, clears it.
                if (_selectedIn != null || client == null)
                {
                    Clear();
                }

                _selectedIn = client;
            }

            if (client == null || Target.IsEmpty)
            {
                return;
            }

            // Once the selected thing has vanished from its table, the selection is dropped rather
            // than left pointing at a stale id.
            if (!StillExists(client, entities, groundItems, Target))
            {
                Clear();
            }
        }

        public void Select(in InteractTarget target)
        {
            Target = target;
        }

        public void Clear()
        {
            Target = InteractTarget.None;
        }

        public static bool StillExists(WorldClient client, EntityTable entities, GroundItemTable groundItems, in InteractTarget target)
        {
            if (client == null || target.IsEmpty)
            {
                return false;
            }

            switch (target.Kind)
            {
                case TargetKind.Entity:
                    EntityTable.Known known;
                    return entities != null && entities.TryGet(target.Id, out known);

                case TargetKind.GroundItem:
                    GroundItemTable.Known item;
                    return groundItems != null && groundItems.TryGet(target.Id, out item);

                // A placement counts as present while it is in the interactables table. An ore
                // field must also still resolve through TryGetPlacementDef.
                case TargetKind.Placement:
                    Interactable placement;
                    if (!client.Interactables.TryGet(target.Id, out placement))
                    {
                        return false;
                    }
                    InteractableDef def;
                    // An unknown definition, or any behaviour other than OreField, needs no
                    // further check.
                    if (!client.Defs.TryGet(placement.DefId, out def) || def.Behaviour != InteractableBehaviour.OreField)
                    {
                        return true;
                    }

                    Interactable runtime;
                    InteractableDef runtimeDef;
                    return client.TryGetPlacementDef(target.Id, out runtime, out runtimeDef);

                default:
                    return false;
            }
        }

        /// <summary>
        /// Whether a placement is a place on the ground rather than a thing to be interacted with.
        /// </summary>
        public static bool IsAPlace(WorldClient client, in Interactable placement)
        {
            InteractableDef def;
            return client != null
                && client.Defs.TryGet(placement.DefId, out def)
                && def.DefaultOption == InteractionOption.None;
        }

        /// <summary>
        /// An ore field is a place exactly when TryGetPlacementDef cannot resolve it. Every other
        /// placement falls back to whether its definition has no default option.
        /// </summary>
        public static bool IsAPlace(WorldClient client, int placementId, in Interactable placement)
        {
            if (client == null)
            {
                return false;
            }
            InteractableDef def;
            if (client.Defs.TryGet(placement.DefId, out def) && def.Behaviour == InteractableBehaviour.OreField)
            {
                Interactable runtime;
                InteractableDef runtimeDef;
                return !client.TryGetPlacementDef(placementId, out runtime, out runtimeDef);
            }
            return IsAPlace(client, placement);
        }

        public static bool TryGetPosition(WorldClient client, EntityTable entities, GroundItemTable groundItems, in InteractTarget target, out Vector3 position)
        {
            position = default(Vector3);
            if (client == null || target.IsEmpty)
            {
                return false;
            }

            float ignoredFacing;
            switch (target.Kind)
            {
                case TargetKind.Entity:
                    // Entities are positioned from their render state; the facing it also returns
                    // is ignored.
                    return client.TryGetEntityRenderState(target.Id, out position, out ignoredFacing);

                case TargetKind.GroundItem:
                    GroundItemTable.Known item;
                    if (groundItems == null || !groundItems.TryGet(target.Id, out item))
                    {
                        return false;
                    }
                    position = item.Position;
                    return true;

                case TargetKind.Placement:
                    Interactable placement;
                    if (!client.Interactables.TryGet(target.Id, out placement))
                    {
                        return false;
                    }
                    position = placement.Position;
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// The display name of the selected object, or the empty string when nothing
        /// named is selected.
        /// </summary>
        public static string NameOf(WorldClient client, EntityTable entities, GroundItemTable groundItems, in InteractTarget target)
        {
            if (client == null || target.IsEmpty)
            {
                return string.Empty;
            }

            EntityTable.Known known;
            GroundItemTable.Known item;
            InteractableDef def;
            switch (target.Kind)
            {
                case TargetKind.Entity:
                    return entities != null && entities.TryGet(target.Id, out known) ? known.DisplayName : string.Empty;

                case TargetKind.GroundItem:
                    if (groundItems == null || !groundItems.TryGet(target.Id, out item))
                    {
                        return string.Empty;
                    }
                    // A stack of more than one with a known definition shows its count, so a
                    // quantity of 5 reads "{name} x5". A single item, or an item with no
                    // definition, shows the bare name.
                    return item.Def != null && item.Quantity > 1
                        ? string.Format("{0} x{1}", item.DisplayName, item.Quantity)
                        : item.DisplayName;

                case TargetKind.Placement:
                    Interactable placement;
                    // Placements are named through TryGetPlacementDef, so an ore field that no
                    // longer resolves has no name.
                    if (!client.TryGetPlacementDef(target.Id, out placement, out def))
                    {
                        return string.Empty;
                    }
                    return def.DisplayName;

                default:
                    return string.Empty;
            }
        }

        public bool TryCycle(WorldClient client, EntityTable entities)
        {
            if (client == null || !client.IsReady || entities == null)
            {
                return false;
            }

            _candidates.Clear();
            _distances.Clear();
            Vector3 position = client.PredictedState.Position;
            float rangeSquared = CycleRange * CycleRange;
            for (int i = 0; i < entities.Ids.Count; i++)
            {
                int runtimeId = entities.Ids[i];
                EntityTable.Known known;
                // Only entities with a definition and a default interaction option can be cycled
                // to.
                if (!entities.TryGet(runtimeId, out known) || known.Def == null || known.Def.DefaultOption == InteractionOption.None)
                {
                    continue;
                }

                Vector3 entityPosition;
                float facing;
                if (!client.TryGetEntityRenderState(runtimeId, out entityPosition, out facing))
                {
                    continue;
                }

                // Squared distances avoid a square root. A CycleRange of 30 gives a cutoff of 900.
                float distance = Vector3.DistanceSquared(entityPosition, position);
                if (distance > rangeSquared)
                {
                    continue;
                }

                // This is an insertion sort that keeps both lists in ascending distance. Because
                // it stops at the first distance not strictly greater, equal distances keep the
                // order of entities.Ids.
                int insertAt = _distances.Count;
                while (insertAt > 0 && _distances[insertAt - 1] > distance)
                {
                    insertAt--;
                }
                _candidates.Insert(insertAt, runtimeId);
                _distances.Insert(insertAt, distance);
            }

            if (_candidates.Count == 0)
            {
                return false;
            }

            // When the target is not an entity, or is not among the candidates, current stays -1,
            // so the nearest candidate (index 0) is chosen.
            int current = -1;
            if (Target.Kind == TargetKind.Entity)
            {
                current = _candidates.IndexOf(Target.Id);
            }
            // The modulo wraps from the farthest candidate back to the nearest. For example, with
            // candidates [7, 3, 9] and target 9 at index 2, (2 + 1) % 3 = 0 selects 7.
            Target = InteractTarget.Entity(_candidates[(current + 1) % _candidates.Count]);
            return true;
        }

        /// <summary>
        /// These buffers are cleared and refilled by every TryCycle call and hold nothing
        /// meaningful between calls.
        /// </summary>
        private readonly List<int> _candidates = new List<int>();
        private readonly List<float> _distances = new List<float>();
    }
}
