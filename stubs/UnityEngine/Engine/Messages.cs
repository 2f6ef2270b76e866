// Stand-in for the Unity engine: the messages the player loop sends to scripts, found by name on each script
// type (any access level, the most derived first) as Unity finds them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// This stub only ever finds and sends the messages listed here. Others that Unity sends, such
    /// as FixedUpdate or OnApplicationQuit, are never called on a script.
    /// </summary>
    internal enum Messages
    {
        Awake,
        OnEnable,
        Start,
        Update,
        LateUpdate,
        OnGUI,
        OnDisable,
        OnDestroy,
        OnApplicationPause,
        OnApplicationFocus,
        OnRectTransformDimensionsChange,
        Count
    }

    internal static class MessageTable
    {
        static readonly Dictionary<Type, MethodInfo[]> Cache = new Dictionary<Type, MethodInfo[]>();

        internal static MethodInfo Find(Type type, Messages message)
        {
            if (!Cache.TryGetValue(type, out MethodInfo[] methods))
            {
                methods = new MethodInfo[(int)Messages.Count];
                for (int i = 0; i < methods.Length; i++)
                {
                    methods[i] = Lookup(type, (Messages)i);
                }
                Cache[type] = methods;
            }
            return methods[(int)message];
        }

        static MethodInfo Lookup(Type type, Messages message)
        {
            Type[] parameters = message == Messages.OnApplicationPause || message == Messages.OnApplicationFocus
                ? new[] { typeof(bool) }
                : Type.EmptyTypes;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo method = t.GetMethod(message.ToString(), flags, null, parameters, null);
                if (method != null) return method;
            }
            return null;
        }
    }
}
