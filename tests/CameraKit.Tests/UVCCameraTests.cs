/*
 * Checks the camera models against the virtual devices that Rig plugs with its shared mode list.
 * The tests cover which formats each model lists and in what order, and which default format it
 * picks. They also set and read picture adjustments with their ranges, lock and unlock focus, and
 * read the firmware version from a registry HardwareID. Extra devices are plugged inside a test
 * and unplugged in finally blocks, so Rig's lookups by instance stay unambiguous for other tests.
 * Cameras built on a device that was then unplugged show that reads return Failed with a zero
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using com.dormetro.Presenter.CameraKit;
using DirectShowLib;
using Microsoft.Win32;
using Xunit;

namespace CameraKit.Tests
{
    public class UVCCameraTests
    {
        /// <summary>
        /// Formats render as "WIDTHxHEIGHT FOURCC fps N", for example "1920x1080 MJPG fps 30".
        /// </summary>
        private static string[] Strings(IEnumerable<VideoResolutionFormat> formats)
        {
            return formats.Select(f => f.ToString()).ToArray();
        }

        [Fact]
        public void SupportedFormatsFollowEachModelsRules()
        {
            Camera ziggi = Rig.Camera("Ziggi #1");
            // supportedFormats must leave the count of held format blocks unchanged, that is,
            // release every block it obtained.
            int heldFormatBlocks = VirtualCaptureDevice.HeldFormatBlocks;
            List<VideoResolutionFormat> uvc = ziggi.supportedFormats();
            Assert.Equal(heldFormatBlocks, VirtualCaptureDevice.HeldFormatBlocks);
            // From Rig.Modes the Ziggi keeps the MJPG and YUY2 modes sorted by width, largest
            // first, keeps the duplicate 1024, and drops NV12 800x600.
            Assert.Equal(new[] { 1920, 1280, 1024, 1024, 640, 320 }, uvc.Select(f => f.width));
            Assert.DoesNotContain(uvc, f => f.width == 800);

            // P2V lists only the two MJPG modes at 30 fps out of the same mode list.
            Assert.Equal(new[] { "1920x1080 MJPG fps 30", "1024x768 MJPG fps 30" }, Strings(Rig.Camera("P2V #1").supportedFormats()));

            OtherUVCCamera withMjpg = new OtherUVCCamera(Rig.Device("7&other"));
            // With MJPG present this camera lists only the MJPG modes, duplicate included, widest
            // first; its default is the last one, 320x240 at 15 fps.
            Assert.Equal(new[] { "1920x1080 MJPG fps 30", "1024x768 MJPG fps 30", "1024x768 MJPG fps 30", "320x240 MJPG fps 15" }, Strings(withMjpg.supportedFormats()));
            VideoResolutionFormat format;
            withMjpg.getDefaultFormat(out format);
            Assert.Equal("320x240 MJPG fps 15", format.ToString());

            VirtualCaptureDevice yuy2Only = VirtualCaptureDevice.Plug("Webcam", Rig.PathOf("vid_046d&pid_0826", "7&yuy2"), new VideoMode("YUY2", 640, 480, 30), new VideoMode("YUY2", 1280, 720, 10));
            VirtualCaptureDevice noFrameInterval = VirtualCaptureDevice.Plug("Webcam", Rig.PathOf("vid_1778&pid_0205", "7&norate"), new VideoMode("MJPG", 640, 480, 0), new VideoMode("MJPG", 1024, 768, 30));
            try
            {
                // A device with no MJPG mode falls back to listing its YUY2 modes, again widest
                // first.
                Assert.Equal(new[] { "1280x720 YUY2 fps 10", "640x480 YUY2 fps 30" }, Strings(new OtherUVCCamera(Rig.Device("7&yuy2")).supportedFormats()));
                // A mode with frame rate 0 is still listed, with fps 0.
                Assert.Equal(new[] { "1024x768 MJPG fps 30", "640x480 MJPG fps 0" }, Strings(new Ziggi(Rig.Device("7&norate")).supportedFormats()));
            }
            finally
            {
                yuy2Only.Unplug();
                noFrameInterval.Unplug();
            }
        }

        [Fact]
        public void FormatIsKeptAndTheDefaultIs1024x768OrAuto()
        {
            Camera ziggi = Rig.Camera("Ziggi #1");
            VideoResolutionFormat format;
            ziggi.getDefaultFormat(out format);
            // The Ziggi's default is the 1024x768 MJPG mode, and its resolutionString puts spaces
            // around the x.
            Assert.Equal("1024x768 MJPG fps 30", format.ToString());
            Assert.Equal("1024 x 768", format.resolutionString);

            // Index 0 is 1920x1080 after the width-descending sort, so getFormat must return that
            // mode rather than the default.
            ziggi.setFormat(ziggi.supportedFormats()[0]);
            ziggi.getFormat(out format);
            Assert.Equal("1920x1080 MJPG fps 30", format.ToString());

            VirtualCaptureDevice small = VirtualCaptureDevice.Plug("Webcam", Rig.PathOf("vid_1778&pid_0205", "7&small"), new VideoMode("MJPG", 640, 480, 30));
            try
            {
                new Ziggi(Rig.Device("7&small")).getDefaultFormat(out format);
                // Without a 1024x768 mode the default is "Auto", with zero size, an empty fourcc
                // (hence the double space) and fps 0.
                Assert.Equal("Auto", format.resolutionString);
                Assert.Equal("0x0  fps 0", format.ToString());
            }
            finally
            {
                small.Unplug();
            }
        }

        [Fact]
        public void PictureAdjustmentsAreSetAndReadWithTheirRange()
        {
            Camera camera = Rig.Camera("P2V #1");
            // Same order as each expectation array: minimum, maximum, default, current.
            Camera.PropertyValueType[] types = { Camera.PropertyValueType.Minimum, Camera.PropertyValueType.Maximum, Camera.PropertyValueType.Default, Camera.PropertyValueType.Current };
            var expectations = new Dictionary<string, short[]>
            {
                { "Brightness", new short[] { -64, 64, 0, 10 } },
                { "Contrast", new short[] { 0, 95, 32, 50 } },
                { "Gamma", new short[] { 100, 300, 100, 220 } },
                { "Hue", new short[] { -2000, 2000, 0, -15 } },
                { "Saturation", new short[] { 0, 100, 64, 80 } },
                { "Sharpness", new short[] { 1, 7, 2, 5 } },
                { "WhiteBalance", new short[] { 2800, 6500, 4600, 5000 } },
            };
            foreach (var expected in expectations)
            {
                // Calls setX(short) and getX(out short, PropertyValueType) by name; after Invoke
                // the out value is read back from args[0]. The last entry of each array is both
                // the value set and the expected Current.
                Assert.Equal(Camera.CommendReturnValue.Succeeded, typeof(Camera).GetMethod("set" + expected.Key).Invoke(camera, new object[] { expected.Value[3] }));
                Assert.Equal(expected.Value, types.Select(type =>
                {
                    object[] args = { (short)0, type };
                    Assert.Equal(Camera.CommendReturnValue.Succeeded, typeof(Camera).GetMethod("get" + expected.Key).Invoke(camera, args));
                    return (short)args[0];
                }));
            }

            short value;
            Camera unplugged = UnpluggedZiggi("7&gone");
            Assert.Equal(Camera.CommendReturnValue.Failed, unplugged.getBrightness(out value, Camera.PropertyValueType.Current));
            // A failed read leaves the value at 0, and the range queries fail as well.
            Assert.Equal(0, value);
            Assert.Equal(Camera.CommendReturnValue.Failed, unplugged.getBrightness(out value, Camera.PropertyValueType.Maximum));
        }

        /// <summary>
        /// The Ziggi is built while its device is present, so construction finds it, and the device
        /// is unplugged before the camera is returned.
        /// </summary>
        private static Camera UnpluggedZiggi(string instance)
        {
            VirtualCaptureDevice device = VirtualCaptureDevice.Plug("USB Video Device", Rig.PathOf("vid_1778&pid_0205", instance), Rig.Modes);
            Camera camera = new Ziggi(Rig.Device(instance));
            device.Unplug();
            return camera;
        }

        [Fact]
        public void FocusLockIsManualAtTheDistanceAndUnlockIsAuto()
        {
            Camera camera = Rig.Camera("P2V #2");
            // The camera's own device moniker is opened in a new filter graph, so the flags are
            // read from the driver side and not through the camera under test.
            IAMCameraControl control = CameraControlOf(camera);
            int value;
            CameraControlFlags flags;
            short distance;

            // Locking focus at 300 must set the Manual flag and make 300 the Current focus value.
            camera.setFocus(true, 300);
            control.Get(CameraControlProperty.Focus, out value, out flags);
            camera.getFocusValue(out distance, Camera.PropertyValueType.Current);
            Assert.Equal(CameraControlFlags.Manual, flags);
            Assert.Equal(300, distance);

            // Unlocking sets Auto; the range reported by the virtual device is maximum 1023 and
            // default 68.
            camera.setFocus(false, 0);
            control.Get(CameraControlProperty.Focus, out value, out flags);
            Assert.Equal(CameraControlFlags.Auto, flags);
            camera.getFocusValue(out distance, Camera.PropertyValueType.Maximum);
            Assert.Equal(1023, distance);
            camera.getFocusValue(out distance, Camera.PropertyValueType.Default);
            Assert.Equal(68, distance);

            Camera unplugged = UnpluggedZiggi("7&gonefocus");
            Assert.Equal(Camera.CommendReturnValue.Failed, unplugged.getFocusValue(out distance, Camera.PropertyValueType.Current));
            Assert.Equal(0, distance);
            Assert.Equal(Camera.CommendReturnValue.Failed, unplugged.getFocusValue(out distance, Camera.PropertyValueType.Maximum));
        }

        private static IAMCameraControl CameraControlOf(Camera camera)
        {
            IBaseFilter filter;
            new FilterGraph().AddSourceFilterForMoniker(((UVCCamera)camera).mdevice.Mon, null, "", out filter);
            return (IAMCameraControl)filter;
        }

        [Fact]
        public void FirmwareVersionComesFromTheDevicesHardwareId()
        {
            Camera camera = Rig.Camera("Ziggi HD #2");
            // Built from the Ziggi HD #2 path: its vid/pid with "&mi_00" and its instance
            // "7&ziggihd2" with "&0&0000".
            string key = @"SYSTEM\CurrentControlSet\Enum\USB\vid_1778&pid_0212&mi_00\7&ziggihd2&0&0000";
            string version;
            // Before the key exists the version is Unsupported.
            Assert.Equal(Camera.CommendReturnValue.Unsupported, camera.getFirmwareVersion(out version));
            using (RegistryKey device = Registry.LocalMachine.CreateSubKey(key))
                device.SetValue("HardwareID", new[] { @"USB\VID_1778&PID_0212&REV_0317&MI_00", @"USB\VID_1778&PID_0212&MI_00" }, RegistryValueKind.MultiString);
            try
            {
                Assert.Equal(Camera.CommendReturnValue.Succeeded, camera.getFirmwareVersion(out version));
                Assert.Equal("0317", version);
            }
            finally
            {
                // Removed in finally so that the Unsupported check at the start holds again on the
                // next run.
                Registry.LocalMachine.DeleteSubKeyTree(key);
            }
        }
    }
}
