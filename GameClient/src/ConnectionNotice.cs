/*
 * Each frame, attaches the notice window through UiShell if it is missing or detached, shows it
 * only while a remote session is connecting, and rewrites its message only when the wording
 * changes.
 */
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The "connecting" card shown while a remote session is still connecting: the attempt count,
    /// and, when the last refusal was a full queue, that the character is still waiting to be
    /// released.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public sealed class ConnectionNotice : MonoBehaviour
    {
        private const string WindowResource = "UI/ConnectionNotice";
        private const string WindowName = "connection-notice";

        private SimRunner _runner;

        private VisualElement _notice;
        private Label _message;
        /// <summary>
        /// The last message written to the label; null makes the next SetText write.
        /// </summary>
        private string _painted;

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        private void OnDisable()
        {
            Show(false);
        }

        private void Update()
        {
            // Nothing is shown until the window exists; without a UiShell this retries next frame.
            if (!EnsureWindow())
            {
                return;
            }

            // A local run never shows the card, whatever its session reports.
            WorldSession session = _runner.IsRemote ? _runner.Session : null;
            bool connecting = session != null && session.State == WorldSession.Status.Connecting;
            Show(connecting);
            if (!connecting)
            {
                return;
            }

            // The attempt count is in the string, so each new try (try 2, then try 3) gets past
            // SetText's unchanged check.
            SetText(session.LastRefusal == RefusalReason.CharacterBusy
                ? $"Waiting for your character to be released… (try {session.AttemptCount})"
                : $"Connecting… (try {session.AttemptCount})");
        }

        private bool EnsureWindow()
        {
            // A window detached from its panel is attached again.
            if (_notice != null && _notice.panel != null)
            {
                return true;
            }

            UiShell shell = UiShell.Instance;
            if (shell == null)
            {
                return false;
            }
            _notice = shell.AttachWindow(WindowResource, WindowName);
            if (_notice == null)
            {
                return false;
            }

            _message = _notice.Q<Label>("connection-notice-message");
            if (_message != null)
            {
                _message.enableRichText = false;
            }

            // A freshly attached label holds none of the old text, so the cache is cleared to
            // force a repaint.
            _painted = null;
            // Starts hidden; Update sets visibility on the same frame.
            Show(false);
            return true;
        }

        private void Show(bool visible)
        {
            if (_notice != null)
            {
                _notice.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        private void SetText(string value)
        {
            if (_message == null || value == _painted)
            {
                return;
            }
            _message.text = value;
            _painted = value;
        }
    }
}
