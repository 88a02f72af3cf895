using System.Collections.Generic;
using System.Linq;
using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// One sort of interactable, authored as data.
    ///
    /// This is the boundary that keeps fishing in DATA rather than in code:
    /// there is no FishingSpot MonoBehaviour, no RodSpot, no SpearSpot. A new
    /// kind of place to do something is a new asset — a lake, a mining vein, a
    /// herb patch — not a new program.
    ///
    /// Concrete subclasses are small on purpose. Each knows how to say itself
    /// as exactly one core definition, and each list of options is checked
    /// against the same <see cref="InteractionRules"/> the core validates
    /// against, so an asset cannot name an option its behaviour has no handler for.
    /// </summary>
    public abstract partial class InteractableDefAsset : ScriptableObject
    {
        [Tooltip("The authored identity, such as fishing_spot.trout. Lower " +
                 "case, dotted, and stable — this is what a designer reads. The " +
                 "numeric id is assigned by the registry so that nobody ever " +
                 "types one.")]
        [SerializeField] private string key = "";

        [Tooltip("What a player sees it called.")]
        [SerializeField] private string displayName = "";

        [Tooltip("The skill a character must have levelled to use this at all. " +
                 "None means no requirement and is what almost everything in the " +
                 "world carries.\n\n" +
                 "Naming a skill here does two things at once: the server refuses " +
                 "the verb to anybody below the level, and the object appears in " +
                 "that skill's page of the compendium. There is no separate list " +
                 "to keep up to date — the page is built from these fields, which " +
                 "is what stops it promising something nothing checks.")]
        [SerializeField] private SkillId requiresSkill = SkillId.None;

        [Tooltip("The level in that skill. Ignored when the skill is None.\n\n" +
                 "1 is a real answer and not a way of saying 'no requirement': " +
                 "every character starts every skill at 1, so it refuses nobody, " +
                 "and it is how an object says which skill's story it belongs to. " +
                 "That is what puts it at the top of the compendium page rather " +
                 "than leaving it off entirely.")]
        [SerializeField] private int requiresLevel = 1;

        [Tooltip("The quest a character must have progressed in to use this at " +
                 "all, or none — the second gate, beside the level. A door is " +
                 "what usually carries one.\n\n" +
                 "It reads how far the character has EVER been in the quest, not " +
                 "where they are now, so a door a quest opened stays open to " +
                 "somebody replaying it or synced back to a friend. The server " +
                 "refuses the verb on it; the client draws a door's leaf open or " +
                 "shut from it and words the refusal. It is not listed in the " +
                 "compendium, whose pages are per skill.")]
        [SerializeField] private QuestDefAsset requiresQuest;

        [Tooltip("The step of that quest that must have been reached — its " +
                 "label, exactly as the .quest file spells it — or 'complete' for " +
                 "the whole quest finished. Reaching a step is completing the one " +
                 "before it, so a door that opens once 'unlock' is done names the " +
                 "step after 'unlock'. Ignored when no quest is named.")]
        [SerializeField] private string requiresStep = "";

        private const string CompleteWord = "complete";

        [SerializeField, HideInInspector] private int id; // 0 until the registry assigns one

        public abstract InteractableBehaviour Behaviour { get; }
        public abstract IReadOnlyList<InteractionOption> Options { get; }

        /// <summary>This definition as the core's record of it.</summary>
        public abstract InteractableDef ToCoreDef();

        /// <summary>
        /// The number the core uses on the wire and in its databases.
        ///
        /// Assigned by the registry and then frozen. Nobody ever types one.
        /// </summary>
        public int Id => id;

        public string Key => key;
        /// <summary>
        /// Falls back to the key, so a nameless asset still shows something readable.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(displayName) ? key : displayName;

        // Called by InteractableDefRegistry only. Public elsewhere would invite
        // somebody to number an asset by hand.
        internal void AssignId(int assigned) => id = assigned;

        /// <summary>
        /// The client's record of this kind of place: the numbers that do not
        /// arrive from the world, so that a placed spot does not have to know
        /// them and cannot go stale when a yield changes.
        /// </summary>
        public InteractableDef ToClientDef() =>
            new InteractableDef(id, key, DisplayName, Behaviour, OptionArray(), Requirement(),
                                QuestGate(), ClientCatchables(),
                                ClientLookKey(), ClientEmptiedLookKey());

        /// <summary>
        /// What this looks like, as something a client picks up by name at run
        /// time — or an empty string for the picture its kind always shows.
        /// </summary>
        protected virtual string ClientLookKey() => string.Empty;

        /// <summary>
        /// What this looks like once its yield has been taken, or an empty
        /// string for nothing at all.
        /// </summary>
        protected virtual string ClientEmptiedLookKey() => string.Empty;

        /// <summary>
        /// What can be caught here, for the client. Null unless a subclass
        /// says otherwise.
        /// </summary>
        protected virtual Catchable[] ClientCatchables() => null;

        // The one translation from these fields to a requirement, shared by
        // every bake. None when no skill is named.
        protected SkillRequirement Requirement() => requiresSkill != SkillId.None
            ? new SkillRequirement(requiresSkill, requiresLevel)
            : SkillRequirement.None;

        // Likewise for the quest: which step, and 'complete' as the marker for
        // the whole quest finished. The step's label is resolved to its id here,
        // at bake time.
        protected QuestRequirement QuestGate()
        {
            if (requiresQuest == null) return QuestRequirement.None;

            // Trimmed the same way Validate trims it, so what was checked is what is baked.
            string step = (requiresStep ?? string.Empty).Trim();
            // Case-insensitive — a designer who writes 'Complete' and one who
            // writes 'complete' mean the same.
            uint stepId = string.Equals(step, CompleteWord, System.StringComparison.OrdinalIgnoreCase)
                ? uint.MaxValue
                : QuestStep.ComputeId(step);
            // Built only when a quest is named; an empty step is refused by Validate, not here.
            return new QuestRequirement(requiresQuest.Id, stepId);
        }

        /// <summary>The quest this is gated on, or null.</summary>
        public QuestDefAsset RequiresQuestAsset => requiresQuest;

        /// <summary>
        /// True when having NO options is something this asset says on purpose.
        /// A still-fishing place is the case: its options come from the spot it
        /// keeps in the water, which is not this placement's to say.
        /// </summary>
        protected virtual bool OffersNothingOnPurpose => false;

        /// <summary><see cref="Options"/> as the array the core's definitions keep.</summary>
        protected InteractionOption[] OptionArray() => Options?.ToArray() ?? System.Array.Empty<InteractionOption>();

        /// <summary>
        /// Checks this definition can work at all, without fixing anything.
        /// Null when it can; otherwise what is wrong with it.
        /// </summary>
        public virtual string Validate()
        {
            if (string.IsNullOrWhiteSpace(key))
                return "has no key. Give it something like 'fishing_spot.trout'.";

            // Checked before options, since an unnumbered asset would bake as id 0, which placed
            // markers use for no definition.
            if (id <= 0)
                return "has no id. Open the registry asset and press Assign Missing " +
                       "Ids, or re-create it from the Assets > Create menu.";

            // Null and empty are treated alike; only a subclass saying so on purpose may offer
            // nothing.
            if (Options == null || Options.Count == 0)
            {
                if (!OffersNothingOnPurpose)
                    return "offers no verbs, so nothing can be done to it.";
            }

            if (requiresSkill != SkillId.None)
            {
                // 1 is allowed and refuses nobody; the level is checked only when a skill is
                // named, matching Requirement.
                if (requiresLevel < 1 || requiresLevel > XpCurve.MaxLevel)
                    return $"requires {requiresSkill} level {requiresLevel}, which is not a level. " +
                           $"Use 1 to {XpCurve.MaxLevel}, or set the skill to None for no requirement.";
            }

            if (requiresQuest != null)
            {
                string step = (requiresStep ?? string.Empty).Trim();
                if (step.Length == 0)
                    return $"requires quest '{requiresQuest.Key}' but names no step. Give the step that " +
                           $"must have been reached, or '{CompleteWord}' for the whole quest.";
                // 'complete' is matched case-insensitively, as in QuestGate, so both spellings
                // pass here and bake alike.
                if (!string.Equals(step, CompleteWord, System.StringComparison.OrdinalIgnoreCase)
                    && !requiresQuest.HasStep(step))
                    return $"requires step '{step}' of quest '{requiresQuest.Key}', which has no such step.";

                // A door's gate is also checked against the quest itself.
                if (Behaviour == InteractableBehaviour.Door)
                {
                    // Run after the step is known to exist, so the door check only sees a real
                    // step or 'complete'.
                    string doorGate = requiresQuest.ValidateDoorGate(this, step);
                    if (doorGate != null) return doorGate;
                }
            }

            // Read once: Options is a property a subclass may compute on every call.
            IReadOnlyList<InteractionOption> options = Options;
            for (int i = 0; options != null && i < options.Count; i++)
            {
                // Every option must be one the behaviour has a handler for, under the same rules
                // the core uses.
                if (!InteractionRules.Accepts(Behaviour, options[i]))
                    return $"offers '{options[i]}', which the {Behaviour} behaviour " +
                           "cannot carry out. That is a bug in the definition " +
                           "class, not in this asset.";
            }

            return null;
        }
    }
}
