// The start and the collision test, through the game's own classes. They need a display
// (xvfb-run) and run in the build folder, which holds models/, sounds/ and textures/.
using System;
using System.IO;
using System.Reflection;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MatricesTutorial.Tests
{
	public class StartTests : IDisposable
	{
		protected readonly Racer racer = new Racer();

		public StartTests()
		{
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			Racer.forwardKey = Racer.backKey = Racer.leftKey = Racer.rightKey = false;
			Racer.cameraMode = Racer.CAMERA_BACK;
		}

		public void Dispose()
		{
			racer.Dispose();
		}

		protected static object Field(object owner, string name)
		{
			return owner.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
		}

		protected void Call(string method)
		{
			typeof(Racer).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(racer, null);
		}

		// Copies the shipped data into an empty folder, less what is left out, and starts there.
		protected string Without(string folder)
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			foreach (string data in new[] { "models", "sounds", "textures" })
				if (data != folder)
					foreach (string file in Directory.GetFiles(data))
						File.Copy(file, Path.Combine(Directory.CreateDirectory(Path.Combine(dir, data)).FullName, Path.GetFileName(file)));
			Directory.CreateDirectory(dir);
			Environment.CurrentDirectory = dir;
			return dir;
		}

		[Fact]
		public void StartLoadsTrackAndCar()
		{
			Assert.True(racer.InitializeDirectX());
			Assert.NotNull(Field(racer, "road"));
			Assert.NotNull(((Car) Field(racer, "car")).mesh);
		}

		[Fact]
		public void StartWithoutModelsFails()
		{
			Without("models");
			Assert.False(racer.InitializeDirectX());
		}

		[Fact]
		public void SegmentHitsEitherFaceWithFractionAndNormalTowardStart()
		{
			Vector3 a = new Vector3(0, 0, 0), b = new Vector3(0, 0, 10), c = new Vector3(10, 0, 0);
			float t = 0;
			Vector3 normal = new Vector3();
			Assert.Equal(1, MyMesh.hasIntersection(new Vector3(1, 4, 1), new Vector3(1, -4, 1), a, b, c, ref t, ref normal));
			Assert.Equal(0.5f, t, 5);
			Assert.True(normal.Y > 0 && normal.X == 0 && normal.Z == 0);

			Assert.Equal(1, MyMesh.hasIntersection(new Vector3(1, -2, 1), new Vector3(1, 6, 1), a, b, c, ref t, ref normal));
			Assert.Equal(0.25f, t, 5);
			Assert.True(normal.Y < 0);

			Assert.Equal(0, MyMesh.hasIntersection(new Vector3(1, 4, 1), new Vector3(1, 1, 1), a, b, c, ref t, ref normal));
			Assert.Equal(0, MyMesh.hasIntersection(new Vector3(9, 4, 9), new Vector3(9, -4, 9), a, b, c, ref t, ref normal));
		}
	}
}
