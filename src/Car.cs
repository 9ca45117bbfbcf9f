/*
 * Simulates one car on a road mesh and supplies the view matrices that follow it. Each frame Racer
 * calls calculateRotation, calculateTerrainIntercept, calculateForwardVector and updateSounds in
 * that order, then getCamera or getBackCamera, then render. The shared state is the position cam,
 * the heading camForward and the ground direction camDown. The terrain step casts a ray along
 * camDown through every road triangle, snapping the car onto the surface and tilting it to the
 * surface normal. The forward step casts a ray along camForward and stops the car on any hit,
 * while steering and throttle come from Racer's static key flags.
 */
using System;
using Microsoft.DirectX;
using Microsoft.DirectX.DirectSound;
using System.Windows.Forms;
using Buffer = Microsoft.DirectX.DirectSound.Buffer;

namespace MatricesTutorial
{
	public class Car
	{
		/// <summary>
		/// Gates updateSounds; it becomes true only after initializeSounds returns in the
		/// constructor.
		/// </summary>
		public bool soundOn = false;
		public Buffer engineBuffer;
		public Device soundDevice;
		/// <summary>
		/// Distance moved along camForward per frame; negative means reversing, and
		/// calculateForwardVector keeps it within plus or minus carMaxSpeed.
		/// </summary>
		public float moveSpeed = 0.0f;
		/// <summary>
		/// Fall speed that grows by gravity on each terrain step and is reset to 0 when the ground
		/// ray hits.
		/// </summary>
		public float downSpeed = 0.0f;
		public float rotateSpeed = 0.0f;
		public float camHeight;
		/// <summary>
		/// Padding for the forward collision ray, which reaches camLength*2 (16) past the frame's
		/// step.
		/// </summary>
		public float camLength;
		public float gravity;
		public float carAcceleration;
		public float carDeceleration;
		public float carMaxSpeed = 30f;
		/// <summary>
		/// With no throttle key held, speeds strictly between -1.5 and 1.5 snap to 0.
		/// </summary>
		public float slowToStopThreshold = 1.5f;
		public float weight;
		/// <summary>
		/// Position of the car itself; both cameras and the car mesh are placed from it.
		/// </summary>
		public Vector3 cam;
		public Vector3 camDown;
		public Vector3 camForward;
		/// <summary>
		/// Chase-camera eye, moved only by getBackCamera; it starts at the origin.
		/// </summary>
		public Vector3 camera;
		public float cameraAcceleration = 1.99f;
		public float cameraSpeed = 0.0f;
		public MyMesh mesh;
		/// <summary>
		/// Set by calculateTerrainIntercept each frame; while true, getBackCamera skips its
		/// smoothing.
		/// </summary>
		public bool inAir = false;

		/// <summary>
		/// Loads the car mesh on Racer.device and starts the car above the start of the road,
		/// heading along it. Sizes suit the track's scale of 20 and the chase camera's 100 back.
		/// </summary>
		public Car(string fileName, Racer form)
		{
			mesh = new MyMesh(fileName, Matrix.Identity, Matrix.Identity, Racer.device, true);
			cam = new Vector3(0, 50, 0);
			camDown = new Vector3(0, -1, 0);
			camForward = new Vector3(0, 0, 1);
			camHeight = 5;
			camLength = 8;
			gravity = 0.5f;
			carAcceleration = 0.2f;
			carDeceleration = 0.1f;
			rotateSpeed = 2;
			initializeSounds(form);
			soundOn = true;
		}

		public void initializeSounds(System.Windows.Forms.Form frm)
		{
			soundDevice = new Device();
			engineBuffer = new Buffer("sounds\\jet2.wav", soundDevice);
			soundDevice.SetCooperativeLevel(frm, CooperativeLevel.Priority);
		}

		/// <summary>
		/// Turns camForward about camDown by rotateSpeed degrees per frame, 2 degrees being about
		/// 0.0349 radians; holding both arrows turns one way and back, leaving the heading almost
		/// unchanged.
		/// </summary>
		public void calculateRotation()
		{
			if (Racer.leftKey)
				camForward = 
					Vector3.TransformCoordinate(camForward,
					Matrix.RotationAxis(camDown, (float) (rotateSpeed * Math.PI / 180)));
			if (Racer.rightKey)
				camForward = 
					Vector3.TransformCoordinate(camForward,
					Matrix.RotationAxis(camDown, (float) (-rotateSpeed * Math.PI / 180)));
		}

		public void updateSounds()
		{
			if (soundOn) 
			{
				// A stopped car is muted with -10000 hundredths of a decibel, DirectSound's
				// minimum; any motion plays at full volume 0.
				if (moveSpeed == 0)
				{
					engineBuffer.Volume = -10000;
				}
				else
				{
					engineBuffer.Volume = 0;
				}
				// Pitch rises with speed: at a 22050 Hz sample rate and moveSpeed 2, frequency is
				// 26050. Negative speed lowers it, so reversing sounds deeper, down to 100 Hz, the
				// lowest frequency DirectSound accepts.
				engineBuffer.Frequency = Math.Max(100, engineBuffer.Format.SamplesPerSecond + (int) (moveSpeed * 2000));
				engineBuffer.Play(0, BufferPlayFlags.Looping);
			}
		}

		public void calculateTerrainIntercept(MyMesh mesh)
		{
			Vector3 axis = new Vector3();
			// Gravity accumulates: at 0.5 per frame the ray reaches camHeight plus 0.5, 1.0, 1.5
			// and so on below the car until a hit resets downSpeed.
			downSpeed = downSpeed + gravity;
			Vector3 testVector = camDown * (camHeight + downSpeed);
			int intersect = 0;
			float dist = 0;
			Vector3 newDownVector = new Vector3();
			Vector3 normal = new Vector3();
			bool collision = false;
			// Every road triangle is tested and a later hit overwrites an earlier one, so the last
			// hit in index order decides position and orientation.
			for(int j=0;j<mesh.indData.Length;j+=3)
			{
				Vector3 tri1 = 
					new Vector3(mesh.meshVertices[mesh.indData[j]].X,
					mesh.meshVertices[mesh.indData[j]].Y,
					mesh.meshVertices[mesh.indData[j]].Z);

				Vector3 tri2 = 
					new Vector3(mesh.meshVertices[mesh.indData[j+1]].X,
					mesh.meshVertices[mesh.indData[j+1]].Y,
					mesh.meshVertices[mesh.indData[j+1]].Z);

				Vector3 tri3 = 
					new Vector3(mesh.meshVertices[mesh.indData[j+2]].X,
					mesh.meshVertices[mesh.indData[j+2]].Y,
					mesh.meshVertices[mesh.indData[j+2]].Z);

				intersect = MyMesh.hasIntersection(cam, cam + testVector, tri1, tri2, tri3, ref dist, ref normal);
				// dist is the hit's fraction of the segment from cam to cam+testVector, so
				// accepted hits lie strictly within reach.
				if(intersect == 1 && dist > 0 && dist < 1)
				{
					// Moves to the hit point, then back camHeight along the old down direction,
					// keeping the car camHeight above the surface.
					cam = cam + testVector * dist - camDown * camHeight;
					collision = true;
					// hasIntersection swaps two corners until (cam minus ray end) dot N is
					// positive, so the normal points toward the car; rotating it a quarter turn
					// about forward cross normal gives a vector perpendicular to the normal in the
					// plane of the old heading and the normal.
					axis = Vector3.Cross(camForward, normal);
					camForward = 
						Vector3.TransformCoordinate(normal,
						Matrix.RotationAxis(axis, (float) (-Math.PI / 2)));
					camForward.Normalize();
					newDownVector = normal;
				}
			}
			if (collision)
			{
				inAir = false;
				downSpeed = 0;
				// Down becomes the reversed surface normal, so the car's ground direction follows
				// the track around the loop.
				newDownVector = new Vector3(-newDownVector.X,-newDownVector.Y,-newDownVector.Z);
				camDown = newDownVector;
				camDown.Normalize();
			}
			else
			{
				cam += camDown * downSpeed;
				// Without ground, each component of camDown steps 0.025 per frame toward (0,-1,0);
				// an X of 0.5 takes about 20 frames, and the vector is not renormalized here.
				if (camDown.Y > -1) camDown.Y -= 0.025f;
				if (camDown.X > 0) camDown.X -= 0.025f;
				if (camDown.X < 0) camDown.X += 0.025f;
				if (camDown.Z > 0) camDown.Z -= 0.025f;
				if (camDown.Z < 0) camDown.Z += 0.025f;
				inAir = true;
			}
		}

		/// <summary>
		/// Throttle adds 0.2 per frame; once released, speed decays by 0.1 per frame until it falls
		/// inside the stop threshold, so from 30 it takes about 286 frames to snap to 0.
		/// </summary>
		public void calculateForwardVector(MyMesh mesh)
		{
			int intersect = 0;
			//calculate speed of forward movement
			if(Racer.forwardKey)
				moveSpeed += carAcceleration;
			else if(Racer.backKey)
				moveSpeed -= carAcceleration;
			else if(moveSpeed < slowToStopThreshold && moveSpeed > -slowToStopThreshold)
				moveSpeed = 0;
			else if(moveSpeed > 0)
				moveSpeed -= carDeceleration;
			else if(moveSpeed < 0)
				moveSpeed += carDeceleration;
			

			//set max speed of car
			if (moveSpeed > carMaxSpeed)
				moveSpeed = carMaxSpeed;
			if (moveSpeed < -carMaxSpeed)
				moveSpeed = -carMaxSpeed;
     
			//apply forward translation of camera
			Vector3 testVector = new Vector3();
			// The probe points in the direction of travel: speed 10 probes 26 units ahead, speed
			// -10 probes 26 units behind.
			if(moveSpeed > 0)
				testVector = camForward * (moveSpeed + camLength * 2);
			if(moveSpeed < 0)
				testVector = camForward * (moveSpeed - camLength * 2);
			if (moveSpeed == 0)
				return;
			int j;
			float dist = 0;
			bool collision = false;
			Vector3 normal = new Vector3();
			for(j=0;j<mesh.indData.Length;j+=3)
			{
				Vector3 tri1 = 
					new Vector3(mesh.meshVertices[mesh.indData[j]].X,
					mesh.meshVertices[mesh.indData[j]].Y,
					mesh.meshVertices[mesh.indData[j]].Z);

				Vector3 tri2 = 
					new Vector3(mesh.meshVertices[mesh.indData[j+1]].X,
					mesh.meshVertices[mesh.indData[j+1]].Y,
					mesh.meshVertices[mesh.indData[j+1]].Z);
					
				Vector3 tri3 = 
					new Vector3(mesh.meshVertices[mesh.indData[j+2]].X,
					mesh.meshVertices[mesh.indData[j+2]].Y,
					mesh.meshVertices[mesh.indData[j+2]].Z);
					
				intersect = MyMesh.hasIntersection(cam, cam + testVector, tri1, tri2, tri3, ref dist, ref normal);
				// Any intersected triangle counts, and the loop keeps scanning after the first.
				if(intersect == 1)
					collision = true;
			}

			// A blocked car neither slides nor moves this frame; it only loses all speed.
			if (collision)
				moveSpeed = 0;
			else
				cam += camForward * moveSpeed;
		}

		/// <summary>
		/// First-person view from the car's position along its heading, with up opposite camDown so
		/// the view rolls with the track.
		/// </summary>
		public Matrix getCamera()
		{
			return Matrix.LookAtLH(cam, cam + camForward, 
				new Vector3(-camDown.X, -camDown.Y, -camDown.Z));
		}

		/// <summary>
		/// Aims at a point 100 units behind the car horizontally and 25 above it, then eases the
		/// eye toward it. For heading (0,0,1) yaw is 0 and the target is cam+(0,25,-100); for
		/// (0,0,-1) yaw becomes pi and the target is cam+(0,25,100).
		/// </summary>
		public Matrix getBackCamera()
		{
			//calculate the x and z components of the camera's distance behind the car
			float flatLength = (float) Math.Sqrt(Math.Pow(camForward.X, 2) + Math.Pow(camForward.Z, 2));
			// Asin only covers -90..90 degrees, so headings with negative Z are mirrored to
			// recover the full yaw. If the heading is vertical, flatLength is 0 and this divides
			// by zero.
			float yaw = (float) Math.Asin(camForward.X / flatLength);
			if (camForward.Z < 0)
				yaw = (float) Math.PI - yaw;
			float behindX = (float) (100 * Math.Sin(yaw));
			float behindZ = (float) (100 * Math.Cos(yaw));
			Vector3 des = new Vector3(cam.X - behindX, cam.Y + 25, cam.Z - behindZ);

			Vector3 nextCam = des - this.camera;
			// Beyond 100 units the camera gains 1.99 per frame with no cap; closer in, it sheds
			// speed while faster than the car, never overshoots the remaining distance, and parks
			// within 10 units of a stopped car.
			if (nextCam.Length() > 100)
				cameraSpeed += cameraAcceleration;
			else
			{
				//slow down if the car stops
				if (cameraSpeed > Math.Abs(moveSpeed))
					cameraSpeed -= cameraAcceleration;
				if (nextCam.Length() < cameraSpeed)
					cameraSpeed = nextCam.Length();
				if (cameraSpeed < 0)
					cameraSpeed = 0;
				if (nextCam.Length() < 10 && moveSpeed == 0)
					cameraSpeed = 0;
			}
			

			nextCam.Normalize();
			this.camera += nextCam * cameraSpeed;			
			if(this.inAir)
				this.camera = des;
			// Up is world Y here, so unlike getCamera this view never rolls.
			return Matrix.LookAtLH(this.camera, cam, new Vector3(0, 1, 0));
		}

		public void render()
		{
			// Inverting the view matrix turns it into the car's world transform: origin at cam, +Z
			// along camForward, up opposite camDown.
			mesh.locationMatrix = Matrix.Invert(Matrix.LookAtLH(cam, cam + camForward, 
				new Vector3(-camDown.X, -camDown.Y, -camDown.Z)));
			// In front mode the eye sits at cam, so the body is not drawn.
			if (Racer.cameraMode != Racer.CAMERA_FRONT)
				this.mesh.render();
		}
	}
}
