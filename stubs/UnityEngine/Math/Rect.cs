// Stand-in for UnityEngine's Rect: a 2D rectangle by position and size.
namespace UnityEngine;

public struct Rect : IEquatable<Rect>
{
    public float x;
    public float y;
    public float width;
    public float height;

    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

    public static Rect zero => new(0f, 0f, 0f, 0f);

    public Vector2 position
    {
        get => new(x, y);
        set { x = value.x; y = value.y; }
    }
    public Vector2 size
    {
        get => new(width, height);
        set { width = value.x; height = value.y; }
    }
    public Vector2 center => new(x + width / 2f, y + height / 2f);
    public Vector2 min => new(xMin, yMin);
    public Vector2 max => new(xMax, yMax);
    public float xMin
    {
        // With a negative width this gives x + width and xMax gives x; Unity's xMin always returns
        // x and xMax returns x + width, so Contains and Overlaps differ for flipped rects.
        get => MathF.Min(x, x + width);
        set { float old = xMax; x = value; width = old - x; }
    }
    public float yMin
    {
        get => MathF.Min(y, y + height);
        set { float old = yMax; y = value; height = old - y; }
    }
    public float xMax
    {
        get => MathF.Max(x, x + width);
        set => width = value - x;
    }
    public float yMax
    {
        get => MathF.Max(y, y + height);
        set => height = value - y;
    }

    public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    public bool Contains(Vector3 point) => Contains(new Vector2(point.x, point.y));
    public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;

    public static bool operator ==(Rect a, Rect b) => a.Equals(b);
    public static bool operator !=(Rect a, Rect b) => !a.Equals(b);

    public bool Equals(Rect other) => x.Equals(other.x) && y.Equals(other.y) && width.Equals(other.width) && height.Equals(other.height);
    public override bool Equals(object obj) => obj is Rect other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(x, y, width, height);
    public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
}
