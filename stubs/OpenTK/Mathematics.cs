// Stand-in for OpenTK.Mathematics: the Vector2 and Vector4 values the mod's widgets pass.
namespace OpenTK.Mathematics
{
	public partial struct Vector2
	{
		public Vector2(float x, float y) { }
		public float X { get; set; }
		public float Y { get; set; }
	}

	public partial struct Vector4
	{
		public Vector4(float x, float y, float z, float w) { }
	}

}
