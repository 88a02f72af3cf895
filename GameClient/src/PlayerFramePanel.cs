/*
 * Shows the player's unit frame, with name, health bar and numbers, and a rendered portrait,
 * whenever the active client is ready. Update lazily attaches the UXML window through UiShell and
 * then refreshes name, health and portrait each frame, writing to UI elements only when the
 * painted value changed. The health maximum combines CombatHud's combat state with the skills book
 * from SkillsPanel and worn totals from EquipmentPanel, both found on the same GameObject. The
 * portrait is rendered by a still CharacterPreview into a RenderTexture sized from the portrait
 * box, and is dropped while the character intro shows.
 */
using GameCore;

using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>The unit frame in the top left: your portrait, your name, and your health bar.</summary>
    [RequireComponent(typeof(SimRunner))]
    [RequireComponent(typeof(CombatHud))]
    public sealed class PlayerFramePanel : MonoBehaviour
    {
        const string WindowResource = "UI/PlayerFrame";
        const string WindowName = "player-frame";

        /// <summary>The still preview the portrait is rendered from.</summary>
        readonly CharacterPreview _booth = new CharacterPreview("PlayerFrame") { Still = true };

        SimRunner _runner;
        CombatHud _hud;
        SkillsPanel _skills;

        VisualElement _window;
        VisualElement _portrait;
        Label _name;
        Label _numbers;
        VisualElement _bar;
        VisualElement _fill;

        RenderTexture _portraitTexture;
        string _paintedName;
        string _paintedNumbers;

        /// <summary>The equipment page — the one whose totals the health bar's maximum folds in.</summary>
        EquipmentPanel _equipment;
        /// <summary>
        /// -1 lies outside the clamped 0..1 range, so the first fraction is always painted.
        /// </summary>
        float _paintedFraction = -1;
        /// <summary>
        /// -1 means unknown, 0 hidden and 1 shown, so the first ShowBar or Show call always writes
        /// the display style.
        /// </summary>
        int _barShown = -1;
        int _shown = -1;

        void Awake()
        {
            _runner = GetComponent<SimRunner>();
            _hud = GetComponent<CombatHud>();
        }

        void OnDisable()
        {
            Show(false);
            ShowPortrait(false);
        }

        void OnDestroy()
        {
            _booth.Dispose();
        }

        void Update()
        {
            WorldClient client = _runner.ActiveClient;
            // The client is read before the window is ensured; with no client or an unready one
            // the frame stays hidden.
            if (!EnsureWindow()) return;

            bool shown = client != null && client.IsReady;
            Show(shown);
            // While the character intro shows, the frame keeps its visibility but stops refreshing
            // and drops the portrait.
            if (!shown || CharacterIntroPanel.IsShowing)
            {
                ShowPortrait(false);
                return;
            }

            RefreshName(client);
            RefreshHealth();
            RefreshPortrait(client);
        }

        bool EnsureWindow()
        {
            if (_window != null && _window.panel != null) return true;

            UiShell shell = UiShell.Instance;
            if (shell == null) return false;

            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null) return false;

            _portrait = Require<VisualElement>("player-frame-portrait");
            _name = Require<Label>("player-frame-name");
            _numbers = Require<Label>("player-frame-numbers");
            _bar = Require<VisualElement>("player-frame-bar");
            _fill = Require<VisualElement>("player-frame-fill");

            // No rich text anywhere in this window.
            foreach (Label label in _window.Query<Label>().ToList()) label.enableRichText = false;

            // A rebuilt window has fresh elements, so every cache is reset to force a full
            // repaint.
            _paintedName = _paintedNumbers = null;
            _paintedFraction = -1f;
            _barShown = -1;
            _portraitTexture = null;
            _shown = -1;

            Show(false);
            return true;
        }

        // -------------------------------------------------------------- name

        void RefreshName(WorldClient client)
        {
            if (_name == null) return;
            // An unknown name paints as empty text.
            string text = client.TryGetName(client.CharacterId, out string name) ? name : string.Empty;
            if (text == _paintedName) return;
            _name.text = text;
            _paintedName = text;
        }

        // ------------------------------------------------------------ health

        /// <summary>Your worn totals — what the equipment page says they are, so the bar cannot disagree with it.</summary>
        EquipmentStats WornStats()
        {
            // Looked up lazily and cached once found; without it the worn totals are the default
            // value.
            if (_equipment == null) _equipment = GetComponent<EquipmentPanel>();
            return _equipment != null && _equipment.Worn != null
                ? _equipment.Worn.Totals(_runner == null ? null : _runner.ActiveClient)
                : default(EquipmentStats);
        }

        void RefreshHealth()
        {
            if (_bar == null || _fill == null || _numbers == null) return;

            // The maximum folds in your skills and what you wear.
            int maximum = _hud.Combat.MaxHealthFrom(Skills()?.Book, WornStats());
            // A maximum of zero or less hides the bar and numbers instead of dividing by it.
            ShowBar(maximum > 0);
            if (maximum <= 0) return;

            int health = _hud.Combat.Health;
            // Example: health 45 of maximum 60 gives 0.75, a 75% fill and "45 / 60"; health 70
            // clamps to a full bar while the text still reads "70 / 60".
            float fraction = Mathf.Clamp01((float)health / maximum);
            // The approximate comparison skips rewriting the width for tiny float differences.
            if (!Mathf.Approximately(fraction, _paintedFraction))
            {
                _fill.style.width = Length.Percent(fraction * 100f);
                _paintedFraction = fraction;
            }

            string text = $"{health} / {maximum}";
            if (text == _paintedNumbers) return;
            _numbers.text = text;
            _paintedNumbers = text;
        }

        void ShowBar(bool visible)
        {
            int shown = visible ? 1 : 0;
            if (_barShown == shown) return;
            _barShown = shown;

            _bar.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            _numbers.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;

            // Forget what was painted, so the bar is repainted when it shows again.
            if (!visible)
            {
                _paintedFraction = -1f;
                _paintedNumbers = null;
            }
        }

        // ---------------------------------------------------------- portrait

        void RefreshPortrait(WorldClient client)
        {
            // Sized from the box itself.
            UiShell shell = UiShell.Instance;
            // The box must be measured by UiShell and be at least 8 by 8 before a portrait is
            // rendered; otherwise the previous portrait is left as it is.
            if (_portrait == null || shell == null || !shell.TryGetGuiRect(_portrait, out Rect rect) ||
                rect.width < 8 || rect.height < 8)
            {
                return;
            }

            // Each side is clamped to 32..1024: a 20-pixel box renders at 32 and a 1500-pixel one
            // at 1024.
            int width = Mathf.Clamp(Mathf.RoundToInt(rect.width), 32, 1024);
            int height = Mathf.Clamp(Mathf.RoundToInt(rect.height), 32, 1024);
            // A failed build hides both the portrait and the preview.
            if (!_booth.TryBuildPortrait(_runner, width, height))
            {
                ShowPortrait(false);
                return;
            }

            _booth.SetVisible(true);
            // The preview is made visible and dressed before ShowPortrait reads its Texture.
            _booth.Dress(_runner, client);
            ShowPortrait(true);
        }

        void ShowPortrait(bool visible)
        {
            // A hidden portrait hides the preview with it.
            if (!visible) _booth.SetVisible(false);

            if (_portrait == null) return;

            // Assigned only when the texture itself changed; an image assigned every
            // frame is repainted every frame.
            RenderTexture texture = visible ? _booth.Texture : null;
            if (texture == _portraitTexture) return;

            _portraitTexture = texture;
            // StyleKeyword.Null clears the inline background so any stylesheet value applies.
            if (texture != null) _portrait.style.backgroundImage = Background.FromRenderTexture(texture);
            else _portrait.style.backgroundImage = StyleKeyword.Null;
        }

        // -------------------------------------------------------- plumbing

        void Show(bool visible)
        {
            int shown = visible ? 1 : 0;
            // The cached state is only set once a window exists, so calls made before EnsureWindow
            // do not block the first real write.
            if (_window == null || _shown == shown) return;
            _shown = shown;
            _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        SkillsPanel Skills()
        {
            // Looked up again on each call until a SkillsPanel is found, then cached.
            if (_skills == null) _skills = GetComponent<SkillsPanel>();
            return _skills;
        }

        T Require<T>(string name) where T : VisualElement
        {
            // A missing element is logged and returned as null; the refresh methods check for null
            // before use.
            T element = _window.Q<T>(name);
            if (element == null)
            {
                Debug.LogError(
                    $"PlayerFrame.uxml has no {typeof(T).Name} named '{name}'. PlayerFramePanel looks it up " +
                    "by that name, so the frame will draw with that part of it dead. Put the name back, or " +
                    "ask for the panel to be pointed at the new one.");
            }
            return element;
        }
    }
}
