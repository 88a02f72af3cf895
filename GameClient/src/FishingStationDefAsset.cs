using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// A fishing station, authored. Puts a station declaration behind a
    /// catalogue key so a spawner can place one.
    ///
    /// It behaves like scenery: it stands where it was put and does not
    /// respawn, because a player pitches it rather than a spawner restocking it.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Entity/Fishing Station", fileName = "NewFishingStationDef")]
    public class FishingStationDefAsset : EntityDefAsset
    {
        /// <summary>
        /// The verbs a fishing station offers, put ahead of any authored
        /// options so they are the ones met first.
        /// </summary>
        private static readonly InteractionOption[] StationVerbs =
        {
            InteractionOption.Check,
            InteractionOption.Fish,
        };

        /// <summary>
        /// Fixed to Idle whatever the base asset says, so a station never wanders away from where
        /// it was pitched.
        /// </summary>
        public override EntityBehaviour Behaviour => EntityBehaviour.Idle;

        public override System.Collections.Generic.IReadOnlyList<InteractionOption> Options
        {
            get
            {
                var authored = base.Options;
                // Null or empty authored options return the shared static array itself, with no
                // copy made per read.
                if (authored != null && authored.Count > 0)
                {
                    var both = new System.Collections.Generic.List<InteractionOption>(
                        authored.Count + StationVerbs.Length);
                    both.AddRange(StationVerbs);
                    both.AddRange(authored);
                    return both;
                }
                return StationVerbs;
            }
        }

        public override EntityDef ToCoreDef()
        {
            // Passes Idle explicitly rather than Behaviour, so the core definition agrees with the
            // override even if Behaviour is changed.
            return new EntityDef(
                Id, Key, DisplayName, PrefabKey, OptionArray(),
                EntityBehaviour.Idle, Body, DialogueId, Combat, RespawnTicks, Appearance, BillboardKey, null);
        }

        public override string Validate()
        {
            string common = base.Validate();
            if (common != null) return common;

            // Zero is the only accepted respawn time; negative values pass this check.
            if (RespawnTicks > 0)
            {
                return "has a respawn time, but a fishing station is pitched by a player rather than "
                     + "restocked by a spawner. Set it to 0.";
            }
            return null;
        }
    }
}
