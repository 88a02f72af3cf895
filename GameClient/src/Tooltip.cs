/*
 * Keeps one reusable description box on a UI layer. Attach builds the box and adds it to the
 * layer. Each Show overload validates its inputs (hiding the box when they fail) and paints the
 * name, icon, stat rows and text. Settle then records the anchor's rect in layer coordinates, and
 * Place positions the box beside it. A geometry-change callback runs Place again once the box's
 * size resolves.
 */
using System;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// The one floating box every long-description surface draws.
    ///
    /// It lives on the layer it is attached to and sits a fixed few pixels off
    /// the element it describes, flipping to the other side when it would run
    /// off the layer.
    ///
    /// A shared instance with a single hover wins: the next Show simply
    /// repositions and repaints the one box. Callers should hide it when the
    /// pointer leaves anything it was showing.
    /// </summary>
    public sealed class Tooltip
    {
        /// <summary>
        /// The gap in pixels between the box and its anchor, which is also the minimum distance
        /// kept from the layer's top and left edges.
        /// </summary>
        private const float Margin = 8f;

        private VisualElement _layer;
        private VisualElement _box;
        private VisualElement _icon;
        private Label _name;
        private VisualElement _stats;
        private Label _text;

        /// <summary>
        /// Identity of the last painted content, where 0 and AbilityId.None mean none. Each
        /// overload that paints clears the fields of the other kinds, so switching kinds forces a
        /// repaint.
        /// </summary>
        private int _paintedItem;
        private AbilityId _paintedAbility;
        private int _paintedAttackDamage;
        private bool _shown;
        /// <summary>
        /// NaN never compares equal to a real position, so the first Place after Attach always
        /// writes left and top.
        /// </summary>
        private Vector2 _placedAt = new Vector2(float.NaN, float.NaN);
        private Rect _anchor;

        public bool IsAttached => _box != null && _box.panel != null;

        /// <summary>
        /// Put the box on a layer. Safe to call every frame.
        /// </summary>
        public void Attach(VisualElement layer)
        {
            // The box is rebuilt only for a new layer or a detached box, and any old box is pulled
            // out of its layer first.
            if (layer == null || (layer == _layer && IsAttached)) return;

            _box?.RemoveFromHierarchy();
            _layer = layer;
            // Every element in the box ignores picking, so the box itself is never the target of
            // pointer events.
            _box = new VisualElement { pickingMode = PickingMode.Ignore };
            _box.AddToClassList("tip");

            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("tip__head");

            _icon = new VisualElement { pickingMode = PickingMode.Ignore };
            _icon.AddToClassList("tip__icon");

            _name = UiShell.NewLabel("tip__name");
            _name.pickingMode = PickingMode.Ignore;
            head.Add(_icon);
            head.Add(_name);

            _stats = new VisualElement { pickingMode = PickingMode.Ignore };
            _stats.AddToClassList("tip__stats");

            _text = UiShell.NewLabel("tip__text");
            _text.pickingMode = PickingMode.Ignore;

            _box.Add(head);
            _box.Add(_stats);
            _box.Add(_text);

            // Re-places the box whenever its layout changes, for example when new text after a
            // Show changes its size.
            _box.RegisterCallback<GeometryChangedEvent>(_ => Place());

            _layer.Add(_box);

            _paintedItem = 0;
            _paintedAbility = AbilityId.None;
            _paintedAttackDamage = 0;
            _shown = false;
            _placedAt = new Vector2(float.NaN, float.NaN);
        }

        /// <summary>An item slot. `itemId` is the item's id.</summary>
        public void Show(ItemDef def, int itemId, VisualElement anchor)
        {
            // Item id 0 is rejected, which is what lets 0 mean "no item" in _paintedItem.
            if (!IsAttached || def == null || itemId == 0 || anchor == null || anchor.panel == null)
            {
                Hide();
                return;
            }

            if (_paintedItem != itemId || _paintedAbility != AbilityId.None)
            {
                _paintedItem = itemId;
                _paintedAbility = AbilityId.None;
                _paintedAttackDamage = 0;

                var icon = ItemIcons.Of(def);
                SetIcon(icon != null ? new StyleBackground(icon) : default, icon != null);
                Paint(def.DisplayName, ItemStats.For(def), def.InspectText, true);
            }

            Settle(anchor);
        }

        /// <summary>An ability slot. The profile is part of what gets painted, so
        /// a change to the attack damage while this is on screen shows through.</summary>
        public void Show(AbilityId ability, in AttackProfile profile, VisualElement anchor)
        {
            // The description is built before the checks because an empty description also hides
            // the box.
            string text = Abilities.Describe(ability, profile);
            if (!IsAttached || ability == AbilityId.None || string.IsNullOrEmpty(text)
                || anchor == null || anchor.panel == null)
            {
                Hide();
                return;
            }

            // A change in attack damage alone is enough to rebuild the icon, stats and text.
            if (_paintedAbility != ability || _paintedAttackDamage != profile.AttackDamage)
            {
                _paintedAbility = ability;
                _paintedAttackDamage = profile.AttackDamage;
                _paintedItem = 0;

                var icon = AbilityIcons.Load(Abilities.IconPath(ability));
                SetIcon(icon != null ? new StyleBackground(icon) : default, icon != null);
                Paint(Abilities.DisplayName(ability), Abilities.Stats(ability), text, false);
            }

            Settle(anchor);
        }

        /// <summary>A sheet entry.</summary>
        public void Show(in SheetEntry entry, VisualElement anchor)
        {
            if (!IsAttached || string.IsNullOrEmpty(entry.Name) || anchor == null || anchor.panel == null)
            {
                Hide();
                return;
            }

            // Sheet entries are not cached, so each call repaints and clears the item and ability
            // caches.
            _paintedItem = 0;
            _paintedAbility = AbilityId.None;
            _paintedAttackDamage = 0;
            SetIcon(default, false);
            Paint(entry.Name, entry.Lines, entry.Text, true);
            Settle(anchor);
        }

        /// <summary>
        /// Anything else. `icon` may be null, `lines` may be null or empty.
        /// </summary>
        public void Show(string displayName, Sprite icon, StatLine[] lines, string text, VisualElement anchor)
        {
            if (!IsAttached || string.IsNullOrEmpty(displayName) || anchor == null || anchor.panel == null)
            {
                Hide();
                return;
            }

            _paintedItem = 0;
            _paintedAbility = AbilityId.None;
            _paintedAttackDamage = 0;
            SetIcon(icon != null ? new StyleBackground(icon) : default, icon != null);
            Paint(displayName, lines ?? Array.Empty<StatLine>(), text, true);
            Settle(anchor);
        }

        private void Settle(VisualElement anchor)
        {
            if (!_shown)
            {
                _shown = true;
                _box.style.display = DisplayStyle.Flex;
            }

            var a = anchor.worldBound;
            var l = _layer.worldBound;
            // An anchor at world (500, 300) on a layer at world (100, 50) is stored at (400, 250),
            // the layer-local position that Place works in.
            _anchor = new Rect(a.xMin - l.xMin, a.yMin - l.yMin, a.width, a.height);
            Place();
        }

        public void Hide()
        {
            if (_box != null && _shown) _box.style.display = DisplayStyle.None;
            _shown = false;
        }

        private void SetIcon(StyleBackground background, bool present)
        {
            _icon.style.backgroundImage = present ? background : new StyleBackground(StyleKeyword.None);
            _icon.style.display = present ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private void Paint(string displayName, StatLine[] block, string text, bool prose)
        {
            _name.text = displayName;

            // Rows are rebuilt from scratch on every paint, and an empty block hides the stats
            // section.
            _stats.Clear();
            _stats.style.display = block.Length > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            for (int i = 0; i < block.Length; i++)
            {
                var row = new VisualElement { pickingMode = PickingMode.Ignore };
                row.AddToClassList("tip__stat");

                var statName = UiShell.NewLabel("tip__stat-name");
                statName.pickingMode = PickingMode.Ignore;
                statName.text = block[i].Name;

                var statValue = UiShell.NewLabel("tip__stat-value");
                statValue.pickingMode = PickingMode.Ignore;
                statValue.text = block[i].Value;

                row.Add(statName);
                row.Add(statValue);
                _stats.Add(row);
            }

            _text.text = text;
            _text.style.display = string.IsNullOrEmpty(text) ? DisplayStyle.None : DisplayStyle.Flex;
            // Abilities paint with prose false, which adds the plain-text class; the other
            // overloads pass true.
            _text.EnableInClassList("tip__text--plain", !prose);
        }

        private void Place()
        {
            if (!_shown || _layer == null) return;

            // Sizes come from resolved layout and can read 0 before layout has run; the flip and
            // the bottom clamp below are skipped on 0.
            float w = _box.resolvedStyle.width;
            float h = _box.resolvedStyle.height;
            float lw = _layer.resolvedStyle.width;
            float lh = _layer.resolvedStyle.height;

            float x = _anchor.xMax + Margin;
            // The box goes to the right of the anchor and flips left when it would cross the
            // layer's right margin. For an anchor spanning 100..200 and a box 150 wide on a
            // 300-wide layer, x starts at 208; since 208 + 150 > 292, x becomes 100 - 150 - 8 =
            // -58, which is later clamped to 8.
            if (w > 0f && lw > 0f && x + w > lw - Margin) x = _anchor.xMin - w - Margin;

            float y = _anchor.yMin;
            // The box's top aligns with the anchor's top but rises to keep its bottom inside the
            // layer. An anchor top of 500, box height of 120 and layer height of 560 give min(500,
            // 432) = 432.
            if (h > 0f && lh > 0f) y = Mathf.Min(y, lh - h - Margin);

            // Neither coordinate goes under the margin, so a box that fits nowhere is pinned to
            // the top and left edges.
            var at = new Vector2(Mathf.Max(x, Margin), Mathf.Max(y, Margin));
            if (at == _placedAt) return;

            _placedAt = at;
            _box.style.left = at.x;
            _box.style.top = at.y;
        }
    }
}
