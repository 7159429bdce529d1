// Stand-in for Unity's Resources: lookup of every loaded object of a type, inactive ones included.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Object.Collect(typeof(T), true)) list.Add((T)o);
            return list.ToArray();
        }

        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Collect(type, true).ToArray();
    }
}
