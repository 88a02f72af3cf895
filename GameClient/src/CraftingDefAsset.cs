using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// The authored form of a crafting station (<see cref="InteractableBehaviour.Craft"/>).
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Interactable/Crafting Station", fileName = "NewCraftingStation")]
    public class CraftingDefAsset : InteractableDefAsset
    {
        public override InteractableBehaviour Behaviour => InteractableBehaviour.Craft;

        /// <summary>
        /// <b>Use only.</b> A station is there to be used.
        /// </summary>
        private static readonly InteractionOption[] UseOnly = { InteractionOption.Use };
        public override IReadOnlyList<InteractionOption> Options => UseOnly;

        /// <summary>
        /// Every station built from this asset gets Smithing as its craft method; there is no field
        /// to change it.
        /// </summary>
        public override InteractableDef ToCoreDef() => new CraftingDef(Id, Key, DisplayName, OptionArray(), CraftMethod.Instant, Requirement(), QuestGate());
    }
}
