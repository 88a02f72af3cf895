using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace GameClient
{
    /// <summary>
    /// The client's keyboard, as a table: every rebindable action with its default key,
    /// and the fixed keys listed for the record.
    ///
    /// <para><see cref="KeyFor"/> answers which key an action is bound to: a binding
    /// stored in <see cref="PlayerPrefs"/>, else the default. <see cref="Set"/> is the
    /// one write.</para>
    ///
    /// <para>Movement, Enter and the hotbar digits are not rebindable: other parts of
    /// the game take them, and <see cref="IsReserved"/> says which.</para>
    /// </summary>
    public static class Keybinds
    {
        /// <summary>One rebindable key, with the wording shown for it.</summary>
        public sealed class Binding
        {
            public KeyAction Action;
            public string Name;
            public KeyCode Default;
            /// <summary>What the key does — the thing a player needs before rebinding it.</summary>
            public string Hint;
        }

        /// <summary>
        /// A key listed for the record and not rebindable, because of what else it means;
        /// see <see cref="Keybinds"/>.
        /// </summary>
        public sealed class FixedKey
        {
            public string Name;
            public string Label;
            public string Hint;
        }

        /// <summary>The rebindable actions, in the order the table lists them.</summary>
        public static readonly Binding[] All = new[]
        {
            new Binding
            {
                Action = KeyAction.Interact, Name = "Interact", Default = KeyCode.E,
                Hint = "Uses whatever the prompt names, and stops if you already are.",
            },
            new Binding
            {
                Action = KeyAction.Inventory, Name = "Inventory", Default = KeyCode.I,
                Hint = "Opens and closes the bag.",
            },
            new Binding
            {
                Action = KeyAction.Character, Name = "Character", Default = KeyCode.C,
                Hint = "Opens and closes the character sheet.",
            },
            new Binding
            {
                Action = KeyAction.Skills, Name = "Skills", Default = KeyCode.K,
                Hint = "Opens and closes the skill compendium.",
            },
            new Binding
            {
                Action = KeyAction.Journal, Name = "Journal", Default = KeyCode.J,
                Hint = "Opens and closes the quest journal.",
            },
            new Binding
            {
                Action = KeyAction.Party, Name = "Party", Default = KeyCode.P,
                Hint = "Opens and closes the party window.",
            },
            new Binding
            {
                Action = KeyAction.NextTarget, Name = "Next target", Default = KeyCode.Tab,
                Hint = "Steps to the next thing worth aiming at, nearest first, and wraps.",
            },
            new Binding
            {
                Action = KeyAction.Jump, Name = "Jump / swim up", Default = KeyCode.Space,
                Hint = "Jumps on land. Held in water, rises.",
            },
            new Binding
            {
                Action = KeyAction.Descend, Name = "Swim down", Default = KeyCode.LeftControl,
                Hint = "Held in water, sinks.",
            },
            new Binding
            {
                Action = KeyAction.AutoWalk, Name = "Autowalk", Default = KeyCode.R,
                Hint = "Walks you forward until you press it again or move yourself. " +
                       "Jumping, swimming up or down and typing in chat leave it on.",
            },
            new Binding
            {
                Action = KeyAction.Emotes, Name = "Emotes", Default = KeyCode.T,
                Hint = "Held, opens the emote wheel under the cursor; let go over a " +
                       "wedge to do it.",
            },
        };

        /// <summary>The keys no one can move; see <see cref="Keybinds"/>.</summary>
        public static readonly FixedKey[] FixedKeys = new[]
        {
            new FixedKey
            {
                Name = "Move", Label = "W A S D",
                Hint = "The arrows work too. Not changeable yet.",
            },
            new FixedKey
            {
                Name = "Chat", Label = "Enter",
                Hint = "Opens the chat line; Enter on a blank line closes it.",
            },
            new FixedKey
            {
                Name = "Menu / back", Label = "Esc",
                Hint = "Closes the top window, puts the rod down, ends a fight, then " +
                       "opens the menu.",
            },
            new FixedKey
            {
                Name = "Hotbar", Label = "1 – 9",
                Hint = "One key per cell, and the same keys answer an NPC.",
            },
            new FixedKey
            {
                Name = "Select", Label = "Left click",
                Hint = "A press that did not become a drag picks what is under it.",
            },
            new FixedKey
            {
                Name = "Options", Label = "Right click",
                Hint = "The menu on a player or a world object.",
            },
        };

        /// <summary>
        /// Part of every stored binding's name, so changing it leaves saved bindings behind and
        /// every player back at the defaults.
        /// </summary>
        private const string KeyPrefix = "glimgoria.key.";

        // The bindings read from PlayerPrefs; an action missing here is at its default.
        private static readonly Dictionary<KeyAction, KeyCode> Bound =
            new Dictionary<KeyAction, KeyCode>();
        /// <summary>
        /// Set once the first read is done and never cleared, so PlayerPrefs is read at most once
        /// per session.
        /// </summary>
        private static bool _loaded;

        /// <summary>
        /// The key an action is bound to right now, or its default.
        ///
        /// A PlayerPrefs value that no longer names a key is treated as the default
        /// rather than as a binding to nothing at all.
        /// </summary>
        public static KeyCode KeyFor(KeyAction action)
        {
            Load();
            // An action missing from the table gets KeyCode.None from DefaultFor, which no key
            // press matches.
            return Bound.TryGetValue(action, out var key) ? key : DefaultFor(action);
        }

        /// <summary>An action's shipped key, and what <see cref="ResetToDefaults"/> restores.</summary>
        public static KeyCode DefaultFor(KeyAction action)
        {
            foreach (var binding in All)
            {
                if (binding.Action == action)
                {
                    return binding.Default;
                }
            }
            // Reached only for an action that All does not list.
            return KeyCode.None;
        }

        /// <summary>Whether the action's key went down this frame.</summary>
        public static bool Down(KeyAction action) => Input.GetKeyDown(KeyFor(action));

        /// <summary>As <see cref="Down"/>, for a key held rather than struck.</summary>
        public static bool Held(KeyAction action) => Input.GetKey(KeyFor(action));

        /// <summary>
        /// Whether a key is one the game uses for something else, and if so what: it
        /// cannot be bound to anything, because taking it would take the thing away
        /// rather than rebind it.
        /// </summary>
        public static bool IsReserved(KeyCode key, out string reason)
        {
            switch (key)
            {
            case KeyCode.Return:
            case KeyCode.KeypadEnter:
                reason = "Enter is the chat's.";
                return true;
            case KeyCode.Mouse0:
                reason = "The left button selects things.";
                return true;
            case KeyCode.Mouse1:
                reason = "The right button opens a thing's options.";
                return true;
            case KeyCode.W:
            case KeyCode.A:
            case KeyCode.S:
            case KeyCode.D:
            case KeyCode.UpArrow:
            case KeyCode.DownArrow:
            case KeyCode.LeftArrow:
            case KeyCode.RightArrow:
                reason = $"{Label(key)} moves you.";
                return true;
            }
            // Relies on Alpha1 through Alpha9 being consecutive in KeyCode; Alpha0 stays bindable.
            if (key >= KeyCode.Alpha1 && key <= KeyCode.Alpha9)
            {
                reason = $"{Label(key)} is a hotbar cell's.";
                return true;
            }
            reason = null;
            return false;
        }

        /// <summary>
        /// Bind an action, swapping rather than sharing when the key is already
        /// somebody else's: the other action takes this one's old key, so no action
        /// is left unbound. Returns the action displaced, or null.
        ///
        /// Rebinding to what an action already has is a no-op that reports nothing.
        /// </summary>
        public static KeyAction? Set(KeyAction action, KeyCode key)
        {
            Load();
            // KeyFor already loads; the Load above matters only for reading Bound directly.
            var previous = KeyFor(action);
            if (previous == key)
            {
                return null;
            }

            KeyAction? displaced = null;
            foreach (var binding in All)
            {
                // Does not stop at the first match, so if two actions somehow share the key, both
                // are moved to the old key.
                if (binding.Action != action && KeyFor(binding.Action) == key)
                {
                    // The displaced action takes the caller's old key. If that is its default,
                    // Persist deletes the stored value rather than writing it.
                    Bound[binding.Action] = previous;
                    Persist(binding.Action, previous);
                    displaced = binding.Action;
                }
            }
            Bound[action] = key;
            Persist(action, key);
            // Saved once after every write so a swap is stored whole or not at all at that point.
            PlayerPrefs.Save();
            return displaced;
        }

        /// <summary>Restore every binding to its shipped key.</summary>
        public static void ResetToDefaults()
        {
            Load();
            // Clears the in-memory table too; _loaded stays true, so nothing is read back and
            // every action reads as its default.
            Bound.Clear();
            foreach (var binding in All)
            {
                PlayerPrefs.DeleteKey(KeyPrefix + binding.Action);
            }
            PlayerPrefs.Save();
        }

        public static string NameOf(KeyAction action)
        {
            foreach (var binding in All)
            {
                if (binding.Action == action)
                {
                    return binding.Name;
                }
            }
            // Falls back to the enum name for an action All does not list.
            return action.ToString();
        }

        // A binding at its default is stored as no binding at all, so changing the
        // shipped default reaches every player who never touched the setting rather
        // than freezing the old one into their storage.
        private static void Persist(KeyAction action, KeyCode key)
        {
            var prefKey = KeyPrefix + action;
            if (key == DefaultFor(action))
            {
                PlayerPrefs.DeleteKey(prefKey);
            }
            else
            {
                // Stored as the enum's integer, so Load can check it against KeyCode with
                // Enum.IsDefined.
                PlayerPrefs.SetInt(prefKey, (int)key);
            }
        }

        private static void Load()
        {
            if (_loaded)
            {
                return;
            }
            _loaded = true;

            foreach (var binding in All)
            {
                // -1 stands for nothing stored; 0 is KeyCode.None, and the check below refuses
                // both, so neither becomes a binding.
                var stored = PlayerPrefs.GetInt(KeyPrefix + binding.Action, -1);
                // A stored number that is no longer a defined KeyCode is skipped and leaves the
                // action at its default.
                if (stored > 0 && Enum.IsDefined(typeof(KeyCode), stored))
                {
                    Bound[binding.Action] = (KeyCode)stored;
                }
            }
        }

        /// <summary>
        /// The key's name as a player reads it. <see cref="KeyCode.ToString"/> says
        /// <c>Alpha1</c> and <c>LeftControl</c> and <c>Semicolon</c>; this says
        /// <c>1</c>, <c>L Ctrl</c> and <c>;</c>.
        /// </summary>
        public static string Label(KeyCode key)
        {
            if (key == KeyCode.None)
            {
                return "—";
            }
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            {
                // Relies on Alpha0–Alpha9 being consecutive: Alpha7 is Alpha0 + 7, so '0' + 7
                // gives "7".
                return ((char)('0' + (key - KeyCode.Alpha0))).ToString();
            }
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
            {
                return $"Num {key - KeyCode.Keypad0}";
            }
            if (key >= KeyCode.A && key <= KeyCode.Z)
            {
                // Relies on A–Z being consecutive; KeyCode.C gives 'A' + 2, "C".
                return ((char)('A' + (key - KeyCode.A))).ToString();
            }
            if (key >= KeyCode.F1 && key <= KeyCode.F15)
            {
                // F1 shows as "F1", so it is one more than its offset from F1.
                return "F" + (1 + (key - KeyCode.F1));
            }
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
            {
                // Numbers from 1: Mouse0 shows as "Mouse 1".
                return $"Mouse {1 + (key - KeyCode.Mouse0)}";
            }
            switch (key)
            {
            case KeyCode.Space: return "Space";
            case KeyCode.Tab: return "Tab";
            case KeyCode.Escape: return "Esc";
            case KeyCode.Return: return "Enter";
            case KeyCode.KeypadEnter: return "Num Enter";
            case KeyCode.Backspace: return "Backspace";
            case KeyCode.Delete: return "Del";
            case KeyCode.Insert: return "Ins";
            case KeyCode.Home: return "Home";
            case KeyCode.End: return "End";
            case KeyCode.PageUp: return "Pg Up";
            case KeyCode.PageDown: return "Pg Dn";
            case KeyCode.UpArrow: return "Up";
            case KeyCode.DownArrow: return "Down";
            case KeyCode.LeftArrow: return "Left";
            case KeyCode.RightArrow: return "Right";
            case KeyCode.LeftControl: return "L Ctrl";
            case KeyCode.RightControl: return "R Ctrl";
            case KeyCode.LeftShift: return "L Shift";
            case KeyCode.RightShift: return "R Shift";
            case KeyCode.LeftAlt: return "L Alt";
            case KeyCode.RightAlt: return "R Alt";
            case KeyCode.CapsLock: return "Caps";
            case KeyCode.BackQuote: return "`";
            case KeyCode.Minus: return "-";
            case KeyCode.Equals: return "=";
            case KeyCode.LeftBracket: return "[";
            case KeyCode.RightBracket: return "]";
            case KeyCode.Backslash: return "\\";
            case KeyCode.Semicolon: return ";";
            case KeyCode.Quote: return "'";
            case KeyCode.Comma: return ",";
            case KeyCode.Period: return ".";
            case KeyCode.Slash: return "/";
            case KeyCode.KeypadPlus: return "Num +";
            case KeyCode.KeypadMinus: return "Num -";
            case KeyCode.KeypadMultiply: return "Num *";
            case KeyCode.KeypadDivide: return "Num /";
            case KeyCode.KeypadPeriod: return "Num .";
            }

            // Everything else, such as JoystickButton7, is its enum name split at
            // its capitals.
            var raw = key.ToString();
            var spaced = new StringBuilder(raw.Length + 4);
            for (var i = 0; i < raw.Length; i++)
            {
                // A space goes only where a capital follows a lower-case letter or a digit, so a
                // run of capitals stays whole and JoystickButton7 becomes "Joystick Button7".
                if (i > 0 && char.IsUpper(raw[i]) && !char.IsUpper(raw[i - 1]))
                {
                    spaced.Append(' ');
                }
                spaced.Append(raw[i]);
            }
            return spaced.ToString();
        }
    }
}
