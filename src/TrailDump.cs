/*
 * Records one rendered trail frame for debugging. Request only sets a flag; the next BeginFrame
 * consumes it and allocates a builder. Segment and Node append CSV rows only while that builder
 * exists. EndFrame puts header and camera rows in front of them, adds the rolling event log, and
 * writes a CSV and a PNG with the same name. The builder is then cleared, so each Request yields
 * at most one dump. Calling BeginFrame again before EndFrame replaces the builder and drops the
 * rows collected so far.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace RaymarchedPlumeTrails
{
    // "Dump trail" support: a request makes the NEXT rendered trail frame be recorded -
    // every gas trail capsule submitted (old/new point, ages, radii, fades, density, kind),
    // every chain node, the camera frame - plus the recent trail event log. Written as a
    // CSV + a screenshot of the same frame, so a visible glitch can be compared with what
    // the renderer was handed.
    internal static class TrailDump
    {
        /// <summary>
        /// Cap on the rolling event log; the oldest entry is dropped first.
        /// </summary>
        private const int MaxEvents = 800;
        private static readonly Queue<string> events = new Queue<string>();
        private static StringBuilder frame;
        private static bool requested;

        public static void Request()
        {
            requested = true;
        }

        public static void Event(string text)
        {
            if (events.Count >= MaxEvents)
                events.Dequeue();
            // Each event is stamped with Time.time to three decimals, ahead of the caller's
            // comma-separated text.
            events.Enqueue(F(Time.time) + "," + text);
        }

        public static bool Collecting { get { return frame != null; } }

        // called when a gas trail frame is about to be submitted
        public static void BeginFrame()
        {
            // Allocates only when requested, so frames with no dump pending pay only for a null
            // check in each Segment and Node call. The flag is cleared at once, so a later frame
            // is not recorded too.
            frame = requested ? new StringBuilder(256 * 1024) : null;
            requested = false;
        }

        /// <summary>
        /// Fixed three decimals, invariant culture: values below 0.0005 are written as 0.000, and
        /// decimal commas never break the CSV columns.
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("F3", CultureInfo.InvariantCulture);
        }

        private static string F(Vector3 v)
        {
            return F(v.x) + "," + F(v.y) + "," + F(v.z);
        }

        public static void Segment(string kind, int chain, string phase, float olderAge, float newerAge,
                                   Vector3 a, float ra, Vector3 b, float rb, float fadeA, float fadeB, float density)
        {
            if (frame == null)
                return;
            // Row layout: seg, kind, chain, phase, older age, newer age, point a (x,y,z), radius
            // a, point b (x,y,z), radius b, both fades, density.
            frame.Append("seg,").Append(kind).Append(',').Append(chain).Append(',').Append(phase).Append(',')
                 .Append(F(olderAge)).Append(',').Append(F(newerAge)).Append(',')
                 .Append(F(a)).Append(',').Append(F(ra)).Append(',').Append(F(b)).Append(',').Append(F(rb)).Append(',')
                 .Append(F(fadeA)).Append(',').Append(F(fadeB)).Append(',').Append(F(density)).Append('\n');
        }

        public static void Node(int chain, string phase, float age, float window, float startRadius, float push, Vector3 born)
        {
            if (frame == null)
                return;
            // Row layout: node, chain, phase, age, window, start radius, push, birth point
            // (x,y,z).
            frame.Append("node,").Append(chain).Append(',').Append(phase).Append(',')
                 .Append(F(age)).Append(',').Append(F(window)).Append(',').Append(F(startRadius)).Append(',').Append(F(push)).Append(',')
                 .Append(F(born)).Append('\n');
        }

        public static void EndFrame(Vector3 cameraInTrail, Vector3 cameraForward, Vector3 cameraUp, float verticalFov,
                                    int segments, int nodes)
        {
            if (frame == null)
                return;
            try
            {
                string dir = Path.GetDirectoryName(SmokeTuningConfig.FilePath);
                Directory.CreateDirectory(dir);
                // File names carry the local time to the second, so two dumps within the same
                // second use the same names.
                string stem = Path.Combine(dir, "trail_dump_" + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture));
                StringBuilder sb = new StringBuilder(frame.Length + 64 * 1024);
                // The header records the current tuning switches that affect trail rendering, so
                // dumps taken with different settings can be compared.
                sb.Append("header,time=").Append(F(Time.time))
                  .Append(",segments=").Append(segments).Append(",nodes=").Append(nodes)
                  .Append(",push=").Append(F(SmokeTuning.NewTrailJetPush))
                  .Append(",merge=").Append(SmokeTuning.NewTrailMergeNozzles)
                  .Append(",depthSlices=").Append(SmokeTuning.TrailDepthSlices)
                  .Append(",lightEverySample=").Append(SmokeTuning.NewTrailLightEverySample)
                  .Append(",temporal=").Append(SmokeTuning.TemporalUpscale)
                  .Append(",marchScale=").Append(F(SmokeQuality.Current.marchScale))
                  .Append(",lod=").Append(F(SmokeTuning.NewTrailLod))
                  .Append('\n');
                sb.Append("camera,").Append(F(cameraInTrail)).Append(',').Append(F(cameraForward)).Append(',')
                  .Append(F(cameraUp)).Append(',').Append(F(verticalFov)).Append('\n');
                // Segment and node rows come after the header and camera rows, and the events come
                // last.
                sb.Append(frame);
                foreach (string e in events)
                    sb.Append("event,").Append(e).Append('\n');
                File.WriteAllText(stem + ".csv", sb.ToString());
                ScreenCapture.CaptureScreenshot(stem + ".png");
                Debug.Log("[PlumeTrails] trail dump written: " + stem + ".csv");
                ScreenMessages.PostScreenMessage("Plume Trails: trail dump written", 3.0f, ScreenMessageStyle.UPPER_LEFT);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[PlumeTrails] trail dump failed: " + e.Message);
            }
            // Cleared even after a failure, so a failed dump is not retried until a new Request.
            frame = null;
        }
    }
}
