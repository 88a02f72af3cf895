using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// A fish: caught at the water and handed in, where it trains a skill by a fixed
    /// amount of XP per item.
    ///
    /// Its own type rather than a field on <see cref="ItemDefAsset"/>, so the inspector
    /// offers a Quarry item specifically, with its skill and reward.
    ///
    /// <see cref="typicalGrams"/> is the mass of an ordinary one of the species, in
    /// grams; each one caught is weighed around it.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Quarry", fileName = "NewQuarry")]
    public class QuarryDefAsset : ItemDefAsset
    {
        [Tooltip(
            "What an ORDINARY one weighs, in grams — 800 is 0.80 kg. Every one caught is " +
            "weighed around this: most within a fifth either side, and bigger ones rarer and " +
            "rarer with no limit, so a 2x fish is about one in 350 and a 3x one about one in " +
            "77,000. The heaviest a player has caught is their best on the compendium's " +
            "Collection page. 0 means it is never weighed, which is right for anything that " +
            "is not a fish.")]
        [Min(0)]
        [SerializeField] private int typicalGrams;

        // The skill every one of these trains when it is handed in.
        public SkillId Skill => skill;

        // How much XP one of these is worth when it is delivered.
        public int TurnInXp => turnInXp;

        /// <summary>
        /// The inspector fields are handed over as they stand; the negative XP refused by Validate
        /// is passed on unchanged here.
        /// </summary>
        public override ItemDef ToCoreDef() =>
            new QuarryDef(Id, Key, DisplayName, Stackable,
                          skill, turnInXp,
                          IconKey, InspectText, GroundPrefabKey, Value, typicalGrams);

        public override string Validate()
        {
            // Checks from the base item come first, so an asset gets one message at a time and the
            // base one wins.
            var fromBase = base.Validate();
            if (fromBase != null)
            {
                return fromBase;
            }
            // Checked before the pairing rules below, so a negative amount is reported as itself
            // rather than as a mismatch with the skill.
            if (turnInXp < 0)
            {
                return $"is worth {turnInXp} XP, which is not a reward that takes " +
                       "experience away — it is a typo. The file clamps it to 0.";
            }
            // Either half without the other is incoherent:
            //   - a skill but no XP trains nothing
            //   - XP but no skill gives experience to nothing
            if (skill == SkillId.None && turnInXp > 0)
            {
                return $"is worth {turnInXp} XP but pays no skill, so delivering it does " +
                       "nothing. Pick a skill, or set the amount to 0 to say it is worth " +
                       "nothing on purpose.";
            }
            // Together with the check above, only skill-and-XP or neither-with-zero passes;
            // SkillId.None with 0 XP means worth nothing on purpose.
            if (skill != SkillId.None && turnInXp == 0)
            {
                return $"trains {GameCore.Skill.DisplayName(skill)} but is worth 0 XP, so " +
                       "delivering it does nothing a player can see.";
            }
            return null;
        }

        // On the fish rather than on the crate deliberately.
        // The fish knows what catching it was worth, and a crate that named the
        // skill would pay Fishing for an ore somebody dropped inside it.
        [Tooltip("Which skill handing one of these in trains. On the fish rather than on " +
            "the crate deliberately — the fish knows what catching it was worth, and a " +
            "crate that named the skill would pay Fishing for an ore somebody dropped " +
            "in it.")]
        [SerializeField] private SkillId skill = SkillId.Cooking;

        // Per item and never per stack, so a barrel of forty trout pays forty of these
        // - which is what makes a long trip worth more than a short one.
        // Deliberately unrelated to the shoal's own XP, which is what the catch pays
        // at the water and is scaled by how well it was played.
        [Tooltip("What ONE of these is worth when it is delivered. Per item and never " +
            "per stack, so a barrel of forty trout pays forty of these — which is what " +
            "makes a long trip worth more than a short one. Deliberately unrelated to " +
            "the shoal's own XP, which is what the catch pays at the water and is scaled " +
            "by how well it was played.")]
        [SerializeField] private int turnInXp = 10;
    }
}
