using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// What a camp chest pays.
    ///
    /// It is an <see cref="EntityBehaviour.Idle"/> entity. Its Open and Look verbs
    /// are supplied in front of whatever other options the asset carries. What is in it
    /// comes from drop rows like a creature's; every row rolls on its own for each share.
    ///
    /// A chest is not attackable, has no conversation and no respawn time, which is
    /// checked here.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Entity/Camp Chest", fileName = "NewCampChestDef")]
    public class CampChestDefAsset : EntityDefAsset
    {
        [Header("Chest")]
        [Tooltip("What one share of this chest holds. Each row rolls on its own when a share is opened, so a share can hold several things or none — put a chance of 1000 on anything every share should have. Every share is its own roll.")]
        [SerializeField] private DropEntry[] contents;

        /// <summary>
        /// These verbs are always listed first, so Open and Look come before anything that
        /// base.Options adds.
        /// </summary>
        private static readonly InteractionOption[] ChestVerbs =
        {
            InteractionOption.Open,
            InteractionOption.Examine,
        };

        public override EntityBehaviour Behaviour => EntityBehaviour.Idle;

        public override IReadOnlyList<InteractionOption> Options
        {
            get
            {
                IReadOnlyList<InteractionOption> extra = base.Options;
                if (extra == null || extra.Count == 0)
                {
                    // When there are no extras, the shared array is returned as is, so no list is
                    // allocated.
                    return ChestVerbs;
                }

                var merged = new List<InteractionOption>(extra.Count + ChestVerbs.Length);
                merged.AddRange(ChestVerbs);
                merged.AddRange(extra);
                return merged;
            }
        }

        public override EntityDef ToCoreDef()
        {
            return new EntityDef(
                Id, Key, DisplayName, PrefabKey, OptionArray(), EntityBehaviour.Idle,
                Body, DialogueId, Combat, RespawnTicks, Appearance, BillboardKey,
                BuildTable(contents));
        }

        public override string Validate()
        {
            string problem = base.Validate();
            if (problem != null)
            {
                return problem;
            }

            if (Combat != null)
            {
                // A Combat block is what marks an entity as Attackable.
                return "is a camp chest but is Attackable. A chest is opened, not fought — untick Attackable.";
            }

            if (DialogueId != 0)
            {
                return "is a camp chest but has a conversation, which would put Talk beside Open. Clear the dialogue.";
            }

            if (RespawnTicks > 0)
            {
                return "has a respawn time, but a camp chest appears when its camp is cleared and goes when the camp comes back. Set it to 0.";
            }

            // Contents are limited to 16 rows.
            return ValidateTableRows(contents, "holds", "contents rows", 16);
        }

        public override string Warn()
        {
            string problem = base.Warn();
            if (problem != null)
            {
                return problem;
            }

            // A null table is treated as empty: a chest with no rows is valid, but it gets a
            // warning.
            if (BuildTable(contents) == null)
            {
                return "is a camp chest with nothing in it, so every share of it is empty. Add rows under Contents.";
            }

            return null;
        }
    }
}
