using System;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    // A GitHub release and its assets, as the release JSON describes them.
    [Serializable] internal class GhRelease
    {
        /// <summary>
        /// Field names keep the JSON keys' snake_case spelling, since each field maps to its key by
        /// name.
        /// </summary>
        public string tag_name;
        public string name;
        public string body;
        public string html_url;
        public bool draft;
        public bool prerelease;
        public GhAsset[] assets;
    }

    [Serializable] internal class GhAsset
    {
        public string name;
        public string browser_download_url;
        public long size;
    }
}
