using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Something a quest step asks somebody to do at, that has to be nameable from cold start
    /// — the cauldron, and the other things an errand says "use" about.
    /// Rides the interaction channel like any other object; the quest is what says it is the point.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Interactable/Quest Object", fileName = "NewQuestObject")]
    public class QuestObjectDefAsset : InteractableDefAsset
    {
        [Tooltip("A place rather than a thing: it offers no verb, so no [E] prompt appears anywhere inside its"
            + " reach, and pressing the key at it sends nothing. Tick this for the marker an 'ambush ... at' or a"
            + " 'summon ... at' line names — its placement's radius is then the size of the place, which is how"
            + " far away somebody on the step may be when the ambush springs or the NPC appears. A stone or a lever"
            + " a 'use' step names leaves it off.")]
        [SerializeField] private bool placeOnly;

        static readonly InteractionOption[] UseOnly = { InteractionOption.Use };
        static readonly InteractionOption[] Nothing = new InteractionOption[0];

        public override InteractableBehaviour Behaviour => InteractableBehaviour.Quest;
        public override IReadOnlyList<InteractionOption> Options => placeOnly ? Nothing : UseOnly;

        public bool IsPlaceOnly => placeOnly;

        public override string Validate()
        {
            // A place-only marker skips the base checks. It needs only a key and an id, because it
            // offers no verb to validate.
            if (!placeOnly) return base.Validate();
            if (!string.IsNullOrWhiteSpace(Key))
                return Id > 0 ? null
                    : "has no id. Open the registry asset and press Assign Missing Ids, or re-create it from the Assets > Create menu.";
            return "has no key. Give it something like 'questobject.devotee_ambush'.";
        }

        public override InteractableDef ToCoreDef() => new InteractableDef(
            Id, Key, DisplayName, InteractableBehaviour.Quest, OptionArray(),
            Requirement(), QuestGate(), null, null, null);
    }
}
