using GameCore;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// A piece of writing: a note, a letter, a plaque, something a person found and could
    /// read.
    ///
    /// Its own type rather than a field on <see cref="ItemDefAsset"/>, so an inspector
    /// offers a Readable specifically with a page to write.
    /// </summary>
    [CreateAssetMenu(menuName = "Glimgoria/Readable", fileName = "NewReadable")]
    public class ReadableDefAsset : ItemDefAsset
    {
        public string Text => text;

        /// <summary>
        /// The text is passed on as typed, with no trim; Validate is what refuses an empty or
        /// overlong one.
        /// </summary>
        public override ItemDef ToCoreDef() =>
            new ReadableDef(Id, Key, DisplayName, Stackable, text,
                            IconKey, InspectText, GroundPrefabKey, Value);

        public override string Validate()
        {
            var fromBase = base.Validate();
            if (fromBase != null)
            {
                return fromBase;
            }
            // Whitespace alone counts as empty, since it would open the same blank window.
            if (string.IsNullOrWhiteSpace(text))
            {
                return "has nothing written in it. A readable with no text opens an " +
                       "empty window; write the page, or make it a plain item.";
            }
            // 4000 is the limit this check uses; exactly 4000 characters passes.
            if (text.Length > 4000)
            {
                return $"has {text.Length} characters of text, more than the " +
                       $"{4000} the definition file carries, so " +
                       "the page would stop mid-sentence. Shorten it, or split the story " +
                       "across two readables.";
            }
            return null;
        }

        // What the page says, as plain text with its line breaks kept.
        // A page or two - Validate refuses more than the definition file carries,
        // and a longer story wants a second readable rather than a longer one.
        [Tooltip("What the page says, drawn in the window that opens when a player reads " +
            "it. Plain text; line breaks are kept. A page or two — the definition file " +
            "caps it at a few thousand characters and Validate says so, and a longer " +
            "story wants a second readable rather than a longer one. Never seen by the " +
            "server: it is in the client's half of the definition file only, so rewording " +
            "it is a Bake Content and no restart.")]
        [TextArea(6, 20)]
        [SerializeField] private string text = "";
    }
}
