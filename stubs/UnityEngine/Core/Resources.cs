// Stand-in for Unity's Resources: lookup of every loaded object of a type, inactive ones included.
namespace UnityEngine
{
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Collect<T>(true);
    }
}
