// The running game, through Racer's own frame (Render), menus and keyboard.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace MatricesTutorial.Tests
{
	public class PlayTests : GameTest
	{
		readonly Car car;

		/// <summary>
		/// Each test starts from a successful InitializeDirectX, so the road, the car and
		/// Racer.device exist before anything is driven; the car is read by reflection because
		/// Racer keeps it in a non-public field.
		/// </summary>
		public PlayTests()
		{
			Assert.True(racer.InitializeDirectX());
			car = (Car) Field(racer, "car");
		}

		/// <summary>
		/// Runs Racer's own per-frame method, so each call is one full step of driving, collision,
		/// sound and drawing.
		/// </summary>
		void Frames(int count)
		{
			for (int i = 0; i < count; i++)
				Call("Render");
		}

		[Fact]
		public void CarFallsThenRestsCamHeightAboveTheRoad()
		{
			// The car starts above the road, so its first frame is spent falling; 30 frames are
			// enough for it to land at camHeight above the flat road at y 0, with camDown pointing
			// straight down.
			float start = car.cam.Y;
			Frames(1);
			Assert.True(car.inAir && car.cam.Y < start);
			Frames(30);
			Assert.False(car.inAir);
			Assert.Equal(car.camHeight, car.cam.Y, 3);
			Assert.Equal(-1, car.camDown.Y, 5);

			// A track whose faces use vertices past 32767, at y -2.
			string big = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".x");
			// The first 32768 vertices are filler at the origin, so the one quad uses vertices
			// 32768 to 32771, past the range of a signed 16-bit index; the .x reader splits the
			// quad into two triangles, and the road it forms lies at y -2.
			File.WriteAllText(big, "xof 0303txt 0032\nMesh {\n32772;\n" + string.Concat(Enumerable.Repeat("0;0;0;,\n", 32768))
				+ "-9;-2;-9;, -9;-2;9;, 9;-2;9;, 9;-2;-9;;\n1;\n4;32768,32769,32770,32771;;\n}\n");
			MyMesh track = new MyMesh(big, Matrix.Identity, Matrix.Identity, Racer.device, false);
			// Five intercept passes are enough to settle the car onto this track, which puts cam.Y
			// at camHeight - 2.
			for (int i = 0; i < 5; i++)
				car.calculateTerrainIntercept(track);
			Assert.False(car.inAir);
			Assert.Equal(car.camHeight - 2, car.cam.Y, 3);
		}

		[Fact]
		public void UpSpeedsUpToMaxAlongHeadingReleasedSlowsToStopDownReverses()
		{
			Frames(30);
			Racer.forwardKey = true;
			Frames(5);
			// Speed grows by carAcceleration each frame the key is held: five frames give 5 *
			// carAcceleration. The heading starts along +Z, so only Z changes.
			Assert.Equal(5 * car.carAcceleration, car.moveSpeed, 4);
			Assert.True(car.cam.Z > 0 && car.cam.X == 0);
			car.moveSpeed = car.carMaxSpeed;
			Frames(1);
			Assert.Equal(car.carMaxSpeed, car.moveSpeed);

			Racer.forwardKey = false;
			car.moveSpeed = 2;
			Frames(1);
			// Released, speed falls by carDeceleration per frame, and it stops at exactly 0 rather
			// than going negative.
			Assert.Equal(2 - car.carDeceleration, car.moveSpeed, 4);
			Frames(5);
			Assert.Equal(0, car.moveSpeed);

			float z = car.cam.Z;
			Racer.backKey = true;
			Frames(3);
			Assert.True(car.moveSpeed < 0 && car.cam.Z < z);
		}

		[Fact]
		public void LeftAndRightTurnTheHeadingAboutCamDown()
		{
			Frames(30);
			Racer.leftKey = true;
			Frames(1);
			// One frame of left turns the heading by rotateSpeed degrees toward -X; with both keys
			// held the turns cancel, and right alone swings it to +X.
			Assert.Equal(-Math.Sin(car.rotateSpeed * Math.PI / 180), car.camForward.X, 4);
			Vector3 heading = car.camForward;
			Racer.rightKey = true;
			Frames(1);
			Assert.Equal(heading.X, car.camForward.X, 4);
			Racer.leftKey = false;
			Frames(2);
			Assert.True(car.camForward.X > 0);
		}

		[Fact]
		public void WallAheadStopsTheCarAndOffTheRoadItFalls()
		{
			Frames(30);
			// Z 1980 is just short of the road's far end at 2000, where the track rises, so a
			// forward step is refused: speed drops to 0 and Z is kept.
			car.cam.Z = 1980;
			car.moveSpeed = 10;
			Racer.forwardKey = true;
			Frames(1);
			Assert.Equal(0, car.moveSpeed);
			Assert.Equal(1980, car.cam.Z);

			Racer.forwardKey = false;
			// X 150 is outside the road's -100 to 100 width, so the car falls below y 0.
			car.cam.X = 150;
			Frames(5);
			Assert.True(car.inAir && car.cam.Y < 0);
		}

		[Fact]
		public void TrackLoadsScaledCollisionVerticesAndItsTexture()
		{
			MyMesh road = (MyMesh) Field(racer, "road");
			// 12 indices are four triangles; the vertices show the model scaled to x -100..100 and
			// z -100..2000, with the far end at y 40.
			Assert.Equal(12, road.indData.Length);
			Assert.Equal(new Vector3(-100, 0, -100), road.meshVertices[0].GetPosition());
			Assert.Equal(new Vector3(100, 40, 2000), road.meshVertices[6].GetPosition());
			Assert.NotNull(((Array) Field(road, "meshTextures")).GetValue(0));
		}

		[Fact]
		public void EngineIsSilentWhenStoppedAndItsPitchFollowsSpeed()
		{
			Frames(30);
			// -10000 is DirectSound's silence; the rest frequency 22050 is the engine WAV's own
			// sample rate.
			Assert.Equal(-10000, car.engineBuffer.Volume);
			Assert.Equal(22050, car.engineBuffer.Frequency);
			Assert.True(car.engineBuffer.Status.Playing && car.engineBuffer.Status.Looping);

			Racer.forwardKey = true;
			Frames(3);
			Assert.Equal(0, car.engineBuffer.Volume);
			// Moving, the pitch is the rest rate plus 2000 Hz per unit of speed, and reversing
			// lowers it below the rest rate.
			Assert.Equal(22050 + (int) (car.moveSpeed * 2000), car.engineBuffer.Frequency);
			Racer.forwardKey = false;
			Racer.backKey = true;
			Frames(6);
			Assert.True(car.engineBuffer.Frequency < 22050);
			car.moveSpeed = -car.carMaxSpeed;
			Frames(1);
			// At -carMaxSpeed the formula would fall below 100 Hz, the lowest rate a buffer
			// accepts, so the frequency is held at 100.
			Assert.Equal(100, car.engineBuffer.Frequency);
		}

		[Fact]
		public void CameraMenuSwitchesChaseAndDriverViews()
		{
			Frames(1);
			// The chase camera sits 25 up and 100 behind the car, looking at it with +Y up.
			Assert.Equal(car.cam + new Vector3(0, 25, -100), car.camera);
			Assert.Equal(Matrix.LookAtLH(car.camera, car.cam, new Vector3(0, 1, 0)), Racer.device.Transform.View);
			Assert.Null(Racer.device.Textures[0]);

			racer.Menu.MenuItems[0].MenuItems[0].PerformClick();
			Frames(1);
			Assert.Equal(car.getCamera(), Racer.device.Transform.View);
			// The car model, drawn after the textured road, is skipped.
			Assert.NotNull(Racer.device.Textures[0]);

			racer.Menu.MenuItems[0].MenuItems[1].PerformClick();
			Frames(30);
			car.camera = car.cam + new Vector3(0, 25, -400);
			Frames(1);
			// Starting 400 behind, one frame closes the 300 gap to the chase point by
			// cameraAcceleration.
			Assert.Equal(300 - car.cameraAcceleration, (car.cam + new Vector3(0, 25, -100) - car.camera).Length(), 3);
		}

		[Fact]
		public void ViewMenuSetsFillMode()
		{
			racer.Menu.MenuItems[1].MenuItems[1].PerformClick();
			Assert.Equal(FillMode.WireFrame, Racer.device.RenderState.FillMode);
			racer.Menu.MenuItems[1].MenuItems[0].PerformClick();
			Assert.Equal(FillMode.Solid, Racer.device.RenderState.FillMode);
		}

		[Fact]
		public void FrameRateIsFramesCountedOverASecond()
		{
			Frames(1);
			Stopwatch second = Stopwatch.StartNew();
			// Frames are paced by Present, so about 1.1 s of them spans the one-second count that
			// fills frameratemsg.
			while (second.ElapsedMilliseconds < 1100)
				Frames(1);
			string message = (string) Field(racer, "frameratemsg");
			Assert.Matches(@"^FPS: \d+$", message);
			Assert.True(int.Parse(message.Substring(5)) > 1);
		}

		[Fact]
		public void ArrowKeysDriveAndEscapeEndsTheGameLoop()
		{
			MethodInfo keyDown = typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
			// Raising the form's KeyDown lets the keyboard device see the key as held;
			// ReadKeyboard then maps Up to forwardKey and Escape to ending the loop.
			keyDown.Invoke(racer, new object[] { new KeyEventArgs(Keys.Up) });
			Call("ReadKeyboard");
			Assert.True(Racer.forwardKey && (bool) Field(racer, "running"));
			keyDown.Invoke(racer, new object[] { new KeyEventArgs(Keys.Escape) });
			Call("ReadKeyboard");
			Assert.False((bool) Field(racer, "running"));
		}
	}
}
