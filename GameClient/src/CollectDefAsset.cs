using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// The authored form of <see cref="InteractableBehaviour.Collect"/> — a station that
    /// <i>receives</i> something.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Interactable/Collection Point", fileName = "NewCollectionPoint")]
    public class CollectDefAsset : InteractableDefAsset
    {
        /// <summary>
        /// Delivery is the only option offered, whatever the base class would otherwise list.
        /// </summary>
        public override InteractableBehaviour Behaviour => InteractableBehaviour.Collect;

        /// A receiver, not a thing to use: it is given something.
        private static readonly InteractionOption[] DeliverOnly = { InteractionOption.Deliver };
        public override IReadOnlyList<InteractionOption> Options => DeliverOnly;

        /// <summary>
        /// Which skill's quarry it takes — <c>SkillId.None</c> for the one that takes anything.
        /// </summary>
        [Tooltip("Which skill's quarry this will take. NONE means it takes anything — note that is the opposite of what an empty field usually means here, and it is deliberate: an unfilled crate should be one that works, not one that silently refuses everybody. Anything else means it takes only items authored to train that skill, so a fishmonger will not accept your ore.")]
        [SerializeField] private SkillId accepts = SkillId.None;

        /// <summary>
        /// NONE takes anything; any other skill restricts delivery to items authored for that
        /// skill.
        /// </summary>
        public SkillId Accepts => accepts;

        /// <summary>
        /// The argument order must match the CollectDef constructor; the options come from
        /// OptionArray, which is built by the base class.
        /// </summary>
        public override InteractableDef ToCoreDef() => new CollectDef(
            Id,
            Key,
            DisplayName,
            OptionArray(),
            accepts,
            Requirement(),
            QuestGate());
    }
}
