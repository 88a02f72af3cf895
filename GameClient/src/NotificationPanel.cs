using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The notification box: a small line that appears for a few seconds when
    /// something happens, then goes away.
    ///
    /// It is not a window. Windows are for things you keep open and use; this
    /// says "you reached level 5" and leaves, and while it is there it takes no
    /// input at all, so the world and the menu behind it still work.
    ///
    /// The things it announces are events rather than state — a level is
    /// reached, an item is found — so it keeps its own last-seen marks rather
    /// than comparing snapshots.
    /// </summary>
    public sealed class NotificationPanel : MonoBehaviour
    {
        private SimRunner _runner;

        // Separated out so it can be told apart from the UI sounds and from the
        // game noises, and handed to a different file later.
        private const string SoundResource = "Sounds/Notifications/Notification";
        private const string CampClearedSoundResource = "Sounds/Notifications/CampCleared";
        private const string CompendiumSoundResource = "Sounds/Notifications/CompendiumUpdate";
        private const string LayerClass = "notification-layer";

        private readonly NotificationLog _log = new NotificationLog();
        private WorldClient _postedFor;

        // Which element belongs to which notice id, so a notice that is still
        // there is restyled rather than being rebuilt every frame.
        private readonly Dictionary<long, NoticeView> _shown = new Dictionary<long, NoticeView>();
        /// <summary>
        /// Filled by Sweep with the ids to drop, then emptied; kept as a field so no list is
        /// allocated each frame.
        /// </summary>
        private readonly List<long> _stale = new List<long>();
        /// <summary>
        /// Rebuilt on every Refresh from the log's active notices; any shown id missing from it is
        /// swept.
        /// </summary>
        private readonly HashSet<long> _seen = new HashSet<long>();

        private VisualElement _layer;
        private VisualElement _column;

        private AudioSource _source;
        private AudioClip _clip;
        private AudioClip _campClearedClip;
        private AudioClip _compendiumClip;

        // Announcing each fact once.
        private SkillCompendiumPanel _compendium;
        /// <summary>
        /// Highest LevelUp id already posted. Ids are taken as rising, so anything at or below this
        /// mark is skipped.
        /// </summary>
        private long _announced;
        /// <summary>
        /// Highest compendium fill id already posted, on the same rule as the level-up mark.
        /// </summary>
        private long _announcedFill;
        /// <summary>
        /// Highest personal-record id already posted; kept apart from fills because the two
        /// sequences are read separately.
        /// </summary>
        private long _announcedBest;

        /// <summary>The open box, so anything in the client can post a
        /// notification without finding its way there some other route.</summary>
        public static NotificationPanel Instance { get; private set; }

        /// <summary>
        /// Show a line, with the skill it belongs to beside it as an icon and,
        /// on a second line of its own, what it was — what this level puts
        /// within reach. None of it takes any input.
        ///
        /// The pictures are drawn by <see cref="SkillIcons"/>, the same set the
        /// windows use, so a consequence reads the same wherever it appears.
        /// </summary>
        public void Post(string text, SkillId icon = SkillId.None, string detail = null) => _log.Post(text, icon, detail);

        void Awake()
        {
            // One box per screen. Anything else in the scene would paint a
            // second, overlapping copy of whatever this one shows, and both
            // would play the sound — against a build that had the old panel
            // left in it. The name is in the message because the first thing to
            // check is whether that object is doing anything at all.
            if (Instance != null && Instance != this)
            {
                Debug.LogError($"There is already a {nameof(NotificationPanel)} in this scene, on '{Instance.name}'. " +
                    $"{nameof(SimRunner)} attaches this one, so delete whichever was added by hand. " +
                    "This one has switched itself off rather than draw a second box over the first and play the sound twice.", this);
                enabled = false;
                return;
            }
            // Set only after the duplicate check, so a second panel never replaces the first one's
            // static reference.
            Instance = this;

            _runner = GetComponent<SimRunner>();
            // Falls back to a scene search when this object has no SimRunner; if neither finds
            // one, Update treats the client as null.
            if (_runner == null) _runner = FindAnyObjectByType<SimRunner>();

            // 2D, so it is heard the same wherever the listener is.
            var child = new GameObject("NotificationAudio");
            child.transform.SetParent(transform, false);
            _source = GameAudio.NewSource(child, AudioChannel.Effects, 1f);
            _source.spatialBlend = 0f;

            _clip = Resources.Load<AudioClip>(SoundResource);
            if (_clip == null) Debug.LogWarning($"{nameof(NotificationPanel)}: no clip at Resources/{SoundResource}, so notifications are silent. The box still appears.");

            // These two may be missing without a warning; each caller falls back to the general
            // clip.
            _campClearedClip = Resources.Load<AudioClip>(CampClearedSoundResource);
            _compendiumClip = Resources.Load<AudioClip>(CompendiumSoundResource);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            var client = _runner != null ? _runner.ActiveClient : null;

            // A different world's notices would read as this one's, and its ids
            // would collide with the ones here.
            if (client != _postedFor)
            {
                _postedFor = client;
                // The last-seen marks are not reset here, so a new client whose ids start lower is
                // not announced until it passes the old marks.
                _log.Clear();
            }

            GatherLevelUps(client);
            GatherCampClears(client);
            GatherCollectionFills(client);

            _log.Update(Time.deltaTime);

            // Gathering and ticking happen first, so notices keep ageing and sounds keep playing
            // even while the UI shell is absent.
            if (!EnsureLayer()) return;
            Refresh();
        }
        void GatherLevelUps(WorldClient client)
        {
            var panel = SkillsPanel.Instance;
            if (client == null || !client.IsReady || panel == null) return;

            var ups = panel.Book.LevelUps;
            for (var i = 0; i < ups.Count; i++)
            {
                var up = ups[i];
                if (up.Id <= _announced) continue;
                // Moved forward before posting, so each level-up is announced once even if the
                // list is read again next frame.
                _announced = up.Id;

                _log.Post($"Reached level {up.Level} in {Skill.DisplayName(up.Skill)}", icon: up.Skill, detail: UnlockedBy(client, up));
                Announce();
            }
        }

        /// <summary>
        /// What reaching this level put within the player's reach, named and
        /// picked up from the catalogue this client was given at its welcome.
        ///
        /// Each level's unlocks are read across the whole span the level
        /// crosses, not just the one level reached now: a skill that gains two
        /// in a single Add says so under one banner rather than two. A level
        /// that opens nothing passes in silence rather than announcing an empty
        /// unlock.
        /// </summary>
        static string UnlockedBy(WorldClient client, in SkillBook.LevelUp up)
        {
            var list = client.Unlocks.For(up.Skill);

            var names = new List<string>();
            for (var i = 0; i < list.Count; i++)
            {
                var unlock = list[i];
                // Keeps only unlocks in the half-open range (Previous, Level]. For example, going
                // from 3 to 5 takes levels 4 and 5 and excludes 3.
                if (unlock.Level <= up.Previous || unlock.Level > up.Level) continue;
                // Names can repeat across rows; each is listed once and in catalogue order.
                if (string.IsNullOrEmpty(unlock.Name) || names.Contains(unlock.Name)) continue;
                names.Add(unlock.Name);
            }

            if (names.Count == 0) return null;
            // At most three names are written out. With five, the line reads "Unlocks: a, b, c and
            // 2 more".
            if (names.Count <= 3) return $"Unlocks: {string.Join(", ", names)}";

            // A level can open a whole range of rows at once, and the box is one
            // line: naming every one would turn it into a wall of text.
            return $"Unlocks: {string.Join(", ", names.GetRange(0, 3))} and {names.Count - 3} more";
        }

        // ----- camps ------------------------------------------------------

        /// <summary>
        /// Each finished camp is announced once, and said directly rather than as
        /// a number: the shares are the whole subject, and the drawn sentence
        /// reads differently when the player's own share did not come out.
        /// </summary>
        void GatherCampClears(WorldClient client)
        {
            if (client == null) return;
            // The queue is drained fully, so several camps cleared since the last frame each get
            // their own pair of lines and sound.
            while (client.TryDequeueCampCleared(out var cleared))
            {
                // No icon: a camp is not one of the five skills, and the word is
                // already the whole of what it is.
                _log.Post("Camp Cleared");

                // The three wordings the outcome gives, telling apart the share
                // that was drawn and the one that simply was not.
                string who;
                if (!cleared.Share) who = $"{cleared.TookPart} took part and the chest held {cleared.Shares} " + "shares — yours was not drawn.";
                else if (cleared.TookPart > cleared.Shares) who = $"Your share was drawn ({cleared.Shares} among {cleared.TookPart}) — " + "open the chest.";
                else who = "Open the chest for your share.";

                _log.Post(who);

                // A camp is the server's word rather than a skill rising, but it
                // is the night's single most significant line, and it is heard
                // through its own sound rather than the level-up one.
                Announce(_campClearedClip != null ? _campClearedClip : _clip);
            }
        }

        // ----- the compendium ---------------------------------------------

        /// <summary>
        /// Each item newly committed to the compendium and each fresh personal
        /// record is announced once. Every entry carries a sequence that counts
        /// those fills, so "already announced" is a number rather than a list to
        /// keep.
        /// </summary>
        void GatherCollectionFills(WorldClient client)
        {
            if (client == null || !client.IsReady) return;
            if (_compendium == null)
            {
                _compendium = GetComponent<SkillCompendiumPanel>();
                // Looked up again every frame until the component appears; without it no fills or
                // bests are read.
                if (_compendium == null) return;
            }

            var fills = _compendium.Collection.Fills;
            for (var i = 0; i < fills.Count; i++)
            {
                var fill = fills[i];
                if (fill.Id <= _announcedFill) continue;
                // The mark moves before the name lookup, so an item still missing from the
                // catalogue is announced once as "Item N?" and is not retried.
                _announcedFill = fill.Id;

                // The catalogue is what turns an id into a name, and a client
                // that has not been given one yet does not know it — so the line
                // says nothing it cannot.
                var name = client.Items.TryGet(fill.ItemId, out var entry) ? entry.DisplayName : $"Item {fill.ItemId}?";
                // The weight is left off when Grams is zero or negative. Records below always show
                // it.
                var weight = fill.Grams > 0 ? $" — {CollectionText.Weight(fill.Grams)}" : string.Empty;
                _log.Post($"Compendium updated: {name}{weight}", icon: CollectionSections.SkillOf(fill.Section));
                Announce(_compendiumClip != null ? _compendiumClip : _clip);
            }

            // A new personal record is the same event for a different section:
            // the compendium has learned a fact it did not have, and the box is
            // exactly where that is announced.
            var bests = _compendium.Collection.Bests;
            for (var i = 0; i < bests.Count; i++)
            {
                var best = bests[i];
                if (best.Id <= _announcedBest) continue;
                _announcedBest = best.Id;

                var name = client.Items.TryGet(best.ItemId, out var entry) ? entry.DisplayName : $"Item {best.ItemId}?";
                _log.Post($"New best! {name} — {CollectionText.Weight(best.Grams)}", icon: CollectionSections.SkillOf(best.Section));
                Announce(_compendiumClip != null ? _compendiumClip : _clip);
            }
        }

        /// <summary>
        /// Once per new notice, with the general sound.
        /// </summary>
        void Announce() => Announce(_clip);

        /// <summary>
        /// Plays the given sound once, if there is one and a source to play it.
        /// </summary>
        void Announce(AudioClip clip)
        {
            if (clip != null && _source != null) _source.PlayOneShot(clip);
        }

        void Refresh()
        {
            _seen.Clear();

            var active = _log.Active;
            for (var i = 0; i < active.Count; i++)
            {
                var notice = active[i];
                _seen.Add(notice.Id);

                // Only new ids get elements; a notice already on screen keeps its element and only
                // its opacity changes.
                if (!_shown.TryGetValue(notice.Id, out var view))
                {
                    view = Build(notice);
                    _shown.Add(notice.Id, view);
                }

                // Faded out over the last second of its life, so it leaves rather
                // than vanishes.
                var remaining = _log.RemainingFor(notice);
                // Remaining life over one second, clamped. With 0.4 s left the opacity is 0.4, and
                // anything above 1 s is fully opaque.
                view.SetOpacity(Mathf.Clamp01((float)remaining / FadeSeconds));
            }

            Sweep();
        }

        /// <summary>
        /// Also the length of the fade tail: opacity starts dropping only once less than this
        /// remains.
        /// </summary>
        const float FadeSeconds = 1f;

        void Sweep()
        {
            _stale.Clear();
            foreach (var pair in _shown)
                if (!_seen.Contains(pair.Key)) _stale.Add(pair.Key);

            for (var i = 0; i < _stale.Count; i++)
            {
                // The element is taken out of the layer before its entry is dropped; otherwise it
                // would stay drawn with nothing tracking it.
                _shown[_stale[i]].Root.RemoveFromHierarchy();
                _shown.Remove(_stale[i]);
            }
        }

        NoticeView Build(in NotificationLog.Notice notice)
        {
            // Every element in the notice ignores picking, so clicks pass through to whatever is
            // behind it.
            var root = new VisualElement { pickingMode = PickingMode.Ignore };
            root.AddToClassList("notification");

            var text = UiShell.NewLabel("notification__text");
            text.text = notice.Text;
            text.pickingMode = PickingMode.Ignore;

            // The banner and the detail sit in one column, so the line that says
            // what a consequence referred to takes no more width than it needs
            // and the icon still lines up with the first of its two rows.
            var words = new VisualElement { pickingMode = PickingMode.Ignore };
            words.AddToClassList("notification__words");
            words.Add(text);

            if (!string.IsNullOrEmpty(notice.Detail))
            {
                var detail = UiShell.NewLabel("notification__detail");
                detail.text = notice.Detail;
                detail.pickingMode = PickingMode.Ignore;
                words.Add(detail);
            }

            // The skill's picture, when it has one: the same glyph and wash as
            // the window whose rows were just crossed, so a notification reads
            // as having come from there. Left out of the box entirely when there
            // is no skill to speak of, rather than framing an empty circle.
            var well = new VisualElement { pickingMode = PickingMode.Ignore };
            well.AddToClassList("notification__well");

            var icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.AddToClassList("notification__icon");

            var initial = UiShell.NewLabel("notification__initial");
            initial.pickingMode = PickingMode.Ignore;

            well.Add(icon);
            well.Add(initial);

            root.Add(words);
            root.Add(well);

            // The icon's elements are always built and are only hidden when there is no skill, so
            // the layout classes stay the same.
            if (notice.Icon != SkillId.None) SkillIcons.Apply(notice.Icon, well, icon, initial);
            else well.style.display = DisplayStyle.None;

            _column.Add(root);
            return new NoticeView(root);
        }

        bool EnsureLayer()
        {
            // A layer that has lost its panel is taken as detached, and a new one is attached.
            if (_layer != null && _layer.panel != null) return true;
            var shell = UiShell.Instance;
            if (shell == null) return false;

            _layer = shell.AttachLayer(LayerClass);
            if (_layer == null) return false;

            _column = new VisualElement { pickingMode = PickingMode.Ignore };
            _column.AddToClassList("notification-column");
            _layer.Add(_column);

            // The element behind a notice is gone with the document it was on, so
            // every one here has to be rebuilt against the new one.
            _shown.Clear();
            return true;
        }

        sealed class NoticeView
        {
            public readonly VisualElement Root;

            public NoticeView(VisualElement root) => Root = root;

            public void SetOpacity(float alpha) => Root.style.opacity = alpha;
        }
    }
}
