// The start and the collision test, through the game's own classes.
using System;
using Microsoft.DirectX;
using Xunit;

namespace MatricesTutorial.Tests
{
	public class StartTests : GameTest
	{
		[Fact]
		public void StartLoadsTrackAndCarWithProjectionOfClientArea()
		{
			Assert.True(racer.InitializeDirectX());
			Assert.NotNull(Field(racer, "road"));
			Assert.NotNull(((Car) Field(racer, "car")).mesh);
			// The projection uses a 45° field of view, the client area's aspect ratio and depth
			// from 1 to 100000.
			Assert.Equal(Matrix.PerspectiveFovLH((float) Math.PI / 4, (float) racer.ClientSize.Width / racer.ClientSize.Height,
				1.0f, 100000.0f), Racer.device.Transform.Projection);
		}

		[Fact]
		public void StartWithoutModelsFails()
		{
			Without("models");
			// A missing model makes the start report failure instead of throwing.
			Assert.False(racer.InitializeDirectX());
		}

		[Fact]
		public void StartWithoutTexturesLeavesTrackUntextured()
		{
			Without("textures");
			Assert.True(racer.InitializeDirectX());
			// A missing texture is not fatal: the start succeeds and the texture slot stays null.
			Assert.Null(((Array) Field(Field(racer, "road"), "meshTextures")).GetValue(0));
		}

		[Fact]
		public void SegmentHitsEitherFaceWithFractionAndNormalTowardStart()
		{
			Vector3 a = new Vector3(0, 0, 0), b = new Vector3(0, 0, 10), c = new Vector3(10, 0, 0);
			float t = 0;
			Vector3 normal = new Vector3();
			// The triangle lies in the y = 0 plane. From y 4 to -4 the hit is halfway, t 0.5, and
			// the normal points up toward the start; from y -2 to 6 the hit is at 2/8 = 0.25, with
			// the normal pointing down.
			Assert.Equal(1, MyMesh.hasIntersection(new Vector3(1, 4, 1), new Vector3(1, -4, 1), a, b, c, ref t, ref normal));
			Assert.Equal(0.5f, t, 5);
			Assert.True(normal.Y > 0 && normal.X == 0 && normal.Z == 0);

			Assert.Equal(1, MyMesh.hasIntersection(new Vector3(1, -2, 1), new Vector3(1, 6, 1), a, b, c, ref t, ref normal));
			Assert.Equal(0.25f, t, 5);
			Assert.True(normal.Y < 0);

			// A segment that ends above the plane misses, and so does one through (9, 9), which
			// lies outside the triangle because x + z = 18 > 10.
			Assert.Equal(0, MyMesh.hasIntersection(new Vector3(1, 4, 1), new Vector3(1, 1, 1), a, b, c, ref t, ref normal));
			Assert.Equal(0, MyMesh.hasIntersection(new Vector3(9, 4, 9), new Vector3(9, -4, 9), a, b, c, ref t, ref normal));
		}
	}
}
