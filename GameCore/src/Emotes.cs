using System;

namespace GameCore
{
    /// <summary>
    /// The emote catalogue — code-only, the only place the emote ids are given meaning. The wire carries a raw EmoteId; the display name, hold length,
    /// required feedback points and sound live here. EmoteId.None is the "no current emote" sentinel — it is never in All and never defined.
    /// </summary>
    public static class Emotes
    {
        /// <summary>
        /// How many personal emote slots a player keeps.
        /// </summary>
        public const int SlotCount = 8;

        /// <summary>
        /// What a fresh character has loaded: <see cref="EmoteId.FeedbackScore"/> in slot 1, every other slot <see cref="EmoteId.None"/>.
        /// </summary>
        public static EmoteId[] DefaultSlots()
        {
            // A fresh array is built on every call, so each caller can change its own copy.
            return new[]
            {
                EmoteId.FeedbackScore, EmoteId.None, EmoteId.None, EmoteId.None,
                EmoteId.None, EmoteId.None, EmoteId.None, EmoteId.None
            };
        }

        /// <summary>The name the HUD shows while the emote is held.</summary>
        public static string DisplayName(EmoteId emote) => emote == EmoteId.FeedbackScore ? "Feedback score" : emote.ToString();

        /// <summary>How long the emote visibly holds, in sim ticks; 0 = no animation.</summary>
        public static int HoldTicks(EmoteId emote) => emote == EmoteId.FeedbackScore ? 20 : 0;

        /// <summary>
        /// The feedback points required to play the emote; 0 = no affordability gate.
        /// </summary>
        public static int RequiredFeedbackPoints(EmoteId emote) => emote == EmoteId.FeedbackScore ? 1 : 0;

        /// <summary>The resource path of the sound the client plays for an accepted emote.</summary>
        public static string SoundPath(EmoteId emote) => "Sounds/Emotes/" + emote;

        /// <summary>
        /// The single code-only table: adding an emote is one change here plus its cases in DisplayName/HoldTicks/RequiredFeedbackPoints.
        /// </summary>
        public static readonly EmoteId[] All = { EmoteId.FeedbackScore };

        /// <summary>
        /// None is never in All, so None is never defined.
        /// </summary>
        public static bool IsDefined(EmoteId emote) => Array.IndexOf(All, emote) >= 0;
    }
}
