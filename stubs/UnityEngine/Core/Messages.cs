// Stand-in for Unity's script messages: finds message methods by name (any visibility, inherited), cached per type, and calls them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> cache = new Dictionary<(Type, string, int), MethodInfo>();

        internal static MethodInfo Find(Type type, string message, int argCount)
        {
            var key = (type, message, argCount);
            if (cache.TryGetValue(key, out MethodInfo found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(flags))
                {
                    if (m.Name == message && !m.IsGenericMethodDefinition && m.GetParameters().Length == argCount)
                    {
                        found = m;
                        break;
                    }
                }
                if (found != null) break;
            }
            cache[key] = found;
            return found;
        }

        internal static bool Has(MonoBehaviour mb, string message) => Find(mb.GetType(), message, 0) != null;

        /// <summary>Calls the message if the behaviour has it; an exception is logged and the caller goes on.</summary>
        internal static bool Send(MonoBehaviour mb, string message, object[] args = null)
        {
            MethodInfo m = Find(mb.GetType(), message, args == null ? 0 : args.Length);
            if (m == null) return false;
            try
            {
                object result = m.Invoke(mb, args == null || args.Length == 0 ? null : args);
                // A message written as a coroutine (e.g. IEnumerator Start) is started as one.
                if (result is IEnumerator routine && !mb.destroyed && mb.gameObject.activeInHierarchy)
                    Coroutines.Start(mb, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return true;
        }
    }
}
