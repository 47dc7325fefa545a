/*
 * Code-behind for a 3D mesh viewer that forwards keyboard and left-button mouse input to its view
 * model. When the data context is set, it copies the view model's lights and mesh models into the
 * Environment and Objects containers declared in the markup. All handlers reach the view model
 * through the DataContext cast, so one must be assigned before input arrives.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;

namespace Common.Wpf.Controls
{
	/// <summary>
	/// Interaction logic for MeshViewer.xaml
	/// </summary>
	public partial class MeshViewer
	{
		/// <summary>
		/// Null when DataContext is not a MeshViewerViewModel, and every handler below dereferences
		/// it without a check.
		/// </summary>
		private MeshViewerViewModel ViewModel { get { return DataContext as MeshViewerViewModel; } }

		public MeshViewer()
		{
			InitializeComponent();
			DataContextChanged += MeshViewer_DataContextChanged;
			// Focus, given once the control is in a visual tree, lets the Grid receive the WASD key
			// events.
			Loaded += (sender, e) => Viewport.Focus();
		}

		/// <summary>
		/// Copies only the models present at this moment and does not subscribe to later changes in
		/// either collection.
		/// </summary>
		private void MeshViewer_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			foreach (var environmentObject in ViewModel.EnvironmentObjects)
			{
				Environment.Children.Add(environmentObject);
			}

			foreach (var geometryModel3D in ViewModel.Objects)
			{
				Objects.Children.Add(geometryModel3D);
			}
		}

		private void Viewport_KeyDown(object sender, KeyEventArgs e)
		{
			ViewModel.OnKeyDown(e.Key);
		}

		private void Viewport_KeyUp(object sender, KeyEventArgs e)
		{
			ViewModel.OnKeyUp(e.Key);
		}

		private void Viewport_MouseMove(object sender, MouseEventArgs e)
		{
			// The position is taken relative to the viewport, so rotation deltas are measured in
			// its pixels.
			ViewModel.OnMouseMove(e.GetPosition(sender as IInputElement));
		}

		private void Viewport_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Only the left button starts and stops drag rotation; other buttons are ignored.
			if (e.ChangedButton == MouseButton.Left)
			{
				ViewModel.OnMouseButtonDown();
			}
		}

		private void Viewport_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
			{
				ViewModel.OnMouseButtonUp();
			}
		}
	}
}
