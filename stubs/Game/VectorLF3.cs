// Stand-in for the game's VectorLF3 (double-precision vector) and Maths (Assembly-CSharp): only the members LogisticsHub calls.
using UnityEngine;

public struct VectorLF3
{
    public double x;
    public double y;
    public double z;

    public VectorLF3(double _x, double _y, double _z) { x = _x; y = _y; z = _z; }

    public double magnitude { get { return System.Math.Sqrt(x * x + y * y + z * z); } }
    public VectorLF3 normalized
    {
        get
        {
            double m = magnitude;
            return m > 1e-12 ? new VectorLF3(x / m, y / m, z / m) : new VectorLF3(0, 0, 0);
        }
    }

    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) { return new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z); }
    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) { return new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z); }
    public static VectorLF3 operator *(VectorLF3 a, double d) { return new VectorLF3(a.x * d, a.y * d, a.z * d); }

    public static implicit operator VectorLF3(Vector3 v) { return new VectorLF3(v.x, v.y, v.z); }
    public static explicit operator Vector3(VectorLF3 v) { return new Vector3((float)v.x, (float)v.y, (float)v.z); }

    public override string ToString() { return "(" + x.ToString("0.###") + ", " + y.ToString("0.###") + ", " + z.ToString("0.###") + ")"; }
}

public static class Maths
{
    // Rotates v by q.
    public static VectorLF3 QRotateLF(Quaternion q, VectorLF3 v)
    {
        double qx = q.x, qy = q.y, qz = q.z, qw = q.w;
        double tx = 2 * (qy * v.z - qz * v.y);
        double ty = 2 * (qz * v.x - qx * v.z);
        double tz = 2 * (qx * v.y - qy * v.x);
        return new VectorLF3(
            v.x + qw * tx + (qy * tz - qz * ty),
            v.y + qw * ty + (qz * tx - qx * tz),
            v.z + qw * tz + (qx * ty - qy * tx));
    }

    // Rotates v by the inverse of q.
    public static VectorLF3 QInvRotateLF(Quaternion q, VectorLF3 v)
    {
        return QRotateLF(new Quaternion(-q.x, -q.y, -q.z, q.w), v);
    }
}
