using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Color = System.Windows.Media.Color;
using Vector3D = System.Windows.Media.Media3D.Vector3D;

namespace Common.Wpf.Controls
{
	public class MeshViewerViewModel : BindableBase
	{
		// static data
		static readonly Point InvalidPoint                   = new Point(-1, -1);
		/// <summary>
		/// The camera sits at z=30 and looks along -z, so the look direction ends at the origin.
		/// </summary>
		static readonly Point3D InitialCameraPosition        = new Point3D(0, 0, 30);
		static readonly Vector3D InitialCameraLookAt         = new Vector3D(0, 0, -30);
		static readonly Vector3D UpDirection                 = new Vector3D(0, 1, 0);
		/// <summary>
		/// Equals TranslationVelocity × FrameTime: 20 × 1/30 ≈ 0.667 units per frame, about 20
		/// units/s at 30 frames per second.
		/// </summary>
		static readonly double TranslationAmount             = TranslationVelocity * FrameTime;
		const double InitialFieldOfView                      = 60;
		const double InitialNearPlaneDistance                = 0.01;
		const double InitialFarPlaneDistance                 = 100;
		const double TranslationVelocity                     = 20;
		/// <summary>
		/// Both loops aim for about 30 frames per second.
		/// </summary>
		const double FrameTime                               = 0.03333333333333333;
		/// <summary>
		/// Dragging 1080 pixels gives 360 degrees, so 3 pixels give 1 degree.
		/// </summary>
		const double PixelsForFullRotation                   = 1080;

		// input state
		bool hasUserDoneRotation                             = false;
		bool doMouseRotation                                 = false;
		bool translateLeft                                   = false;
		bool translateRight                                  = false;
		bool translateBack                                   = false;
		bool translateForward                                = false;

		// 3D transform state; stateLock guards it and the mouse points, which the UI thread and
		// both loops share
		readonly object stateLock                            = new object();
		Point lastMousePoint                                 = InvalidPoint;
		Point currentMousePoint                              = InvalidPoint;
		Quaternion currentOrientation                        = Quaternion.Identity;
		Vector3D currentPosition                             = new Vector3D();

		// 3D scene objects and transform
		public PerspectiveCamera Camera                      { get; private set; }
		ObservableCollection<GeometryModel3D> objects        = new ObservableCollection<GeometryModel3D>();
		ObservableCollection<Model3D> environmentObjects     = new ObservableCollection<Model3D>();
		Transform3D objectsTransform                         = new MatrixTransform3D();

		// collection of 3D scene objects
		public ObservableCollection<GeometryModel3D> Objects
		{
			get { return objects; }
			// The instance stays the same, so bindings keep working. Assigning the collection to
			// itself leaves it empty, because it is cleared before being read.
			set
			{
				objects.Clear();
				foreach (var geometryModel3D in value)
				{
					objects.Add(geometryModel3D);
				}
				NotifyOfPropertyChange("Objects");
			}
		}

		// collection of 3D scene environment objects
		public ObservableCollection<Model3D> EnvironmentObjects
		{
			get { return environmentObjects; }
			set
			{
				environmentObjects.Clear();
				foreach (var environmentObject in value)
				{
					environmentObjects.Add(environmentObject);
				}
				NotifyOfPropertyChange("EnvironmentObjects");
			}
		}

		// transformation applied to our 3D scene
		public Transform3D ObjectsTransform
		{
			get { return objectsTransform; }
			// Raises the change so the bound ModelVisual3D.Transform picks up the new value.
			set
			{
				objectsTransform = value;
				NotifyOfPropertyChange("ObjectsTransform");
			}
		}

		/// <summary>
		/// The mesh loads synchronously, so loader exceptions reach the caller. Then two background
		/// loops start.
		/// </summary>
		public MeshViewerViewModel(Dispatcher dispatcher, string meshFilePath)
			: base(dispatcher)
		{
			Camera = new PerspectiveCamera(InitialCameraPosition, InitialCameraLookAt, UpDirection, InitialFieldOfView);
			Camera.NearPlaneDistance = InitialNearPlaneDistance;
			Camera.FarPlaneDistance = InitialFarPlaneDistance;

			AddEnvironmentObjects();
			LoadMesh(meshFilePath);

			// start the input gathering thread
			Task.Factory.StartNew(() =>
			{
				// Never exits. Each iteration is one input frame.
				while (true)
				{
					HandleInput();
				}
			});

			// start the thread that handles rotation before the user
			Task.Factory.StartNew(() =>
			{
				// record the current time
				DateTime previousTimeStamp = DateTime.Now;
				// Auto-spin stops for good after the first mouse rotation. Keyboard movement alone
				// does not stop it.
				while (!hasUserDoneRotation)
				{
					// get the time since last frame
					TimeSpan deltaTime = DateTime.Now - previousTimeStamp;
					previousTimeStamp = DateTime.Now;

					// calculate how much to rotate the object this frame
					double rotationYaw = deltaTime.TotalSeconds * 90;
					TransformObject(0, 0, rotationYaw, 0);
					Thread.Sleep(TimeSpan.FromSeconds(FrameTime));
				}
			});
		}

		#region Input Handling
		private void HandleInput()
		{
			// The frame end is fixed before the work, so the sleep below covers only the
			// remainder.
			DateTime endOfFrame = DateTime.Now + TimeSpan.FromSeconds(FrameTime);

			Point translation = new Point();
			Point rotation = new Point();
			bool movedLastFrame = false;

			// user has pressed a translation key
			if (translateForward)
			{
				// Passed as translationZ, so W moves the object along +Z, toward the camera.
				translation.Y = TranslationAmount;
				movedLastFrame = true;
			}

			// user has pressed back key	
			if (translateBack)
			{
				// When both are held, the later check wins: S beats W, and A beats D.
				translation.Y = -TranslationAmount;
				movedLastFrame = true;
			}

			// user has pressed right key
			if (translateRight)
			{
				translation.X = -TranslationAmount;
				movedLastFrame = true;
			}

			// user has pressed left key
			if (translateLeft)
			{
				translation.X = TranslationAmount;
				movedLastFrame = true;
			}

			lock (stateLock)
			{
				// compute our rotation when the mouse has moved
				if (lastMousePoint != InvalidPoint)
				{
					var mouseDelta = currentMousePoint - lastMousePoint;

					// user has moved left/right the mouse
					if (mouseDelta.X != 0)
					{
						// A 54-pixel move right gives 54 × 360 / 1080 = 18 degrees of yaw.
						double rotationYaw = ((360 * mouseDelta.X) / PixelsForFullRotation);
						rotation.X = rotationYaw;
						hasUserDoneRotation = true;
						movedLastFrame = true;
					}

					// user has moved up/down with the mouse
					if (mouseDelta.Y != 0)
					{
						double rotationPitch = ((360 * mouseDelta.Y) / PixelsForFullRotation);
						rotation.Y = rotationPitch;
						hasUserDoneRotation = true;
						movedLastFrame = true;
					}
				}
				// Updated every frame, so each frame uses only the movement since the previous frame.
				lastMousePoint = currentMousePoint;
			}

			// only transform object if it has moved
			if (movedLastFrame)
			{
				// calculate and apply our transformation to the objects
				TransformObject(translation.X, translation.Y, rotation.X, rotation.Y);
			}

			// sleep the remainder of the frame time
			TimeSpan timeUntilEndOfFrame = endOfFrame - DateTime.Now;
			// After an overrun there is no sleep, and the next frame starts at once.
			if (timeUntilEndOfFrame > TimeSpan.Zero)
			{
				Thread.Sleep(timeUntilEndOfFrame);
			}
		}

		/// <summary>
		/// Angles are in degrees. New rotations are pre-multiplied, so they act about the world Y
		/// and X axes, not the model's own axes.
		/// </summary>
		private void TransformObject(double translationX, double translationZ, double rotationYaw, double rotationPitch)
		{
			lock (stateLock)
			{
				// create quaternions representing the orientation change
				Quaternion yaw = new Quaternion(new Vector3D(0, 1, 0), rotationYaw);
				Quaternion pitch = new Quaternion(new Vector3D(1, 0, 0), rotationPitch);

				// apply the orientation change
				currentOrientation = yaw * currentOrientation;
				currentOrientation = pitch * currentOrientation;

				// move the object
				currentPosition.X += translationX;
				currentPosition.Z += translationZ;

				// calculate the new transform matrix
				Matrix3D rotationMatrix = new RotateTransform3D(new QuaternionRotation3D(currentOrientation)).Value;
				Matrix3D translationMatrix = new TranslateTransform3D(currentPosition.X, 0, currentPosition.Z).Value;
				// WPF matrices act on row vectors, so the model rotates about its origin first and is
				// then moved to currentPosition.
				Matrix3D result = rotationMatrix * translationMatrix;

				// dispatch the matrix transform to the UI thread
				Camera.Dispatcher.BeginInvoke(new Action(() =>
				{
					ObjectsTransform = new MatrixTransform3D(result);
				}));
			}
		}

		public void OnKeyDown(Key key)
		{
			switch (key)
			{
				case Key.W:
					translateForward = true;
					break;

				case Key.A:
					translateLeft = true;
					break;

				case Key.S:
					translateBack = true;
					break;

				case Key.D:
					translateRight = true;
					break;
			}
		}
		public void OnKeyUp(Key key)
		{
			switch (key)
			{
				case Key.W:
					translateForward = false;
					break;

				case Key.A:
					translateLeft = false;
					break;

				case Key.S:
					translateBack = false;
					break;

				case Key.D:
					translateRight = false;
					break;
			}
		}

		public void OnMouseMove(Point p)
		{
			if (doMouseRotation)
			{
				// Positions are recorded only while the left button is held.
				currentMousePoint = p;
			}
		}

		public void OnMouseButtonDown()
		{
			doMouseRotation = true;
		}

		public void OnMouseButtonUp()
		{
			doMouseRotation = false;
			// Resetting both points makes the next drag start fresh instead of jumping from the
			// old position.
			lock (stateLock)
			{
				lastMousePoint = InvalidPoint;
				currentMousePoint = InvalidPoint;
			}
		}
		#endregion

		#region Mesh Loading
		private void AddEnvironmentObjects()
		{
			// add a point light above the mesh
			var light = new PointLight(Colors.White, new Point3D(0, 15, 0));
			EnvironmentObjects.Add(light);
		}

		private void LoadMesh(string meshFilePath)
		{
			// load the mesh
			var mesh = MeshLoader.LoadMesh(meshFilePath);

			// populate WPF 3D model data structure with the loaded mesh data
			var positionCollection = new Point3DCollection();
			var normalCollection = new Vector3DCollection();
			var textureCollection = new PointCollection();
			foreach (var vertex in mesh.Vertices)
			{
				positionCollection.Add(vertex.Position);
				normalCollection.Add(vertex.Normal);
				// V is flipped to WPF's top-left texture origin: 0.25 becomes 0.75.
				textureCollection.Add(new Point(vertex.TextureCoordinate.X, 1 - vertex.TextureCoordinate.Y));
			}

			// for each mesh part
			for (int j = 0; j < mesh.IndexBuffers.Count; j++)
			{
				IndexBuffer indexBuffer = mesh.IndexBuffers[j];
				MaterialData materialData = mesh.MaterialData[j];

				// create material for this object
				DiffuseMaterial diffuseMaterial = null;

				// check if we have a valid texture
				if (materialData.DiffuseTextureID != -1)
				{
					TextureID textureId = (TextureID)materialData.DiffuseTextureID;
					// The file is named after the TextureID member. A value with no member gives
					// its number as the name.
					string texturePath = string.Format("Textures\\{0}.png", textureId);
					var imageBrush = new ImageBrush
					{
						ImageSource = new BitmapImage(new Uri(texturePath, UriKind.Relative)),
						ViewportUnits = BrushMappingMode.Absolute
					};
					diffuseMaterial = new DiffuseMaterial(imageBrush);
				}
				else
				{
					// fallback to diffuse color
					Color diffuseColor = Color.FromArgb((byte)(materialData.TransparencyFactor * 255),
														 (byte)(materialData.DiffuseColor.X * 255),
														 (byte)(materialData.DiffuseColor.Y * 255),
														 (byte)(materialData.DiffuseColor.Z * 255));
					diffuseMaterial = new DiffuseMaterial(new SolidColorBrush(diffuseColor));
				}

				MeshGeometry3D threeDModel = new MeshGeometry3D
				{
					Positions = positionCollection,
					Normals = normalCollection,
					TextureCoordinates = textureCollection
				};

				// (triangle indices are in subsets - this is a new subset for every object)
				foreach (var index in indexBuffer.Indices)
				{
					threeDModel.TriangleIndices.Add(index);
				}

				GeometryModel3D geom = new GeometryModel3D(threeDModel, diffuseMaterial);
				// Written to the field directly. This runs in the constructor, before any view has
				// copied the collection.
				objects.Add(geom);
			}
		}
		#endregion
	}
}
