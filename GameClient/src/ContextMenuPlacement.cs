using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>Places a popup menu beside the point where the pointer clicked, kept inside its
    /// layer, and tells when the pointer has left it.</summary>
    public sealed class ContextMenuPlacement
    {
        /// <summary>The box lands this far to the right of the pointer and the same distance down from it,
        /// so the pointer rests on the menu's own corner rather than inside a row.</summary>
        private const float CursorGap = 2f;

        /// <summary>The least distance kept between the box and the edges of its layer.</summary>
        private const float EdgeMargin = 4f;

        /// <summary>How far outside the placed box the pointer may stray before it counts as having
        /// left.</summary>
        private const float LeaveSlack = 12f;

        private VisualElement _box;
        private VisualElement _layer;
        private Vector2 _anchor;
        private bool _anchored;
        private Vector2 _writtenAt = new Vector2(float.NaN, float.NaN);

        /// <summary>
        /// Starts well in the past so IsAnyUp is false before any menu has been placed.
        /// </summary>
        private static int s_lastPlacedFrame = -10;

        /// <summary>True on the frame a menu was placed and on the one after.</summary>
        public static bool IsAnyUp => Time.frameCount - s_lastPlacedFrame <= 1;

        /// <summary>Wire a box that is already a child of its layer.  Construction time, once.</summary>
        public void Attach(VisualElement box, VisualElement layer)
        {
            _box = box;
            _layer = layer;
            _anchored = false;
            _writtenAt = new Vector2(float.NaN, float.NaN);

            // Settling on every measure keeps the box in place as its size changes.
            box?.RegisterCallback<GeometryChangedEvent>(_ => Settle());
        }

        /// <summary>Anchor the box at a panel point.  It settles now and again on every measure, as
        /// its size only exists once it has been laid out.</summary>
        public void Place(Vector2 panelPoint)
        {
            _anchor = panelPoint;
            _anchored = true;
            s_lastPlacedFrame = Time.frameCount;
            Settle();
        }

        /// <summary>Drop the anchor when the menu is hidden.</summary>
        public void Forget()
        {
            _anchored = false;
        }

        /// <summary>True when the pointer is measurably outside the placed box (with slack for
        /// margin noise).  False while nothing is anchored or the pointer cannot be read.</summary>
        public bool PointerHasLeft()
        {
            if (!_anchored || _layer == null || !TryGetPointer(out Vector2 point))
            {
                return false;
            }
            Vector2 local = point - Origin();
            // With LeaveSlack of 12 and a box from x 100 to 200, the pointer counts as gone only
            // below 88 or past 212.
            return local.x < _placed.xMin - LeaveSlack || local.x > _placed.xMax + LeaveSlack
                || local.y < _placed.yMin - LeaveSlack || local.y > _placed.yMax + LeaveSlack;
        }

        private Rect _placed;

        /// <summary>Which panel point the mouse is over; false while there is no UiShell or the
        /// screen point does not map onto the panel.</summary>
        private static bool TryGetPointer(out Vector2 panelPoint)
        {
            panelPoint = default;
            UiShell shell = UiShell.Instance;
            // Input measures y up from the bottom of the screen, the panel down from the top, so y
            // is flipped before mapping.
            Vector2 screen = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            return shell != null && shell.TryGetPanelPoint(screen, out panelPoint);
        }

        private void Settle()
        {
            if (!_anchored || _box == null || _layer == null)
            {
                return;
            }

            Vector2 local = _anchor - Origin();
            float width = Measured(_box.resolvedStyle.width);
            float height = Measured(_box.resolvedStyle.height);
            float layerWidth = Measured(_layer.resolvedStyle.width);
            float layerHeight = Measured(_layer.resolvedStyle.height);

            float x = local.x + CursorGap;
            float y = local.y + CursorGap;
            if (layerWidth > 0f)
            {
                // If the box would cross the right margin it flips to the left of the pointer;
                // with a layer of 800, a 200 wide box and a pointer at 700, x goes from 702 to
                // 498.
                if (x + width > layerWidth - EdgeMargin)
                {
                    x = local.x - CursorGap - width;
                }
                // Still clamped afterwards in case the flip alone does not fit; a zero layer size
                // skips both, as the layer is not yet measured.
                x = Mathf.Min(x, layerWidth - width - EdgeMargin);
            }
            if (layerHeight > 0f)
            {
                if (y + height > layerHeight - EdgeMargin)
                {
                    y = local.y - CursorGap - height;
                }
                y = Mathf.Min(y, layerHeight - height - EdgeMargin);
            }
            // Applied last, so on a layer too small for the box the top left edge wins and the box
            // overflows right or down.
            x = Mathf.Max(x, EdgeMargin);
            y = Mathf.Max(y, EdgeMargin);
            // Where the box will be, not where it was when last measured, so the leave test never
            // reads the box's old position for a frame.
            _placed = new Rect(x, y, width, height);

            Vector2 written = new Vector2(x, y);
            // Skips writing unchanged positions, which would otherwise trigger another layout and
            // another GeometryChangedEvent for each settle.
            if (written == _writtenAt)
            {
                return;
            }
            _writtenAt = written;
            _box.style.left = x;
            _box.style.top = y;
        }

        /// <summary>The layer's panel origin (its worldBound's), zero while that is not yet resolved.</summary>
        private Vector2 Origin()
        {
            Rect bound = _layer.worldBound;
            return !float.IsNaN(bound.x) && !float.IsNaN(bound.y) ? bound.position : Vector2.zero;
        }

        /// <summary>Zero until the layout pass has measured it.</summary>
        private static float Measured(float length)
        {
            return float.IsNaN(length) || length < 0f ? 0f : length;
        }
    }
}
