using System;
using System.Windows.Forms;

using Microsoft.DirectX; 
using Microsoft.DirectX.Direct3D; 

namespace MatricesTutorial
{
	/// <summary>
	/// Loads an .x mesh for drawing and keeps a world-space position copy with 16-bit indices for
	/// Car's ray tests.
	/// </summary>
	public class MyMesh
	{
		private Mesh mesh;
		private ExtendedMaterial[] meshMaterials; 
		private Microsoft.DirectX.Direct3D.Texture[] meshTextures; 
		public CustomVertex.PositionOnly[] meshVertices;
		public ushort[] indData;

		public Matrix adjustMatrix;
		public Matrix locationMatrix;
		private Device device;
		public bool lighting;

		public MyMesh(string file, Matrix worldMatrix, Matrix locationMatrix, Device dev, bool lighting)
		{
			this.lighting = lighting;
			this.adjustMatrix = worldMatrix;
			this.locationMatrix = locationMatrix;
			this.device = dev;
			this.mesh = Microsoft.DirectX.Direct3D.Mesh.FromFile(file, default(MeshFlags), dev, out meshMaterials); 
			
			Mesh workMesh; 
			try
			{
				workMesh = this.mesh.Clone(this.mesh.Options.Value, VertexFormats.Position, device);
				// Vertices are baked with worldMatrix once, so collision works in world space and
				// needs no per-test transform.
				meshVertices = (CustomVertex.PositionOnly[]) workMesh.VertexBuffer.Lock(0, typeof(CustomVertex.PositionOnly), LockFlags.None, workMesh.NumberVertices);
				for(int i = 0; i < meshVertices.Length; i++)
					meshVertices[i].SetPosition(Vector3.TransformCoordinate(meshVertices[i].GetPosition(), worldMatrix));
				// Indices come from the mesh loaded without Use32Bit, so they fit ushort; the mesh
				// is reloaded with 32-bit indices afterwards only for drawing.
				indData = (ushort[]) this.mesh.IndexBuffer.Lock(0, typeof(ushort), LockFlags.None, workMesh.NumberFaces * 3);
				workMesh.Dispose();
			} 
			catch (Exception e) 
			{
				Console.WriteLine("vertex buffer error");
				Console.WriteLine(e.StackTrace);
				throw;
			}
			
			//load the mesh again with 32-bit indices for drawing
			this.mesh.Dispose();
			this.mesh = Microsoft.DirectX.Direct3D.Mesh.FromFile(file, MeshFlags.Use32Bit, dev, out meshMaterials); 

			//load the textures of the mesh
			meshTextures = new Microsoft.DirectX.Direct3D.Texture[meshMaterials.Length];
			for( int i=0; i<meshMaterials.Length; i++ )
			{
				// Create the texture if it exists
				if( meshMaterials[i].TextureFilename != null )
				{
					try
					{
						// A texture that fails to load leaves null, and render then draws that
						// subset untextured.
						meshTextures[i] = TextureLoader.FromFile(dev, "textures\\"+meshMaterials[i].TextureFilename); 
					}
					catch (Exception)
					{
						
					}
				}
			}		
		}

		public void render()
		{
			// Lighting state is saved and restored so each mesh can set its own without affecting
			// the next draw.
			bool tmpLighting = device.RenderState.Lighting;
			device.RenderState.Lighting = lighting;
			device.Transform.World = this.adjustMatrix * this.locationMatrix;
			//iterate thru all meshes 
			for( int i=0; i<meshMaterials.Length; i++ )
			{
				//set texture to be mapped to mesh
				if( meshTextures[i] != null )
					device.SetTexture(0, meshTextures[i]);
				else
					device.SetTexture(0, null);

				//map this meshes material to its own material
				device.Material = meshMaterials[i].Material3D; 

				//draw the mesh
				mesh.DrawSubset(i); 
			}	 
			device.Transform.World = Matrix.Identity;	
			device.RenderState.Lighting = tmpLighting;
		}

		/// <summary>
		/// Segment P to Q against triangle ABC. Returns 1 with t in 0..1 along P to Q and N the
		/// unnormalized face normal facing P.
		/// </summary>
		public static int hasIntersection(Vector3 P, Vector3 Q, Vector3 A, Vector3 B, Vector3 C, ref float t, ref Vector3 N)
		{
			try
			{
				// Test intersection of line QP with plane A, B, C where N is its normal
				// (Correct if N not normalized). Result returned in t as parameter value
				// for point of intersection R on QP: R = P + t(Q - P) 
				// returns 0 for no intersection, 1 for intersection
			
				float u, v;
				Vector3 AB = B - A;
				Vector3 AC = C - A;
				Vector3 QP = P - Q;
				N = Vector3.Cross(AB, AC);
				float d = Vector3.Dot(QP, N);
				// If the segment hits the back face, swapping A and B flips the winding, so both
				// faces count as hits.
				if (d <= 0.0f)
				{
					Vector3 holder = A;
					A = B;
					B = holder;
					AB = B - A;
					AC = C - A;
					QP = P - Q;
					N = Vector3.Cross(AB, AC);
					d = Vector3.Dot(QP, N);
					if (d <= 0.0f) 
						return 0;
				}

				Vector3 AP = P - A;
				t = Vector3.Dot(AP, N);
				// t, u and v are kept unscaled by d until they pass the bounds, so only one
				// division is done for a hit.
				if (t < 0.0f || t > d) 
					return 0;
				
				Vector3 e = Vector3.Cross(QP, AP);
				u = Vector3.Dot(AC, e);
				if (u < 0.0f || u > d) 
					return 0;

				v = -Vector3.Dot(AB, e);
				if (v < 0.0f || u + v > d) 
					return 0;
			
				float ood = 1.0f / d;
				t *= ood;
			
				return 1;
			}
			catch (Exception)
			{
				t = 0;
				return 0;
			}
		}
	}
}
