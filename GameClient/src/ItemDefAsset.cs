using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// Authoring source for one item kind. Designers edit these instead of rebuilding the
    /// built-in <see cref="ItemId"/> enum in code: create one from
    /// <c>Assets/Create/Glimgoria/Item</c>, add it to the <see cref="ItemDefRegistry"/>
    /// (the inspector's "Collect Assets From Project" button picks it up), and the number it
    /// is handed will be the same one every client and the identity store already use.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Item", fileName = "NewItem")]
    public class ItemDefAsset : ScriptableObject
    {
        [Tooltip("The authored identity, such as item.raw_trout. Lower case, dotted, and " +
                 "stable — this is what a designer reads, and what /give takes. The numeric " +
                 "id is assigned by the registry so that nobody ever types one.")]
        [SerializeField] private string key = "";

        [Tooltip("What a player sees it called, such as 'Raw trout'.")]
        [SerializeField] private string displayName = "";

        [Tooltip("Whether several of these share one bag slot. Coins do; a fish does not. " +
                 "There is no maximum to author — one global cap covers every stackable item.")]
        [SerializeField] private bool stackable;

        [Tooltip("What one of these is worth to a merchant, in whatever they trade in. This is what a shop " +
                 "PAYS for one; what it CHARGES is this times that shop's own markup, so one number here " +
                 "reprices the item everywhere without visiting a single shop. Leave it at 0 to mean 'cannot " +
                 "be sold' — which is what every item held before shops existed, and the right answer for a " +
                 "quest key.")]
        [SerializeField] private int value;

        [Tooltip("The icon drawn in the bag. It must live somewhere under a folder called Resources — " +
                 "Assets/Resources/ItemIcons is the one this project uses — because the baked file carries " +
                 "the path rather than the image, and Resources.Load is what the client resolves it with. " +
                 "Leaving it empty draws the name alone.")]
        [SerializeField] private Sprite icon;

        [Tooltip("The prose describing this item, written under the stat block in the box that appears when a " +
                 "player points at it. One or two lines; empty is fine and the box just says nothing more, since " +
                 "the name is already at the top of it. Never seen by the server — it is in the client's half " +
                 "of the definition file only.\n\n" +
                 "The field is named after the Inspect menu entry it was written for. That verb is gone and the " +
                 "text is not: the box says the same thing without being asked.")]
        [TextArea(2, 4)]
        [SerializeField] private string inspectText = "";

        [Tooltip("What the client draws when one of these is lying on the floor. Its origin must be at its " +
                 "base, because a position in this game is a pair of feet and the renderer applies no offset. " +
                 "It must live somewhere under a folder called Resources — Assets/Resources/GroundItems is the " +
                 "one this project uses. Leaving it empty falls back to the icon, and then to a placeholder.")]
        [SerializeField] private GameObject groundPrefab;

        /// <summary>
        /// The id is hidden and set only through AssignId, so the number comes from the registry
        /// and is never typed in by hand.
        /// </summary>
        [SerializeField, HideInInspector] private int id;

        public int Id => id;
        public string Key => key;
        /// <summary>
        /// An unnamed item falls back to its key. Validate still refuses it, so this fallback only
        /// shows before baking.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(displayName) ? key : displayName;
        public bool Stackable => stackable;
        public int Value => value;
        public Sprite EditorIcon => icon;

        /// <summary>
        /// This is internal so that only the ledger, in this assembly, can hand out a number.
        /// </summary>
        internal void AssignId(int assigned) => id = assigned;

        public virtual ItemDef ToCoreDef()
        {
            // The base item passes only its shared fields. Subclasses override this method to add
            // their own fields after these.
            return new ItemDef(id, key, DisplayName, stackable, IconKey, inspectText, GroundPrefabKey, value);
        }

        protected string InspectText => inspectText;
        public string IconKey => string.Empty;
        public string GroundPrefabKey => string.Empty;

        /// <summary>A problem that is not an error.
        ///
        /// Read only by the menu that wants to say something without stopping anything. A check
        /// that changes what the game DOES belongs in <see cref="Validate"/>, and this one only
        /// changes what a print statement says.</summary>
        public virtual string Warn()
        {
            return null;
        }

        /// <summary>Null when the asset is fit to be baked; otherwise what a designer should fix.</summary>
        public virtual string Validate()
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return "has no key. Give it something like 'item.raw_trout'.";
            }

            // Key is checked before id, so a brand-new blank asset is told about its key first.
            if (id <= 0)
            {
                return "has no id. Run Glimgoria > Assign Missing Definition Ids, or re-create it from the Assets > Create menu.";
            }

            if (string.IsNullOrWhiteSpace(displayName))
            {
                return "has no display name, so players would see its key in their bag.";
            }

            // The limit is 160 characters of raw text, counted before any wrapping. An empty text
            // passes.
            if (inspectText.Length > 160)
            {
                return "has inspect text longer than 160 " +
                       "characters, which would be cut short in the bag.";
            }

            return null;
        }
    }
}
