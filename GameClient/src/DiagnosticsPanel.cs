using System.Globalization;
using System.Text;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// While <see cref="GameDiagnostics.Visible"/> is set, shows a single row along the
    /// bottom edge naming the world being played and what the link is doing: frame
    /// rate, ping, bytes each way, snapshot rate, snapshot loss, the input backlog, the
    /// client clock's pace, how much input it is holding back, and how many corrections
    /// have been made. While it is hidden the meters are not even measured.
    ///
    /// The row is a window the shell attaches from UI/Diagnostics, and its text lands
    /// in the label that layout carries, on change only. A single-process host shows
    /// "in-process host" where the ping and byte rate would be. Which server the
    /// connection is to and what state it is in are read from
    /// <see cref="SimRunner.Session"/>; the byte meter and the ping come from
    /// <see cref="SimRunner.ActiveClient"/>'s <see cref="WorldClient.Link"/>.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public sealed class DiagnosticsPanel : MonoBehaviour
    {
        /// <summary>
        /// The shell looks the window up by this resource path and name; both must match the UXML
        /// asset and the name the shell registers.
        /// </summary>
        private const string WindowResource = "UI/Diagnostics";
        private const string WindowName = "diagnostics";

        // How often the numbers are rewritten. Rebuilding a label every frame flickers
        // the digits; once a quarter second the frame-rate figure below is the frame
        // rate over that window, not a single dt.
        private const float RefreshSeconds = 0.25f;

        /// <summary>
        /// Wide padding so the groups of figures stay apart at a glance in a single line.
        /// </summary>
        private const string Separator = "   |   ";

        private SimRunner _runner;
        private readonly StringBuilder _line = new StringBuilder(256);

        // The row UiShell.AttachWindow returned and the label in it, null until the
        // shell exists. Shown and hidden by display, not by construction and
        // destruction; a row whose panel is gone is attached again.
        private VisualElement _row;
        private Label _text;
        /// <summary>
        /// The last string written into the label, so an unchanged line costs no text rebuild;
        /// reset to null whenever the label is replaced.
        /// </summary>
        private string _painted;

        // --- frame rate over the refresh window -------------------------------------

        private float _windowSeconds;
        /// <summary>
        /// Frames counted since the window opened; divided by the window's length for the frame
        /// rate, so a 0.25 s window with 15 frames reads 60.
        /// </summary>
        private int _windowFrames;
        /// <summary>
        /// The longest single frame in the window, which shows a hitch the average would hide.
        /// </summary>
        private float _worstFrameSeconds;

        // --- link rates, sampled over the same window ---------------------------------

        /// <summary>Whether the link counters have been read once, so the next window
        /// can be turned into a rate.</summary>
        private bool _seeded;

        /// <summary>
        /// Counter values at the end of the last window; the next window's rate is the growth from
        /// these.
        /// </summary>
        private long _bytesInAtSeed;
        private long _bytesOutAtSeed;
        private int _snapshotsAtSeed;
        /// <summary>
        /// Rates persist between windows so the line still shows the last known figures while a new
        /// window fills.
        /// </summary>
        private float _bytesInPerSecond;
        private float _bytesOutPerSecond;
        private float _snapshotsPerSecond;

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        private void OnDisable()
        {
            // Hides the row when the component is turned off so a stale row is not left on screen.
            Show(false);
        }

        private void Update()
        {
            if (!EnsureWindow())
            {
                // The shell has no say yet this early in the boot.
                return;
            }

            bool visible = GameDiagnostics.Visible;
            Show(visible);
            if (!visible)
            {
                // Everything is reset while hidden, so showing the row again starts a fresh window
                // instead of averaging over the hidden time.
                _windowSeconds = 0f;
                _windowFrames = 0;
                _worstFrameSeconds = 0f;
                // Unseeded so the first window after showing again does not count traffic from the
                // hidden stretch as one burst.
                _seeded = false;
                return;
            }

            // Unscaled, so a slowed or paused game time does not distort the frame rate or the
            // worst-frame figure.
            float deltaSeconds = Time.unscaledDeltaTime;
            _windowSeconds += deltaSeconds;
            ++_windowFrames;

            if (deltaSeconds > _worstFrameSeconds)
            {
                _worstFrameSeconds = deltaSeconds;
            }

            // Nothing is measured into text until a full refresh window has passed.
            if (_windowSeconds < RefreshSeconds)
            {
                return;
            }

            WorldClient client = _runner.ActiveClient;
            // Safe to divide: this point is only reached once the window has reached
            // RefreshSeconds, so it is above zero.
            float framesPerSecond = _windowFrames / _windowSeconds;
            float worstMilliseconds = _worstFrameSeconds * 1000f;

            // Sampled with the same elapsed time as the frame rate, so all figures on the line
            // cover the same window.
            SampleRates(client, _windowSeconds);

            _windowSeconds = 0f;
            _windowFrames = 0;
            _worstFrameSeconds = 0f;

            Compose(client, framesPerSecond, worstMilliseconds);
        }

        /// <summary>
        /// Reads the link's counters now and, once they have been seeded, turns how
        /// much they have grown over the window that just closed into a rate. Until
        /// then the rates keep the value of the last window that had one.
        /// </summary>
        private void SampleRates(WorldClient client, float elapsedSeconds)
        {
            // With no client the counters read as zero, which seeds the next window from zero
            // rather than from stale values.
            long bytesIn = 0;
            long bytesOut = 0;
            int snapshots = 0;

            if (client != null)
            {
                LinkStatistics link = client.Link;
                bytesIn = link.BytesReceived;
                bytesOut = link.BytesSent;
                snapshots = client.SnapshotsReceived;
            }

            if (_seeded && elapsedSeconds > 0f)
            {
                // Clamped at zero so a counter that restarted, such as a new client after a
                // reconnect, shows no traffic rather than a negative rate.
                _bytesInPerSecond = Mathf.Max(0f, bytesIn - _bytesInAtSeed) / elapsedSeconds;
                _bytesOutPerSecond = Mathf.Max(0f, bytesOut - _bytesOutAtSeed) / elapsedSeconds;
                _snapshotsPerSecond = Mathf.Max(0, snapshots - _snapshotsAtSeed) / elapsedSeconds;
            }

            // Reseeded every window, including the first, whose rates are left as they were.
            _bytesInAtSeed = bytesIn;
            _bytesOutAtSeed = bytesOut;
            _snapshotsAtSeed = snapshots;
            _seeded = true;
        }

        private void Compose(
            WorldClient client,
            float framesPerSecond,
            float worstMilliseconds)
        {
            StringBuilder line = _line;
            line.Clear();

            line.Append("FPS ").Append(Whole(framesPerSecond))
                .Append("  worst ").Append(Whole(worstMilliseconds)).Append(" ms");

            // Only a remote runner has a session and a link worth naming; the local host branch
            // shows a fixed label instead.
            if (_runner.IsRemote)
            {
                WorldSession session = _runner.Session;

                if (session != null)
                {
                    WorldInfo world = session.CurrentWorld;

                    // An empty world id reads "no world" rather than leaving a dangling separator.
                    line.Append(Separator)
                        .Append(string.IsNullOrEmpty(world.Id) ? "no world" : world.Id);

                    // Address and port are shown only when an address is known; a port without one
                    // would mean nothing.
                    if (!string.IsNullOrEmpty(world.Address))
                    {
                        line.Append(' ').Append(world.Address)
                            .Append(':').Append(world.Port.ToString(CultureInfo.InvariantCulture));
                    }

                    AppendSession(line, session);
                }

                if (client != null)
                {
                    LinkStatistics link = client.Link;

                    line.Append("  ping ")
                        .Append(link.RoundTripMilliseconds.ToString(CultureInfo.InvariantCulture))
                        .Append(" ms")
                        .Append("  in ").Append(Kilobytes(_bytesInPerSecond))
                        .Append("  out ").Append(Kilobytes(_bytesOutPerSecond))
                        .Append(" kB/s");
                }
            }
            else
            {
                // A single-process host has no link to measure and a ping of zero would
                // read as a flaw in the meter rather than the fact it is naming.
                line.Append(Separator).Append("in-process host");
            }

            // The simulation figures apply to both remote and in-process clients, so they sit
            // outside the remote branch.
            if (client != null)
            {
                line.Append(Separator)
                    .Append("tick ").Append(client.LatestServerTick.ToString(CultureInfo.InvariantCulture))
                    .Append("  snapshots ").Append(Whole(_snapshotsPerSecond)).Append("/s")
                    .Append("  last ")
                    .Append(Whole((float)(client.SecondsSinceSnapshot * 1000.0)))
                    .Append(" ms ago")
                    .Append("  loss ")
                    .Append(Tenths(client.SnapshotLossShare * 100f))
                    .Append('%')

                    .Append(Separator)
                    .Append("backlog ").Append(client.InputBacklog.ToString(CultureInfo.InvariantCulture))
                    .Append("  clock ")
                    .Append(client.ClockScale.ToString("0.00", CultureInfo.InvariantCulture))
                    .Append("  pending ")
                    .Append(client.PendingInputCount.ToString(CultureInfo.InvariantCulture))
                    .Append("  corrections ")
                    .Append(client.CorrectionCount.ToString(CultureInfo.InvariantCulture));
            }

            // Only written to the label when it differs from the last line painted.
            SetText(line.ToString());
        }

        /// <summary>What the session is doing: +offline+, +connecting+ or +failed+,
        /// and nothing once it is connected.</summary>
        private static void AppendSession(StringBuilder line, WorldSession session)
        {
            // Connected adds nothing, so a healthy session keeps the line short; any other state
            // is left unmentioned too.
            switch (session.State)
            {
                case WorldSession.Status.Connecting:
                    // A refusal because the character is still in use means the server is waiting
                    // for the previous session to let go, and is named that way instead of as a
                    // plain retry.
                    line.Append(
                            session.LastRefusal == RefusalReason.CharacterBusy
                                ? "  waiting for release (try "
                                : "  connecting (try ")
                        .Append(session.AttemptCount.ToString(CultureInfo.InvariantCulture))
                        .Append(')');
                    break;

                case WorldSession.Status.Failed:
                    // Appends the refusal reason's own text after "failed:".
                    line.Append("  failed: ").Append(session.LastRefusal);
                    break;

                case WorldSession.Status.Offline:
                    line.Append("  offline");
                    break;
            }
        }

        private static string Whole(float value)
        {
            // Invariant culture keeps the digits and separators the same on every system locale;
            // the same holds for the other formatters here.
            return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
        }

        private static string Tenths(float value)
        {
            return value.ToString("0.0", CultureInfo.InvariantCulture);
        }

        private static string Kilobytes(float bytesPerSecond)
        {
            // Divides by 1024, so 2048 bytes per second shows as "2.0".
            return (bytesPerSecond / 1024f).ToString("0.0", CultureInfo.InvariantCulture);
        }

        private bool EnsureWindow()
        {
            // A row that has lost its panel was torn down with the shell's tree and must be
            // attached again.
            if (_row != null && _row.panel != null)
            {
                return true;
            }

            UiShell shell = UiShell.Instance;
            if (shell == null)
            {
                return false;
            }

            _row = shell.AttachWindow(WindowResource, WindowName);
            if (_row == null)
            {
                return false;
            }

            _text = _row.Q<Label>("diagnostics-text");
            if (_text == null)
            {
                // The UXML is hand-written and the label's name is its contract with
                // this class; without it the row is dropped rather than left empty.
                Debug.LogError(
                    "Diagnostics.uxml has no Label named 'diagnostics-text', which is the "
                    + "one the row is written into. Put the name back on the label inside "
                    + "the row.");
                // Removes the attached window's container, not just the row, so no empty shell
                // window is left behind.
                _row.parent?.RemoveFromHierarchy();
                _row = null;
                return false;
            }

            // Text read off the network must never be read as markup.
            _text.enableRichText = false;

            // A rebuild of the shell builds a new label with nothing in it, and a
            // result cached against the old one would never be written into it.
            _painted = null;

            // The next sample starts the counters again, so a reset counter is never
            // read as one that has run backwards.
            _seeded = false;

            // Starts hidden; Update shows it on the same frame if diagnostics are visible.
            Show(false);
            return true;
        }

        private void Show(bool visible)
        {
            if (_row != null)
            {
                _row.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>
        /// Rewrites the label only when the text has changed.
        /// </summary>
        private void SetText(string value)
        {
            // Skips both before a label exists and when nothing changed.
            if (_text == null || value == _painted)
            {
                return;
            }

            _text.text = value;
            _painted = value;
        }
    }
}
