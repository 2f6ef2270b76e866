// Stand-in for the Unity engine: MonoBehaviour, a script component. The player loop finds its messages
// (Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, ...) by name, as Unity does.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;
        internal bool m_OnEnableCalled;

        // Runs the routine at once up to its first yield; the player loop resumes it from there.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new System.NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started: the GameObject '" + name + "' is inactive.");
                return null;
            }
            return PlayerLoop.StartCoroutine(this, routine);
        }
    }
}
