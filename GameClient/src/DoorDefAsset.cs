using UnityEngine;
using System.Collections.Generic;
using GameCore;

namespace GameClient
{
    /// <summary>
    /// Authored form of <see cref="InteractableBehaviour.Door"/>.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Interactable/Door", fileName = "NewDoor")]
    public class DoorDefAsset : InteractableDefAsset
    {
        public override InteractableBehaviour Behaviour => InteractableBehaviour.Door;

        /// Enter only — the one gesture that means anything for a door.
        private static readonly InteractionOption[] EnterOnly = { InteractionOption.Enter };
        public override IReadOnlyList<InteractionOption> Options => EnterOnly;

        /// <summary>
        /// Built as a plain InteractableDef with the Door behaviour; the three trailing nulls leave
        /// the behaviour-specific data unset.
        /// </summary>
        public override InteractableDef ToCoreDef() =>
            new InteractableDef(Id, Key, DisplayName, InteractableBehaviour.Door, OptionArray(), Requirement(), QuestGate(), null, null, null);

        /// <summary>A gateless door is allowed and is said so here rather than refused at build.</summary>
        public string Warn()
        {
            // Returns null when a quest gate is set, so callers show text only for gateless doors.
            return RequiresQuestAsset == null
                ? "has no quest gate, so anybody may go through it. That is allowed — a shortcut — but it is usually a forgotten field."
                : null;
        }
    }
}
