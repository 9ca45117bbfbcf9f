// Stand-in for Managed DirectX 9 (Microsoft.DirectX), which is Windows-only and served by no
// registry: the D3DX math the game calls (row vectors, left-handed), DirectXException, and the
// file opening shared by the other stand-in namespaces. Only the members the game uses are here.
using System;
using System.IO;
using N = System.Numerics;

namespace Microsoft.DirectX
{
	public class DirectXException : Exception
	{
		public DirectXException(string message, Exception inner) : base(message, inner)
		{
		}

		// Opens a file as D3DX does on Windows, '\' included, and turns any failure to read or
		// parse it into a DirectXException.
		internal static T Load<T>(string fileName, Func<string, T> read)
		{
			try
			{
				return read(fileName.Replace('\\', Path.DirectorySeparatorChar));
			}
			catch (Exception e)
			{
				throw new DirectXException("Could not load " + fileName, e);
			}
		}
	}

	public struct Vector3
	{
		public float X, Y, Z;

		public Vector3(float x, float y, float z)
		{
			X = x;
			Y = y;
			Z = z;
		}

		public static Vector3 operator +(Vector3 a, Vector3 b)
		{
			return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		}

		public static Vector3 operator -(Vector3 a, Vector3 b)
		{
			return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		}

		public static Vector3 operator *(Vector3 v, float s)
		{
			return new Vector3(v.X * s, v.Y * s, v.Z * s);
		}

		public static float Dot(Vector3 a, Vector3 b)
		{
			return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
		}

		public static Vector3 Cross(Vector3 a, Vector3 b)
		{
			return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
		}

		public float Length()
		{
			return (float) Math.Sqrt(Dot(this, this));
		}

		// A zero vector stays zero, as in D3DXVec3Normalize.
		public void Normalize()
		{
			float length = Length();
			if (length > 0)
				this = this * (1 / length);
		}

		// v * M with w = 1, divided by the resulting w.
		public static Vector3 TransformCoordinate(Vector3 v, Matrix m)
		{
			N.Vector4 r = N.Vector4.Transform(new N.Vector3(v.X, v.Y, v.Z), m.m);
			return new Vector3(r.X / r.W, r.Y / r.W, r.Z / r.W);
		}
	}

	// System.Numerics keeps the same row-vector layout as D3DX: A * B applies A first.
	public struct Matrix
	{
		internal N.Matrix4x4 m;

		Matrix(N.Matrix4x4 m)
		{
			this.m = m;
		}

		public static Matrix Identity
		{
			get { return new Matrix(N.Matrix4x4.Identity); }
		}

		public static Matrix operator *(Matrix a, Matrix b)
		{
			return new Matrix(a.m * b.m);
		}

		public static Matrix Scaling(float x, float y, float z)
		{
			return new Matrix(N.Matrix4x4.CreateScale(x, y, z));
		}

		public static Matrix RotationAxis(Vector3 axis, float angle)
		{
			axis.Normalize();
			return new Matrix(N.Matrix4x4.CreateFromAxisAngle(new N.Vector3(axis.X, axis.Y, axis.Z), angle));
		}

		public static Matrix LookAtLH(Vector3 eye, Vector3 at, Vector3 up)
		{
			Vector3 z = at - eye;
			z.Normalize();
			Vector3 x = Vector3.Cross(up, z);
			x.Normalize();
			Vector3 y = Vector3.Cross(z, x);
			return new Matrix(new N.Matrix4x4(x.X, y.X, z.X, 0, x.Y, y.Y, z.Y, 0, x.Z, y.Z, z.Z, 0,
				-Vector3.Dot(x, eye), -Vector3.Dot(y, eye), -Vector3.Dot(z, eye), 1));
		}

		public static Matrix PerspectiveFovLH(float fieldOfViewY, float aspectRatio, float znearPlane, float zfarPlane)
		{
			float yScale = (float) (1 / Math.Tan(fieldOfViewY / 2));
			float q = zfarPlane / (zfarPlane - znearPlane);
			return new Matrix(new N.Matrix4x4(yScale / aspectRatio, 0, 0, 0, 0, yScale, 0, 0,
				0, 0, q, 1, 0, 0, -znearPlane * q, 0));
		}

		public static Matrix Invert(Matrix source)
		{
			N.Matrix4x4 inverse;
			N.Matrix4x4.Invert(source.m, out inverse);
			return new Matrix(inverse);
		}
	}
}
