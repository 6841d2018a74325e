// Stand-in for the game engine's API, namespace Vintagestory.API.MathTools: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.API.MathTools
{
	public partial class AngleConstraint
	{
		public AngleConstraint(float centerRad, float rangeRad) { }
		public float CenterRad { get; set; }
	}

	public partial class BlockFacing
	{
		public string Code { get; set; }
		public static BlockFacing EAST { get; set; }
		public static BlockFacing FromCode(string code) => throw new NotImplementedException();
		public static BlockFacing[] HORIZONTALS { get; set; }
		public int Index { get; set; }
		public bool IsHorizontal { get; set; }
		public static BlockFacing NORTH { get; set; }
		public Vec3f Normalf { get; set; }
		public BlockFacing Opposite { get; set; }
		public static BlockFacing SOUTH { get; set; }
		public static BlockFacing UP { get; set; }
		public static BlockFacing WEST { get; set; }
	}

	public partial class BlockPos
	{
		public BlockPos(int x, int y, int z, int dim) { }
		public BlockPos AddCopy(BlockFacing facing) => throw new NotImplementedException();
		public BlockPos Copy() => throw new NotImplementedException();
		public BlockPos Down(int length = default) => throw new NotImplementedException();
		public BlockPos DownCopy(int length = default) => throw new NotImplementedException();
		public int InternalY { get; set; }
		public Vec3d ToVec3d() => throw new NotImplementedException();
		public BlockPos Up(int length = default) => throw new NotImplementedException();
		public BlockPos UpCopy(int length = default) => throw new NotImplementedException();
		public int X { get; set; }
		public int Y { get; set; }
		public int Z { get; set; }
		public int dimension { get; set; }
	}

	public static partial class ColorUtil
	{
		public static double[] ToRGBADoubles(int color) => throw new NotImplementedException();
		public static int ToRgba(int a, int r, int g, int b) => throw new NotImplementedException();
		public static Vec4f WhiteArgbVec { get; set; }
	}

	public partial class Cuboidf
	{
		public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { }
		public Cuboidf Clone() => throw new NotImplementedException();
		public Cuboidf RotatedCopy(float degX, float degY, float degZ, Vec3d origin) => throw new NotImplementedException();
		public float Y1 { get; set; }
		public float Y2 { get; set; }
	}

	public static partial class GameMath
	{
		public static int Clamp(int val, int min, int max) => throw new NotImplementedException();
		public static float Clamp(float val, float min, float max) => throw new NotImplementedException();
		public static float DEG2RAD { get; set; }
		public static float PI { get; set; }
		public static int RoundRandom(Random rand, float value) => throw new NotImplementedException();
	}

	public static partial class Mat4f
	{
		public static float[] Create() => throw new NotImplementedException();
		public static float[] Identity(float[] output) => throw new NotImplementedException();
		public static float[] Mul(float[] output, float[] a, float[] b) => throw new NotImplementedException();
		public static float[] RotateX(float[] output, float[] a, float rad) => throw new NotImplementedException();
		public static float[] RotateY(float[] output, float[] a, float rad) => throw new NotImplementedException();
		public static float[] Scale(float[] output, float[] a, float x, float y, float z) => throw new NotImplementedException();
		public static float[] Scale(float[] output, float[] a, float[] v) => throw new NotImplementedException();
		public static float[] Translate(float[] output, float[] input, float x, float y, float z) => throw new NotImplementedException();
	}

	public static partial class MatrixToolsd
	{
		public static Vec3d Project(Vec3d pos, double[] projection, double[] view, int width, int height) => throw new NotImplementedException();
	}

	public partial class Matrixf
	{
		public Matrixf Identity() => throw new NotImplementedException();
		public Matrixf RotateX(float rad) => throw new NotImplementedException();
		public Matrixf RotateXDeg(float deg) => throw new NotImplementedException();
		public Matrixf RotateY(float rad) => throw new NotImplementedException();
		public Matrixf Scale(float x, float y, float z) => throw new NotImplementedException();
		public Vec4f TransformVector(Vec4f vec) => throw new NotImplementedException();
		public Matrixf Translate(double x, double y, double z) => throw new NotImplementedException();
		public float[] Values { get; set; }
	}

	public partial class Size2i
	{
		public int Height { get; set; }
		public int Width { get; set; }
	}

	public partial class Vec2i
	{
		public int X { get; set; }
		public int Y { get; set; }
	}

	public partial class Vec3d
	{
		public Vec3d() { }
		public Vec3d(double x, double y, double z) { }
		public Vec3d Add(double x, double y, double z) => throw new NotImplementedException();
		public Vec3d Add(Vec3d a) => throw new NotImplementedException();
		public double DistanceTo(Vec3d pos) => throw new NotImplementedException();
		public Vec3d Mul(double val) => throw new NotImplementedException();
		public Vec3d Set(double x, double y, double z) => throw new NotImplementedException();
		public double SquareDistanceTo(Vec3d pos) => throw new NotImplementedException();
		public double X { get; set; }
		public double Y { get; set; }
		public double Z { get; set; }
	}

	public partial class Vec3f
	{
		public Vec3f() { }
		public Vec3f(float x, float y, float z) { }
		public Vec3f Normalize() => throw new NotImplementedException();
		public Vec3f Set(float x, float y, float z) => throw new NotImplementedException();
		public float X { get; set; }
		public float Y { get; set; }
		public float Z { get; set; }
	}

	public partial class Vec3i
	{
		public int Y { get; set; }
	}

	public partial class Vec4f
	{
		public Vec4f(float x, float y, float z, float w) { }
		public Vec4f NormalizeXYZ() => throw new NotImplementedException();
		public float X { get; set; }
		public float Y { get; set; }
		public float Z { get; set; }
	}

}
