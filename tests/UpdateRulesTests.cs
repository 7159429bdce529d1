/*
 * Reflection calls UpdateChecker's private static parsers and checks their results. A .version
 * JSON text becomes a "major.minor.patch" string, with missing fields read as zero. A release tag
 * becomes a Version of its first three numbers, or null.
 */
using System;
using System.Reflection;
using RaymarchedPlumeTrails;
using Xunit;

namespace Tests
{
    // The update checker's version rules: the local .version file and the release tag.
    public class UpdateRulesTests
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>
        /// Looks the method up by name among non-public static and instance members; static parsers
        /// get a null target, and the params array is passed on as the call's arguments.
        /// </summary>
        static object Call(string method, object target, params object[] args)
            => typeof(UpdateChecker).GetMethod(method, Private).Invoke(target, args);

        static string ParseVersionFile(string text) => (string)Call("ParseVersionFile", null, text);

        static Version ParseTag(string tag) => (Version)Call("ParseTag", null, tag);

        [Fact]
        public void VersionFileGivesMajorMinorPatchWithMissingAsZero()
        {
            Assert.Equal("1.4.12", ParseVersionFile(
                "{ \"NAME\": \"x\", \"VERSION\": { \"MAJOR\" : 1, \"MINOR\":4, \"PATCH\": 12, \"BUILD\": 7 } }"));
            Assert.Equal("2.0.3", ParseVersionFile("{ \"VERSION\": { \"MAJOR\": 2, \"PATCH\": 3 } }"));
            // Even empty text yields "0.0.0", not null or an exception.
            Assert.Equal("0.0.0", ParseVersionFile(""));
        }

        [Fact]
        public void TagGivesTheFirstThreeNumbersOrNull()
        {
            Assert.Equal(new Version(1, 2, 3), ParseTag("v1.2.3"));
            Assert.Equal(new Version(1, 2, 3), ParseTag("1.2.3-beta"));
            Assert.Equal(new Version(2, 10, 0), ParseTag("release-2.10.0"));
            Assert.Null(ParseTag("garbage"));
            // Two numbers are not enough; a tag needs three to give a Version.
            Assert.Null(ParseTag("1.2"));
            Assert.Null(ParseTag(null));
        }
    }
}
