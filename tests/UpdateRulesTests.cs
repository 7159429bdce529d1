using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using RaymarchedPlumeTrails;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The update checker's version rules: the local .version file, the release tag and their comparison.
    public class UpdateRulesTests
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        static object Call(string method, object target, params object[] args)
            => typeof(UpdateChecker).GetMethod(method, Private).Invoke(target, args);

        static string ParseVersionFile(string text) => (string)Call("ParseVersionFile", null, text);

        static Version ParseTag(string tag) => (Version)Call("ParseTag", null, tag);

        static object Field(UpdateChecker c, string name)
            => typeof(UpdateChecker).GetField(name, Private).GetValue(c);

        [Fact]
        public void VersionFileGivesMajorMinorPatchWithMissingAsZero()
        {
            Assert.Equal("1.4.12", ParseVersionFile(
                "{ \"NAME\": \"x\", \"VERSION\": { \"MAJOR\" : 1, \"MINOR\":4, \"PATCH\": 12, \"BUILD\": 7 } }"));
            Assert.Equal("2.0.3", ParseVersionFile("{ \"VERSION\": { \"MAJOR\": 2, \"PATCH\": 3 } }"));
            Assert.Equal("0.0.0", ParseVersionFile(""));
        }

        [Fact]
        public void TagGivesTheFirstThreeNumbersOrNull()
        {
            Assert.Equal(new Version(1, 2, 3), ParseTag("v1.2.3"));
            Assert.Equal(new Version(1, 2, 3), ParseTag("1.2.3-beta"));
            Assert.Equal(new Version(2, 10, 0), ParseTag("release-2.10.0"));
            Assert.Null(ParseTag("garbage"));
            Assert.Null(ParseTag("1.2"));
            Assert.Null(ParseTag(null));
        }

        // Runs the release check against a local release file and tells whether the window opened.
        static bool CheckOpensWindow(string localVersion, string tag)
        {
            string json = Path.Combine(Path.GetTempPath(), "rpt-release-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(json, "{ \"tag_name\": \"" + tag + "\", \"draft\": false, \"body\": \"notes\", \"assets\": [ { \"name\": \"RaymarchedPlumeTrails.zip\", "
                + "\"browser_download_url\": \"file:///releases/RaymarchedPlumeTrails.zip\" } ] }");
            GameObject go = new GameObject("updater");
            try
            {
                UpdateChecker checker = go.AddComponent<UpdateChecker>();
                typeof(UpdateChecker).GetField("localVer", Private).SetValue(checker, localVersion);
                // A local release feed may offer file:// assets.
                typeof(UpdateChecker).GetField("allowFileUrls", Private).SetValue(checker, true);
                var run = (IEnumerator)Call("Check", checker, new Uri(json).AbsoluteUri, "", "owner", "repo");
                Stopwatch clock = Stopwatch.StartNew();
                while (run.MoveNext())
                    while (run.Current is AsyncOperation op && !op.isDone)
                    {
                        Assert.True(clock.Elapsed.TotalSeconds < 10, "release file not read");
                        System.Threading.Thread.Sleep(5);
                    }
                bool open = (bool)Field(checker, "windowOpen");
                Assert.Equal(open ? "Available" : "Idle", Field(checker, "st").ToString());
                return open;
            }
            finally
            {
                UnityEngine.Object.DestroyImmediate(go);
                File.Delete(json);
            }
        }

        [Fact]
        public void OnlyANewerReleaseOpensTheWindow()
        {
            Assert.False(CheckOpensWindow("1.2.3", "v1.2.3"));
            Assert.False(CheckOpensWindow("1.2.3", "v1.2.2"));
            // Numbers compare as numbers: 1.10.0 is newer than 1.2.3.
            Assert.True(CheckOpensWindow("1.2.3", "v1.10.0"));
        }
    }
}
