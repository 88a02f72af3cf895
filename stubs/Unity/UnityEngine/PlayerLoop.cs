// Stand-in for the Unity engine: the frame loop behind EngineHost. Keeps every live object,
// sends the Unity messages (Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable,
// OnDestroy) by reflection, runs coroutines and destroys objects at the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> s_pendingStart = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float due)> s_destroyQueue = new List<(Object, float)>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go) => GameObjects.Add(go);

        internal static void Register(Component c)
        {
            if (c is not MonoBehaviour mb) return;
            s_behaviours.Add(mb);
            s_pendingStart.Add(mb);
        }

        // ---- messages ----

        private static MethodInfo FindMessage(Type type, string message, Type[] parameters)
        {
            if (s_messages.TryGetValue((type, message), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, parameters, null);
                if (found != null) break;
            }
            s_messages[(type, message)] = found;
            return found;
        }

        internal static void Send(Object target, string message) => Send(target, message, Type.EmptyTypes, null);

        internal static void Send(Object target, string message, Type[] parameters, object[] args)
        {
            MethodInfo method = FindMessage(target.GetType(), message, parameters);
            if (method == null) return;
            try
            {
                method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, target);
            }
        }

        // ---- lifecycle ----

        internal static void Activate(Component c)
        {
            if (c is not MonoBehaviour mb || mb._destroyed) return;
            if (!mb._awoken)
            {
                mb._awoken = true;
                Send(mb, "Awake");
            }
            if (mb.enabled && !mb._destroyed && mb.gameObject.activeInHierarchy) Enable(mb);
        }

        internal static void Enable(MonoBehaviour mb)
        {
            if (mb._onEnabled) return;
            mb._onEnabled = true;
            Send(mb, "OnEnable");
        }

        internal static void Disable(MonoBehaviour mb)
        {
            if (!mb._onEnabled) return;
            mb._onEnabled = false;
            Send(mb, "OnDisable");
        }

        /// Wakes or sends to sleep an object and its active children after its activeInHierarchy changed.
        internal static void PropagateActive(GameObject go, bool active)
        {
            foreach (Component c in go.ComponentList.ToArray())
            {
                if (active)
                {
                    Activate(c);
                }
                else if (c is MonoBehaviour mb)
                {
                    Disable(mb);
                    StopCoroutines(mb);
                }
            }
            foreach (Transform child in go.transform.Children.ToArray())
            {
                if (child.gameObject.activeSelf) PropagateActive(child.gameObject, active);
            }
        }

        internal static void QueueDestroy(Object obj, float delay) =>
            s_destroyQueue.Add((obj, delay > 0f ? Time.time + delay : float.NegativeInfinity));

        internal static void DestroyNow(Object obj)
        {
            if (obj._destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                default:
                    obj._destroyed = true;
                    break;
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            foreach (Transform child in go.transform.Children.ToArray()) DestroyGameObject(child.gameObject);
            foreach (Component c in go.ComponentList.ToArray())
            {
                if (c is not Transform) DestroyComponent(c);
            }
            go.transform.DetachFromParent();
            go.transform._destroyed = true;
            go._destroyed = true;
            GameObjects.Remove(go);
        }

        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                Disable(mb);
                StopCoroutines(mb);
                if (mb._awoken) Send(mb, "OnDestroy");
                s_behaviours.Remove(mb);
                s_pendingStart.Remove(mb);
            }
            c._destroyed = true;
            c.gameObject.RemoveComponent(c);
        }

        internal static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            foreach (GameObject go in GameObjects.ToArray())
            {
                if (go._destroyed || !includeInactive && !go.activeInHierarchy) continue;
                if (go is T asT) yield return asT;
                foreach (Component c in go.ComponentList.ToArray())
                {
                    if (c is T found && !c._destroyed) yield return found;
                }
            }
        }

        /// Destroys every object at once (a scene change); objects flagged DontSave survive it.
        internal static void DestroyScene(bool everything)
        {
            foreach (GameObject go in GameObjects.ToArray())
            {
                if (go._destroyed || go.transform.ParentRaw is not null) continue;
                if (!everything && (go.hideFlags & HideFlags.DontSave) == HideFlags.DontSave) continue;
                DestroyGameObject(go);
            }
            if (everything)
            {
                s_destroyQueue.Clear();
                s_coroutines.Clear();
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            s_coroutines.Add(co);
            Advance(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_coroutines)
            {
                if (ReferenceEquals(c.Owner, owner)) c.Done = true;
            }
            s_coroutines.RemoveAll(c => c.Done);
        }

        /// Runs the routine to its next yield (the client yields null or an AsyncOperation).
        private static void Advance(Coroutine co)
        {
            try
            {
                if (!co.Routine.MoveNext()) co.Done = true;
            }
            catch (Exception e)
            {
                Debug.LogException(e, co.Owner);
                co.Done = true;
            }
            co.Waiting = co.Routine.Current;
            co.YieldFrame = Time.frameCount;
        }

        /// <summary>
        /// Only an AsyncOperation is waited on. Any other yielded value resumes on the next frame,
        /// like yield null. Unlike Unity, this includes wait instructions such as WaitForSeconds or
        /// WaitForEndOfFrame, a nested IEnumerator, and a Coroutine.
        /// </summary>
        private static bool Ready(Coroutine co) =>
            Time.frameCount > co.YieldFrame && (co.Waiting is not AsyncOperation op || op.isDone);

        private static void RunCoroutines()
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (!co.Done && Ready(co)) Advance(co);
            }
            s_coroutines.RemoveAll(c => c.Done);
        }

        // ---- the frame ----

        private static bool Running(MonoBehaviour mb) => !mb._destroyed && mb._started && mb._onEnabled;

        private static void RunStarts()
        {
            bool any = true;
            while (any)
            {
                any = false;
                foreach (MonoBehaviour mb in s_pendingStart.ToArray())
                {
                    if (mb._destroyed)
                    {
                        s_pendingStart.Remove(mb);
                        continue;
                    }
                    if (!mb._onEnabled) continue;
                    s_pendingStart.Remove(mb);
                    mb._started = true;
                    any = true;
                    Send(mb, "Start");
                }
            }
        }

        private static void SendToRunning(string message)
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
            {
                if (Running(mb)) Send(mb, message);
            }
        }

        internal static void Frame(float deltaTime)
        {
            Time.BeginFrame(deltaTime);
            Input.BeginFrame();
            SceneManagement.SceneManager.LoadPending();
            RunStarts();
            SendToRunning("Update");
            UnityEngine.UIElements.UIDocument.SendQueuedKeys();
            RunCoroutines();
            UnityEngine.UIElements.VisualElement.RunScheduled();
            SendToRunning("LateUpdate");
            Application.RaiseBeforeRender();
            GUI.BeginFrame();
            SendToRunning("OnGUI");
            // Unity finishes pending destroys after the Update loop and before rendering. Here
            // they wait until after OnGUI, so LateUpdate and OnGUI still see objects destroyed
            // during Update as alive.
            EndOfFrame();
        }

        private static void EndOfFrame()
        {
            foreach ((Object obj, float due) entry in s_destroyQueue.ToArray())
            {
                if (entry.due > Time.time) continue;
                s_destroyQueue.Remove(entry);
                if (!entry.obj._destroyed) DestroyNow(entry.obj);
            }
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        internal object Waiting;
        internal int YieldFrame;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }
    }

    /// <summary>
    /// Only isDone is offered; Unity's progress, priority, allowSceneActivation and completed event
    /// are absent.
    /// </summary>
    public class AsyncOperation
    {
        private volatile bool _isDone;

        public bool isDone => _isDone;

        internal void SetDone() { _isDone = true; }
    }
}
