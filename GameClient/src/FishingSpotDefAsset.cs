using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// A creature whose whole existence is a place you put a hook down.
    ///
    /// No form, no moving, no fight, no respawn and no death: a spot is put out where the
    /// fish are and moved on by the place that shows it.
    /// <see cref="GameCore.FishingSpotPlacement.Compile(WorldManifest)"/> therefore emits no
    /// spawner for it, which is also what keeps the hunt clear of it — the count that
    /// says whether the day's hunt is complete never rises and falls under the question.
    ///
    /// The one option is prepended rather than the Inspector being asked not to forget it,
    /// for the reason <see cref="NodeDefAsset"/> gives for its own: the interaction IS the
    /// creature, and an asset that can be left without it answers "fish" to the player and
    /// "nothing" to the server.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Entity/Fishing Spot", fileName = "NewFishingSpotDef")]
    public class FishingSpotDefAsset : EntityDefAsset
    {
        /// <summary>
        /// Shared and never changed. It is handed out directly when nothing else is declared.
        /// </summary>
        private static readonly InteractionOption[] SpotVerbs = { InteractionOption.Fish };

        public override EntityBehaviour Behaviour => EntityBehaviour.Idle;

        public override IReadOnlyList<InteractionOption>? Options
        {
            get
            {
                IReadOnlyList<InteractionOption>? declared = base.Options;
                // Fish comes first in the list. It is prepended rather than appended, so an asset
                // with no declared options still offers it.
                if (declared == null || declared.Count == 0) { return SpotVerbs; }

                // A new list is built on every read, so the shared array is never added to.
                var options = new List<InteractionOption>(declared.Count + SpotVerbs.Length);
                options.AddRange(SpotVerbs);
                options.AddRange(declared);
                return options;
            }
        }

        /// <summary>
        /// The final null is passed as is, and the Behaviour is fixed to Fishing whatever the asset
        /// holds.
        /// </summary>
        public override EntityDef ToCoreDef() => new EntityDef(
            Id, Key, DisplayName, PrefabKey,
            OptionArray(), EntityBehaviour.Idle, Body,
            DialogueId, Combat, RespawnTicks, Appearance, BillboardKey, null);

        /// <summary>A respawn time is a problem: there is no server side that would ever use it.</summary>
        public override string Validate()
        {
            string baseProblem = base.Validate();
            // A problem from the base check is reported first, and the respawn check only runs
            // once that passes.
            if (baseProblem != null) { return baseProblem; }

            if (RespawnTicks > 0)
            {
                return "has a respawn time, but a fishing spot is put out and moved on by the place " +
                       "that shows it rather than restocked by a spawner. Set it to 0.";
            }

            return null;
        }
    }
}
