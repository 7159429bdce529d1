// Stand-in for Unity's HideFlags: flags on an Object that keep it out of saving and the hierarchy view.
using System;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }
}
