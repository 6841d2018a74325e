// Stand-in for OpenTK.Mathematics: the Vector2 and Vector4 values the mod's widgets pass.
namespace OpenTK.Mathematics
{
	/// <summary>Two floats: a position or a size.</summary>
	public partial struct Vector2
	{
		public float X, Y;
		public Vector2(float x, float y) { X = x; Y = y; }
	}

	/// <summary>Four floats: here an RGBA colour in 0..1.</summary>
	public partial struct Vector4
	{
		public float X, Y, Z, W;
		public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
	}

}
