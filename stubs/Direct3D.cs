// Stand-in for Managed DirectX 9's Direct3D and D3DX (Microsoft.DirectX.Direct3D). Direct3D is a
// renderer and is not rebuilt: the Device keeps the state it is given, Clear fills the window
// with its colour and Font.DrawText writes its text, but no 3D is drawn. Mesh.FromFile is a real
// reader of text .x files, and TextureLoader.FromFile reads the image.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Microsoft.DirectX.Direct3D
{
	public enum SwapEffect { Discard }
	public enum DepthFormat { D24S8 }
	public enum Format { X8R8G8B8 }
	public enum PresentInterval { Default }
	public enum MultiSampleType { None }
	public enum DeviceType { Hardware }
	[Flags] public enum CreateFlags { SoftwareVertexProcessing = 0x20, HardwareVertexProcessing = 0x40 }
	public enum Cull { None }
	public enum FillMode { WireFrame = 2, Solid = 3 }
	public enum Blend { SourceAlpha = 5, InvSourceAlpha = 6 }
	[Flags] public enum ClearFlags { Target = 1, ZBuffer = 2 }
	public enum LightType { Directional = 3 }
	public enum DrawTextFormat { NoClip = 0x100 }
	[Flags] public enum MeshFlags { Use32Bit = 1 }
	[Flags] public enum VertexFormats { Position = 2 }
	[Flags] public enum LockFlags { None = 0 }

	public class PresentParameters
	{
		public bool Windowed, EnableAutoDepthStencil;
		public SwapEffect SwapEffect;
		public int BackBufferWidth, BackBufferHeight, MultiSampleQuality;
		public DepthFormat AutoDepthStencilFormat;
		public Format BackBufferFormat;
		public PresentInterval PresentationInterval;
		public MultiSampleType MultiSample;
	}

	public class Transforms
	{
		public Matrix Projection, View, World;
	}

	public class RenderStates
	{
		public Cull CullMode;
		public bool ZBufferEnable, Lighting, AlphaBlendEnable;
		public FillMode FillMode;
		public Blend SourceBlend, DestinationBlend;
		public Color Ambient;
	}

	public class Light
	{
		public Color Diffuse;
		public LightType Type;
		public Vector3 Direction;
		public bool Enabled;

		public void Commit()
		{
		}
	}

	public struct Material
	{
	}

	public class Texture
	{
		public readonly Bitmap Image;

		internal Texture(Bitmap image)
		{
			Image = image;
		}
	}

	public class TextureLoader
	{
		public static Texture FromFile(Device device, string srcFile)
		{
			return DirectXException.Load(srcFile, path => new Texture(new Bitmap(path)));
		}
	}

	public class Device
	{
		public readonly Transforms Transform = new Transforms();
		public readonly RenderStates RenderState = new RenderStates();
		public readonly Light[] Lights = Enumerable.Range(0, 8).Select(i => new Light()).ToArray();
		public readonly Texture[] Textures = new Texture[8];
		public Material Material;
		readonly Control window;
		// The frame that Clear and Font.DrawText draw on, and Present shows in the window.
		internal readonly Bitmap frame;
		readonly Stopwatch refresh = Stopwatch.StartNew();

		public Device(int adapter, DeviceType deviceType, Control renderWindow, CreateFlags behaviorFlags, PresentParameters presentationParameters)
		{
			window = renderWindow;
			frame = new Bitmap(renderWindow.ClientSize.Width, renderWindow.ClientSize.Height);
		}

		public void SetTexture(int stage, Texture texture)
		{
			Textures[stage] = texture;
		}

		public void Clear(ClearFlags flags, Color color, float zdepth, int stencil)
		{
			if ((flags & ClearFlags.Target) != 0)
				using (Graphics g = Graphics.FromImage(frame))
					g.Clear(color);
		}

		public void BeginScene()
		{
		}

		public void EndScene()
		{
		}

		// PresentInterval.Default waits for the display's refresh, taken here as 60 Hz, which paces
		// the game loop as on Windows. The frame is stretched to the window's client area.
		public void Present()
		{
			while (refresh.ElapsedMilliseconds < 1000 / 60)
				Thread.Sleep(1);
			refresh.Restart();
			using (Graphics g = window.CreateGraphics())
				g.DrawImage(frame, window.ClientRectangle);
		}

		public void Dispose()
		{
			frame.Dispose();
		}
	}

	public class Font
	{
		readonly Device device;
		readonly System.Drawing.Font font;

		public Font(Device device, System.Drawing.Font font)
		{
			this.device = device;
			this.font = font;
		}

		public void DrawText(string text, Rectangle rect, DrawTextFormat format, Color color)
		{
			using (Graphics g = Graphics.FromImage(device.frame))
			using (Brush brush = new SolidBrush(color))
				g.DrawString(text, font, brush, rect.X, rect.Y);
		}
	}

	public class CustomVertex
	{
		public struct PositionOnly
		{
			public float X, Y, Z;

			public Vector3 GetPosition()
			{
				return new Vector3(X, Y, Z);
			}

			public void SetPosition(Vector3 position)
			{
				X = position.X;
				Y = position.Y;
				Z = position.Z;
			}
		}
	}

	public struct ExtendedMaterial
	{
		public Material Material3D;
		public string TextureFilename;
	}

	public class MeshOptions
	{
		public MeshFlags Value;
	}

	// A vertex or index buffer; Lock hands out a copy of its elements as the asked type.
	public class GraphicsBuffer
	{
		readonly Array data;

		internal GraphicsBuffer(Array data)
		{
			this.data = data;
		}

		public Array Lock(int offsetToLock, Type typeLock, LockFlags flags, params int[] ranks)
		{
			int first = offsetToLock / Marshal.SizeOf(typeLock);
			Array locked = Array.CreateInstance(typeLock, ranks[0]);
			for (int i = 0; i < ranks[0]; i++)
			{
				object element = data.GetValue(first + i);
				locked.SetValue(element.GetType() == typeLock ? element : Convert.ChangeType(element, typeLock), i);
			}
			return locked;
		}
	}

	public class Mesh : IDisposable
	{
		public readonly MeshOptions Options = new MeshOptions();
		public readonly int NumberVertices, NumberFaces;
		public readonly GraphicsBuffer VertexBuffer, IndexBuffer;
		readonly CustomVertex.PositionOnly[] vertices;
		readonly int[] indices;
		ExtendedMaterial[] materials;

		Mesh(CustomVertex.PositionOnly[] vertices, int[] indices, MeshFlags options)
		{
			Options.Value = options;
			this.vertices = vertices;
			this.indices = indices;
			NumberVertices = vertices.Length;
			NumberFaces = indices.Length / 3;
			VertexBuffer = new GraphicsBuffer(vertices);
			// Without Use32Bit the indices are unsigned 16-bit, as D3DX keeps them.
			IndexBuffer = new GraphicsBuffer((options & MeshFlags.Use32Bit) != 0 ? (Array) indices : indices.Select(i => (ushort) i).ToArray());
		}

		public static Mesh FromFile(string filename, MeshFlags options, Device device, out ExtendedMaterial[] materials)
		{
			Mesh mesh = DirectXException.Load(filename, path => Read(File.ReadAllText(path), options));
			materials = mesh.materials;
			return mesh;
		}

		// Reads a text .x file: the vertices and faces of each Mesh (polygons split into fans) and
		// the Material objects of its MeshMaterialList, with their TextureFilename.
		static Mesh Read(string text, MeshFlags options)
		{
			if (!text.StartsWith("xof ") || text.Substring(8, 3) != "txt")
				throw new InvalidDataException("not a text .x file");
			string[] t = Regex.Matches(Regex.Replace(text.Substring(16), "(//|#).*", ""), "\"[^\"]*\"|[{}]|[^\\s,;{}\"]+")
				.Cast<Match>().Select(m => m.Value).ToArray();
			var vertices = new List<CustomVertex.PositionOnly>();
			var indices = new List<int>();
			var materials = new List<ExtendedMaterial>();
			Func<int, float> number = at => float.Parse(t[at], CultureInfo.InvariantCulture);
			for (int i = 0; i < t.Length; i++)
			{
				if (t[i] == "template")
					i = Array.IndexOf(t, "}", i);
				else if (t[i] == "Mesh")
				{
					int at = Array.IndexOf(t, "{", i) + 1, first = vertices.Count;
					for (int n = (int) number(at++); n > 0; n--, at += 3)
						vertices.Add(new CustomVertex.PositionOnly { X = number(at), Y = number(at + 1), Z = number(at + 2) });
					for (int faces = (int) number(at++); faces > 0; faces--)
					{
						int corners = (int) number(at);
						for (int k = 2; k < corners; k++)
							indices.AddRange(new[] { at + 1, at + k, at + k + 1 }.Select(c => first + (int) number(c)));
						at += corners + 1;
					}
					i = at - 1;
				}
				else if (t[i] == "Material")
				{
					// Diffuse RGBA, power, specular RGB and emissive RGB come before the texture.
					int at = Array.IndexOf(t, "{", i) + 12;
					string texture = t[at] == "TextureFilename" ? t[Array.IndexOf(t, "{", at) + 1].Trim('"') : null;
					materials.Add(new ExtendedMaterial { TextureFilename = texture });
				}
			}
			return new Mesh(vertices.ToArray(), indices.ToArray(), options) { materials = materials.ToArray() };
		}

		public Mesh Clone(MeshFlags options, VertexFormats vertexFormat, Device device)
		{
			return new Mesh(vertices, indices, options) { materials = materials };
		}

		public void DrawSubset(int attributeID)
		{
		}

		public void Dispose()
		{
		}
	}
}
