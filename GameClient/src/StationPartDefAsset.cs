using GameCore;
using UnityEngine;

namespace GameClient
{
    // The design-time definition of one kind of part a camp can be built from, authored in the editor
    // and serialized as a .asset.
    [CreateAssetMenu(menuName = "Prividor/Fishing/Station Part", fileName = "NewStationPart")]
    public class StationPartDefAsset : ScriptableObject
    {
        // The numeric identity. Assigned by StationPartDefRegistry and kept out of the Inspector.
        [SerializeField, HideInInspector] private int id;

        // The authored identity — "stationpart.barrel_iron". Lower case, dotted, and stable: this is
        // what a designer reads.
        [Tooltip("The authored identity, such as stationpart.barrel_iron. Lower case, dotted, and stable "
                 + "— this is what a designer reads. The numeric id is assigned by the registry so that "
                 + "nobody ever types one.")]
        [SerializeField] private string key = "";

        // What the outfitter writes between the arrows, and what the compendium lists under the level
        // that unlocks this.
        [Tooltip("What the outfitter writes between the cycle arrows, and what the compendium lists "
                 + "under the level that unlocks it — 'Iron barrel'.")]
        [SerializeField] private string displayName = "";

        [Tooltip("Which slot of the station this fits: the floor it stands on, the flag over it, or the "
                 + "barrel the fish go in.")]
        [SerializeField] private StationPartSlot slot = StationPartSlot.Barrel;

        // The one gate a definition carries: a skill and a level, or None where the part can be had at once.
        [Tooltip("The skill a character has to have reached before an outfitter will fit this, or None "
                 + "for a part anybody may pick. A part with a skill here is listed on that skill's "
                 + "compendium page at the level below — there is no second list to edit.")]
        [SerializeField] private SkillId requiresSkill = SkillId.None;
        [Tooltip("The level in that skill. Ignored when the skill is None.")]
        [SerializeField] private int requiresLevel = 1;

        // What to put on the station where this slot stands. Has to live under a Resources folder.
        [Tooltip("What to put on the station. Authored at the origin, at the size it should be on the "
                 + "camp: it is instantiated where the station prefab's own region for this slot stands, "
                 + "and that region is hidden under it. Must live under a Resources folder. Leave it "
                 + "empty for a part whose art is still being made — the station draws its standard one "
                 + "for that slot.")]
        [SerializeField] private GameObject prefab;

        public int Id => id;
        /// <summary>
        /// Null-coalesced so callers never see null, even from an asset serialized without these
        /// fields.
        /// </summary>
        public string Key => key ?? string.Empty;
        public string DisplayName => displayName ?? string.Empty;
        public StationPartSlot Slot => slot;

        /// <summary>
        /// With no skill the level is dropped entirely, whatever the field holds.
        /// </summary>
        public SkillRequirement Requirement => requiresSkill == SkillId.None
            ? SkillRequirement.None
            : new SkillRequirement(requiresSkill, requiresLevel);

        // The prefab's Resources-relative path; this build resolves none, so it is always empty.
        public string PrefabKey => string.Empty;

        /// <summary>
        /// Only the registry should call this; an id set anywhere else is not recorded in the
        /// ledger.
        /// </summary>
        public void AssignId(int assigned) => id = assigned;

        public StationPartDef ToCoreDef() => new StationPartDef(Id, Key, DisplayName, slot, Requirement, PrefabKey);

        // Null when the asset may be baked, or the reason it may not.
        public string Validate()
        {
            // Checks run in order and only the first problem is returned, so fixing one can reveal
            // the next.
            if (id <= 0)
            {
                return "has no id. Run Prividor > Assign Missing Definition Ids, or re-create it from the Assets > Create menu.";
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                return "has no key. Give it one like stationpart.barrel_iron.";
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                return "has no display name, so the outfitter would draw a blank between its arrows and "
                    + "the compendium a blank row.";
            }

            if (!StationPartSlots.IsDefined((byte)slot))
            {
                // Cast through byte because that is the width IsDefined checks against.
                return $"names slot {(int)(byte)slot}, which this build does not have.";
            }

            if (requiresSkill != SkillId.None
                && (requiresLevel < 1 || requiresLevel > XpCurve.MaxLevel))
            {
                return $"requires {requiresSkill} level {requiresLevel}, which is not a level. "
                    + "Levels run from 1 to 100.";
            }

            if (prefab != null && PrefabKey.Length == 0)
            {
                return "has a prefab that is not under a Resources folder, so the client could never load "
                    + "it. Move it under Assets/Resources.";
            }

            // A path longer than the definition format can carry.
            if (PrefabKey.Length > 96)
            {
                return string.Format("has a prefab path longer than {0} ", 96)
                    + "characters, which the definition format cannot carry.";
            }

            return null;
        }
    }
}
