// Stand-in for UnityEngine's Matrix4x4: a 4x4 float matrix (column vectors), for transforms.
namespace UnityEngine;

public unsafe struct Matrix4x4 : IEquatable<Matrix4x4>
{
    // Row-major storage: _m[row * 4 + column].
    private fixed float _m[16];

    public float this[int row, int column]
    {
        get => _m[Index(row, column)];
        set => _m[Index(row, column)] = value;
    }

    private static int Index(int row, int column) =>
        (uint)row < 4 && (uint)column < 4 ? row * 4 + column : throw new IndexOutOfRangeException();

    public static Matrix4x4 identity
    {
        get
        {
            var m = new Matrix4x4();
            m[0, 0] = m[1, 1] = m[2, 2] = m[3, 3] = 1f;
            return m;
        }
    }

    public static Matrix4x4 zero => new();

    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
    {
        var m = new Matrix4x4();
        Vector3 x = q * new Vector3(s.x, 0f, 0f);
        Vector3 y = q * new Vector3(0f, s.y, 0f);
        Vector3 z = q * new Vector3(0f, 0f, s.z);
        for (int row = 0; row < 3; row++)
        {
            m[row, 0] = x[row];
            m[row, 1] = y[row];
            m[row, 2] = z[row];
            m[row, 3] = pos[row];
        }
        m[3, 3] = 1f;
        return m;
    }

    public static Matrix4x4 Translate(Vector3 v) => TRS(v, Quaternion.identity, Vector3.one);
    public static Matrix4x4 Rotate(Quaternion q) => TRS(Vector3.zero, q, Vector3.one);
    public static Matrix4x4 Scale(Vector3 v) => TRS(Vector3.zero, Quaternion.identity, v);

    public Matrix4x4 inverse
    {
        get
        {
            // Gauss-Jordan elimination with partial pivoting.
            var a = new double[4, 8];
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                    a[r, c] = this[r, c];
                a[r, r + 4] = 1.0;
            }
            for (int col = 0; col < 4; col++)
            {
                int pivot = col;
                for (int r = col + 1; r < 4; r++)
                    if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col]))
                        pivot = r;
                if (Math.Abs(a[pivot, col]) < 1e-12)
                    return zero;
                for (int c = 0; c < 8; c++)
                    (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
                double div = a[col, col];
                for (int c = 0; c < 8; c++)
                    a[col, c] /= div;
                for (int r = 0; r < 4; r++)
                {
                    if (r == col)
                        continue;
                    double f = a[r, col];
                    for (int c = 0; c < 8; c++)
                        a[r, c] -= f * a[col, c];
                }
            }
            var result = new Matrix4x4();
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    result[r, c] = (float)a[r, c + 4];
            return result;
        }
    }

    public Vector3 MultiplyPoint(Vector3 p)
    {
        Vector3 v = MultiplyPoint3x4(p);
        float w = this[3, 0] * p.x + this[3, 1] * p.y + this[3, 2] * p.z + this[3, 3];
        // When w is 0 or exactly 1, this stub returns the undivided point. Unity always divides by
        // w, so a w of 0 there gives infinite or NaN components.
        return w != 0f && w != 1f ? v / w : v;
    }

    public Vector3 MultiplyPoint3x4(Vector3 p) => new(
        this[0, 0] * p.x + this[0, 1] * p.y + this[0, 2] * p.z + this[0, 3],
        this[1, 0] * p.x + this[1, 1] * p.y + this[1, 2] * p.z + this[1, 3],
        this[2, 0] * p.x + this[2, 1] * p.y + this[2, 2] * p.z + this[2, 3]);

    public Vector3 MultiplyVector(Vector3 v) => new(
        this[0, 0] * v.x + this[0, 1] * v.y + this[0, 2] * v.z,
        this[1, 0] * v.x + this[1, 1] * v.y + this[1, 2] * v.z,
        this[2, 0] * v.x + this[2, 1] * v.y + this[2, 2] * v.z);

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
    {
        var m = new Matrix4x4();
        for (int r = 0; r < 4; r++)
            for (int c = 0; c < 4; c++)
                m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
        return m;
    }

    public bool Equals(Matrix4x4 other)
    {
        for (int i = 0; i < 16; i++)
            if (!_m[i].Equals(other._m[i]))
                return false;
        return true;
    }

    public override bool Equals(object obj) => obj is Matrix4x4 other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(this[0, 0], this[1, 1], this[2, 2], this[0, 3], this[1, 3], this[2, 3]);
}
