using System.Linq;

namespace MegabonkLevels;

public static class NativeLavaGeometry
{
	/// <summary>
	/// Produces triangle indices whose Y normals point upward.
	/// </summary>
	public static IReadOnlyList<int> FaceUp(
		IReadOnlyList<Vector3Data> vertices,
		IReadOnlyList<int> triangles)
	{
		var result = triangles.ToArray();
		// Assumes the index count is a multiple of three; a trailing partial triangle throws.
		for (var index = 0; index < result.Length; index += 3)
		{
			var a = vertices[result[index]];
			var b = vertices[result[index + 1]];
			var c = vertices[result[index + 2]];
			// Y of the cross product (b-a)×(c-a); negative means the triangle faces down, so
			// swapping two corners flips it.
			var normalY = (b.Z - a.Z) * (c.X - a.X) - (b.X - a.X) * (c.Z - a.Z);
			if (normalY < 0)
			{
				(result[index + 1], result[index + 2]) = (result[index + 2], result[index + 1]);
			}
		}

		return result;
	}

	public static bool CanFit(IReadOnlyList<Vector3Data> vertices)
	{
		// Needs at least four finite vertices.
		if (vertices.Count < 4 || vertices.Any(v => !float.IsFinite(v.X) || !float.IsFinite(v.Y) || !float.IsFinite(v.Z)))
		{
			return false;
		}

		var minX = vertices.Min(v => v.X);
		var maxX = vertices.Max(v => v.X);
		var minZ = vertices.Min(v => v.Z);
		var maxZ = vertices.Max(v => v.Z);
		// The surface must span at least 0.001 in X and Z and vary by at most 0.01 in Y.
		if (maxX - minX < 0.001f || maxZ - minZ < 0.001f ||
			vertices.Max(v => v.Y) - vertices.Min(v => v.Y) > 0.01f)
		{
			return false;
		}

		// Every vertex must lie on an X edge and on a Z edge within 0.001, that is on a corner, so
		// no interior, edge or slanted points.
		if (vertices.Any(v => MathF.Min(MathF.Abs(v.X - minX), MathF.Abs(v.X - maxX)) > 0.001f ||
			MathF.Min(MathF.Abs(v.Z - minZ), MathF.Abs(v.Z - maxZ)) > 0.001f))
		{
			return false;
		}

		// All four corner quadrants must be occupied, which rules out edge-only lines and
		// triangles.
		return vertices
			.Select(v => (X: v.X > (minX + maxX) / 2f, Z: v.Z > (minZ + maxZ) / 2f))
			.Distinct()
			.Count() == 4;
	}

	/// <summary>
	/// Scales the imported surface to Megabonk's lava volume while preserving
	/// each vertex's relative position in the rectangle.
	/// </summary>
	public static IReadOnlyList<Vector3Data> Fit(
		IReadOnlyList<Vector3Data> vertices,
		Vector3Data center,
		float width,
		float depth)
	{
		if (!CanFit(vertices))
		{
			throw new ArgumentException("Native lava template must be a flat rectangular surface.");
		}

		var minX = vertices.Min(v => v.X);
		var spanX = vertices.Max(v => v.X) - minX;
		var minZ = vertices.Min(v => v.Z);
		var spanZ = vertices.Max(v => v.Z) - minZ;
		// Each vertex maps to the same fraction of the new rectangle: x at a quarter of spanX
		// lands at center.X - 0.25·width; Y is flattened to center.Y.
		return vertices
			.Select(v => new Vector3Data(
				center.X + ((v.X - minX) / spanX - 0.5f) * width,
				center.Y,
				center.Z + ((v.Z - minZ) / spanZ - 0.5f) * depth))
			.ToList();
	}
}
