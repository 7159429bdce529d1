/*
 * Tests drive UpdateChecker in two ways. Whole host runs through HostRun use a local release feed
 * and scripted menu clicks. The Offer harness runs the private Check coroutine directly and reads
 * back whether the window opened and which asset address it chose. The end-to-end test writes feed
 * files, points update.cfg at them and waits for the staged install after the host exits. It then
 * runs the host again to see the marker consumed and a non-zip download refused.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using RaymarchedPlumeTrails;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The update checker in the main menu: a local release feed, the window's buttons, the download and the
    // install that runs after the game exits; and the rules for whether and which asset it offers.
    public class UpdateTests
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>A release file in GitHub's format; assets are name, address pairs.</summary>
        static string Release(string tag, params string[] assets)
        {
            string list = "";
            for (int i = 0; i < assets.Length; i += 2)
                list += (i > 0 ? ", " : "") + "{ \"name\": \"" + assets[i] + "\", \"browser_download_url\": \"" + assets[i + 1] + "\" }";
            return "{ \"tag_name\": \"" + tag + "\", \"body\": \"Fixes.\", \"html_url\": \"https://example.org/r/" + tag
                + "\", \"draft\": false, \"assets\": [ " + list + " ] }";
        }

        /// <summary>
        /// Takes time, label pairs and writes one ACTION block per pair with menu = true; for
        /// example ("0.6", "Download") gives time = 0.6 and click = Download.
        /// </summary>
        static string MenuClicks(params string[] timeLabel)
        {
            string text = "";
            for (int i = 0; i < timeLabel.Length; i += 2)
                text += "ACTION\n{\n    time = " + timeLabel[i] + "\n    menu = true\n    click = " + timeLabel[i + 1] + "\n}\n";
            return text;
        }

        [Fact]
        public void NewerReleaseIsDownloadedAndInstalledAfterExit()
        {
            string mod = HostRun.NewGame();
            // The feed folder sits beside the mod folder's parent: for a mod at
            // X/GameData/RaymarchedPlumeTrails it is X/feed.
            string feed = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(mod)), "feed");
            string data = Path.Combine(mod, "PluginData"), update = Path.Combine(data, "update");
            Directory.CreateDirectory(feed);
            Directory.CreateDirectory(data);
            // The zip's entries sit under GameData/RaymarchedPlumeTrails/, yet Extra.txt is later
            // expected at mod/Plugins, so the install maps that prefix onto the mod folder;
            // page.zip holds HTML and is a zip by name only.
            string zip = Path.Combine(feed, "RaymarchedPlumeTrails-1.1.0.zip"), page = Path.Combine(feed, "page.zip");
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var w = new StreamWriter(z.CreateEntry("GameData/RaymarchedPlumeTrails/Plugins/Extra.txt").Open()))
                    w.Write("new");
                using (var w = new StreamWriter(z.CreateEntry("GameData/RaymarchedPlumeTrails/RaymarchedPlumeTrails.version").Open()))
                    w.Write("{ \"VERSION\": { \"MAJOR\": 1, \"MINOR\": 1, \"PATCH\": 0 } }");
            }
            File.WriteAllText(page, "<html>not found</html>");
            string json = Path.Combine(feed, "release.json");
            File.WriteAllText(Path.Combine(data, "update.cfg"), "ReleaseApiUrl = " + new Uri(json).AbsoluteUri + "\n");
            // The zip named after the mod wins over the other zips, before and after it.
            File.WriteAllText(json, Release("v1.1.0", "Other.zip", new Uri(page).AbsoluteUri,
                "RaymarchedPlumeTrails-1.1.0.zip", new Uri(zip).AbsoluteUri, "Notes.zip", new Uri(page).AbsoluteUri));

            // The clicks open the release page, hide the window, reopen it through the menu button
            // named after the version, and then download; the temp path gets "./" appended so it
            // is not in canonical form.
            string output = HostRun.Run(mod, HostRun.Sample(1, "", MenuClicks("0.3", "Open release page", "0.4", "Hide",
                "0.5", "Plume Trails: update v1.1.0 available", "0.6", "Download")), tempDir: Path.GetTempPath() + "./");
            // The fresh game starts at 1.0.0, so the 1.1.0 tag counts as newer.
            Assert.Contains("update available: 1.0.0 -> 1.1.0", output);
            Assert.Contains("[URL] https://example.org/r/v1.1.0", output);
            Assert.Contains("    [button] Plume Trails: update v1.1.0 available", output);
            Assert.Contains("Downloaded.</color> v1.1.0 installs automatically", output);
            Assert.True(File.Exists(Path.Combine(update, "RaymarchedPlumeTrails-1.1.0.zip")));

            // The staged script waits for the host to exit, then installs the zip's files and leaves a marker, also
            // from a temp folder written in another form than its full path.
            string marker = Path.Combine(update, "updated.txt");
            Stopwatch clock = Stopwatch.StartNew();
            // The install runs in another process after the host exits, so the test polls every
            // 200 ms for up to 30 seconds.
            while (!File.Exists(marker) && clock.Elapsed.TotalSeconds < 30)
                System.Threading.Thread.Sleep(200);
            // On failure the message carries apply.log, if the script wrote one.
            Assert.True(File.Exists(marker), "not installed: " + (File.Exists(Path.Combine(update, "apply.log")) ? File.ReadAllText(Path.Combine(update, "apply.log")) : "no log"));
            Assert.Equal("new", File.ReadAllText(Path.Combine(mod, "Plugins", "Extra.txt")));

            // The next start greets the update and drops the marker; a page that is not a zip is refused.
            File.WriteAllText(json, Release("v1.2.0", "RaymarchedPlumeTrails-1.2.0.zip", new Uri(page).AbsoluteUri));
            output = HostRun.Run(mod, HostRun.Sample(1, "", MenuClicks("0.4", "Download")));
            Assert.Contains("label: Plume Trails: Updated to v1.1.0", output);
            // The greeting consumes the marker, so it is shown only once.
            Assert.False(File.Exists(marker));
            Assert.Contains("update available: 1.1.0 -> 1.2.0", output);
            Assert.Contains("Failed:</color> the downloaded file is not a zip", output);
            Assert.Contains("    [button] Try again", output);
        }

        /// <summary>Runs the release check on a release file; the asset address it offers, or null when the window stays closed.</summary>
        static string Offer(string release, bool localFeed = false, string skip = "", string local = "1.0.0")
        {
            // Each call uses its own temp file, deleted in the finally block even if Check throws.
            string json = Path.Combine(Path.GetTempPath(), "rpt-release-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(json, release);
            GameObject go = new GameObject("updater");
            try
            {
                UpdateChecker checker = go.AddComponent<UpdateChecker>();
                typeof(UpdateChecker).GetField("localVer", Private).SetValue(checker, local);
                typeof(UpdateChecker).GetField("allowFileUrls", Private).SetValue(checker, localFeed);
                // The arguments are the feed address, the version to skip, and the owner and repo
                // that asset addresses are checked against.
                var run = (IEnumerator)typeof(UpdateChecker).GetMethod("Check", Private)
                    .Invoke(checker, new object[] { new Uri(json).AbsoluteUri, skip, "owner", "repo" });
                // Steps the coroutine by hand, sleeping 5 ms while the yielded value is an
                // unfinished AsyncOperation; any other yield is passed at once.
                while (run.MoveNext())
                    while (run.Current is AsyncOperation op && !op.isDone)
                        System.Threading.Thread.Sleep(5);
                bool open = (bool)typeof(UpdateChecker).GetField("windowOpen", Private).GetValue(checker);
                return open ? (string)typeof(UpdateChecker).GetField("assetUrl", Private).GetValue(checker) : null;
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(go);
                File.Delete(json);
            }
        }

        /// <summary>
        /// Matches the "owner" and "repo" that Offer passes to Check.
        /// </summary>
        const string Repo = "https://github.com/owner/repo/releases/download/v1.1.0/";

        [Fact]
        public void FirstZipIsOfferedWhenNoneIsNamedAfterTheMod()
        {
            // The .tar.gz is skipped and a.zip, the first zip, wins over b.ZIP.
            Assert.Equal(Repo + "a.zip", Offer(Release("v1.1.0", "a.tar.gz", Repo + "a.tar.gz", "a.zip", Repo + "a.zip", "b.ZIP", Repo + "b.ZIP")));
            Assert.Null(Offer(Release("v1.1.0", "a.tar.gz", Repo + "a.tar.gz")));
            // A release whose version equals the skip value keeps the window closed.
            Assert.Null(Offer(Release("v1.1.0", "a.zip", Repo + "a.zip"), skip: "1.1.0"));
            Assert.Null(Offer(Release("v1.1.0", "a.zip", Repo + "a.zip").Replace("\"draft\": false", "\"draft\": true")));
        }

        [Fact]
        public void OnlyANewerReleaseOpensTheWindow()
        {
            // An equal version opens nothing, and neither does an older one.
            Assert.Null(Offer(Release("v1.2.3", "a.zip", Repo + "a.zip"), local: "1.2.3"));
            Assert.Null(Offer(Release("v1.2.2", "a.zip", Repo + "a.zip"), local: "1.2.3"));
            // Numbers compare as numbers: 1.10.0 is newer than 1.2.3.
            Assert.NotNull(Offer(Release("v1.10.0", "a.zip", Repo + "a.zip"), local: "1.2.3"));
        }

        [Fact]
        public void OnlyTheModsOwnRepoOrALocalFeedMayServeTheZip()
        {
            // Upper-case scheme, host, owner and repo still pass, so the comparison ignores case.
            Assert.NotNull(Offer(Release("v1.1.0", "a.zip", "HTTPS://GitHub.com/Owner/Repo/releases/a.zip")));
            // Repo "repo2" shares the prefix "repo" but is refused, so the repo must match as a
            // whole path segment.
            Assert.Null(Offer(Release("v1.1.0", "a.zip", "https://github.com/owner/repo2/releases/a.zip")));
            Assert.Null(Offer(Release("v1.1.0", "a.zip", "https://example.org/owner/repo/a.zip")));
            Assert.Null(Offer(Release("v1.1.0", "a.zip", "file:///tmp/a.zip")));
            Assert.Equal("file:///tmp/a.zip", Offer(Release("v1.1.0", "a.zip", "file:///tmp/a.zip"), localFeed: true));
        }
    }
}
