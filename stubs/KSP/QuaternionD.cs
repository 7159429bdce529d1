// Stand-in for the game's QuaternionD: a double-precision rotation that converts to and from Unity's Quaternion.
using System;
using System.Globalization;
using UnityEngine;

public struct QuaternionD
{
    public double x;
    public double y;
    public double z;
    public double w;

    public QuaternionD(double x, double y, double z, double w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static QuaternionD identity => new QuaternionD(0.0, 0.0, 0.0, 1.0);

    public static double Dot(QuaternionD a, QuaternionD b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

    public static QuaternionD Inverse(QuaternionD q)
    {
        double sqr = Dot(q, q);
        if (sqr <= 0.0) return identity;
        return new QuaternionD(-q.x / sqr, -q.y / sqr, -q.z / sqr, q.w / sqr);
    }

    /// <summary>Rotation by <paramref name="angle"/> degrees around <paramref name="axis"/>.</summary>
    public static QuaternionD AngleAxis(double angle, Vector3d axis)
    {
        double mag = axis.magnitude;
        if (mag <= 0.0) return identity;
        double half = angle * Math.PI / 360.0;
        double s = Math.Sin(half) / mag;
        return new QuaternionD(axis.x * s, axis.y * s, axis.z * s, Math.Cos(half));
    }

    /// <summary>Applies <paramref name="rhs"/> first, then <paramref name="lhs"/>.</summary>
    public static QuaternionD operator *(QuaternionD lhs, QuaternionD rhs) =>
        new QuaternionD(
            lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
            lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
            lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
            lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);

    /// <summary>Rotates the point.</summary>
    public static Vector3d operator *(QuaternionD q, Vector3d p)
    {
        double x2 = q.x * 2.0, y2 = q.y * 2.0, z2 = q.z * 2.0;
        double xx = q.x * x2, yy = q.y * y2, zz = q.z * z2;
        double xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
        double wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
        return new Vector3d(
            (1.0 - (yy + zz)) * p.x + (xy - wz) * p.y + (xz + wy) * p.z,
            (xy + wz) * p.x + (1.0 - (xx + zz)) * p.y + (yz - wx) * p.z,
            (xz - wy) * p.x + (yz + wx) * p.y + (1.0 - (xx + yy)) * p.z);
    }

    public static implicit operator Quaternion(QuaternionD q) => new Quaternion((float)q.x, (float)q.y, (float)q.z, (float)q.w);
    public static implicit operator QuaternionD(Quaternion q) => new QuaternionD(q.x, q.y, q.z, q.w);

    public override string ToString() =>
        "(" + x.ToString("F3", CultureInfo.InvariantCulture) + ", " + y.ToString("F3", CultureInfo.InvariantCulture) + ", "
        + z.ToString("F3", CultureInfo.InvariantCulture) + ", " + w.ToString("F3", CultureInfo.InvariantCulture) + ")";
}
