// Stand-in for the game's QuaternionD: a double-precision rotation made from Unity's Quaternion.
using System;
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

    public static QuaternionD Inverse(QuaternionD q)
    {
        double sqr = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        if (sqr <= 0.0) return new QuaternionD(0.0, 0.0, 0.0, 1.0);
        return new QuaternionD(-q.x / sqr, -q.y / sqr, -q.z / sqr, q.w / sqr);
    }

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

    public static implicit operator QuaternionD(Quaternion q) => new QuaternionD(q.x, q.y, q.z, q.w);
}
