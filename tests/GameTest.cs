// Shared setup of the game's tests: each starts a new Racer in the build folder, which holds
// models/, sounds/ and textures/, with no key held and the chase camera. They need a display
// (xvfb-run).
using System;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MatricesTutorial.Tests
{
	public abstract class GameTest : IDisposable
	{
		protected readonly Racer racer = new Racer();

		protected GameTest()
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

		// Copies the shipped data, less one folder, into an empty folder and works there.
		protected void Without(string folder)
		{
			string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
			foreach (string data in new[] { "models", "sounds", "textures" })
				if (data != folder)
				{
					string copy = Directory.CreateDirectory(Path.Combine(dir, data)).FullName;
					foreach (string file in Directory.GetFiles(data))
						File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
				}
			Environment.CurrentDirectory = dir;
		}
	}
}
