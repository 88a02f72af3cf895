/*
 * Draws a small frame for each party member other than the local character, into a window attached
 * through UiShell. Each frame, Update attaches the window if needed and matches the slot list to
 * the party book's non-self members. It then shows or hides the column and, while visible and no
 * character intro is up, repaints each slot's name, health and portrait. Every Slot keeps what it
 * last painted so unchanged values cost nothing. Any -1 mark means "unknown" and forces the next
 * paint. A slot's CharacterPreview is disposed whenever the slot is removed.
 */
using System.Collections.Generic;
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// Draws <see cref="PartyPanel"/>'s answer into the same UI Toolkit document as
    /// the rest of the game: small fixed frames for the other party members.
    ///
    /// <see cref="PartyPanel"/> still owns authentication state, outgoing requests
    /// and the complete book received from the server. This class deliberately
    /// builds and owns a separate document for intrusive HUD frames. They are
    /// notifications, not a reusable peer to the Skills/Profile window: resizing
    /// them is left to the parent's existing windowing and layout mechanism.
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    [RequireComponent(typeof(PartyPanel))]
    public sealed class PartyFramePanel : MonoBehaviour
    {
        private const string WindowResource = "UI/PartyFrames";
        private const string WindowName = "party-frames";

        private SimRunner _runner;
        private PartyPanel _party;
        private VisualElement _column;

        private readonly List<Slot> _slots = new List<Slot>();
        /// <summary>
        /// Column display last applied: -1 unknown, 0 hidden, 1 shown; Show only writes the style
        /// when this changes.
        /// </summary>
        int _shown = -1;

        void Awake()
        {
            _runner = GetComponent<SimRunner>();
            _party = GetComponent<PartyPanel>();
        }

        /// <summary>
        /// Hides the column and every portrait's preview, but keeps the slots so re-enabling reuses
        /// them.
        /// </summary>
        void OnDisable()
        {
            Show(false);
            for (var i = 0; i < _slots.Count; i++) ShowPortrait(_slots[i], false);
        }

        /// <summary>
        /// Disposes each slot's preview as well as removing its element.
        /// </summary>
        void OnDestroy()
        {
            while (_slots.Count > 0) RemoveLastSlot();
        }

        void Update()
        {
            var client = _runner.ActiveClient;
            if (!EnsureWindow()) return;

            var ready = client != null && client.IsReady;
            var book = _party != null ? _party.Book : null;
            // A client that is not ready passes a null book, which trims every slot away and so
            // hides the column below.
            SyncSlots(ready ? book : null, ready ? client.CharacterId : 0);

            // A non-empty slot list implies the book was non-null, which the member loop below
            // relies on.
            var visible = ready && _slots.Count > 0;
            Show(visible);
            // The character introduction is a blocking modal and this frame is the
            // only other full-screen, intrusive HUD element. Keeping the two at
            // separate visibility states is more maintainable than introducing a
            // shared class or stacking convention: either ordering would otherwise
            // make one's draw position an implicit side effect of the other.
            if (!visible || CharacterIntroPanel.IsShowing)
            {
                for (var i = 0; i < _slots.Count; i++) ShowPortrait(_slots[i], false);
                return;
            }

            // The parent owns membership and fan-out. Membership order is left as
            // the server sent it, so that every client presents the same party in
            // the same order.
            var slot = 0;
            // SyncSlots built exactly one slot per non-self member in this same order, so slot++
            // never runs past the list. For members [A, self, B], A goes to slot 0 and B to slot
            // 1.
            for (var memberIndex = 0; memberIndex < book.Members.Count; memberIndex++)
            {
                var member = book.Members[memberIndex];
                if (member.CharacterId == client.CharacterId) continue;

                var frame = _slots[slot++];
                RefreshName(frame, member);
                RefreshHealth(frame, member);
                RefreshPortrait(frame, client);
            }
        }

        bool EnsureWindow()
        {
            // A column that has lost its panel belongs to a document that is gone, so it is
            // attached again.
            if (_column != null && _column.panel != null) return true;
            var shell = UiShell.Instance;
            if (shell == null) return false;

            _column = shell.AttachWindow(WindowResource, WindowName);
            if (_column == null) return false;

            while (_slots.Count > 0) RemoveLastSlot();
            _shown = -1;
            Show(false);
            return true;
        }

        /// <summary>
        /// Reuses slots by position, growing the list on demand and trimming the tail. A slot whose
        /// character changed forgets what it painted, so the new member is drawn in full rather
        /// than matched against the old one's text.
        /// </summary>
        void SyncSlots(PartyBook book, int ownCharacterId)
        {
            var needed = 0;
            if (book != null)
                for (var i = 0; i < book.Members.Count; i++)
                {
                    var characterId = book.Members[i].CharacterId;
                    if (characterId == ownCharacterId) continue;

                    if (needed == _slots.Count) _slots.Add(BuildSlot(needed));
                    var slot = _slots[needed++];
                    if (slot.CharacterId != characterId)
                    {
                        slot.CharacterId = characterId;
                        slot.ForgetPainted();
                    }
                }

            while (_slots.Count > needed) RemoveLastSlot();
        }

        Slot BuildSlot(int index)
        {
            var slot = new Slot();

            slot.Root = NewElement($"party-frame-{index}", "frame");
            slot.Root.AddToClassList("frame--party");

            var booth = NewElement("party-frame-booth", "frame__booth");
            slot.Portrait = NewElement("party-frame-portrait", "frame__portrait");
            booth.Add(slot.Portrait);
            slot.Root.Add(booth);

            var words = NewElement("party-frame-words", "frame__words");
            var head = NewElement("party-frame-head", "frame__head");
            slot.Name = UiShell.NewLabel("frame__name");
            slot.Name.name = "party-frame-name";
            slot.Name.pickingMode = PickingMode.Ignore;
            slot.Numbers = UiShell.NewLabel("frame__num");
            slot.Numbers.name = "party-frame-numbers";
            slot.Numbers.pickingMode = PickingMode.Ignore;
            head.Add(slot.Name);
            head.Add(slot.Numbers);

            slot.Bar = NewElement("party-frame-bar", "frame__bar");
            slot.Fill = NewElement("party-frame-fill", "frame__fill");
            slot.Bar.Add(slot.Fill);
            words.Add(head);
            words.Add(slot.Bar);
            slot.Root.Add(words);

            // One preview per slot, named by its 1-based position.
            slot.Booth = new CharacterPreview($"PartyFrame {index + 1}") { Still = true };
            _column.Add(slot.Root);
            return slot;
        }

        static VisualElement NewElement(string name, string className)
        {
            var element = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
            element.AddToClassList(className);
            return element;
        }

        /// <summary>
        /// Works from the end so the remaining slots keep the indices baked into their element
        /// names.
        /// </summary>
        void RemoveLastSlot()
        {
            var slot = _slots[_slots.Count - 1];
            _slots.RemoveAt(_slots.Count - 1);
            slot.Booth.Dispose();
            slot.Root.RemoveFromHierarchy();
        }

        static void RefreshName(Slot slot, in PartyMember member)
        {
            var name = member.Name ?? string.Empty;
            // Skips the label write when the name is unchanged; a null name paints as empty.
            if (name == slot.PaintedName) return;
            slot.Name.text = name;
            slot.PaintedName = name;
        }

        static void RefreshHealth(Slot slot, in PartyMember member)
        {
            var max = member.MaxHealth;
            ShowBar(slot, max > 0);
            if (max <= 0) return;

            var health = member.Health;
            // Clamped so the fill stays within the bar. Health 30 of 120 gives 0.25 and a 25%
            // width, while health above max still fills only 100% yet shows its raw numbers.
            var fraction = Mathf.Clamp01((health / (float)max));
            // PaintedFraction starts at -1, outside the clamped range, so the first call always
            // paints.
            if (!Mathf.Approximately(fraction, slot.PaintedFraction))
            {
                slot.Fill.style.width = Length.Percent(fraction * 100f);
                slot.PaintedFraction = fraction;
            }

            var numbers = $"{health} / {max}";
            if (numbers == slot.PaintedNumbers) return;
            slot.Numbers.text = numbers;
            slot.PaintedNumbers = numbers;
        }

        static void ShowBar(Slot slot, bool visible)
        {
            var encoded = visible ? 1 : 0;
            // BarShown is -1 until first set, so the first call always applies a display style.
            if (slot.BarShown == encoded) return;
            slot.BarShown = encoded;
            // A health bar appears only with a positive maximum, and is removed
            // rather than drawn from a stale current value.
            slot.Bar.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            slot.Numbers.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;

            // Resets the painted marks so the bar and numbers are repainted once they show again.
            if (!visible)
            {
                slot.PaintedFraction = -1f;
                slot.PaintedNumbers = null;
            }
        }

        void RefreshPortrait(Slot slot, WorldClient client)
        {
            var shell = UiShell.Instance;
            // The portrait's rect must be laid out and at least 8 pixels on each side; until then
            // the slot's portrait is left as it was this frame.
            if (shell == null || !shell.TryGetGuiRect(slot.Portrait, out var rect) ||
                rect.width < 8f || rect.height < 8f)
                return;

            // Render size follows the laid-out rect, rounded and clamped to 32–1024. For example,
            // 20.4 becomes 32 and 1500 becomes 1024.
            var width = Mathf.Clamp(Mathf.RoundToInt(rect.width), 32, 1024);
            var height = Mathf.Clamp(Mathf.RoundToInt(rect.height), 32, 1024);
            // When no portrait can be built, the slot's texture is cleared rather than showing a
            // stale one.
            if (!slot.Booth.TryBuildPortrait(_runner, width, height))
            {
                ShowPortrait(slot, false);
                return;
            }

            slot.Booth.SetVisible(true);
            slot.Booth.Dress(_runner, client, slot.CharacterId);
            ShowPortrait(slot, true);
        }

        static void ShowPortrait(Slot slot, bool visible)
        {
            // The preview is turned off on hide even when the texture is already cleared.
            if (!visible) slot.Booth.SetVisible(false);
            var texture = visible ? slot.Booth.Texture : null;
            // The background is only reassigned when the texture actually changes, so a steady
            // portrait is not rewrapped every frame.
            if (texture == slot.PortraitTexture) return;

            slot.PortraitTexture = texture;
            if (texture != null) slot.Portrait.style.backgroundImage = Background.FromRenderTexture(texture);
            else slot.Portrait.style.backgroundImage = StyleKeyword.None;
        }

        void Show(bool visible)
        {
            var encoded = visible ? 1 : 0;
            if (_column == null || _shown == encoded) return;
            _shown = encoded;
            _column.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private sealed class Slot
        {
            public int CharacterId;
            public VisualElement Root;
            public VisualElement Portrait;
            public Label Name;
            public Label Numbers;
            public VisualElement Bar;
            public VisualElement Fill;
            public CharacterPreview Booth;
            public RenderTexture PortraitTexture;
            public string PaintedName;
            public string PaintedNumbers;
            /// <summary>
            /// -1 marks nothing painted yet; ForgetPainted restores these same marks.
            /// </summary>
            public float PaintedFraction = -1f;
            public int BarShown = -1;

            public void ForgetPainted()
            {
                PaintedName = null;
                PaintedNumbers = null;
                PaintedFraction = -1f;
                BarShown = -1;
            }
        }
    }
}
