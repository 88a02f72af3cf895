// The Unity player's part, through the engine stand-in's host: the two scenes the build ships,
// built in code (Unity scenes are engine data), the first one loaded, and frames run at the target
// frame rate until the game quits. Standard input is the device, one command a line.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Threading;
using GameClient;
using UnityEngine;

namespace Player
{
    /// The scenes in the build settings: the objects and components each holds, and the values its
    /// file would set. Everything else is added by the components' own Awake.
    public static class Scenes
    {
        /// <paramref name="accountServiceUrl"/>, when given, stands in both scenes' value for the
        /// account service's address.
        public static void Register(bool debugCommands, SimRunner.NetworkMode mode, string accountServiceUrl = null)
        {
            // The project's layer settings: the one layer the game names.
            EngineHost.DefineLayer("CharacterPreview");
            EngineHost.RegisterScene(GameScenes.Login, () => BuildLogin(accountServiceUrl));
            EngineHost.RegisterScene(GameScenes.World, () => BuildWorld(debugCommands, mode, accountServiceUrl));
        }

        private static void BuildLogin(string accountServiceUrl)
        {
            new GameObject("UI Shell").AddComponent<UiShell>();
            var screen = new GameObject("Login Screen");
            screen.SetActive(false);
            LoginScreen login = screen.AddComponent<LoginScreen>();
            if (accountServiceUrl != null) Serialize(login, "accountServiceUrl", accountServiceUrl);
            screen.SetActive(true);
        }

        private static void BuildWorld(bool debugCommands, SimRunner.NetworkMode mode, string accountServiceUrl)
        {
            new GameObject("UI Shell").AddComponent<UiShell>();
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            var rig = new GameObject("Camera Rig");
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.transform.SetParent(rig.transform, false);
            var avatar = new GameObject("Avatar");

            // As the engine loads a scene: the serialized values are in place before Awake, which
            // waits while the object is inactive.
            var host = new GameObject("SimRunner");
            host.SetActive(false);
            SimRunner runner = host.AddComponent<SimRunner>();
            Serialize(runner, "mode", mode);
            Serialize(runner, "debugCommands", debugCommands);
            Serialize(runner, "avatar", avatar.transform);
            Serialize(runner, "cameraRig", rig.transform);
            if (accountServiceUrl != null) Serialize(runner, "accountServiceUrl", accountServiceUrl);
            host.SetActive(true);
        }

        private static void Serialize(Component component, string field, object value) =>
            component.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(component, value);
    }

    public static class Program
    {
        private static readonly ConcurrentQueue<string> s_lines = new ConcurrentQueue<string>();
        private static volatile bool s_inputEnded;
        private static int s_waitFrames;
        private static KeyCode s_held = KeyCode.None;

        /// <c>--scene SampleScene</c> is the editor's play mode (In-Process Host, <c>--debug-commands</c>
        /// for its chat commands); no argument is the shipped game, Login first and Remote Server.
        public static int Main(string[] args)
        {
            string first = GameScenes.Login;
            bool debugCommands = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--scene" && i + 1 < args.Length) first = args[++i];
                else if (args[i] == "--debug-commands") debugCommands = true;
                else
                {
                    Console.Error.WriteLine("usage: Player [--scene Login|SampleScene] [--debug-commands]");
                    return 2;
                }
            }
            Scenes.Register(debugCommands,
                first == GameScenes.World ? SimRunner.NetworkMode.InProcessHost : SimRunner.NetworkMode.RemoteServer);
            new Thread(ReadInput) { IsBackground = true }.Start();
            EngineHost.LoadScene(first);
            EngineHost.Run(ApplyInput);
            return 0;
        }

        private static void ReadInput()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) s_lines.Enqueue(line);
            s_inputEnded = true;
        }

        /// Before each frame: lines are applied until one that takes frames (a device command takes one).
        private static void ApplyInput()
        {
            if (s_waitFrames > 0 && --s_waitFrames > 0) return;
            if (s_held != KeyCode.None)
            {
                EngineHost.ReleaseKey(s_held);
                s_held = KeyCode.None;
            }
            while (s_lines.TryDequeue(out string line))
            {
                s_waitFrames = Apply(line);
                if (s_waitFrames > 0) return;
            }
            if (s_inputEnded && s_lines.IsEmpty) Application.Quit();
        }

        private static int Apply(string line)
        {
            string[] words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return 0;
            string rest = words.Length > 1 ? words[1].Trim() : string.Empty;
            string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (words[0])
                {
                    case "key":
                        EngineHost.PressKey(Key(rest));
                        return 1;
                    case "hold":
                        s_held = Key(args[0]);
                        EngineHost.HoldKey(s_held);
                        return Math.Max(1, int.Parse(args[1], CultureInfo.InvariantCulture));
                    case "type":
                        if (!EngineHost.TypeText(rest)) Console.Error.WriteLine("type: no text field has the focus.");
                        return 1;
                    case "click":
                    case "rclick":
                        if (!EngineHost.ClickElement(rest, words[0] == "rclick" ? 1 : 0)) Console.Error.WriteLine($"{words[0]}: nothing called '{rest}' on the screen.");
                        return 1;
                    case "mouse":
                        EngineHost.Click(float.Parse(args[0], CultureInfo.InvariantCulture), float.Parse(args[1], CultureInfo.InvariantCulture));
                        return 1;
                    case "move":
                        EngineHost.MoveMouse(float.Parse(args[0], CultureInfo.InvariantCulture), float.Parse(args[1], CultureInfo.InvariantCulture));
                        return 1;
                    case "scroll":
                        EngineHost.Scroll(float.Parse(rest, CultureInfo.InvariantCulture));
                        return 1;
                    case "down":
                        EngineHost.HoldKey(Key(rest));
                        return 1;
                    case "up":
                        EngineHost.ReleaseKey(Key(rest));
                        return 1;
                    case "wait":
                        return int.Parse(rest, CultureInfo.InvariantCulture);
                    case "screen":
                        Console.Out.Write($"--- screen, frame {Time.frameCount} ---\n{EngineHost.ScreenText()}{CameraLine()}\n");
                        Console.Out.Flush();
                        return 0;
                    case "quit":
                        Application.Quit();
                        return 1;
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                Console.Error.WriteLine($"{words[0]}: {e.Message}");
                return 0;
            }
            Console.Error.WriteLine("Commands: key K | hold K frames | down K | up K | type text | click name-or-text | rclick name-or-text"
                + " | mouse x y | move x y | scroll notches | wait frames | screen | quit");
            return 0;
        }

        /// The main camera, as the stand-in draws no picture: where it is and which way it looks.
        private static string CameraLine()
        {
            Camera camera = Camera.main;
            return camera == null ? "camera: none" : $"camera at {camera.transform.position} looking {camera.transform.forward}";
        }

        /// A KeyCode by Unity's name (I, W, Return, Escape, Space…); a lone digit is the number-row key.
        private static KeyCode Key(string name)
        {
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
            if (!Enum.TryParse(name, true, out KeyCode key) || int.TryParse(name, out _))
                throw new ArgumentException($"no key called '{name}'.");
            return key;
        }
    }
}
