/*
 * Hosts the game window: it creates the Direct3D device, loads the road and the car, and runs a
 * manual loop in Main that renders, pumps window messages and reads the keyboard until Escape or
 * an exception clears running. Setup order matters: InitializeDirectX makes the static device,
 * then initializeDevice sets the projection and render state, acquires the keyboard and builds the
 * road and the car, whose constructor reads Racer.device. Each Render steps the car's physics
 * before choosing a view matrix, so a frame shows that frame's position. The car reads the static
 * key flags and cameraMode directly, and the menus change cameraMode and the fill mode.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using Microsoft.DirectX; 
using Microsoft.DirectX.Direct3D; 

namespace MatricesTutorial
{
	/// <summary>
	/// Static fields are shared with Car, which reads them directly rather than receiving them.
	/// </summary>
	public class Racer : System.Windows.Forms.Form
	{
		public const int CAMERA_FRONT = 0;
		public const int CAMERA_BACK = 1;

		// direct input objects
		private Microsoft.DirectX.DirectInput.Device keyb;
		// direct3d objects
		PresentParameters presentParams = new PresentParameters();
		/// <summary>
		/// Must be assigned before new Car runs, since the car's mesh is built on Racer.device.
		/// </summary>
		public static Device device;
		private Microsoft.DirectX.Direct3D.Font frameRateD3DFont;
		private MyMesh road;
		private Car car;

		/// <summary>
		/// Written by ReadKeyboard after each Render, so the car acts on keys read the frame
		/// before; all start released.
		/// </summary>
		public static bool forwardKey = false;
		public static bool backKey = false;
		public static bool leftKey = false;
		public static bool rightKey = false;

		/// <summary>
		/// Uniform scale of 20, which MyMesh also applies to the collision vertices, so car physics
		/// runs in the scaled space.
		/// </summary>
		Matrix roadMatrix = Matrix.Identity * Matrix.Scaling(20, 20, 20);

		string roadFileName = "models\\trackwloop.x";
		/// <summary>
		/// The road is drawn unlit; MyMesh.render switches lighting for its own draw and restores
		/// it.
		/// </summary>
		bool roadLighting = false;
		string carFileName = "models\\car.x";
		public static int cameraMode = CAMERA_BACK;

		public Racer()
		{
			InitializeComponent();
			this.Text = "Reality Racer 2 (v0.1)";
			// set default style so we do not get dirty
			this.SetStyle(ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint, true);
			this.FormBorderStyle = FormBorderStyle.Fixed3D;
			this.MaximizeBox = false;
		}

		protected override void Dispose( bool disposing )
		{
			Console.WriteLine("disposing");
			if( disposing )
			{
				if( keyb != null ) 
				{
					keyb.Dispose(); 
					Console.WriteLine("keyb disposed");
				}
				// Disposing the device also releases the font, meshes and textures made on it.
				if( device != null )
					device.Dispose();

				Console.WriteLine("end of dispose");	
			}	
			Console.WriteLine("end of dispose2");
            
			base.Dispose( disposing );
		}
		/// <summary>
		/// Returns false only for a DirectXException; any other failure reaches Main. Hardware
		/// vertex processing is tried first, and any exception falls back to software.
		/// </summary>
		public bool InitializeDirectX()
		{
			try
			{
				// fullScreenMode is false as declared, so the windowed branch runs, where the back
				// buffer takes its size from the window.
				if(fullScreenMode)
				{
					presentParams.Windowed = false;
					presentParams.SwapEffect = SwapEffect.Discard; 
					presentParams.BackBufferWidth  = 1024; 
					presentParams.BackBufferHeight = 768; 
					presentParams.AutoDepthStencilFormat = DepthFormat.D24S8; // declare depth/stencil pair as default
					presentParams.EnableAutoDepthStencil = true; 
					presentParams.BackBufferFormat = Format.X8R8G8B8; 
					presentParams.PresentationInterval  = PresentInterval.Default; 
					System.Windows.Forms.Cursor.Hide();
				}
				else
				{
					presentParams.Windowed = true;
					presentParams.SwapEffect = SwapEffect.Discard; 
					presentParams.AutoDepthStencilFormat = DepthFormat.D24S8; // declare depth/stencil pair as default
					presentParams.EnableAutoDepthStencil = true; 
					presentParams.MultiSample       = MultiSampleType.None; 
					presentParams.MultiSampleQuality           = 0; 
					presentParams.PresentationInterval  = PresentInterval.Default; 
				}
				
				try 
				{
					device = new Device(0, DeviceType.Hardware, this, CreateFlags.HardwareVertexProcessing, presentParams);
				} 
				catch (Exception) 
				{
					device = new Device(0, DeviceType.Hardware, this, CreateFlags.SoftwareVertexProcessing, presentParams);
				}

				// Called directly with the device as sender, which the method casts back.
				initializeDevice(device, null);
				return true;
			}
			catch( DirectXException )
			{
				return false;
			}
		}
		public void initializeDevice(Object sender, EventArgs e)
		{
			Device dev = (Device)sender;
			// The aspect is the client area's width over its height, so the image is not
			// stretched. Near 1 and far 100000 span the scaled track while keeping the depth range
			// narrow enough for the 24-bit depth buffer.
			dev.Transform.Projection = Matrix.PerspectiveFovLH((float)Math.PI / 4,
				(float)this.ClientSize.Width / this.ClientSize.Height, 1.0f, 100000.0f);
			// Both faces of every triangle are drawn, so triangle winding in the models does not
			// matter.
			dev.RenderState.CullMode = Cull.None;
			dev.RenderState.ZBufferEnable = true;
			dev.RenderState.Lighting = true;
			device.RenderState.FillMode = FillMode.Solid;
			// Standard alpha blending: the source is weighted by its alpha, the destination by one
			// minus it.
			device.RenderState.SourceBlend = Blend.SourceAlpha;
			device.RenderState.DestinationBlend = Blend.InvSourceAlpha;
			device.RenderState.AlphaBlendEnable = true;
			frameRateD3DFont = new Microsoft.DirectX.Direct3D.Font(dev, new System.Drawing.Font("normal", 24f));
			
			// initialize the keyboard as well
			InitializeKeyboard();

			road = new MyMesh(roadFileName, roadMatrix, Matrix.Identity, dev, roadLighting);
			// The car ties its sound device to this form, so the form must already exist.
			car = new Car(carFileName, this);
		}
		public void InitializeKeyboard()
		{
			keyb = new Microsoft.DirectX.DirectInput.Device(Microsoft.DirectX.DirectInput.SystemGuid.Keyboard);
			// Background with NonExclusive lets keys be read while the window lacks focus without
			// taking the keyboard from other programs; Acquire must come before
			// GetCurrentKeyboardState.
			keyb.SetCooperativeLevel(this, Microsoft.DirectX.DirectInput.CooperativeLevelFlags.Background | Microsoft.DirectX.DirectInput.CooperativeLevelFlags.NonExclusive);
			keyb.Acquire();
		}
		/// <summary>
		/// Physics runs rotation, ground contact, then forward motion, so the forward probe uses
		/// the heading the ground step may have just realigned.
		/// </summary>
		void Render()
		{
			if( device == null )
				return;		
			// display the frame rate
			CalculateFrameRate();

			//matrix operations go here 
			car.calculateRotation();
			car.calculateTerrainIntercept(road);
			car.calculateForwardVector(road);
			car.updateSounds();

			// getBackCamera moves the chase eye only when called, so in front mode it stays put
			// and resumes easing from its old spot after switching back.
			if(cameraMode == CAMERA_FRONT)
				device.Transform.View = car.getCamera();
			if(cameraMode == CAMERA_BACK)
				device.Transform.View = car.getBackCamera();

			device.Transform.World = Matrix.Identity;

			// Begin the scene
			device.Clear( ClearFlags.Target | ClearFlags.ZBuffer, 
				System.Drawing.Color.LightBlue, 1.0f, 0 );

			device.BeginScene();

			// The light is rebuilt every frame with the same values.
			createLights();

			road.render();
			car.render();

			// A 1x1 rectangle with NoClip only anchors the text at (20,20).
			frameRateD3DFont.DrawText(frameratemsg, new System.Drawing.Rectangle(20, 20, 1, 1), DrawTextFormat.NoClip, System.Drawing.Color.Black);

			// End the scene
			device.EndScene();
			device.Present();
		}
		public void createLights()
		{
			device.Lights[0].Diffuse = System.Drawing.Color.White;
			device.Lights[0].Type = LightType.Directional;
			device.Lights[0].Direction = new Vector3(-3, -1, 3);
			device.Lights[0].Commit();
			device.Lights[0].Enabled = true;

			device.RenderState.Ambient = System.Drawing.Color.FromArgb(64, 64, 64);
		}
		/// <summary>
		/// Escape ends the loop and leaves the key flags as they were.
		/// </summary>
		private void ReadKeyboard() 
		{
			Microsoft.DirectX.DirectInput.KeyboardState state = keyb.GetCurrentKeyboardState();
			if(state[Microsoft.DirectX.DirectInput.Key.Escape])
				running = false;
			else 
			{
				leftKey = state[Microsoft.DirectX.DirectInput.Key.LeftArrow];
				rightKey = state[Microsoft.DirectX.DirectInput.Key.RightArrow];
				forwardKey = state[Microsoft.DirectX.DirectInput.Key.UpArrow];
				backKey = state[Microsoft.DirectX.DirectInput.Key.DownArrow];
			}
		}

		private int frames;
		private int lastTickCount;
		private string frameratemsg = ""; 
		/// <summary>
		/// Counts frames and publishes the count once more than 1000 ms have passed. lastTickCount
		/// starts at 0, so the first call normally sees the whole uptime and reports FPS: 1; later
		/// reports each cover a little over a second.
		/// </summary>
		protected void CalculateFrameRate() 
		{
			frames++;
			int tickCount = System.Environment.TickCount;
			int elapsedTickCount = tickCount - lastTickCount;

			if(elapsedTickCount > 1000) 
			{
				int latestFrameRate = frames;
				frames = 0;
				this.frameratemsg = "FPS: " + latestFrameRate;
				this.lastTickCount = tickCount;
			}
		}
		// controllable state
		private bool running = true;

		/// <summary>
		/// The loading form shows only in windowed mode and closes once the device is ready; errors
		/// closing it are ignored.
		/// </summary>
		[STAThread]
		static void Main() 
		{
			LoadingForm lform = new LoadingForm();
			if(!fullScreenMode)
				lform.Show();
			using(Racer f = new Racer()) 
			{
				if(!f.InitializeDirectX())
				{
					// cannot run without DirectX
					try
					{
						lform.Close();
					}
					catch (Exception)
					{
						
					}
					MessageBox.Show("Could not initialize Direct3D");
					return;
				}
				f.Show();
				try
				{
					lform.Close();
				}
				catch (Exception)
				{
						
				}
	
				// An exception in any frame prints its stack and ends the loop; the using block
				// then disposes the form, which disposes the keyboard and device.
				while(f.running) 
				{
					try 
					{
						f.Render();
						// DoEvents pumps window messages so the menus respond between frames.
						Application.DoEvents();
						f.ReadKeyboard();
					} 
					catch (Exception e)
					{
						Console.WriteLine(e.StackTrace);
						f.running = false;
					}
				}
			}
		}
		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.mainMenu1 = new System.Windows.Forms.MainMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			this.menuItem3 = new System.Windows.Forms.MenuItem();
			this.menuItem4 = new System.Windows.Forms.MenuItem();
			this.menuItem5 = new System.Windows.Forms.MenuItem();
			this.menuItem6 = new System.Windows.Forms.MenuItem();
			// 
			// mainMenu1
			// 
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuItem1,
				this.menuItem4});
			// 
			// menuItem1
			// 
			this.menuItem1.Index = 0;
			this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuItem2,
				this.menuItem3});
			this.menuItem1.Text = "Camera";
			// 
			// menuItem2
			// 
			this.menuItem2.Index = 0;
			this.menuItem2.Text = "Front";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click);
			// 
			// menuItem3
			// 
			this.menuItem3.Index = 1;
			this.menuItem3.Text = "Back";
			this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
			// 
			// menuItem4
			// 
			this.menuItem4.Index = 1;
			this.menuItem4.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.menuItem5,
				this.menuItem6});
			this.menuItem4.Text = "View";
			// 
			// menuItem5
			// 
			this.menuItem5.Index = 0;
			this.menuItem5.Text = "Solid";
			this.menuItem5.Click += new System.EventHandler(this.menuItem5_Click);
			// 
			// menuItem6
			// 
			this.menuItem6.Index = 1;
			this.menuItem6.Text = "Wire";
			this.menuItem6.Click += new System.EventHandler(this.menuItem6_Click);
			// 
			// Racer
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(630, 423);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
			this.Menu = mainMenu1;
			this.Name = "Racer";

		}
		#endregion

		/// <summary>
		/// Checked by Main and InitializeDirectX; true would select a 1024x768 full-screen mode
		/// with the cursor hidden.
		/// </summary>
		static bool fullScreenMode = false;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.MenuItem menuItem4;
		private System.Windows.Forms.MenuItem menuItem5;
		private System.Windows.Forms.MenuItem menuItem6;
		private System.Windows.Forms.MenuItem menuItem3;

		/// <summary>
		/// The menu handlers only set state; the camera choice takes effect on the next Render.
		/// </summary>
		private void menuItem2_Click(object sender, System.EventArgs e)
		{
			cameraMode = CAMERA_FRONT;
		}

		private void menuItem3_Click(object sender, System.EventArgs e)
		{
			cameraMode = CAMERA_BACK;
		}

		/// <summary>
		/// Fill mode is device state and holds for all later draws until changed again.
		/// </summary>
		private void menuItem5_Click(object sender, System.EventArgs e)
		{
			device.RenderState.FillMode = FillMode.Solid;
		}

		private void menuItem6_Click(object sender, System.EventArgs e)
		{
			device.RenderState.FillMode = FillMode.WireFrame;
		}
	}
}
