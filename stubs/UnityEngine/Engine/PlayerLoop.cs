// Stand-in for the Unity engine: the player loop. It owns the live objects, calls the scripts' messages in
// Unity's order, steps coroutines, carries out Destroy at the end of each step, and is driven frame by frame by
// the host player (stubs/UnityPlayer).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<Object> PendingDestroy = new List<Object>();
        static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static bool s_FocusSent;

        // ----- host side -----

        // Runs the client's [RuntimeInitializeOnLoadMethod] methods: BeforeSceneLoad, then AfterSceneLoad.
        internal static void RunInitializers(Assembly assembly)
        {
            var methods = new List<(MethodInfo method, RuntimeInitializeLoadType when)>();
            Type[] types;
            try { types = assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            foreach (Type type in types)
            {
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attribute = method.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attribute != null) methods.Add((method, attribute.loadType));
                }
            }
            // Only BeforeSceneLoad and AfterSceneLoad methods run here. Methods marked with
            // Unity's other load types, such as SubsystemRegistration or AfterAssembliesLoaded,
            // are never invoked.
            foreach (var when in new[] { RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad })
            {
                foreach (var entry in methods.Where(m => m.when == when))
                {
                    try { entry.method.Invoke(null, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    FlushDestroys();
                }
            }
        }

        // One frame: input, Start, the EventSystem, Update, coroutines, LateUpdate, then the GUI passes.
        internal static void Frame(List<HostEvent> events, Vector2 mouseGui)
        {
            Time.BeginFrame();
            Input.BeginFrame(events, mouseGui);

            RunStarts();
            FlushDestroys();
            if (!s_FocusSent)
            {
                s_FocusSent = true;
                SendAll(Messages.OnApplicationFocus, true);
                FlushDestroys();
            }

            EventSystems.EventSystem.ProcessFrame();
            FlushDestroys();

            SendAll(Messages.Update, null);
            FlushDestroys();

            RunCoroutines();
            FlushDestroys();

            SendAll(Messages.LateUpdate, null);
            FlushDestroys();

            GuiPasses.Frame(events, Behaviours.Where(b => b.m_Started && MessageTable.Find(b.GetType(), Messages.OnGUI) != null).ToList());
            FlushDestroys();
        }

        // Quitting: every object is destroyed (OnDisable, OnDestroy) and PlayerPrefs are written.
        internal static void Quit()
        {
            // Unlike Unity, no OnApplicationQuit message goes out before the objects are torn
            // down.
            foreach (GameObject go in GameObjects.ToArray())
            {
                if (!go.m_Destroyed && go.transform.m_Parent == null) QueueDestroy(go);
            }
            FlushDestroys();
            PlayerPrefs.Save();
        }

        // ----- messages -----

        internal static void Send(MonoBehaviour mb, Messages message, object argument = null)
        {
            MethodInfo method = MessageTable.Find(mb.GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(mb, argument == null ? null : new[] { argument });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        static void SendAll(Messages message, object argument)
        {
            foreach (MonoBehaviour mb in Behaviours.ToArray())
            {
                if (mb.m_Started && mb.isActiveAndEnabled) Send(mb, message, argument);
            }
        }

        static void RunStarts()
        {
            bool any = true;
            for (int round = 0; any && round < 8; round++)
            {
                any = false;
                foreach (MonoBehaviour mb in Behaviours.ToArray())
                {
                    if (mb.m_Started || !mb.m_Awoken || !mb.isActiveAndEnabled) continue;
                    mb.m_Started = true;
                    any = true;
                    Send(mb, Messages.Start);
                }
            }
        }

        // ----- lifetime -----

        internal static void BehaviourAdded(MonoBehaviour mb)
        {
            Behaviours.Add(mb);
            if (mb.m_GameObject.activeInHierarchy) Activate(mb);
        }

        static void Activate(MonoBehaviour mb)
        {
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Send(mb, Messages.Awake);
                if (mb.m_Destroyed) return;
            }
            if (mb.enabled && !mb.m_OnEnableCalled && mb.m_GameObject.activeInHierarchy)
            {
                mb.m_OnEnableCalled = true;
                Send(mb, Messages.OnEnable);
            }
        }

        static void Deactivate(MonoBehaviour mb)
        {
            if (!mb.m_OnEnableCalled) return;
            mb.m_OnEnableCalled = false;
            Send(mb, Messages.OnDisable);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb.m_Destroyed || mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy || !mb.m_Awoken) return;
            if (mb.enabled) Activate(mb);
            else Deactivate(mb);
        }

        internal static void HierarchyActiveChanged(GameObject go, bool nowActive)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed) continue;
                if (nowActive)
                {
                    Activate(mb);
                }
                else
                {
                    StopCoroutines(mb);
                    Deactivate(mb);
                }
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
            {
                // A child switched off by itself was off before and stays off.
                if (child.m_GameObject.activeSelf) HierarchyActiveChanged(child.m_GameObject, nowActive);
            }
        }

        internal static void QueueDestroy(Object obj)
        {
            if (!PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        internal static void FlushDestroys()
        {
            bool removed = false;
            while (PendingDestroy.Count > 0)
            {
                Object[] batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (Object obj in batch)
                {
                    if (obj.m_Destroyed) continue;
                    removed = true;
                    switch (obj)
                    {
                        case GameObject go:
                            DestroyGameObject(go);
                            break;
                        case Transform _:
                            Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                            break;
                        case Component component:
                            DestroyComponent(component);
                            break;
                        default:
                            // Objects that are not components, such as a ScriptableObject, are
                            // only marked destroyed here. Unity also sends them OnDisable and
                            // OnDestroy.
                            obj.m_Destroyed = true;
                            break;
                    }
                }
            }
            if (removed)
            {
                GameObjects.RemoveAll(g => g.m_Destroyed);
                Behaviours.RemoveAll(b => b.m_Destroyed);
            }
        }

        static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour mb)
            {
                StopCoroutines(mb);
                Deactivate(mb);
                if (mb.m_Awoken) Send(mb, Messages.OnDestroy);
            }
            component.m_Destroyed = true;
            component.m_GameObject.m_Components.Remove(component);
        }

        static void DestroyGameObject(GameObject go)
        {
            var nodes = new List<GameObject>();
            CollectSubtree(go, nodes);
            foreach (GameObject node in nodes)
            {
                foreach (Component c in node.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && !mb.m_Destroyed)
                    {
                        StopCoroutines(mb);
                        Deactivate(mb);
                    }
                }
            }
            foreach (GameObject node in nodes)
            {
                foreach (Component c in node.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed) Send(mb, Messages.OnDestroy);
                }
            }
            Transform parent = go.transform.m_Parent;
            if (parent != null) parent.m_Children.Remove(go.transform);
            foreach (GameObject node in nodes)
            {
                node.m_Destroyed = true;
                foreach (Component c in node.m_Components) c.m_Destroyed = true;
            }
        }

        static void CollectSubtree(GameObject go, List<GameObject> nodes)
        {
            nodes.Add(go);
            foreach (Transform child in go.transform.m_Children)
            {
                CollectSubtree(child.m_GameObject, nodes);
            }
        }

        // ----- coroutines -----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            Coroutines.Add(co);
            Step(co);
            return co;
        }

        static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in Coroutines)
            {
                if (co.m_Owner == owner) co.m_Done = true;
            }
        }

        static void RunCoroutines()
        {
            foreach (Coroutine co in Coroutines.ToArray())
            {
                if (co.m_Done) continue;
                if (co.m_Owner.m_Destroyed || !co.m_Owner.m_GameObject.activeInHierarchy)
                {
                    co.m_Done = true;
                    continue;
                }
                if (co.m_LastStepFrame >= Time.s_FrameCount) continue;
                switch (co.m_Waiting)
                {
                    case AsyncOperation operation when !operation.isDone:
                        continue;
                    case Coroutine other when !other.m_Done:
                        continue;
                }
                Step(co);
            }
            Coroutines.RemoveAll(c => c.m_Done);
        }

        // Runs until the next yield. A yielded IEnumerator runs as a nested routine to its end first.
        static void Step(Coroutine co)
        {
            co.m_LastStepFrame = Time.s_FrameCount;
            co.m_Waiting = null;
            while (!co.m_Done)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.m_Done = true;
                    return;
                }
                if (!more)
                {
                    co.m_Stack.Pop();
                    if (co.m_Stack.Count == 0) co.m_Done = true;
                    continue;
                }
                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    co.m_Stack.Push(nested);
                    continue;
                }
                co.m_Waiting = yielded;
                return;
            }
        }
    }
}
