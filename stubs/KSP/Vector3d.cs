// Stand-in for the game's Vector3d: a double-precision 3D vector that converts to and from Unity's Vector3.
using System;
using System.Globalization;
using UnityEngine;

public struct Vector3d : IEquatable<Vector3d>
{
    public double x;
    public double y;
    public double z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public Vector3d(double x, double y)
    {
        this.x = x;
        this.y = y;
        z = 0.0;
    }

    public double this[int index]
    {
        get
        {
            switch (index)
            {
                case 0: return x;
                case 1: return y;
                case 2: return z;
                default: throw new IndexOutOfRangeException("Invalid Vector3d index!");
            }
        }
        set
        {
            switch (index)
            {
                case 0: x = value; break;
                case 1: y = value; break;
                case 2: z = value; break;
                default: throw new IndexOutOfRangeException("Invalid Vector3d index!");
            }
        }
    }

    public static Vector3d zero => new Vector3d(0.0, 0.0, 0.0);
    public static Vector3d one => new Vector3d(1.0, 1.0, 1.0);
    public static Vector3d up => new Vector3d(0.0, 1.0, 0.0);
    public static Vector3d right => new Vector3d(1.0, 0.0, 0.0);
    public static Vector3d forward => new Vector3d(0.0, 0.0, 1.0);

    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);

    public Vector3d normalized
    {
        get
        {
            double mag = magnitude;
            return mag > 1e-15 ? this / mag : zero;
        }
    }

    public void Normalize()
    {
        this = normalized;
    }

    public static double Dot(Vector3d lhs, Vector3d rhs) => lhs.x * rhs.x + lhs.y * rhs.y + lhs.z * rhs.z;

    public static Vector3d Cross(Vector3d lhs, Vector3d rhs) =>
        new Vector3d(lhs.y * rhs.z - lhs.z * rhs.y, lhs.z * rhs.x - lhs.x * rhs.z, lhs.x * rhs.y - lhs.y * rhs.x);

    public static double Distance(Vector3d a, Vector3d b) => (a - b).magnitude;

    public static Vector3d Lerp(Vector3d a, Vector3d b, double t)
    {
        t = Math.Max(0.0, Math.Min(1.0, t));
        return new Vector3d(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    }

    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator *(double d, Vector3d a) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);

    public static bool operator ==(Vector3d lhs, Vector3d rhs) => (lhs - rhs).sqrMagnitude < 1e-20;
    public static bool operator !=(Vector3d lhs, Vector3d rhs) => !(lhs == rhs);

    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);

    public bool Equals(Vector3d other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
    public override bool Equals(object other) => other is Vector3d v && Equals(v);
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);

    public override string ToString() => ToString("F1");

    public string ToString(string format) =>
        "[" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture) + ", "
        + z.ToString(format, CultureInfo.InvariantCulture) + "]";
}
