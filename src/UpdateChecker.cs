/*
 * Checks a release feed once at the main menu, offers a newer version in a window, downloads the
 * chosen zip and schedules a PowerShell script that installs it after the game exits. Start reads
 * the local version and update.cfg and starts the Check coroutine. Check moves the state to
 * Available when the feed has a newer, non-skipped release with a zip asset from the mod's own
 * release URL. The Download coroutine saves the file, checks its first bytes and launches the
 * script, which waits for the game's process to end, copies the archive's mod folder over the
 * install and leaves updated.txt for the next launch's toast.
 */
using KSP.UI.Screens;
using System;
using System.Collections;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace RaymarchedPlumeTrails
{
    // A GitHub release and its assets, as the release JSON describes them.
    [Serializable] internal class GhRelease
    {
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

    // In-game update checker with a staged install.
    //
    //  - Parses USERNAME/REPOSITORY out of RaymarchedPlumeTrails.version and asks the GitHub
    //    releases API for the latest release.
    //  - Download → PluginData/update/<asset name>.zip. Nothing is overwritten while
    //    KSP is running (DLLs locked, plugin code mid-execution).
    //  - On quit, a detached PowerShell waits for the KSP process to exit, unzips the archive (its
    //    GameData/RaymarchedPlumeTrails/ prefix is mounted at the destination root) and writes
    //    updated.txt, which the next launch shows as a toast.
    //  - Settings in PluginData/update.cfg: CheckForUpdates, SkipVersion, ReleaseApiUrl.
    //  - `ReleaseApiUrl = file:///C:/path/to/release.json` is the local testing path: a JSON file
    //    in GitHub's release format, fully exercised offline (download, zip validation, staging,
    //    exit install).
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class UpdateChecker : MonoBehaviour
    {
        /// <summary>
        /// Check moves Idle to Checking and then back to Idle or on to Available; Download moves to
        /// Downloading and ends in Staged or Error. The window is drawn only in the last four.
        /// </summary>
        enum State { Idle, Checking, Available, Downloading, Staged, Error }
        State state = State.Idle;
        Rect win = new Rect(0, 0, 540, 420);
        /// <summary>
        /// windowOpen false hides the window and its button for the rest of the session; minimized
        /// shrinks it to a top-right button that reopens it.
        /// </summary>
        bool windowOpen, minimized;
        Vector2 scroll;
        /// <summary>
        /// localVer stays "0.0.0" until Start parses the version file; assetUrl and assetName are
        /// set only when Check reaches Available.
        /// </summary>
        string localVer = "0.0.0", remoteVer = "", body = "", assetUrl, assetName, htmlUrl = "", error = "";
        float progress;

        // Post-update toast (top-right).
        string updatedToast;
        /// <summary>
        /// Compared against Time.realtimeSinceStartup, so the toast shows for 12 seconds of real
        /// time.
        /// </summary>
        float toastUntil;

        // A ReleaseApiUrl override allows file:// assets (local testing).
        bool allowFileUrls;

        // ---- the PowerShell that runs after KSP exits --------------------------------------------

        const string ApplyScript = @"param([int]$KspPid,[string]$Zip,[string]$Target,[string]$Log,[string]$Ver)
$ErrorActionPreference = 'Stop'
function L($m) { Add-Content -Path $Log -Value ((Get-Date -Format s) + '  ' + $m) }
try {
  L ""waiting for KSP ($KspPid) to exit""
  try { Wait-Process -Id $KspPid -ErrorAction SilentlyContinue } catch { }
  Start-Sleep -Seconds 3
  Add-Type -AssemblyName System.IO.Compression.FileSystem
  $prefix = 'GameData/RaymarchedPlumeTrails/'
  $tmp = [IO.Path]::GetFullPath((Join-Path ([IO.Path]::GetTempPath()) ('rpt_update_' + [guid]::NewGuid())))
  New-Item -ItemType Directory -Path $tmp | Out-Null
  $za = [IO.Compression.ZipFile]::OpenRead($Zip)
  $n = 0
  foreach ($e in $za.Entries) {
    $name = $e.FullName.Replace('\', '/')
    if (-not $name.StartsWith($prefix) -or $name.EndsWith('/')) { continue }
    $rel = $name.Substring($prefix.Length)
    if ($rel.Contains('..') -or $rel.StartsWith('PluginData/')) { continue }
    $dest = [IO.Path]::GetFullPath((Join-Path $tmp $rel))
    if (-not $dest.StartsWith($tmp)) { continue }
    New-Item -ItemType Directory -Force -Path (Split-Path $dest) | Out-Null
    [IO.Compression.ZipFileExtensions]::ExtractToFile($e, $dest, $true)
    $n++
  }
  $za.Dispose()
  if ($n -eq 0 -or -not (Test-Path (Join-Path $tmp 'Plugins'))) { throw 'archive has no GameData/RaymarchedPlumeTrails/Plugins' }
  Copy-Item -Path (Join-Path $tmp '*') -Destination $Target -Recurse -Force
  Remove-Item -Recurse -Force $tmp
  Set-Content -Path (Join-Path (Split-Path $Log) 'updated.txt') -Value $Ver
  L (""installed $n files, version $Ver"")
} catch { L ('FAILED: ' + $_.Exception.Message) }
";

        /// <summary>
        /// The mod's root folder, one level above the folder holding the plugin assembly.
        /// </summary>
        static string ModDir => System.IO.Path.GetDirectoryName(AssetLoader.AssemblyDirectory());
        static string DataDir => System.IO.Path.Combine(ModDir, "PluginData");
        static string UpdateDir => System.IO.Path.Combine(DataDir, "update");
        static string CfgPath => System.IO.Path.Combine(DataDir, "update.cfg");

        void Start()
        {
            var vf = System.IO.Path.Combine(ModDir, "RaymarchedPlumeTrails.version");
            var t = System.IO.File.Exists(vf) ? System.IO.File.ReadAllText(vf) : "";
            // A missing version file gives the empty string and so "0.0.0".
            localVer = ParseVersionFile(t);

            // A staged update from the previous session → congratulate, then drop the marker.
            var updated = System.IO.Path.Combine(UpdateDir, "updated.txt");
            if (System.IO.File.Exists(updated))
            {
                try
                {
                    // The toast shows the version the install script wrote; the marker is deleted
                    // so it appears only once, and any file error just skips the toast.
                    updatedToast = "Updated to v" + System.IO.File.ReadAllText(updated).Trim();
                    System.IO.File.Delete(updated);
                    toastUntil = Time.realtimeSinceStartup + 12f;
                }
                catch { }
            }

            var cfg = System.IO.File.Exists(CfgPath) ? ConfigNode.Load(CfgPath) : null;
            bool enabled = true;
            string skip = "";
            string apiOverride = "";
            if (cfg != null)
            {
                // A value that does not parse as a bool leaves enabled false, which turns checking
                // off.
                if (cfg.HasValue("CheckForUpdates")) bool.TryParse(cfg.GetValue("CheckForUpdates"), out enabled);
                if (cfg.HasValue("SkipVersion")) skip = cfg.GetValue("SkipVersion");
                if (cfg.HasValue("ReleaseApiUrl")) apiOverride = cfg.GetValue("ReleaseApiUrl");
            }
            if (!enabled) return;

            string owner = Regex.Match(t, "\"USERNAME\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
            string repo = Regex.Match(t, "\"REPOSITORY\"\\s*:\\s*\"([^\"]+)\"").Groups[1].Value;
            string api = apiOverride;
            if (string.IsNullOrEmpty(api))
            {
                if (owner.Length == 0 || repo.Length == 0) return;
                api = "https://api.github.com/repos/" + owner + "/" + repo + "/releases/latest";
            }
            else allowFileUrls = true; // local testing feed
            StartCoroutine(Check(api, skip, owner, repo));
        }

        static string ParseVersionFile(string t)
        {
            // Reads one integer field from the version file's JSON; a missing field counts as "0".
            string num(string k)
            {
                var m = Regex.Match(t, "\"" + k + "\"\\s*:\\s*(\\d+)");
                return m.Success ? m.Groups[1].Value : "0";
            }
            return num("MAJOR") + "." + num("MINOR") + "." + num("PATCH");
        }

        /// <summary>
        /// Takes the first three dot-separated numbers anywhere in the text, so "v1.4.2" gives
        /// 1.4.2, while a tag with only two numbers gives null and no update is offered.
        /// </summary>
        static Version ParseTag(string tag)
        {
            var m = Regex.Match(tag ?? "", @"(\d+)\.(\d+)\.(\d+)");
            return m.Success ? new Version(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value)) : null;
        }

        IEnumerator Check(string api, string skip, string owner, string repo)
        {
            state = State.Checking;
            GhRelease rel = null;
            using (var req = UnityWebRequest.Get(api))
            {
                req.SetRequestHeader("Accept", "application/vnd.github+json");
                req.SetRequestHeader("User-Agent", "RaymarchedPlumeTrails-updater");
                req.timeout = 15;
                yield return req.SendWebRequest();
                if (req.isNetworkError || req.isHttpError)
                {
                    Debug.Log("[PlumeTrails] update check: " + req.error + " (" + api + ")");
                    state = State.Idle;
                    yield break;
                }
                try { rel = JsonUtility.FromJson<GhRelease>(req.downloadHandler.text); }
                catch { }
            }
            // A failed parse, a draft release or an empty tag ends the check quietly.
            if (rel == null || rel.draft || string.IsNullOrEmpty(rel.tag_name)) { state = State.Idle; yield break; }

            var remote = ParseTag(rel.tag_name);
            var local = ParseTag(localVer);
            if (remote == null || local == null || remote <= local) { state = State.Idle; yield break; }

            remoteVer = remote.ToString();
            // remoteVer is a Version string such as "1.4.2", which is also the form SaveCfg
            // writes, so a skipped version matches exactly.
            if (remoteVer == skip) { Debug.Log("[PlumeTrails] update " + remoteVer + " skipped by the user"); state = State.Idle; yield break; }

            GhAsset zip = null;
            if (rel.assets != null)
                foreach (var a in rel.assets)
                    if (a != null && a.name != null && a.name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        if (zip == null || a.name.IndexOf("RaymarchedPlumeTrails", StringComparison.OrdinalIgnoreCase) >= 0) zip = a;
            if (zip == null) { Debug.Log("[PlumeTrails] release " + rel.tag_name + " has no .zip asset"); state = State.Idle; yield break; }

            // Only ever download from the mod's own release page.
            var prefix = "https://github.com/" + owner + "/" + repo + "/";
            if (!(zip.browser_download_url ?? "").StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && !(allowFileUrls && (zip.browser_download_url ?? "").StartsWith("file:///", StringComparison.OrdinalIgnoreCase)))
            {
                Debug.LogWarning("[PlumeTrails] update asset URL is not from the mod's repo, ignoring: " + zip.browser_download_url);
                state = State.Idle;
                yield break;
            }

            assetUrl = zip.browser_download_url;
            // GetFileName keeps only the file name, so the download lands directly in the update
            // folder.
            assetName = System.IO.Path.GetFileName(zip.name);
            htmlUrl = rel.html_url ?? "";
            body = (rel.body ?? "").Trim();
            if (body.Length == 0) body = "(no release notes)";
            state = State.Available;
            windowOpen = true;
            // Centres the window horizontally and places it 35% of the way down the spare height.
            win.x = (Screen.width - win.width) * 0.5f;
            win.y = (Screen.height - win.height) * 0.35f;
            Debug.Log("[PlumeTrails] update available: " + localVer + " -> " + remoteVer);
        }

        /// <summary>
        /// Streams the asset to a file in the update folder, polling progress every frame for the
        /// bar in Draw. Any failure leaves the Error state with a message, from which "Try again"
        /// starts this coroutine anew.
        /// </summary>
        IEnumerator Download()
        {
            state = State.Downloading;
            progress = 0;
            error = "";
            System.IO.Directory.CreateDirectory(UpdateDir);
            var zip = System.IO.Path.Combine(UpdateDir, assetName);
            using (var req = UnityWebRequest.Get(assetUrl))
            {
                // The handler writes straight to disk and deletes the partial file if the request
                // is aborted.
                req.downloadHandler = new DownloadHandlerFile(zip) { removeFileOnAbort = true };
                req.SetRequestHeader("User-Agent", "RaymarchedPlumeTrails-updater");
                var op = req.SendWebRequest();
                while (!op.isDone)
                {
                    progress = req.downloadProgress;
                    yield return null;
                }
                if (req.isNetworkError || req.isHttpError)
                {
                    error = req.error;
                    state = State.Error;
                    yield break;
                }
            }
            // A download can "succeed" at HTTP level with an error page behind it.
            var magic = new byte[2];
            try
            {
                using (var fs = System.IO.File.OpenRead(zip)) fs.Read(magic, 0, 2);
            }
            catch (Exception e) { error = e.Message; state = State.Error; yield break; }
            // Compares the first two bytes with the signature a zip file starts with, as the error
            // message says; a short or empty file fails here too.
            if (magic[0] != 0x50 || magic[1] != 0x4b) { error = "the downloaded file is not a zip"; state = State.Error; yield break; }
            try { StartInstallOnExit(zip); }
            catch (Exception e) { error = "could not schedule the install: " + e.Message; state = State.Error; yield break; }
            state = State.Staged;
        }

        /// <summary>
        /// The script is started now, not at quit: it blocks on the game's process id and installs
        /// only once that process is gone. It is rewritten on every call, and all paths are passed
        /// quoted.
        /// </summary>
        void StartInstallOnExit(string zip)
        {
            var ps1 = System.IO.Path.Combine(UpdateDir, "apply_update.ps1");
            var log = System.IO.Path.Combine(UpdateDir, "apply.log");
            System.IO.File.WriteAllText(ps1, ApplyScript);
            string args = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + ps1
                + "\" -KspPid " + System.Diagnostics.Process.GetCurrentProcess().Id
                + " -Zip \"" + zip + "\" -Target \"" + ModDir + "\" -Log \"" + log + "\" -Ver \"" + remoteVer + "\"";
            var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe", args)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
            };
            System.Diagnostics.Process.Start(psi);
            Debug.Log("[PlumeTrails] update " + remoteVer + " downloaded; installs when KSP closes (" + zip + ")");
        }

        // ---- skip-version persistence (update.cfg) ------------------------------------------------

        void SaveCfg(string skip)
        {
            try
            {
                var cfg = System.IO.File.Exists(CfgPath) ? ConfigNode.Load(CfgPath) : new ConfigNode();
                if (cfg == null) cfg = new ConfigNode();
                // Keeps any other values in the file and replaces or adds SkipVersion;
                // CheckForUpdates is added as True only when missing, so a user's False is kept.
                if (cfg.HasValue("SkipVersion")) cfg.SetValue("SkipVersion", skip);
                else cfg.AddValue("SkipVersion", skip);
                if (!cfg.HasValue("CheckForUpdates")) cfg.AddValue("CheckForUpdates", "True");
                System.IO.Directory.CreateDirectory(DataDir);
                cfg.Save(CfgPath,
                    "Raymarched Plume Trails updater. SkipVersion = a version that is never offered again.");
            }
            catch (Exception e) { Debug.LogWarning("[PlumeTrails] could not save update.cfg: " + e.Message); }
        }

        // ---- GUI ---------------------------------------------------------------------------------

        // Draws a solid rect by tinting the 1x1 white texture.
        static void Fill(Rect r, Color c)
        {
            var prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>
        /// Runs every GUI event: first the post-update toast, then, in the four visible states,
        /// either the minimized top-right button or the full window.
        /// </summary>
        void OnGUI()
        {
            if (updatedToast != null && Time.realtimeSinceStartup < toastUntil)
            {
                var r = new Rect(Screen.width - 260, 12, 248, 30);
                Fill(r, new Color(0.10f, 0.35f, 0.18f, 0.92f));
                GUI.Label(new Rect(r.x + 10, r.y + 5, r.width - 12, 22), "Plume Trails: " + updatedToast);
            }

            if (state != State.Available && state != State.Downloading && state != State.Staged && state != State.Error) return;
            if (minimized || !windowOpen)
            {
                // A closed window shows nothing, not even the minimized button.
                if (!windowOpen) return;
                if (GUI.Button(new Rect(Screen.width - 250, 12, 238, 28), "Plume Trails: update v" + remoteVer + " available"))
                    minimized = false;
                return;
            }
            // The fixed window id keeps the window's identity stable across frames.
            win = GUILayout.Window(834622, win, Draw, "Raymarched Plume Trails - update available");
        }

        void Draw(int id)
        {
            GUILayout.Space(4);
            GUILayout.Label("<size=15><b>v" + localVer + "  →  v" + remoteVer + "</b></size>", new GUIStyle(GUI.skin.label) { richText = true });
            GUILayout.Space(2);
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(210));
            GUILayout.Label(body, new GUIStyle(GUI.skin.label) { wordWrap = true });
            GUILayout.EndScrollView();
            GUILayout.Space(6);

            // Each state shows its own controls: a progress bar while downloading, a confirmation
            // when staged, a retry when failed, and the choice buttons when the update is only
            // available.
            if (state == State.Downloading)
            {
                var bar = GUILayoutUtility.GetRect(10, 16, GUILayout.ExpandWidth(true));
                Fill(bar, new Color(0, 0, 0, 0.5f));
                Fill(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(progress), bar.height), new Color(0.3f, 0.7f, 1f, 0.9f));
                GUILayout.Label("Downloading... " + Mathf.RoundToInt(progress * 100f) + "%");
            }
            else if (state == State.Staged)
            {
                GUILayout.Label("<color=#7CFC9A>Downloaded.</color> v" + remoteVer + " installs automatically when you close KSP.",
                    new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true });
                if (GUILayout.Button("OK")) minimized = true;
            }
            else if (state == State.Error)
            {
                GUILayout.Label("<color=#FF8080>Failed:</color> " + error, new GUIStyle(GUI.skin.label) { richText = true, wordWrap = true });
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Try again")) StartCoroutine(Download());
                if (GUILayout.Button("Hide")) minimized = true;
                GUILayout.EndHorizontal();
            }
            else
            {
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Download", GUILayout.Height(30))) StartCoroutine(Download());
                // Skipping stores the version so Check ignores it on later launches; "Remind next
                // launch" only closes the window, since the check runs once per session from
                // Start.
                if (GUILayout.Button("Skip this version", GUILayout.Height(30))) { SaveCfg(remoteVer); windowOpen = false; }
                if (GUILayout.Button("Remind next launch", GUILayout.Height(30))) windowOpen = false;
                if (GUILayout.Button("Hide", GUILayout.Height(30))) minimized = true;
                GUILayout.EndHorizontal();
                if (htmlUrl.Length > 0 && GUILayout.Button("Open release page"))
                    Application.OpenURL(htmlUrl);
            }
            // Only the top 22 pixels, the title bar, drag the window.
            GUI.DragWindow(new Rect(0, 0, 10000, 22));
        }
    }
}
