using System;

namespace RaymarchedPlumeTrails
{
    // The engine side of a continuous trail: exits start at the nozzle radius, grow by
    // entrainment with age, and stop growing at a terminal radius set by the release speed.
    internal struct TrailJet
    {
        public const float Entrainment = 0.20f;
        public const float StillSpeed = 3.0f;
        // handoff: gap of 0.6 exit spacings, absorbed within 10 spacings, age clamped to 0.3-3 s
        public const float HandoffWidth = 0.6f;
        public const float HandoffSpacings = 10f;
        public const float HandoffMin = 0.3f;
        public const float HandoffMax = 3f;

        public float nozzleRadius;   // constant exit cell radius
        public float speed;          // wind-relative release speed
        public float startRadius;    // radius where growth starts
        public float stopRadius;     // terminal radius

        public static TrailJet Make(float nozzleRadius, float releaseSpeed, float startDistance)
        {
            TrailJet j = new TrailJet();
            // The radius is floored at 0.05 and a negative speed becomes 0, so later divisions by
            // n² and speed only see speed 0 through the guards below.
            j.nozzleRadius = Math.Max(nozzleRadius, 0.05f);
            j.speed = Math.Max(releaseSpeed, 0f);
            // constant passive growth before the start distance
            j.startRadius = j.nozzleRadius + Entrainment * Math.Max(startDistance, 0f);
            // slow exits reach their terminal radius early and no longer grow
            j.stopRadius = Math.Max(j.nozzleRadius * (float)Math.Sqrt(j.speed / StillSpeed), j.startRadius);
            return j;
        }

        // capped radius growth with age
        public float Growth(float age)
        {
            if (age <= 0f || speed <= 0f)
                return 0f;
            double n = nozzleRadius, s = startRadius;
            // The cube of the radius grows linearly with age, capped at stopRadius, and only the
            // growth above startRadius is returned. n = s = 1, speed 12, age 1: cbrt(1 + 7.2) ≈
            // 2.02, capped to 2, so growth is 1.
            return (float)(Math.Min(Math.Pow(s * s * s + (double)0.6f * speed * n * n * age, 1.0 / 3.0), stopRadius) - s);
        }

        // age to travel distance
        public float Travel(float age)
        {
            // Travel is growth divided by entrainment: a growth of 1 m means 5 m.
            return Growth(age) / Entrainment;
        }

        /// <summary>
        /// Nozzle 1 at speed 12 with no start distance: (2 - 1) / 0.2 = 5 m.
        /// </summary>
        public float MaxTravel { get { return (stopRadius - startRadius) / Entrainment; } }

        // inverse of Travel: how old a cell is when the column is this far behind the nozzle
        // (+infinity when the release is too slow for the column to ever reach that distance)
        public float AgeAt(float distance)
        {
            if (distance <= 0f)
                return 0f;
            if (speed <= 0f || distance > MaxTravel)
                return float.PositiveInfinity;
            double n = nozzleRadius, s = startRadius;
            double c = s + Entrainment * distance;
            // Growth solved for age below the cap. With d = 5 in the example above, c = 2 and age
            // = (8 - 1) / 7.2 ≈ 0.97 s.
            return (float)((c * c * c - s * s * s) / ((double)0.6f * speed * n * n));
        }

        // age at which a cell hands off: the later of covering the handoff gap and the
        // absorb distance (3 s when that is never reached), clamped to 0.3-3 s
        public float HandoffAge(float spacing, float smokeRadius)
        {
            spacing = Math.Max(spacing, 0f);
            float gap = Math.Max(HandoffWidth * spacing - smokeRadius, 0f);
            // The gap is a radius; dividing by entrainment turns it into a travel distance.
            float coverage = AgeAt(gap / Entrainment);
            float absorb = AgeAt(HandoffSpacings * spacing);
            float age = 0f;
            if (!float.IsPositiveInfinity(coverage))
                age = coverage;
            if (!float.IsPositiveInfinity(absorb))
                age = Math.Max(age, absorb);
            else
                age = Math.Max(age, HandoffMax);
            return Math.Min(Math.Max(age, HandoffMin), HandoffMax);
        }

        // end of the member span after the handoff
        public static float MemberEndAge(float handoffAge)
        {
            // The span after handoff is a third of the handoff age, at least 0.2 s: handoff 3 s
            // ends at 4 s, handoff 0.3 s at 0.5 s.
            return handoffAge + Math.Max(0.2f, 0.33f * handoffAge);
        }

        // the part [u0,u1] of an edge where age >= limit (from-age edges) or age < limit
        // (otherwise), interpolated linearly between both ends; false when no part of the
        // edge qualifies.
        public static bool AgeWindow(float olderAge, float newerAge, float olderLimit, float newerLimit,
            bool fromAge, out float u0, out float u1)
        {
            u0 = 0f;
            u1 = 1f;
            float c0 = olderAge - olderLimit, c1 = newerAge - newerLimit;
            if (!fromAge)
            {
                c0 = -c0;
                c1 = -c1;
            }
            if (c0 >= 0f && c1 >= 0f)
                return true;
            if (c0 < 0f && c1 < 0f)
                return false;
            // The ends differ in sign here, so the denominator is never 0. c0 = -1 and c1 = 3
            // cross at 0.25, and the window becomes [0.25, 1].
            float tCross = c0 / (c0 - c1);
            if (c0 < 0f)
                u0 = tCross;
            else
                u1 = tCross;
            return true;
        }
    }
}
