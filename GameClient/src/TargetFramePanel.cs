/*
 * Paints the frame for the current selection once per frame. Update checks that the client is
 * ready and that something is selected, paints the target's name, then branches by target kind
 * into creature, ground-item or placement painting. The window's elements are looked up by name
 * when the shell attaches the window, and again whenever the window has dropped out of its panel.
 * Each painter compares against a cached last-painted value and writes to the UI only on change.
 * Creature portraits come from a preview booth that renders into a texture, which becomes the
 * portrait's background.
 */
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The unit frame: the portrait, name, health bar and skill requirement of
    /// whatever is selected.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    [RequireComponent(typeof(Targeting))]
    public sealed class TargetFramePanel : MonoBehaviour
    {
        private const string WindowResource = "UI/TargetFrame";
        private const string WindowName = "target-frame";

        private SimRunner _runner;
        private Targeting _targeting;
        private EntityRenderer _entities;
        private GroundItemRenderer _groundItems;

        /// <summary>
        /// Renders the selected creature into the texture the portrait shows; it lives as long as
        /// the component and is disposed in OnDestroy.
        /// </summary>
        private readonly CharacterPreview _booth = new CharacterPreview("TargetFrame") { Still = true };

        private VisualElement _window;
        private VisualElement _portrait;
        private VisualElement _icon;
        private Label _name;
        private Label _numbers;
        private VisualElement _bar;
        private VisualElement _fill;

        private RenderTexture _portraitTexture;
        private Sprite _iconSprite;
        /// <summary>
        /// Last values written to the UI. The -1 starting values match no flag and no clamped
        /// fraction, so the first call after EnsureWindow always writes; 0 and 1 in the int flags
        /// mean hidden and shown.
        /// </summary>
        private string _paintedName;
        private string _paintedNumbers;
        private float _paintedFraction = -1f;
        private int _paintedStunned = -1;
        private int _barShown = -1;
        private int _iconShown = -1;
        // -1 no window, 0 hidden, 1 shown.
        private int _shown = -1;

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
            _targeting = GetComponent<Targeting>();
        }

        private void OnDisable()
        {
            // Hiding the portrait also switches the booth off, so it does not keep showing while
            // the panel is disabled.
            Show(false);
            ShowPortrait(false);
        }

        private void OnDestroy()
        {
            _booth.Dispose();
        }

        private void Update()
        {
            WorldClient client = _runner.ActiveClient;
            // Without a shell or window there is nothing to paint, so the whole frame is skipped
            // and no state is touched.
            if (!EnsureWindow()) return;

            Selection selection = _targeting != null ? _targeting.Selected : null;

            // Nothing to paint while the client is not ready, the intro is
            // showing, or nothing is selected.
            bool show = client != null && client.IsReady && !CharacterIntroPanel.IsShowing
                        && selection != null && selection.HasTarget;
            Show(show);
            if (!show)
            {
                ShowPortrait(false);
                return;
            }

            InteractTarget target = selection.Target;
            EntityTable entities = Entities();
            GroundItemTable floor = GroundItems();

            RefreshName(client, entities, floor, in target);

            switch (target.Kind)
            {
                case TargetKind.Entity:
                    // Entity data comes from the renderer's table; an id the table does not know
                    // takes the hide branch below.
                    if (entities != null && entities.TryGet(target.Id, out EntityTable.Known known))
                        RefreshCreature(client, in known);
                    else
                    {
                        // Gone from the table: hide what the last one showed.
                        ShowBar(false);
                        ShowIcon(null);
                        ShowPortrait(false);
                    }
                    break;

                case TargetKind.GroundItem:
                    RefreshGroundItem(floor, in target);
                    break;

                case TargetKind.Placement:
                    RefreshPlacement(client, in target);
                    break;

                default:
                    ShowBar(false);
                    ShowIcon(null);
                    ShowPortrait(false);
                    break;
            }
        }

        // --------------------------------------------------------- painting

        private bool EnsureWindow()
        {
            // A window that was detached from its panel has a null panel, so it is attached again
            // and its elements and caches are rebuilt.
            if (_window != null && _window.panel != null) return true;

            UiShell shell = UiShell.Instance;
            if (shell == null) return false;

            _window = shell.AttachWindow(WindowResource, WindowName);
            if (_window == null) return false;

            // Each lookup logs and yields null when the element is missing; most painters check
            // these fields for null before writing.
            _portrait = Require<VisualElement>("target-frame-portrait");
            _icon = Require<VisualElement>("target-frame-icon");
            _name = Require<Label>("target-frame-name");
            _numbers = Require<Label>("target-frame-numbers");
            _bar = Require<VisualElement>("target-frame-bar");
            _fill = Require<VisualElement>("target-frame-fill");

            // Whatever a creature is called must never be parsed as markup.
            foreach (var label in _window.Query<Label>().ToList())
                label.enableRichText = false;

            // New elements start blank, so every cache goes back to its sentinel. Otherwise a
            // matching cached value would make a painter skip writing into the fresh element.
            _paintedName = null;
            _paintedNumbers = null;
            _paintedFraction = -1f;
            _paintedStunned = -1;
            _barShown = -1;
            _iconShown = -1;
            _iconSprite = null;
            _portraitTexture = null;
            _shown = -1;
            Show(false);
            return true;
        }

        private void RefreshName(WorldClient client, EntityTable entities, GroundItemTable floor,
                                 in InteractTarget target)
        {
            if (_name == null) return;
            string name = Selection.NameOf(client, entities, floor, target);
            if (name == _paintedName) return;

            _name.text = name;
            _paintedName = name;
        }

        private void RefreshCreature(WorldClient client, in EntityTable.Known known)
        {
            if (known.HasHealth)
            {
                ShowBar(true);
                PaintHealth(known.Health, known.MaxHealth);
                PaintStunned(client.IsEntityStunned(known.EntityId));
            }
            else
            {
                // A thing with no health has nothing to count down to, so the
                // frame stops at its name.
                ShowBar(false);
                PaintNumbers(string.Empty);
            }

            // A creature is shown by the portrait rather than an icon.
            ShowIcon(null);
            RefreshPortrait(client, in known);
        }

        private void RefreshGroundItem(GroundItemTable floor, in InteractTarget target)
        {
            ShowBar(false);
            ShowPortrait(false);
            PaintNumbers("Dropped");

            // When the floor table is missing or no longer holds the id, the icon is hidden;
            // otherwise it shows the item definition's icon.
            GroundItemTable.Known item = default;
            ShowIcon(floor != null && floor.TryGet(target.Id, out item) ? ItemIcons.Of(item.Def) : null);
        }

        private void RefreshPlacement(WorldClient client, in InteractTarget target)
        {
            ShowBar(false);
            ShowPortrait(false);

            // A placement that needs no skill, or whose definition has not
            // arrived yet, shows nothing under its name.
            SkillRequirement requires = SkillRequirement.None;
            if (client.TryGetPlacementDef(target.Id, out _, out InteractableDef placementDef))
                requires = placementDef.Requires;

            if (requires.IsEmpty)
            {
                PaintNumbers(string.Empty);
                ShowIcon(null);
                return;
            }

            string skill = Skill.DisplayName(requires.Skill);
            // Level 1 is shown as the bare skill name and higher levels append the number, so a
            // level 3 requirement paints as the skill name followed by " 3".
            PaintNumbers(requires.Level > 1 ? $"{skill} {requires.Level}" : skill);

            // The required skill's badge.
            ShowIcon(SkillIcons.Of(requires.Skill));
        }

        private void PaintHealth(int health, int max)
        {
            // The ratio is clamped to 0..1 and a max of 0 or less paints an empty bar. For
            // example, 30 of 120 gives 0.25, which is a fill width of 25%.
            float fraction = max > 0 ? Mathf.Clamp01(health / (float)max) : 0f;
            // The approximate comparison avoids style writes for float noise; the -1 sentinel
            // never matches a clamped fraction.
            if (!Mathf.Approximately(fraction, _paintedFraction))
            {
                _fill.style.width = Length.Percent(fraction * 100f);
                _paintedFraction = fraction;
            }

            PaintNumbers($"{health} / {max}");
        }

        private void PaintStunned(bool stunned)
        {
            int flag = stunned ? 1 : 0;
            if (_fill == null || _paintedStunned == flag) return;

            _paintedStunned = flag;
            _fill.EnableInClassList("frame__fill--stunned", stunned);
        }

        private void PaintNumbers(string numbers)
        {
            if (_numbers == null || numbers == _paintedNumbers) return;

            _numbers.text = numbers;
            _paintedNumbers = numbers;
        }

        private void ShowBar(bool visible)
        {
            int flag = visible ? 1 : 0;
            if (_bar == null || _barShown == flag) return;

            _barShown = flag;
            _bar.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;

            // Coming back repaints the fill rather than trusting whatever the
            // last creature left.
            if (!visible) _paintedFraction = -1f;
        }

        private void ShowIcon(Sprite sprite)
        {
            if (_icon == null) return;

            // Visibility and sprite are cached separately. Switching between two sprites rewrites
            // only the background, while a change to or from null also flips the display.
            int flag = sprite != null ? 1 : 0;
            if (flag != _iconShown)
            {
                _iconShown = flag;
                _icon.style.display = sprite != null ? DisplayStyle.Flex : DisplayStyle.None;
            }

            if (sprite == _iconSprite) return;

            _iconSprite = sprite;
            _icon.style.backgroundImage = sprite != null ? new StyleBackground(sprite) : new StyleBackground(StyleKeyword.None);
        }

        // ----------------------------------------------------- the booth

        private void RefreshPortrait(WorldClient client, in EntityTable.Known known)
        {
            var shell = UiShell.Instance;
            // A portrait element with no usable screen rect yet, under 8 pixels either way, is
            // left as it is for this frame rather than rendered.
            if (_portrait == null || shell == null
                || !shell.TryGetGuiRect(_portrait, out Rect rect)
                || rect.width < 8f || rect.height < 8f)
            {
                return;
            }

            // The render size follows the element's on-screen size, rounded and held within
            // 32..1024 pixels, so a 20.4 by 1500 rect renders at 32 by 1024.
            int width = Mathf.Clamp(Mathf.RoundToInt(rect.width), 32, 1024);
            int height = Mathf.Clamp(Mathf.RoundToInt(rect.height), 32, 1024);

            // If the booth cannot build this entity, the portrait is cleared rather than left
            // showing the previous creature.
            if (!_booth.TryBuildEntity(client, known, width, height))
            {
                ShowPortrait(false);
                return;
            }

            _booth.SetVisible(true);
            ShowPortrait(true);
        }

        private void ShowPortrait(bool visible)
        {
            // The booth is switched off even when the portrait element is missing, so it is not
            // left rendering for a hidden frame.
            if (!visible) _booth.SetVisible(false);

            if (_portrait == null) return;

            // Showing binds the booth's current texture as the background; hiding, or a booth with
            // no texture, clears it. The same texture is not rebound every frame.
            RenderTexture texture = visible ? _booth.Texture : null;
            if (texture == _portraitTexture) return;

            _portraitTexture = texture;
            if (texture != null)
                _portrait.style.backgroundImage = Background.FromRenderTexture(texture);
            else
                _portrait.style.backgroundImage = new StyleBackground(StyleKeyword.None);
        }

        private void Show(bool visible)
        {
            int flag = visible ? 1 : 0;
            // A _shown of -1, meaning no window yet, matches neither 0 nor 1, so the first call
            // after EnsureWindow always writes.
            if (_window == null || _shown == flag) return;

            _shown = flag;
            _window.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        // ----------------------------------------------------------- lookups

        private EntityTable Entities()
        {
            // Fetched lazily from this GameObject and cached. Neither renderer is required, so a
            // missing one yields a null table.
            if (_entities == null) _entities = GetComponent<EntityRenderer>();
            return _entities != null ? _entities.Table : null;
        }

        private GroundItemTable GroundItems()
        {
            if (_groundItems == null) _groundItems = GetComponent<GroundItemRenderer>();
            return _groundItems != null ? _groundItems.Table : null;
        }

        private T Require<T>(string name) where T : VisualElement
        {
            // A missing element is logged but returned as null, leaving that part of the frame
            // unpainted instead of throwing.
            T element = _window.Q<T>(name);
            if (element == null)
                Debug.LogError($"TargetFrame.uxml has no {typeof(T).Name} named '{name}'. "
                               + $"TargetFramePanel looks it up by that name, so the frame will draw with "
                               + $"that part of it dead. Put the name back, or ask for the panel to be "
                               + $"pointed at the new one.");
            return element;
        }
    }
}
