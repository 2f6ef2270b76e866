// Stand-in for the Unity engine: AsyncOperation, work a coroutine can yield on until it is done.
namespace UnityEngine
{
    public class AsyncOperation
    {
        internal volatile bool m_Done;

        internal bool isDone { get { return m_Done; } }
    }
}
