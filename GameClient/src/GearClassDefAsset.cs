using System.Collections.Generic;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// A weapon FAMILY: the abilities that come with wearing one thing rather than another.
    ///
    /// This is its own asset rather than a field on the weapon, because the whole point is
    /// that a childsaber and a robotsaber are two different pieces of gear — different
    /// damage, different prefab, different loops — and point at the SAME set of abilities.
    /// If the enumeration lived on the weapon the two weapons would either duplicate it or disagree,
    /// and one of them would be the answer nobody checks.
    ///
    /// Hotbar entries have always outlived the gear that granted them (a player who logs off
    /// and back on holding nothing keeps the buttons they had). This asset does not change
    /// that — it only decides which buttons a character gets GIVEN.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Gear Class", fileName = "NewGearClass")]
    public sealed class GearClassDefAsset : ScriptableObject
    {
        [Tooltip("What to call this family — Daggers, Plate, Bows. For people reading the "
            + "project; nothing in the game ever draws it, because nothing in the game "
            + "knows a class exists.")]
        [SerializeField] private string displayName = "";

        [Tooltip("What wearing anything of this class puts on the hotbar. Every piece "
            + "pointing at this class grants all of them. Basic Attack does not belong here "
            + "— everybody has it whatever they are carrying.")]
        [SerializeField] private List<AbilityId> abilities = new List<AbilityId>();

        [Tooltip("How swinging anything of this class looks. Leave as None for a plain "
            + "swing — which is what a bare fist does, and a perfectly good answer for a "
            + "class nobody has animated yet. The clip is matched by this name, so adding a "
            + "motion is an AttackAnimation member and a clip cut on the model with no "
            + "wiring in between.")]
        [SerializeField] private AttackAnimation attackAnimation = AttackAnimation.None;

        [Tooltip("Which skill fighting with anything of this class trains. Leave as None for "
            + "Attack, which is what a bare fist trains and what every weapon authored before "
            + "this field did. This is the axis a bow or a staff differs from a sword on — "
            + "point one at a class naming Ranged or Arcana and every weapon in that family "
            + "trains it.")]
        [SerializeField] private SkillId combatSkill = SkillId.None;

        [Tooltip("What kind of tool everything of this class is — a Fishing Rod, a Pickaxe — or None. "
            + "A gather place or a shoal asks for a kind, and any piece of that kind does, worn or in "
            + "the bag, so a copper pickaxe and an iron one both open a vein. A tool is held, so pieces "
            + "of a tool class go in the Weapon slot.")]
        [SerializeField] private ToolKind tool = ToolKind.None;

        /// <summary>
        /// An unnamed class falls back to the asset's file name, so a reader always has something
        /// to go by.
        /// </summary>
        public string DisplayName =>
            string.IsNullOrEmpty(displayName) ? name : displayName;

        public IReadOnlyList<AbilityId> Abilities => abilities;
        public AttackAnimation AttackAnimation => attackAnimation;
        public SkillId CombatSkill => combatSkill;
        public ToolKind Tool => tool;

        /// <summary>The distinct, real abilities in here, sorted so the wire form is
        /// deterministic regardless of how the list was ordered in the inspector.
        /// Duplicates and sentinels are dropped rather than refused.</summary>
        public AbilityId[] AbilityIds()
        {
            var distinct = new List<AbilityId>();
            for (var i = 0; i < abilities.Count; i++)
            {
                // None entries are skipped and repeats are dropped, so [Slash, None, Slash]
                // contributes one Slash. Contains is a linear scan, which is enough for a
                // hotbar-sized list.
                if (abilities[i] != AbilityId.None && !distinct.Contains(abilities[i]))
                {
                    distinct.Add(abilities[i]);
                }
            }
            // Enum sort is by underlying value, so {B, A} and {A, B} in the inspector bake to the
            // same array and the wire form does not depend on the order designers happened to drag
            // them in.
            distinct.Sort();
            return distinct.ToArray();
        }

        public string Validate()
        {
            // A class passes this check if any one of abilities, attack animation, combat skill
            // or tool kind is set. Each of the four is a reason to point at it.
            if (abilities.Count == 0 && attackAnimation == AttackAnimation.None && combatSkill == SkillId.None
                && tool == ToolKind.None)
            {
                return $"gear class '{name}' grants no abilities, names no attack animation, no combat " +
                       "skill and no tool kind, so pointing at it does nothing. Either give it one of the four " +
                       "or clear the Gear Class field on whatever names it.";
            }

            // Checks run slot by slot, and the first offending slot is the one reported. A None
            // slot is reported before a universal ability in the same slot.
            for (var i = 0; i < abilities.Count; i++)
            {
                // Validate refuses a None slot, whereas AbilityIds quietly drops it. The bake and
                // the validator therefore disagree only on assets that would already fail here.
                if (abilities[i] == AbilityId.None)
                {
                    return $"gear class '{name}' has an empty ability slot at index {i}.";
                }

                // Universal abilities are already on every hotbar, so granting one again through a
                // class would add nothing.
                if (GameCore.Abilities.IsUniversal(abilities[i]))
                {
                    return $"gear class '{name}' grants {abilities[i]}, which every character " +
                           "already has whatever they are wearing. Remove it.";
                }
            }

            return null;
        }
    }
}
