// Stand-in for the game: its math types, with only the members the mod and the stand-in call.
using System;

namespace Vintagestory.API.MathTools
{
    public class BlockPos
    {
        public int X, Y, Z;
        public BlockPos(int x, int y, int z) { X = x; Y = y; Z = z; }
        public BlockPos AddCopy(int dx, int dy, int dz) => new BlockPos(X + dx, Y + dy, Z + dz);
        public BlockPos AddCopy(BlockFacing facing) => AddCopy(facing.Normali.X, facing.Normali.Y, facing.Normali.Z);
        public BlockPos DownCopy(int length = 1) => AddCopy(0, -length, 0);
        public BlockPos Copy() => AddCopy(0, 0, 0);
        public Vec3d ToVec3d() => new Vec3d(X, Y, Z);
        public Vec3f ToVec3f() => new Vec3f(X, Y, Z);
        public override bool Equals(object obj) => obj is BlockPos p && p.X == X && p.Y == Y && p.Z == Z;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => $"{X} {Y} {Z}";
    }

    public class Vec3d
    {
        public double X, Y, Z;
        public Vec3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vec3d AddCopy(double dx, double dy, double dz) => new Vec3d(X + dx, Y + dy, Z + dz);
        public override string ToString() => $"{X:0.##} {Y:0.##} {Z:0.##}";
    }

    public class Vec3f
    {
        public float X, Y, Z;
        public Vec3f() { }
        public Vec3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vec3f Add(float dx, float dy, float dz) { X += dx; Y += dy; Z += dz; return this; }
        public static Vec3f operator /(Vec3f v, float f) => new Vec3f(v.X / f, v.Y / f, v.Z / f);
        public static Vec3f operator -(Vec3f a, Vec3f b) => new Vec3f(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    public class Vec3i
    {
        public int X, Y, Z;
        public Vec3i(int x, int y, int z) { X = x; Y = y; Z = z; }
    }

    /// <summary>A colour multiplier for the shader; the stand-in draws no colours.</summary>
    public class Vec4f { }

    public class BlockFacing
    {
        public static readonly BlockFacing NORTH = new BlockFacing("north", 0, 0, -1), EAST = new BlockFacing("east", 1, 0, 0),
            SOUTH = new BlockFacing("south", 0, 0, 1), WEST = new BlockFacing("west", -1, 0, 0),
            UP = new BlockFacing("up", 0, 1, 0), DOWN = new BlockFacing("down", 0, -1, 0);
        public static readonly BlockFacing[] ALLFACES = { NORTH, EAST, SOUTH, WEST, UP, DOWN };

        public string Code { get; }
        public Vec3i Normali { get; }
        BlockFacing(string code, int x, int y, int z) { Code = code; Normali = new Vec3i(x, y, z); }
        public BlockFacing Opposite => Array.Find(ALLFACES, f => f.Normali.X == -Normali.X && f.Normali.Y == -Normali.Y && f.Normali.Z == -Normali.Z);
        public static BlockFacing FromCode(string code) => Array.Find(ALLFACES, f => f.Code == code?.ToLowerInvariant());
    }

    /// <summary>A 4x4 column-major matrix, as the shaders take it.</summary>
    public class Matrixf
    {
        public float[] Values = new float[16];
        public Matrixf() { Identity(); }

        public Matrixf Identity()
        {
            Array.Clear(Values);
            Values[0] = Values[5] = Values[10] = Values[15] = 1;
            return this;
        }

        public Matrixf Translate(double x, double y, double z)
        {
            float[] m = new Matrixf().Values;
            m[12] = (float)x; m[13] = (float)y; m[14] = (float)z;
            return Mul(m);
        }

        public Matrixf RotateX(float rad)
        {
            float[] m = new Matrixf().Values;
            m[5] = m[10] = MathF.Cos(rad); m[6] = MathF.Sin(rad); m[9] = -m[6];
            return Mul(m);
        }

        public Matrixf RotateY(float rad)
        {
            float[] m = new Matrixf().Values;
            m[0] = m[10] = MathF.Cos(rad); m[8] = MathF.Sin(rad); m[2] = -m[8];
            return Mul(m);
        }

        Matrixf Mul(float[] m)
        {
            float[] r = new float[16];
            for (int col = 0; col < 4; col++)
                for (int row = 0; row < 4; row++)
                    for (int n = 0; n < 4; n++) r[col * 4 + row] += Values[n * 4 + row] * m[col * 4 + n];
            Array.Copy(r, Values, 16);
            return this;
        }
    }

    public static class GameMath
    {
        public static float Cos(float value) => MathF.Cos(value);
    }
}
