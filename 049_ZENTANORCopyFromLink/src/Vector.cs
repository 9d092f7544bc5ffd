namespace ZENTANOR.CopyFromLink;

/// <summary>
/// A point or direction in internal units, read from the Revit API once (Api.Vector) so that shapes,
/// frames and matches compare plain numbers.
/// </summary>
sealed class Vector {
	public readonly double X, Y, Z;

	public Vector(double x, double y, double z) { X = x; Y = y; Z = z; }

	public static Vector operator +(Vector a, Vector b) => new Vector(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static Vector operator *(Vector v, double factor) => new Vector(v.X * factor, v.Y * factor, v.Z * factor);
	public double Dot(Vector other) => X * other.X + Y * other.Y + Z * other.Z;
	public Vector Cross(Vector other) => new Vector(Y * other.Z - Z * other.Y, Z * other.X - X * other.Z, X * other.Y - Y * other.X);

	/// <summary>
	/// True when the distance to the other vector is at most the tolerance. A coordinate that is NaN or
	/// infinite on either side makes the distance NaN or infinite, so such vectors are never near.
	/// </summary>
	public bool Near(Vector other, double tolerance) {
		double dx = X - other.X, dy = Y - other.Y, dz = Z - other.Z;
		return System.Math.Sqrt(dx * dx + dy * dy + dz * dz) <= tolerance;
	}
}
