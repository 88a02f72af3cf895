using System.Collections.Generic;

namespace GameCore
{
    /// <summary>
    /// Short notices shown in the corner of the screen, such as the "You have…"
    /// line when something lands in the satchel.
    ///
    /// Text, an optional detail and icon, and an expiry — nothing more. Whatever
    /// needs more of the change belongs on the inventory screen.
    /// </summary>
    public sealed class NotificationLog
    {
        /// <summary>How long a notice stays.</summary>
        public const double NoticeSeconds = 6.0;

        /// <summary>More at once than this just covers the screen.</summary>
        private const int MaxActive = 4;

        private readonly List<Notice> _active = new List<Notice>();
        private long _nextId = 1;
        private double _clock;

        /// <summary>What is on screen right now, oldest first.</summary>
        public IReadOnlyList<Notice> Active => _active;

        /// <param name="icon">
        /// The skill this change belongs to, or SkillId.None for an item or
        /// quest reward.
        /// </param>
        public void Post(string text, SkillId icon = SkillId.None, string detail = null)
        {
            if (string.IsNullOrEmpty(text)) return;

            _active.Add(new Notice
            {
                Text = text,
                Detail = string.IsNullOrEmpty(detail) ? null : detail,
                Icon = icon,
                Id = _nextId++,
                ExpiresAt = _clock + NoticeSeconds
            });

            // Only one at a time is added, so dropping the oldest keeps the list at four at most.
            if (_active.Count > MaxActive) _active.RemoveAt(0);
        }

        public void Update(double elapsedSeconds)
        {
            _clock += elapsedSeconds;
            // Expiry is ExpiresAt in post order, so the oldest is always first and the loop stops
            // at the first one still live.
            while (_active.Count > 0 && _clock >= _active[0].ExpiresAt)
                _active.RemoveAt(0);
        }

        /// <summary>Seconds left on a notice, for the borders that drain along with them.</summary>
        public double RemainingFor(in Notice notice) => notice.ExpiresAt - _clock;

        public void Clear() => _active.Clear();

        public struct Notice
        {
            public string Text;

            /// <summary>The numeric part of the change, if any.</summary>
            public string Detail;

            /// <summary>The skill this change belongs to, or None for one without it.</summary>
            public SkillId Icon;
            public long Id;
            /// <summary>
            /// Measured on this log's own clock, so it only makes sense together with RemainingFor
            /// on the same log.
            /// </summary>
            internal double ExpiresAt;
        }
    }
}
