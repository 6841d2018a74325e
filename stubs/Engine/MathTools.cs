// Stand-in for the game engine's API, namespace Vintagestory.API.MathTools: only the members the mod calls; the host (stubs/Host) gives them their behaviour.
namespace Vintagestory.API.MathTools
{
	/// <summary>An allowed range of angles around a centre (radians).</summary>
	public partial class AngleConstraint
	{
		public AngleConstraint(float centerRad, float rangeRad) { CenterRad = centerRad; RangeRad = rangeRad; }
		public float CenterRad { get; set; }
		/// <summary>How far from the centre the angle may go, either way.</summary>
		public float RangeRad { get; set; }
	}

	/// <summary>One of the six faces of a block: north, east, south, west, up, down (Index 0 to 5).</summary>
	public partial class BlockFacing
	{
		static readonly BlockFacing DOWN;
		static readonly BlockFacing[] ALLFACES;

		static BlockFacing()
		{
			NORTH = new BlockFacing("north", 0, 0, 0, -1);
			EAST = new BlockFacing("east", 1, 1, 0, 0);
			SOUTH = new BlockFacing("south", 2, 0, 0, 1);
			WEST = new BlockFacing("west", 3, -1, 0, 0);
			UP = new BlockFacing("up", 4, 0, 1, 0);
			DOWN = new BlockFacing("down", 5, 0, -1, 0);
			HORIZONTALS = new[] { NORTH, EAST, SOUTH, WEST };
			ALLFACES = new[] { NORTH, EAST, SOUTH, WEST, UP, DOWN };
			(NORTH.Opposite, SOUTH.Opposite, EAST.Opposite, WEST.Opposite, UP.Opposite, DOWN.Opposite) = (SOUTH, NORTH, WEST, EAST, DOWN, UP);
		}

		BlockFacing(string code, int index, int x, int y, int z)
		{
			Code = code;
			Index = index;
			Normali = (x, y, z);
			Normalf = new Vec3f(x, y, z);
			IsHorizontal = y == 0;
		}

		/// <summary>The face's unit normal in whole blocks.</summary>
		internal (int X, int Y, int Z) Normali { get; }
		public string Code { get; }
		public static BlockFacing EAST { get; }
		/// <summary>The face with that code (case-insensitive), or null.</summary>
		public static BlockFacing FromCode(string code) => ALLFACES.FirstOrDefault(f => string.Equals(f.Code, code, StringComparison.OrdinalIgnoreCase));
		public static BlockFacing[] HORIZONTALS { get; }
		public int Index { get; }
		public bool IsHorizontal { get; }
		public static BlockFacing NORTH { get; }
		public Vec3f Normalf { get; }
		public BlockFacing Opposite { get; private set; }
		public static BlockFacing SOUTH { get; }
		public static BlockFacing UP { get; }
		public static BlockFacing WEST { get; }
		public override string ToString() => Code;
	}

	/// <summary>A block position in a dimension; equal positions are equal keys.</summary>
	public partial class BlockPos
	{
		/// <summary>The height of one dimension's slice of the internal Y axis.</summary>
		const int DimensionBoundary = 32768;

		public BlockPos(int x, int y, int z, int dim) { X = x; Y = y; Z = z; dimension = dim; }
		public BlockPos AddCopy(BlockFacing facing) => new BlockPos(X + facing.Normali.X, Y + facing.Normali.Y, Z + facing.Normali.Z, dimension);
		public BlockPos Copy() => new BlockPos(X, Y, Z, dimension);
		public BlockPos Down(int length = 1) { Y -= length; return this; }
		public BlockPos DownCopy(int length = 1) => new BlockPos(X, Y - length, Z, dimension);
		public int InternalY => Y + dimension * DimensionBoundary;
		public Vec3d ToVec3d() => new Vec3d(X, InternalY, Z);
		public BlockPos Up(int length = 1) { Y += length; return this; }
		public BlockPos UpCopy(int length = 1) => new BlockPos(X, Y + length, Z, dimension);
		public int X { get; set; }
		public int Y { get; set; }
		public int Z { get; set; }
		public int dimension { get; set; }
		public override bool Equals(object obj) => obj is BlockPos p && p.X == X && p.Y == Y && p.Z == Z && p.dimension == dimension;
		public override int GetHashCode() => HashCode.Combine(X, Y, Z, dimension);
		public override string ToString() => X + ", " + Y + ", " + Z + (dimension != 0 ? " @" + dimension : "");
	}

	/// <summary>Colours packed in an int as alpha, red, green, blue (one byte each, alpha highest).</summary>
	public static partial class ColorUtil
	{
		public static double[] ToRGBADoubles(int color)
			=> new[] { ((color >> 16) & 0xff) / 255.0, ((color >> 8) & 0xff) / 255.0, (color & 0xff) / 255.0, ((color >> 24) & 0xff) / 255.0 };
		public static int ToRgba(int a, int r, int g, int b) => (a << 24) | ((r & 0xff) << 16) | ((g & 0xff) << 8) | (b & 0xff);
		public static Vec4f WhiteArgbVec { get; } = new Vec4f(1, 1, 1, 1);
	}

	/// <summary>An axis-aligned box in block units.</summary>
	public partial class Cuboidf
	{
		public Cuboidf(float x1, float y1, float z1, float x2, float y2, float z2) { (X1, Y1, Z1, X2, Y2, Z2) = (x1, y1, z1, x2, y2, z2); }
		public Cuboidf Clone() => new Cuboidf(X1, Y1, Z1, X2, Y2, Z2);
		/// <summary>The box bounding this box turned about the origin by the angles (degrees; X, then Y, then Z).</summary>
		public Cuboidf RotatedCopy(float degX, float degY, float degZ, Vec3d origin)
		{
			float[] m = Mat4f.Create();
			Mat4f.RotateX(m, m, degX * GameMath.DEG2RAD);
			Mat4f.RotateY(m, m, degY * GameMath.DEG2RAD);
			Mat4f.Rotate(m, m, degZ * GameMath.DEG2RAD, 2);
			float minX = float.MaxValue, minY = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue, maxZ = float.MinValue;
			foreach (float x in new[] { X1, X2 })
				foreach (float y in new[] { Y1, Y2 })
					foreach (float z in new[] { Z1, Z2 })
					{
						var v = Mat4f.MulWithVec4(m, new Vec4f(x - (float)origin.X, y - (float)origin.Y, z - (float)origin.Z, 1));
						// Rounding to 1/10000 keeps a quarter turn of 0.25 from coming out as 0.2499999.
						float rx = MathF.Round(v.X + (float)origin.X, 4), ry = MathF.Round(v.Y + (float)origin.Y, 4), rz = MathF.Round(v.Z + (float)origin.Z, 4);
						(minX, minY, minZ) = (Math.Min(minX, rx), Math.Min(minY, ry), Math.Min(minZ, rz));
						(maxX, maxY, maxZ) = (Math.Max(maxX, rx), Math.Max(maxY, ry), Math.Max(maxZ, rz));
					}
			return new Cuboidf(minX, minY, minZ, maxX, maxY, maxZ);
		}
		public float X1 { get; set; }
		public float Y1 { get; set; }
		public float Z1 { get; set; }
		public float X2 { get; set; }
		public float Y2 { get; set; }
		public float Z2 { get; set; }
	}

	public static partial class GameMath
	{
		public static int Clamp(int val, int min, int max) => val < min ? min : val > max ? max : val;
		public static float Clamp(float val, float min, float max) => val < min ? min : val > max ? max : val;
		public static float DEG2RAD { get; } = MathF.PI / 180f;
		public static float PI { get; } = MathF.PI;
		/// <summary>Rounds down or up at random, up with the chance of the fraction (2.3 gives 3 three times in ten).</summary>
		public static int RoundRandom(Random rand, float value)
		{
			int whole = (int)MathF.Floor(value);
			return whole + (rand.NextDouble() < value - whole ? 1 : 0);
		}
	}

	/// <summary>4x4 float matrices stored column by column (element row r, column c at c*4+r); each operation multiplies the input on the right and writes the output.</summary>
	public static partial class Mat4f
	{
		public static float[] Create() => Identity(new float[16]);
		public static float[] Identity(float[] output)
		{
			Array.Clear(output);
			output[0] = output[5] = output[10] = output[15] = 1;
			return output;
		}
		public static float[] Mul(float[] output, float[] a, float[] b)
		{
			var r = new float[16];
			for (int c = 0; c < 4; c++)
				for (int row = 0; row < 4; row++)
					for (int k = 0; k < 4; k++)
						r[c * 4 + row] += a[k * 4 + row] * b[c * 4 + k];
			Array.Copy(r, output, 16);
			return output;
		}
		public static float[] RotateX(float[] output, float[] a, float rad) => Rotate(output, a, rad, 0);
		public static float[] RotateY(float[] output, float[] a, float rad) => Rotate(output, a, rad, 1);
		/// <summary>Rotation about axis 0 (X), 1 (Y) or 2 (Z), right-handed.</summary>
		internal static float[] Rotate(float[] output, float[] a, float rad, int axis)
		{
			float c = MathF.Cos(rad), s = MathF.Sin(rad);
			var r = Create();
			int i = (axis + 1) % 3, j = (axis + 2) % 3;
			r[i * 4 + i] = c; r[i * 4 + j] = s;
			r[j * 4 + i] = -s; r[j * 4 + j] = c;
			return Mul(output, a, r);
		}
		public static float[] Scale(float[] output, float[] a, float x, float y, float z)
		{
			var m = Create();
			(m[0], m[5], m[10]) = (x, y, z);
			return Mul(output, a, m);
		}
		public static float[] Scale(float[] output, float[] a, float[] v) => Scale(output, a, v[0], v[1], v[2]);
		public static float[] Translate(float[] output, float[] input, float x, float y, float z)
		{
			var m = Create();
			(m[12], m[13], m[14]) = (x, y, z);
			return Mul(output, input, m);
		}
		/// <summary>The matrix times the column vector.</summary>
		internal static Vec4f MulWithVec4(float[] m, Vec4f v)
		{
			float[] x = { v.X, v.Y, v.Z, v.W }, r = new float[4];
			for (int row = 0; row < 4; row++)
				for (int c = 0; c < 4; c++) r[row] += m[c * 4 + row] * x[c];
			return new Vec4f(r[0], r[1], r[2], r[3]);
		}
	}

	public static partial class MatrixToolsd
	{
		/// <summary>A world position to screen pixels (Y counted from the bottom) with Z the depth in front of the camera (negative behind it).</summary>
		public static Vec3d Project(Vec3d pos, double[] projection, double[] view, int width, int height)
		{
			double[] eye = MulVec(view, pos.X, pos.Y, pos.Z, 1);
			double[] clip = MulVec(projection, eye[0], eye[1], eye[2], eye[3]);
			if (clip[3] == 0) return new Vec3d(0, 0, -1);
			double nx = clip[0] / clip[3], ny = clip[1] / clip[3];
			return new Vec3d((nx + 1) / 2 * width, (ny + 1) / 2 * height, clip[3]);
		}
		static double[] MulVec(double[] m, double x, double y, double z, double w)
		{
			var r = new double[4];
			for (int row = 0; row < 4; row++) r[row] = m[row] * x + m[4 + row] * y + m[8 + row] * z + m[12 + row] * w;
			return r;
		}
	}

	/// <summary>A 4x4 matrix (column by column, as Mat4f) that each operation multiplies on the right, in place.</summary>
	public partial class Matrixf
	{
		public Matrixf Identity() { Mat4f.Identity(Values); return this; }
		public Matrixf RotateX(float rad) { Mat4f.RotateX(Values, Values, rad); return this; }
		public Matrixf RotateXDeg(float deg) => RotateX(deg * GameMath.DEG2RAD);
		public Matrixf RotateY(float rad) { Mat4f.RotateY(Values, Values, rad); return this; }
		public Matrixf Scale(float x, float y, float z) { Mat4f.Scale(Values, Values, x, y, z); return this; }
		public Vec4f TransformVector(Vec4f vec) => Mat4f.MulWithVec4(Values, vec);
		public Matrixf Translate(double x, double y, double z) { Mat4f.Translate(Values, Values, (float)x, (float)y, (float)z); return this; }
		public float[] Values { get; set; } = Mat4f.Create();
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

	/// <summary>A double vector; Add, Mul and Set change this vector and return it.</summary>
	public partial class Vec3d
	{
		public Vec3d() { }
		public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
		public Vec3d Add(double x, double y, double z) { X += x; Y += y; Z += z; return this; }
		public Vec3d Add(Vec3d a) => Add(a.X, a.Y, a.Z);
		public double DistanceTo(Vec3d pos) => Math.Sqrt(SquareDistanceTo(pos));
		public Vec3d Mul(double val) { X *= val; Y *= val; Z *= val; return this; }
		public Vec3d Set(double x, double y, double z) { X = x; Y = y; Z = z; return this; }
		public double SquareDistanceTo(Vec3d pos)
		{
			double dx = X - pos.X, dy = Y - pos.Y, dz = Z - pos.Z;
			return dx * dx + dy * dy + dz * dz;
		}
		public double X { get; set; }
		public double Y { get; set; }
		public double Z { get; set; }
		public override string ToString() => X + ", " + Y + ", " + Z;
	}

	/// <summary>A float vector; Normalize and Set change this vector and return it.</summary>
	public partial class Vec3f
	{
		public Vec3f() { }
		public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
		public Vec3f Normalize()
		{
			float len = MathF.Sqrt(X * X + Y * Y + Z * Z);
			if (len > 0) { X /= len; Y /= len; Z /= len; }
			return this;
		}
		public Vec3f Set(float x, float y, float z) { X = x; Y = y; Z = z; return this; }
		public float X { get; set; }
		public float Y { get; set; }
		public float Z { get; set; }
	}

	public partial class Vec3i
	{
		public int Y { get; set; }
	}

	/// <summary>A four-float vector (a direction with W, or a colour).</summary>
	public partial class Vec4f
	{
		public Vec4f(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
		/// <summary>Scales X, Y and Z to unit length; W stays.</summary>
		public Vec4f NormalizeXYZ()
		{
			float len = MathF.Sqrt(X * X + Y * Y + Z * Z);
			if (len > 0) { X /= len; Y /= len; Z /= len; }
			return this;
		}
		public float X { get; set; }
		public float Y { get; set; }
		public float Z { get; set; }
		public float W { get; set; }
	}

}
