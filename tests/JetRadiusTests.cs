using System.Reflection;
using RaymarchedPlumeTrails;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class JetRadiusTests
    {
        static readonly MethodInfo Radius = typeof(LaunchSmokeController).GetMethod("PhysicalJetRadius", BindingFlags.Instance | BindingFlags.NonPublic);

        static float At(LaunchSmokeController c, float altitude, float mdot) =>
            (float)Radius.Invoke(c, new object[] { new Vector3(0f, altitude, 0f), 2800f, 20f, mdot, 1f });

        [Fact]
        public void JetRadiusGrowsInThinAirAndWithMassFlowByAltitudeBand()
        {
            CelestialBody body = CelestialBody.Create("jet test body", 600000, 3.5316e12, new Vector3d(0, -600000, 0));
            body.atmosphere = true;
            body.atmosphereDepth = 70000;
            var c = Vessel.Create("jet test", body, new Vector3d(0, 0, 0)).gameObject.AddComponent<LaunchSmokeController>();
            try
            {
                float sea = At(c, 0f, 300f);
                // The mixed exhaust is less dense in thin air, so the same mass takes more room.
                Assert.True(At(c, 20000f, 300f) > 1.5f * sea);
                Assert.True(At(c, 0f, 600f) > sea);
                // Ambient air is taken per 4 m altitude band: one value inside a band, another in the next.
                Assert.Equal(At(c, 401f, 300f), At(c, 403f, 300f));
                Assert.NotEqual(At(c, 403f, 300f), At(c, 405f, 300f));

                c.vessel.mainBody = null;
                Assert.Equal(0f, At(c, 0f, 300f));
            }
            finally
            {
                Object.DestroyImmediate(c.gameObject);
                Object.DestroyImmediate(body.gameObject);
            }
        }
    }
}
