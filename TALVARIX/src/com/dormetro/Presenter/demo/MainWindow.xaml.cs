/*
 * WPF window that lists attached document cameras, shows the selected camera's live video, and
 * lets the user tune its image settings, focus, exposure and resolution. Device and camera-button
 * events arrive through NotificationCenter observers. These are registered in the constructor and
 * removed when the window closes. Frames arrive through one StreamProxy observer, which is moved
 * from camera to camera as the combo box selection changes, and are copied into a single
 * WriteableBitmap shown by cameraImage. Snapshots read back from that same bitmap. Callbacks that
 * can arrive on other threads re-dispatch to the UI thread before they touch controls or the
 * bitmap.
 */
using com.dormetro.Presenter.CameraKit;
using com.dormetro.Presenter.ToolKit;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace com.dormetro.Presenter.demo {
	public partial class MainWindow : Window {
		/// <summary>
		/// Shared manager instance whose camera collection backs the camera combo box.
		/// </summary>
		CameraManager cameraManager;
		/// <summary>
		/// Camera whose stream currently feeds the bitmap, kept so its observer can be removed when
		/// the selection moves on. It is only updated when a non-null camera is selected.
		/// </summary>
		Camera previousSelectedCamera;

		/// <summary>
		/// One delegate instance is used for both add and remove, so the proxy is given the same
		/// observer object each time.
		/// </summary>
		CameraKit.StreamProxy.StreamObserverEX cb_streamObserverEX;
		/// <summary>
		/// Frame target and snapshot source. It is replaced on each resolution change, so its size
		/// follows the last chosen format.
		/// </summary>
		WriteableBitmap writeableBitmap;
		/// <summary>
		/// Formats of the selected camera. This list is also resolutionList's ItemsSource, so
		/// resolutionList.SelectedIndex indexes it directly.
		/// </summary>
		List<VideoResolutionFormat> cameraSupportVideoFormat;

		/// <summary>
		/// RtlMoveMemory copies Length bytes from Source to Destination; here it moves raw frame
		/// bytes into the bitmap's back buffer.
		/// </summary>
		[DllImport("Kernel32.dll", EntryPoint = "RtlMoveMemory")]
		private static extern void CopyMemory(System.IntPtr Destination, System.IntPtr Source, Int32 Length);
		/// <summary>
		/// Size of the first bitmap, used before any format is chosen; setCameraResolution
		/// overwrites both values.
		/// </summary>
		private int source_width = 800;
		private int source_height = 600;

		public MainWindow() {
			this.InitializeComponent();
			// Attach and detach share one handler, because both just rebind the camera list.
			NotificationCenter.defaultCenter.addNotificationObserver("DeviceDetached", update_CameraList);
			NotificationCenter.defaultCenter.addNotificationObserver("DeviceAttached", update_CameraList);
			NotificationCenter.defaultCenter.addNotificationObserver("HID_SNAP_SHOT_BTN", camera_snap_shot_click);
			NotificationCenter.defaultCenter.addNotificationObserver("HID_FOCUS_BEGIN",camera_focus_status);
			NotificationCenter.defaultCenter.addNotificationObserver("HID_FOCUS_FINISH",camera_focus_status);
			NotificationCenter.defaultCenter.addNotificationObserver("HID_S_AF",camera_focus_mode);
			NotificationCenter.defaultCenter.addNotificationObserver("HID_C_AF",camera_focus_mode);
			NotificationCenter.defaultCenter.addNotificationObserver("CAMERA_EXPOSURE_CHANGE",camera_exposure_value);
			this.cameraManager = CameraManager.sharedManager;
			// Monitoring is started here and stopped in MainWindow_Closed.
			this.cameraManager.startMonitor(false);
			// Binding the manager's own collection keeps the combo box's SelectedIndex aligned
			// with CameraManager.sharedManager.cameras, which AdjustCamera and
			// AdjustCamera_GetCurrent index by that number.
			cameraListComboBox.ItemsSource = this.cameraManager.cameras;

			this.cb_streamObserverEX = new CameraKit.StreamProxy.StreamObserverEX(this.update_ucCameraModeImageEX);

			//Bgr32
			writeableBitmap = new WriteableBitmap(source_width, source_height, 96, 96, PixelFormats.Bgr32, null);

			cameraImage.Source = writeableBitmap;

			this.Closed += this.MainWindow_Closed;
			// Appends the executing assembly's file version to the window title.
			this.Title = "DORMETRO Document Camera API Demo Code " + FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion.ToString();
		}

		/// <summary>
		/// Removes each observer with the same name and handler pair used in the constructor, then
		/// stops device monitoring.
		/// </summary>
		private void MainWindow_Closed(Object sender, EventArgs e) {
			NotificationCenter.defaultCenter.removeNotificationObserver("DeviceDetached", update_CameraList);
			NotificationCenter.defaultCenter.removeNotificationObserver("DeviceAttached", update_CameraList);
			NotificationCenter.defaultCenter.removeNotificationObserver("HID_SNAP_SHOT_BTN", camera_snap_shot_click);
			NotificationCenter.defaultCenter.removeNotificationObserver("HID_FOCUS_BEGIN",camera_focus_status);
			NotificationCenter.defaultCenter.removeNotificationObserver("HID_FOCUS_FINISH",camera_focus_status);
			NotificationCenter.defaultCenter.removeNotificationObserver("HID_S_AF",camera_focus_mode);
			NotificationCenter.defaultCenter.removeNotificationObserver("HID_C_AF",camera_focus_mode);
			NotificationCenter.defaultCenter.removeNotificationObserver("CAMERA_EXPOSURE_CHANGE",camera_exposure_value);
			this.cameraManager.stopMonitor();
		}

		/// <summary>
		/// Ignores the event arguments and rebuilds the whole list.
		/// </summary>
		private void update_CameraList(String str, object sender, object camera) {
			updateCameraList();
		}

		/// <summary>
		/// Handles the camera's hardware snapshot button. userInfo must be a Hashtable whose
		/// "Camera" entry is a Camera, or the casts throw.
		/// </summary>
		private void camera_snap_shot_click(String str, object sender, object  userInfo){
			// Notifications may come from a non-UI thread. In that case the call is re-run
			// synchronously on the UI thread through Invoke, and this invocation returns. The same
			// pattern is used by the other callbacks below.
			if (!(Dispatcher.CheckAccess()))
			{
				this.Dispatcher.Invoke(new dele_func(camera_snap_shot_click), str, sender, userInfo);
				return;
			}
			System.Console.WriteLine((((Camera)((Hashtable)userInfo)["Camera"]).CameraInstanceName + " snap shot button is clicked."));
			// Only the selected camera's button saves an image, because the bitmap holds only that
			// camera's frames.
			if (((Camera)((Hashtable)userInfo)["Camera"]) == ((Camera)cameraListComboBox.SelectedItem))
			{
				SaveCameraImage();
			}
		}

		private void camera_focus_status(String str, object sender, object userInfo)
		{
			if (!(Dispatcher.CheckAccess()))
			{
				this.Dispatcher.Invoke(new dele_func(camera_focus_status), str, sender, userInfo);
				return;
			}
			// Equals on the boxed value matches only when "FocusStatus" is stored as an int: 0
			// means start and 1 means finish. Any other value, or another numeric type, leaves
			// msg_text unchanged.
			if(((Hashtable)userInfo)["FocusStatus"].Equals(0))
			{
				System.Console.WriteLine(((Camera)((Hashtable)userInfo)["Camera"]).CameraInstanceName.ToString() + " Focus Start");
				msg_text.Text = ((Camera)((Hashtable)userInfo)["Camera"]).CameraInstanceName.ToString() + " Focus Start";
			}
			else if(((Hashtable)userInfo)["FocusStatus"].Equals(1))
			{
				System.Console.WriteLine(((Camera)((Hashtable)userInfo)["Camera"]).CameraInstanceName.ToString() + " Focus Finish");
				msg_text.Text = ((Camera)((Hashtable)userInfo)["Camera"]).CameraInstanceName.ToString() + " Focus Finish";
			}
		}

		private void camera_focus_mode(String str, object sender, object userInfo)
		{
			if (!(Dispatcher.CheckAccess()))
			{
				this.Dispatcher.Invoke(new dele_func(camera_focus_mode), str, sender, userInfo);
				return;
			}
			// As above, "FocusMode" must be a boxed int. 0 is reported as S-AF and 1 as C-AF;
			// other values change nothing.
			if(((Hashtable)userInfo)["FocusMode"].Equals(0))
			{
				System.Console.WriteLine(((Camera)((Hashtable)userInfo)["Camera"]).CameraInstanceName.ToString() + " S-AF");
				msg_text.Text = ((Camera)((Hashtable)userInfo)["Camera"]).CameraInstanceName.ToString() + " S-AF";
			}
			else if(((Hashtable)userInfo)["FocusMode"].Equals(1))
			{
				System.Console.WriteLine(((Camera)((Hashtable)userInfo)["Camera"]).CameraInstanceName.ToString() + " C-AF");
				msg_text.Text = ((Camera)((Hashtable)userInfo)["Camera"]).CameraInstanceName.ToString() + " C-AF";
			}
		}

		/// <summary>
		/// Signature shared by the notification handlers, so each one can re-invoke itself through
		/// the dispatcher.
		/// </summary>
		private delegate void dele_func(String str, object sender, object userInfo);
		private void camera_exposure_value(String str, object sender, object userInfo)
		{
			if (!(Dispatcher.CheckAccess()))
			{
				this.Dispatcher.Invoke(new dele_func(camera_exposure_value),str, sender, userInfo);
				return;
			}
			Hashtable ui = ((Hashtable)userInfo);



			// The unboxing casts need "ExposureValue" to be a boxed int and "Lock" a boxed bool;
			// any other stored type throws InvalidCastException.
			System.Console.WriteLine(((Camera)ui["Camera"]).CameraInstanceName + " EV " + (int)ui["ExposureValue"] + " AutoExposure Lock is " + ( (bool)ui["Lock"]).ToString() );
			// Events from cameras that are not selected are only logged, so the controls always
			// show the selected camera's state.
			if (((Camera)ui["Camera"]) == ((Camera)cameraListComboBox.SelectedItem))
			{
				this.autoExposureSubmenu.Value = (int)ui["ExposureValue"];
				this.AE_Lock.IsChecked = (bool)ui["Lock"];
			}
		}

		private delegate void delegateUpdateCameraList();
		/// <summary>
		/// Reassigns ItemsSource even when the collection object is unchanged.
		/// </summary>
		private void updateCameraList() {
			if (!(Dispatcher.CheckAccess()))
			{
				this.Dispatcher.Invoke(new delegateUpdateCameraList(updateCameraList));
				return;
			}
			cameraListComboBox.ItemsSource = CameraManager.sharedManager.cameras;
		}
		/// <summary>
		/// Detaches the frame observer from the old camera before attaching it to the new one, so
		/// only one camera writes into the bitmap.
		/// </summary>
		private void cameraList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			Camera camera = (Camera)(sender as System.Windows.Controls.ComboBox).SelectedItem;
			if (this.previousSelectedCamera != null)
			{
				CameraKit.StreamProxy.sharedProxy.removeStreamObserverEX(this.previousSelectedCamera, this.cb_streamObserverEX);
			}

			if (camera != null)
			{
				// Reads the camera's formats and makes the first one the selection. Changing
				// SelectedIndex raises the resolution list's SelectionChanged.
				this.cameraSupportVideoFormat = camera.supportedFormats();

				this.resolutionList.ItemsSource = this.cameraSupportVideoFormat;
				this.resolutionList.SelectedIndex = 0;

				if (camera.hasCapability(Camera.Capability.WhiteBalance))
				{
					this.autoWhitebalanceSubmenu.Visibility = Visibility.Visible;
				}
				else
				{
					// Hidden keeps the control's layout space, unlike Collapsed.
					this.autoWhitebalanceSubmenu.Visibility = Visibility.Hidden;
				}
			}
			// Subscribes to frames, shows the firmware version, loads the current image settings
			// into the sliders, and only then records this camera as the one to detach later.
			if (camera != null)
			{
				CameraKit.StreamProxy.sharedProxy.addStreamObserverEX(camera, this.cb_streamObserverEX);
				string fw_ver = "";
				camera.getFirmwareVersion(out fw_ver);
				this.firmwareVerLabel.Content = fw_ver;
				AdjustCamera_GetCurrent(Camera.PropertyValueType.Default);
				this.previousSelectedCamera = camera;
			}
		}
		/// <summary>
		/// Sets focus to automatic (false, 0) and then triggers a focus run. With no selection the
		/// as-cast yields null, and the exception is swallowed, so the click does nothing.
		/// </summary>
		private void buttonFocus_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				(cameraListComboBox.SelectedItem as Camera).setFocus(false, 0);
				(cameraListComboBox.SelectedItem as Camera).startFocus();
			}
			catch(Exception)
			{
			}
		}

		/// <summary>
		/// Frame callback from StreamProxy. The media sample is not used; only the raw buffer
		/// pointer and its length are passed on.
		/// </summary>
		private void update_ucCameraModeImageEX(Camera camera, IntPtr pBitmap, int size, DirectShowLib.IMediaSample mediaSample)
		{			
			updateImageContent(camera, pBitmap, size);
		}

		private delegate void deleUpdateImageContent(Camera camera, IntPtr pBmp, int bufferLength);
		/// <summary>
		/// Copies one frame into the shared bitmap on the UI thread. A null bitmap or a null buffer
		/// pointer skips the frame.
		/// </summary>
		private void updateImageContent(Camera camera, IntPtr pBmp, int bufferLength) {
			if (!(Dispatcher.CheckAccess()))
			{
				this.Dispatcher.Invoke(new deleUpdateImageContent(updateImageContent), camera, pBmp, bufferLength);
				return;
			}

			if (writeableBitmap != null && pBmp != IntPtr.Zero)
			{
				writeableBitmap.Lock();
				// Width and Height are in device-independent units. At 96 DPI they equal the pixel
				// size, so the dirty rectangle covers the whole image.
				Int32Rect rect = new Int32Rect(0, 0, (int)writeableBitmap.Width, (int)writeableBitmap.Height);
				// Copies bufferLength bytes into the back buffer, at most what it holds: Bgr32 uses
				// 4 bytes per pixel, so 800x600 holds 800*600*4 = 1,920,000 bytes. The rest of a
				// longer frame is dropped.
				CopyMemory(writeableBitmap.BackBuffer, pBmp, Math.Min(bufferLength, writeableBitmap.BackBufferStride * writeableBitmap.PixelHeight));
				// Marks the whole bitmap as changed so WPF redraws it after Unlock.
				writeableBitmap.AddDirtyRect(rect);
				writeableBitmap.Unlock();
			}
		}
		private delegate void deleSetCameraResolution();
		/// <summary>
		/// Applies the chosen format and rebuilds the bitmap to match it. The stream is stopped
		/// while the bitmap is swapped and started again afterwards, so later frames are copied
		/// into a buffer sized for the new format.
		/// </summary>
		private void setCameraResolution()
		{
			if (!(Dispatcher.CheckAccess()))
			{
				this.Dispatcher.Invoke(new deleSetCameraResolution(setCameraResolution));
				return;
			}

			Camera cameraModule = (Camera)cameraListComboBox.SelectedItem;
			// SelectedIndex is -1 when the list is empty or cleared; in that case nothing changes.
			if (this.resolutionList.SelectedIndex >= 0)
			{
				cameraModule.setFormat(this.cameraSupportVideoFormat[this.resolutionList.SelectedIndex]);


				CameraKit.StreamProxy.sharedProxy.stopStreamObserver(cameraModule);

				if(writeableBitmap != null)
				{
					writeableBitmap = null;
				}

				// For a 1280x720 format, the new Bgr32 bitmap has a stride of 1280*4 = 5120 and
				// holds 5120*720 = 3,686,400 bytes.
				source_width = cameraSupportVideoFormat[this.resolutionList.SelectedIndex].width;
				source_height = cameraSupportVideoFormat[this.resolutionList.SelectedIndex].height;
				//Bgr32
				writeableBitmap = new WriteableBitmap(source_width, source_height, 96, 96, PixelFormats.Bgr32, null);

				// The Image control must be pointed at the new object, because the old bitmap is
				// no longer updated.
				cameraImage.Source = writeableBitmap;


				CameraKit.StreamProxy.sharedProxy.startStreamObserver(cameraModule);
			}
		}
		private void resolutionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			setCameraResolution();
		}
		/// <summary>
		/// The cast truncates toward zero (for example 3.8 gives 3, and -2.7 gives -2) before
		/// narrowing to short. Failures, including a null selection, are swallowed.
		/// </summary>
		private void autoExposureSubmenu_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			try
			{
				int i = (int)autoExposureSubmenu.Value;
				(cameraListComboBox.SelectedItem as Camera).setExposure((short)i);
			}
			catch(Exception)
			{
			}
		}
		private void autoWhitebalanceSubmenu_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			try
			{
				(cameraListComboBox.SelectedItem as Camera).setWhiteBalance((short)e.NewValue);
			}
			catch(Exception)
			{
			}
		}
		private void manualFocusSubmenu_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			try
			{
				(cameraListComboBox.SelectedItem as Camera).setFocus(true, (short)e.NewValue);
			}
			catch(Exception)
			{
			}
		}
		/// <summary>
		/// Sends one slider value to the selected camera, chosen by name. The value is truncated to
		/// short, so 12.9 becomes 12. Unknown names do nothing, and any exception is swallowed.
		/// </summary>
		private void AdjustCamera(string adjType, double adjValue)
		{
			try
			{
				if (adjType == "brightness")
				{
					CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].setBrightness((short)adjValue);
				}
				else if (adjType == "contrast")
				{
					CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].setContrast((short)adjValue);
				}
				else if (adjType == "gamma")
				{
					CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].setGamma((short)adjValue);
				}
				else if (adjType == "hue")
				{
					CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].setHue((short)adjValue);
				}
				else if (adjType == "saturation")
				{
					CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].setSaturation((short)adjValue);
				}
				else if (adjType == "sharpness")
				{
					CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].setSharpness((short)adjValue);
				}
			}
			catch(Exception)
			{
			}
		}
		private void brightnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			AdjustCamera("brightness", e.NewValue);
		}
		private void contrastSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			AdjustCamera("contrast", e.NewValue);
		}
		private void gammaSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			AdjustCamera("gamma", e.NewValue);
		}
		private void hueSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			AdjustCamera("hue", e.NewValue);
		}
		private void saturationSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			AdjustCamera("saturation", e.NewValue);
		}
		private void sharpnessSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			AdjustCamera("sharpness", e.NewValue);
		}
		/// <summary>
		/// Reads a value of the requested kind (current or default) for each image setting, along
		/// with its range, and writes all three to the matching slider. Runs outside any try block,
		/// so SelectedIndex must be valid; both callers check that first.
		/// </summary>
		private void AdjustCamera_GetCurrent(Camera.PropertyValueType wantType)
		{
			short value;
			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getBrightness(out value, wantType);
			short min;
			short max;
			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getBrightness(out max, Camera.PropertyValueType.Maximum);
			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getBrightness(out min, Camera.PropertyValueType.Minimum);
			// Maximum and Minimum are set before Value because the slider coerces Value into its
			// current range; setting Value first could clip it to the previous camera's limits.
			brightnessSlider.Maximum = max;
			brightnessSlider.Minimum = min;
			// Brightness is the only setting whose value is applied only while its slider is
			// enabled; the range is updated either way.
			if (brightnessSlider.IsEnabled)
			{
				brightnessSlider.Value = value;
			}

			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getContrast(out value, wantType);
			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getContrast(out max, Camera.PropertyValueType.Maximum);
			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getContrast(out min, Camera.PropertyValueType.Minimum);
			contrastSlider.Maximum = max;
			contrastSlider.Minimum = min;
			contrastSlider.Value = value;

			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getGamma(out value, wantType);
			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getGamma(out max, Camera.PropertyValueType.Maximum);
			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getGamma(out min, Camera.PropertyValueType.Minimum);
			gammaSlider.Maximum = max;
			gammaSlider.Minimum = min;
			gammaSlider.Value = value;

			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getHue(out value, wantType);
			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getHue(out max, Camera.PropertyValueType.Maximum);
			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getHue(out min, Camera.PropertyValueType.Minimum);
			hueSlider.Maximum = max;
			hueSlider.Minimum = min;
			hueSlider.Value = value;

			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getSaturation(out value, wantType);
			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getSaturation(out max, Camera.PropertyValueType.Maximum);
			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getSaturation(out min, Camera.PropertyValueType.Minimum);
			saturationSlider.Maximum = max;
			saturationSlider.Minimum = min;
			saturationSlider.Value = value;

			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getSharpness(out value, wantType);
			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getSharpness(out max, Camera.PropertyValueType.Maximum);
			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getSharpness(out min, Camera.PropertyValueType.Minimum);
			sharpnessSlider.Maximum = max;
			sharpnessSlider.Minimum = min;
			sharpnessSlider.Value = value;

			// For focus only the range is read; the manual focus slider keeps its current value.
			short max_focus;
			short min_focus;

			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getFocus(out max_focus, Camera.PropertyValueType.Maximum);
			CameraManager.sharedManager.cameras[cameraListComboBox.SelectedIndex].getFocus(out min_focus, Camera.PropertyValueType.Minimum);
			//manual focus
			manualFocusSubmenu.Maximum = max_focus;
			manualFocusSubmenu.Minimum = min_focus;
		}
		/// <summary>
		/// Reloads every slider with the camera's default values, provided a camera is selected.
		/// </summary>
		private void reset_uvc_adjustment_Click(object sender, RoutedEventArgs e)
		{
			if (cameraListComboBox.SelectedIndex >= 0)
			{
				AdjustCamera_GetCurrent(Camera.PropertyValueType.Default);
			}
		}

		private void buttonSnapShot_Click(object sender, RoutedEventArgs e) {
			SaveCameraImage();
		}

		/// <summary>
		/// Writes the currently shown frame as a JPEG to the application folder, named by the local
		/// time in month-day-year_hourminutesecond form, and then asks the shell to open that
		/// folder.
		/// </summary>
		private void SaveCameraImage() {
			Bitmap bitmap = this.BitmapSourceToBmp(writeableBitmap);
			string name = AppDomain.CurrentDomain.BaseDirectory + DateTime.Now.ToString("MM-dd-yyyy_HHmmss") + ".jpg";
			// Rotating 180 degrees and then flipping horizontally amounts to a single
			// top-to-bottom flip.
			bitmap.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipX);
			bitmap.Save(name, ImageFormat.Jpeg);
			bitmap.Dispose();
			System.Diagnostics.Process.Start(AppDomain.CurrentDomain.BaseDirectory);
		}

		/// <summary>
		/// Copies a WPF bitmap's pixels into a new GDI+ bitmap. Format32bppRgb uses the same 4-byte
		/// blue, green, red, unused layout as Bgr32, so the pixels are copied without conversion.
		/// </summary>
		public System.Drawing.Bitmap BitmapSourceToBmp(System.Windows.Media.Imaging.BitmapSource bitmapsource) {
			System.Drawing.Bitmap bitmap;
			bitmap = new System.Drawing.Bitmap(bitmapsource.PixelWidth, bitmapsource.PixelHeight, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
			BitmapData data = bitmap.LockBits(new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
			// Int32Rect.Empty copies the whole source. The buffer size is rows times stride; for
			// 800x600 that is 600*3200 = 1,920,000 bytes.
			bitmapsource.CopyPixels(Int32Rect.Empty, data.Scan0, data.Height * data.Stride, data.Stride);
			bitmap.UnlockBits(data);
			return bitmap;
		}

		/// <summary>
		/// IsChecked.Value throws when the box is in its indeterminate (null) state; that exception
		/// is swallowed like any failure from the camera call.
		/// </summary>
		private void AE_Lock_Change(object sender, RoutedEventArgs e)
		{
			try
			{
				(cameraListComboBox.SelectedItem as Camera).setAutoExposureLock( this.AE_Lock.IsChecked.Value);
			}
			catch (Exception)
			{
			}
		}
	}
}
