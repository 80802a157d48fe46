// Stand-in for AutoCAD's managed API, written from the plug-in's callers: only the members the
// plug-in uses. Namespace Autodesk.AutoCAD.Geometry: value types that do real arithmetic.
// Matrix3d is a 4x4 matrix stored row-major and applied to column vectors, so indices 3, 7
// and 11 hold the translation; its default value is the zero matrix.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Tolerance
    {
        private readonly double equalPoint;

        private Tolerance(double equalPoint)
        {
            this.equalPoint = equalPoint;
        }

        public static Tolerance Global { get { return new Tolerance(1e-10); } }
        public double EqualPoint { get { return equalPoint; } }
    }

    public struct Point2d
    {
        private readonly double x, y;
        public Point2d(double x, double y) { this.x = x; this.y = y; }
        public double X { get { return x; } }
        public double Y { get { return y; } }
    }

    public struct Vector2d
    {
        private readonly double x, y;
        public Vector2d(double x, double y) { this.x = x; this.y = y; }
        public double X { get { return x; } }
        public double Y { get { return y; } }
        public double Length { get { return System.Math.Sqrt(x * x + y * y); } }

        /// <summary>Unsigned angle in [0, pi].</summary>
        public double GetAngleTo(Vector2d other)
        {
            double l = Length * other.Length;
            if (l == 0) return 0;
            double c = (x * other.x + y * other.y) / l;
            return System.Math.Acos(System.Math.Max(-1.0, System.Math.Min(1.0, c)));
        }

        /// <summary>Counter-clockwise rotation by angle (radians).</summary>
        public Vector2d RotateBy(double angle)
        {
            double c = System.Math.Cos(angle), s = System.Math.Sin(angle);
            return new Vector2d(c * x - s * y, s * x + c * y);
        }
    }

    public struct Point3d : IEquatable<Point3d>
    {
        private readonly double x, y, z;
        public Point3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public double X { get { return x; } }
        public double Y { get { return y; } }
        public double Z { get { return z; } }
        public static Point3d Origin { get { return new Point3d(0, 0, 0); } }

        public Point3d TransformBy(Matrix3d m)
        {
            double nx = m[0, 0] * x + m[0, 1] * y + m[0, 2] * z + m[0, 3];
            double ny = m[1, 0] * x + m[1, 1] * y + m[1, 2] * z + m[1, 3];
            double nz = m[2, 0] * x + m[2, 1] * y + m[2, 2] * z + m[2, 3];
            double w = m[3, 0] * x + m[3, 1] * y + m[3, 2] * z + m[3, 3];
            if (w != 0 && w != 1) { nx /= w; ny /= w; nz /= w; }
            return new Point3d(nx, ny, nz);
        }

        public Vector3d GetVectorTo(Point3d other) { return other - this; }

        public static Vector3d operator -(Point3d a, Point3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Point3d operator +(Point3d p, Vector3d v) { return new Point3d(p.x + v.X, p.y + v.Y, p.z + v.Z); }

        public bool Equals(Point3d other) { return x == other.x && y == other.y && z == other.z; }
        public override bool Equals(object obj) { return obj is Point3d && Equals((Point3d)obj); }
        public override int GetHashCode() { return x.GetHashCode() ^ (y.GetHashCode() * 397) ^ (z.GetHashCode() * 7919); }
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        private readonly double x, y, z;
        public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
        public double X { get { return x; } }
        public double Y { get { return y; } }
        public double Z { get { return z; } }
        public double Length { get { return System.Math.Sqrt(LengthSqrd); } }
        public double LengthSqrd { get { return x * x + y * y + z * z; } }

        public static Vector3d XAxis { get { return new Vector3d(1, 0, 0); } }
        public static Vector3d YAxis { get { return new Vector3d(0, 1, 0); } }
        public static Vector3d ZAxis { get { return new Vector3d(0, 0, 1); } }

        /// <summary>Applies the 3x3 part only; translation does not move a vector.</summary>
        public Vector3d TransformBy(Matrix3d m)
        {
            return new Vector3d(
                m[0, 0] * x + m[0, 1] * y + m[0, 2] * z,
                m[1, 0] * x + m[1, 1] * y + m[1, 2] * z,
                m[2, 0] * x + m[2, 1] * y + m[2, 2] * z);
        }

        /// <summary>Unit vector; a zero vector stays zero.</summary>
        public Vector3d GetNormal()
        {
            double l = Length;
            return l == 0 ? this : new Vector3d(x / l, y / l, z / l);
        }

        /// <summary>Arbitrary-axis rule: Y x v when v is near the Z axis, otherwise Z x v.</summary>
        public Vector3d GetPerpendicularVector()
        {
            const double limit = 1.0 / 64.0;
            if (System.Math.Abs(x) < limit && System.Math.Abs(y) < limit)
                return YAxis.CrossProduct(this);
            return ZAxis.CrossProduct(this);
        }

        /// <summary>Right-hand rotation by angle (radians) about axis (Rodrigues).</summary>
        public Vector3d RotateBy(double angle, Vector3d axis)
        {
            Vector3d k = axis.GetNormal();
            double c = System.Math.Cos(angle), s = System.Math.Sin(angle);
            return this * c + k.CrossProduct(this) * s + k * (k.DotProduct(this) * (1 - c));
        }

        public Vector3d CrossProduct(Vector3d o)
        {
            return new Vector3d(y * o.z - z * o.y, z * o.x - x * o.z, x * o.y - y * o.x);
        }

        public double DotProduct(Vector3d o) { return x * o.x + y * o.y + z * o.z; }

        /// <summary>Unsigned angle in [0, pi].</summary>
        public double GetAngleTo(Vector3d other)
        {
            double l = Length * other.Length;
            if (l == 0) return 0;
            double c = DotProduct(other) / l;
            return System.Math.Acos(System.Math.Max(-1.0, System.Math.Min(1.0, c)));
        }

        public static Vector3d operator -(Vector3d v) { return new Vector3d(-v.x, -v.y, -v.z); }
        public static Vector3d operator +(Vector3d a, Vector3d b) { return new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3d operator *(Vector3d v, double s) { return new Vector3d(v.x * s, v.y * s, v.z * s); }
        public static Vector3d operator *(double s, Vector3d v) { return v * s; }

        public bool Equals(Vector3d other) { return x == other.x && y == other.y && z == other.z; }
    }

    public struct CoordinateSystem3d
    {
        private readonly Point3d origin;
        private readonly Vector3d xaxis, yaxis, zaxis;

        internal CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
        {
            this.origin = origin; xaxis = xAxis; yaxis = yAxis; zaxis = zAxis;
        }

        public Point3d Origin { get { return origin; } }
        public Vector3d Xaxis { get { return xaxis; } }
        public Vector3d Yaxis { get { return yaxis; } }
        public Vector3d Zaxis { get { return zaxis; } }
    }

    public struct Matrix3d
    {
        private double[] data; // 16 values, row-major; null means the zero matrix

        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16)
                throw new ArgumentException("A Matrix3d needs 16 values.", "data");
            this.data = (double[])data.Clone();
        }

        public double this[int row, int column]
        {
            get { return data == null ? 0.0 : data[row * 4 + column]; }
        }

        public double[] ToArray() { return data == null ? new double[16] : (double[])data.Clone(); }

        public static Matrix3d Identity
        {
            get { return new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 }); }
        }

        public CoordinateSystem3d CoordinateSystem3d
        {
            get
            {
                return new CoordinateSystem3d(
                    new Point3d(this[0, 3], this[1, 3], this[2, 3]),
                    new Vector3d(this[0, 0], this[1, 0], this[2, 0]),
                    new Vector3d(this[0, 1], this[1, 1], this[2, 1]),
                    new Vector3d(this[0, 2], this[1, 2], this[2, 2]));
            }
        }

        public static Matrix3d Displacement(Vector3d v)
        {
            return new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        }

        /// <summary>Right-hand rotation by angle about axis through center: T(c) R T(-c).</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            Vector3d k = axis.GetNormal();
            double c = System.Math.Cos(angle), s = System.Math.Sin(angle), t = 1 - c;
            double x = k.X, y = k.Y, z = k.Z;
            var r = new Matrix3d(new double[]
            {
                t * x * x + c,     t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c,     t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c,     0,
                0, 0, 0, 1
            });
            Vector3d cv = center - Point3d.Origin;
            return Displacement(cv) * r * Displacement(-cv);
        }

        /// <summary>F_to * inverse(F_from), where F = [x y z | origin] as columns. Axes are used as given.</summary>
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
                                                     Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis)
        {
            return Frame(toOrigin, toXAxis, toYAxis, toZAxis) * Frame(fromOrigin, fromXAxis, fromYAxis, fromZAxis).Inverse();
        }

        private static Matrix3d Frame(Point3d o, Vector3d x, Vector3d y, Vector3d z)
        {
            return new Matrix3d(new double[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1 });
        }

        /// <summary>this * right: right is applied first.</summary>
        public Matrix3d PostMultiplyBy(Matrix3d right) { return this * right; }

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j];
                    r[i * 4 + j] = s;
                }
            return new Matrix3d(r);
        }

        /// <summary>General 4x4 inverse (Gauss-Jordan with partial pivoting). Throws for a singular matrix.</summary>
        public Matrix3d Inverse()
        {
            double[,] m = new double[4, 8];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++) m[i, j] = this[i, j];
                m[i, 4 + i] = 1;
            }
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++)
                    if (System.Math.Abs(m[r, col]) > System.Math.Abs(m[pivot, col])) pivot = r;
                if (System.Math.Abs(m[pivot, col]) < 1e-300)
                    throw new InvalidOperationException("The matrix is singular.");
                if (pivot != col)
                    for (int j = 0; j < 8; j++) { double t = m[col, j]; m[col, j] = m[pivot, j]; m[pivot, j] = t; }
                double p = m[col, col];
                for (int j = 0; j < 8; j++) m[col, j] /= p;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    double f = m[r, col];
                    if (f == 0) continue;
                    for (int j = 0; j < 8; j++) m[r, j] -= f * m[col, j];
                }
            }
            var res = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++) res[i * 4 + j] = m[i, 4 + j];
            return new Matrix3d(res);
        }
    }
}
