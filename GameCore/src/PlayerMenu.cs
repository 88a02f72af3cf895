using System;
using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// What clicking a person offers, and over whom it acts.
    ///
    /// Built here rather than in the renderer so the set of choices is
    /// testable: which ones are on offer depends on whether this person is
    /// already in your party, and that decision is the whole of what the
    /// screen can get wrong.
    /// </summary>
    public sealed class PlayerMenu
    {
        /// <summary>The id of nobody — a menu that is not open.</summary>
        public const int NoCharacter = 0;

        private WorldClient _openedFor;

        public int CharacterId { get; private set; }
        public string Name { get; private set; } = string.Empty;
        public bool IsOpen => CharacterId != NoCharacter;

        public IReadOnlyList<PlayerOption> Options => _options;
        private readonly List<PlayerOption> _options = new List<PlayerOption>();

        public void Open(WorldClient client, int characterId, string name, bool inYourParty)
        {
            if (characterId == NoCharacter)
            {
                Close();
                return;
            }

            // Tied to this connection so Update can close the menu once the client changes.
            _openedFor = client;
            CharacterId = characterId;
            Name = name ?? string.Empty;

            _options.Clear();
            // They are already with you, so there is nothing left to invite.
            if (!inYourParty) _options.Add(PlayerOption.Invite);
            _options.Add(PlayerOption.Trade);
            _options.Add(PlayerOption.Whisper);
            _options.Add(PlayerOption.ViewSkills);
        }

        public void Close()
        {
            _openedFor = null;
            CharacterId = NoCharacter;
            Name = string.Empty;
            _options.Clear();
        }

        /// <summary>
        /// Closes the menu once the person it was opened on has gone — left
        /// the zone, disconnected, or quite simply walked off while it hung
        /// open. Acting on them then would do nothing and say it did.
        /// </summary>
        public void Update(WorldClient client)
        {
            if (!IsOpen) return;

            // Losing the name on this client means they have gone from view, and the menu closes.
            if (client == null || !ReferenceEquals(client, _openedFor) ||
                !client.TryGetName(CharacterId, out _))
            {
                Close();
            }
        }
    }

    /// <summary>
    /// Chat text as it is allowed onto the wire.
    ///
    /// Control characters and runs of whitespace collapse to a single space,
    /// leading and trailing ones are dropped, and the result is cut to a
    /// length in characters without splitting a surrogate pair.
    /// </summary>
    public static class PlayerText
    {
        /// <summary>What a character may be called.</summary>
        public const int MaxNameLength = 24;

        /// <summary>What one message may say.</summary>
        public const int MaxMessageLength = 128;

        /// <summary>
        /// Four bytes per character times 24 and 128, which covers UTF-8 at the most; not checked
        /// here.
        /// </summary>
        public const int MaxNameBytes = 96;
        public const int MaxMessageBytes = 512;

        public static string SanitizeName(string value) => Sanitize(value, MaxNameLength);
        public static string SanitizeMessage(string value) => Sanitize(value, MaxMessageLength);

        public static string Sanitize(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || maxLength <= 0) return string.Empty;

            var builder = new System.Text.StringBuilder(value.Length);
            bool pendingSpace = false;

            foreach (char c in value)
            {
                // A space is only owed after some text, so leading blanks are dropped and runs
                // turn into one space.
                if (char.IsControl(c) || char.IsWhiteSpace(c)) pendingSpace = builder.Length > 0;
                else
                {
                    if (pendingSpace) { builder.Append(' '); pendingSpace = false; }
                    builder.Append(c);
                }
            }

            var cleaned = builder.ToString();
            if (cleaned.Length <= maxLength) return cleaned;

            // Never split a surrogate pair: a fraction of a glyph on one side
            // of the link and a replacement mark on the other.
            int cut = char.IsHighSurrogate(cleaned[maxLength - 1]) ? maxLength - 1 : maxLength;
            // Trimmed again because the cut can leave a trailing space; the result can be shorter
            // than the limit.
            return cleaned.Substring(0, cut).TrimEnd();
        }
    }
}
