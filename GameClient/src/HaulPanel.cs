/*
 * Shows a small panel while the player carries a barrel, and turns its button into a put-down
 * request for the world client. Each frame Update reads the carried barrel through the
 * DeliveryPanel on the same object, builds the panel through UiShell on first use, and rewrites
 * title, hint and button text only when they change. When the camp cannot take the barrel back,
 * Clicked arms a confirm state, and only a second click calls PutDown. Clicked records what was
 * asked, and NoticeAnswered posts a notification once carrying stops, or forgets the request if
 * carrying goes on past the answer window.
 */
using GameCore;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameClient
{
    /// <summary>
    /// Tells you that the barrel is in your hands, and that putting it down is not free.
    /// <para>
    /// Putting it down has a cost, so it asks first: when the camp cannot take the
    /// barrel back, a second click within a few seconds is what confirms the drop.
    /// </para>
    /// <para>
    /// Built in code, not UXML.
    /// </para>
    /// </summary>
    [RequireComponent(typeof(SimRunner))]
    public class HaulPanel : MonoBehaviour
    {
        private const string LayerClass = "haul-layer";
        /// <summary>
        /// How long the drop confirmation stays armed after the first click; Update disarms it
        /// after this, or as soon as the barrel becomes one that goes back.
        /// </summary>
        private const float ConfirmSeconds = 4f;
        /// <summary>
        /// How long after PutDown the panel waits for carrying to stop before giving up on the
        /// pending notice without posting it.
        /// </summary>
        private const float AnswerSeconds = 3f;

        private SimRunner _runner;
        private DeliveryPanel _delivery;

        private VisualElement _box;
        private Label _title;
        private Label _hint;
        private Button _button;
        private string _titleText;
        private string _hintText;
        private string _buttonText;

        private bool _confirming;
        private float _confirmUntil;
        /// <summary>
        /// Set by Clicked when PutDown is sent; the fields below snapshot the barrel at that
        /// moment, so the notice can still describe it after the carried state is gone.
        /// </summary>
        private bool _asked;
        private float _askedAt;
        private bool _askedGoesBack;
        private int _askedFish;

        public bool ContainsPointer(Vector2 guiPoint)
        {
            // An unbuilt, detached or hidden box never claims the pointer, so clicks fall through
            // to whatever is underneath.
            if (_box == null || _box.panel == null || _box.style.display == DisplayStyle.None) return false;
            UiShell shell = UiShell.Instance;
            return shell != null && shell.WindowContains(_box, guiPoint);
        }

        private void Awake()
        {
            _runner = GetComponent<SimRunner>();
        }

        private void OnDisable()
        {
            Show(false);
            _confirming = false;
        }

        private void Update()
        {
            CarriedBarrel carried = ResolveDelivery() != null ? _delivery.Carried : null;
            WorldClient client = _runner.ActiveClient;
            bool carrying = client != null && client.IsReady && carried != null && carried.IsCarrying;

            // Runs before EnsureBuilt, so a finished put-down is still reported on a frame where
            // the UI shell is unavailable.
            NoticeAnswered(carrying);

            if (!EnsureBuilt()) return;

            bool showing = carrying && !CharacterIntroPanel.IsShowing;
            Show(showing);
            // Hiding the panel disarms any pending confirmation, so the next barrel picked up
            // starts at a plain "Drop it".
            if (!showing) { _confirming = false; return; }

            // Example: a first click at Time.time 10 sets _confirmUntil to 14; a frame at 14.1
            // disarms it, so the next click arms again instead of dropping.
            if (_confirming && (carried.GoesBack || Time.time > _confirmUntil)) _confirming = false;

            int fish = carried.FishCount;
            SetText(_title, fish == 1 ? "Hauling a barrel · 1 fish" : string.Format("Hauling a barrel · {0} fish", fish), ref _titleText);

            string hint;
            string button;
            if (carried.GoesBack)
            {
                hint = "Putting it down sends it back to your camp.";
                button = "Put it back";
            }
            else if (_confirming)
            {
                hint = "Click again to drop it.";
                button = fish == 1 ? "Lose 1 fish?" : string.Format("Lose {0} fish?", fish);
            }
            else
            {
                hint = "Your camp can't take it back, so putting it down loses these fish.";
                button = "Drop it";
            }
            SetText(_hint, hint, ref _hintText);
            SetText(_button, button, ref _buttonText);

            _hint.EnableInClassList("haul__hint--alert", !carried.GoesBack);
            _button.EnableInClassList("haul__button--alert", _confirming);
        }

        private void Clicked()
        {
            WorldClient client = _runner.ActiveClient;
            CarriedBarrel carried = ResolveDelivery() != null ? _delivery.Carried : null;
            // Same carrying test as Update, checked again because the state can change between the
            // frame that drew the button and the click.
            if (client == null || !client.IsReady || carried == null || !carried.IsCarrying) return;

            // Only a drop that loses fish needs two clicks; a barrel that goes back is put down on
            // the first click.
            if (!carried.GoesBack && !_confirming)
            {
                _confirming = true;
                _confirmUntil = Time.time + ConfirmSeconds;
                return;
            }

            _confirming = false;
            _asked = true;
            _askedAt = Time.time;
            _askedGoesBack = carried.GoesBack;
            _askedFish = carried.FishCount;
            client.PutDown();
        }

        private void NoticeAnswered(bool carrying)
        {
            if (!_asked) return;
            if (carrying)
            {
                // Still carrying three seconds after asking means no answer came, so the request
                // is dropped and no notice is posted.
                if (Time.time - _askedAt > AnswerSeconds) _asked = false;
                return;
            }

            _asked = false;
            NotificationPanel notifications = NotificationPanel.Instance;
            if (notifications == null) return;
            notifications.Post(_askedGoesBack
                ? "The barrel went back to your camp."
                : _askedFish == 1 ? "You dropped the barrel. 1 fish was lost."
                : string.Format("You dropped the barrel. {0} fish were lost.", _askedFish));
        }

        private bool EnsureBuilt()
        {
            // A box that has lost its panel counts as unbuilt, and a fresh one is attached to a
            // new layer.
            if (_box != null && _box.panel != null) return true;

            UiShell shell = UiShell.Instance;
            if (shell == null) return false;

            VisualElement layer = shell.AttachLayer(LayerClass);
            if (layer == null) return false;

            _box = new VisualElement();
            _box.AddToClassList("haul");

            _title = UiShell.NewLabel("haul__title");
            _hint = UiShell.NewLabel("haul__hint");
            VisualElement row = new VisualElement();
            row.AddToClassList("haul__row");
            _button = new Button(Clicked) { enableRichText = false };
            _button.AddToClassList("haul__button");
            row.Add(_button);

            _box.Add(_title);
            _box.Add(_hint);
            _box.Add(row);
            layer.Add(_box);

            // Clearing the cached strings forces SetText to write into the new labels on the next
            // frame.
            _titleText = _hintText = _buttonText = null;
            Show(false);
            return true;
        }

        private void Show(bool visible)
        {
            if (_box != null) _box.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
        }

        private static void SetText(TextElement element, string value, ref string last)
        {
            // Unchanged text is not reassigned, so steady frames skip the label update; a null
            // element means nothing is built yet.
            if (element == null || value == last) return;
            element.text = value;
            last = value;
        }

        /// <summary>The shared resolver, because Awake order between the two is not a guarantee.</summary>
        private DeliveryPanel ResolveDelivery()
        {
            if (_delivery == null) _delivery = GetComponent<DeliveryPanel>();
            return _delivery;
        }
    }
}
