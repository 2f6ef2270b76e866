// Stand-in for the Unity engine: HideFlags, editor visibility/saving flags (held, nothing acts on them).
using System;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
        HideAndDontSave = 61
    }
}
