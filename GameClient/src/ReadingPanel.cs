using GameCore;

using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>The scroll you opened, shown to you and nobody else.</summary>
    /// <remarks>
    /// The page's words live in <see cref="GameCore.ReadableDef"/>; this window is only
    /// how one reader takes them in. It is local: nothing the player reads is simulated.
    /// </remarks>
    [RequireComponent(typeof(SimRunner))]
    public class ReadingPanel : MonoBehaviour
    {
        const string WindowResource = "UI/ReadingWindow";
        const string WindowName = "reading-window";

        SimRunner _runner;

        /// <summary>The page that is open.</summary>
        ReadableDef _page;
        bool _open;

        VisualElement _window;
        Label _title;
        Label _text;
        ScrollView _body;

        /// <summary>What the panel last drew from — so an opening refreshes into an empty window, and an unchanged page is never written twice.</summary>
        ReadableDef _drawn;

        /// <summary>Whether the page is up.</summary>
        public static bool IsOpen { get; private set; }

        /// <summary>Whether the given GUI point is over the open window.</summary>
        public bool ContainsPointer(Vector2 guiPoint)
        {
            // False while closed, so a hidden window never swallows clicks meant for the world.
            if (!_open || _window == null) return false;
            UiShell shell = UiShell.Instance;
            return shell != null && shell.WindowContains(_window, guiPoint);
        }

        /// <summary>Closes the page if it is open, and says whether it was.</summary>
        public bool TryClose()
        {
            if (!_open) return false;
            Close();
            return true;
        }

        /// <summary>Opens a page.</summary>
        public void Open(ReadableDef page)
        {
            if (page == null) return;
            _page = page;
            _open = true;
            // Clearing _drawn makes Update rewrite even the same page, resetting its scroll to the
            // top.
            _drawn = null; // force a repaint even when this is the page already open, freshly read
        }

        void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        void OnDisable()
        {
            // The window hides with the panel, so a page left open would vanish until
            // the next open and then return unasked.
            IsOpen = false;
            _open = false;
            _page = null;
            _drawn = null;
            Show(false);
        }

        void Update()
        {
            WorldClient client = _runner.ActiveClient;
            // Losing the client or readiness closes the page, so it does not reappear when play
            // resumes.
            if (client == null || !client.IsReady)
            {
                Close();
                return;
            }

            if (!EnsureWindow()) return;

            bool shown = _open;
            Show(shown);
            // The static flag follows the instance each frame; with several panels, the last one
            // updated wins.
            IsOpen = shown;

            // Reference comparison: a page is written once, then left alone until another page or
            // a forced repaint.
            if (!shown || _drawn == _page) return;
            _drawn = _page;

            if (_title != null) _title.text = _page.DisplayName;
            if (_text != null) _text.text = _page.Text;
            if (_body != null) _body.scrollOffset = Vector2.zero; // a new page opens at its own first line
        }

        bool EnsureWindow()
        {
            if (_window != null && _window.panel != null) return true;

            UiShell shell = UiShell.Instance;
            if (shell == null) return false;

            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null) return false;

            _title = Require<Label>("reading-title");
            _text = Require<Label>("reading-text");
            _body = Require<ScrollView>("reading-body");

            // Page text is shown literally, so markup characters in a book's words are not
            // interpreted.
            foreach (TextElement text in _window.Query<TextElement>().ToList()) text.enableRichText = false;

            Button close = Require<Button>("reading-close");
            if (close != null) close.clicked += () => TryClose();
            _drag.Bind(_window, "reading-header");

            // null, not _page: the page may already be set by whatever opened us before
            // this window was first built, and it still needs its words painted.
            _drawn = null;
            Show(false);
            return true;
        }

        /// <summary>Drags the window by its header.</summary>
        readonly WindowDrag _drag = new WindowDrag(WindowDrag.Anchor.Top);

        T Require<T>(string name) where T : VisualElement
        {
            T element = _window.Q<T>(name);
            if (element == null)
            {
                Debug.LogError(
                    $"ReadingWindow.uxml has no {typeof(T).Name} named '{name}'. ReadingPanel looks it up " +
                    "by that name, so the window will open with that part of it dead. Put the name back, or " +
                    "ask for the panel to be pointed at the new one.");
            }
            return element;
        }

        void Close()
        {
            _open = false;
            IsOpen = false;
            _page = null;
            _drawn = null;
            Show(false);
        }

        void Show(bool visible)
        {
            if (_window != null) _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
