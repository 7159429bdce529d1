// Stand-in for Unity's Application: OpenURL prints the address instead of opening a browser.
using System;

namespace UnityEngine
{
    public static class Application
    {
        public static void OpenURL(string url) => Console.WriteLine("[URL] " + url);
    }
}
