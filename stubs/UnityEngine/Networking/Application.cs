// Stand-in for Unity's Application: OpenURL records and prints the address instead of opening a browser.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Every address passed to OpenURL, in order (stand-in only).</summary>
        public static readonly List<string> OpenedUrls = new List<string>();

        public static void OpenURL(string url)
        {
            OpenedUrls.Add(url);
            Console.WriteLine("[URL] " + url);
        }
    }
}
