using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// The options a target offers, set out as buttons; a choice goes back as
    /// the ordinary interaction request.
    /// </summary>
    public sealed class WorldMenu
    {
        readonly List<InteractionOption> _options = new List<InteractionOption>();
        /// <summary>
        /// The client the menu was built for; Update closes the menu when a different client is
        /// passed.
        /// </summary>
        WorldClient _openedFor;    // a menu never outlives the client it was built on

        /// <summary>What the menu is about.</summary>
        public InteractTarget Target { get; private set; }
        public string Name { get; private set; } = string.Empty;
        public bool IsOpen => !Target.IsEmpty;
        public IReadOnlyList<InteractionOption> Options => _options;

        /// <summary>
        /// What the target offers, built against the client's loaded data; a
        /// target whose kind this client cannot resolve (or with nothing it may
        /// choose) stays closed.
        /// </summary>
        public bool Open(WorldClient client, EntityTable entities, GroundItemTable groundItems, in InteractTarget target)
        {
            // On a refused open the previous menu state stays as it was.
            if (client == null || target.IsEmpty)
                return false;
            _options.Clear();
            string name = Describe(client, entities, groundItems, target, _options);
            // A target offering nothing counts as closed, so an empty menu is never shown.
            if (_options.Count == 0)
                return false;
            _openedFor = client;
            Target = target;
            Name = name;
            return true;
        }

        public void Close()
        {
            _openedFor = null;
            Target = InteractTarget.None;
            Name = string.Empty;
            _options.Clear();
        }

        /// <summary>
        /// Drop the menu once what it was about is no longer known to this
        /// client: an entity that left view, or a different client than the
        /// one it was built on.
        /// </summary>
        public void Update(WorldClient client, EntityTable entities)
        {
            if (!IsOpen)
                return;
            if (client == null || !ReferenceEquals(client, _openedFor))
            {
                Close();
                return;
            }
            // Only entity targets are checked again; ground items and placements stay open until
            // Close is called.
            if (Target.Kind == TargetKind.Entity
                && (entities == null || !entities.TryGet(Target.Id, out _)))
                Close();
        }

        /// <summary>
        /// Fills into with the target's options and returns its display name, or an empty string
        /// when the target is not known.
        /// </summary>
        static string Describe(
            WorldClient client,
            EntityTable entities,
            GroundItemTable groundItems,
            in InteractTarget target,
            List<InteractionOption> into)
        {
            switch (target.Kind)
            {
                case TargetKind.Entity:
                    if (entities != null && entities.TryGet(target.Id, out var entity) && entity.Def != null)
                    {
                        for (int i = 0; i < entity.Def.OptionCount; ++i)
                            Add(into, entity.Def.OptionAt(i));
                        return entity.Def.DisplayName;
                    }
                    return string.Empty;

                case TargetKind.GroundItem:
                    if (groundItems != null && groundItems.TryGet(target.Id, out var item))
                    {
                        Add(into, InteractionOption.PickUp);
                        return item.Def != null ? item.Def.DisplayName : string.Empty;
                    }
                    return string.Empty;

                case TargetKind.Placement:
                    if (client.TryGetPlacementDef(target.Id, out _, out var def))
                    {
                        for (int i = 0; i < def.OptionCount; ++i)
                            Add(into, def.OptionAt(i));
                        return def.DisplayName;
                    }
                    return string.Empty;

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Skips None and repeated options, so each button shows up once and in first-seen order.
        /// </summary>
        static void Add(List<InteractionOption> into, InteractionOption option)
        {
            if (option == InteractionOption.None || into.Contains(option))
                return;
            into.Add(option);
        }
    }
}
