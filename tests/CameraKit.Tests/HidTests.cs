/*
 * Tests of the HID path of DORMETRO cameras against the UsbLibrary stub device, which stores each
 * vendor command's value and answers a query with it. Each test drives a Rig camera through its
 * Camera methods and checks the output reports recorded, or the notifications posted for delivered
 * input reports.
 */
using System.Collections;
using System.Linq;
using com.dormetro.Presenter.CameraKit;
using UsbLibrary;
using Xunit;

namespace CameraKit.Tests
{
    public class HidTests
    {
        private static SpecifiedDevice HidOf(Camera camera)
        {
            return SpecifiedDevice.ForVideoDevice(camera.devicePath);
        }

        private static string LastReports(Camera camera, int count)
        {
            var reports = HidOf(camera).ReceivedReports;
            // Each report prints as comma-separated decimal bytes and reports are joined by
            // spaces; a count above the number recorded gives them all.
            return string.Join(" ", reports.Skip(reports.Count - count).Select(r => string.Join(",", r)));
        }

        [Fact]
        public void GetFocusReadsTheDevicesAnswerAndStartFocusSendsTheCommand()
        {
            DORMETROCameraWithHID camera = (DORMETROCameraWithHID)Rig.Camera("P2V #2");
            // Writing 200 (0xC8) under command 3 straight to the device lets getFocus read it
            // back: its query 2,0,3 makes the stub answer 200 in byte 1.
            camera.usbSendData(new byte[] { 0x02, 0x03, 0xC8, 0x00, 0x00 });
            short value;
            camera.getFocus(out value, Camera.PropertyValueType.Current);
            Assert.Equal(200, value);
            camera.startFocus();
            // startFocus sends the single report 2,79,0,0,0 after the focus query.
            Assert.Equal("2,0,3,0,0 2,79,0,0,0", LastReports(camera, 2));
        }

        [Fact]
        public void MainsFrequencyIsSetAndReadBack()
        {
            Camera camera = Rig.Camera("Ziggi #1");
            Camera.PowerlineFrequency frequency;
            camera.setFrequency(Camera.PowerlineFrequency._60Hz);
            camera.getFrequency(out frequency, Camera.PropertyValueType.Current);
            Assert.Equal(Camera.PowerlineFrequency._60Hz, frequency);
            camera.setFrequency(Camera.PowerlineFrequency._50Hz);
            camera.getFrequency(out frequency, Camera.PropertyValueType.Current);
            Assert.Equal(Camera.PowerlineFrequency._50Hz, frequency);
            // Setting 50 Hz sends value 1 under command 4, and reading sends the query 2,0,4.
            Assert.Equal("2,4,1,0,0 2,0,4,0,0", LastReports(camera, 2));

            ((DORMETROCameraWithHID)camera).usbSendData(new byte[] { 0x02, 0x04, 0x07, 0x00, 0x00 });
            camera.setFrequency(Camera.PowerlineFrequency._60Hz);
            ((DORMETROCameraWithHID)camera).usbSendData(new byte[] { 0x02, 0x04, 0x07, 0x00, 0x00 });
            camera.getFrequency(out frequency, Camera.PropertyValueType.Current);
            Assert.Equal(Camera.PowerlineFrequency._50Hz, frequency);
        }

        [Fact]
        public void ExposureIsSentInRangeAndTheLockIsReleasedAroundASet()
        {
            Camera camera = Rig.Camera("Ziggi HD #1");
            short value;
            bool isLock;
            camera.setExposure(9);
            Assert.Equal("2,6,9,0,0", LastReports(camera, 1));
            camera.setExposure(20);
            camera.getExposure(out value, Camera.PropertyValueType.Current);
            // The last report is still the set's: 20 went out as 6, yet getExposure sent nothing
            // and gives 20.
            Assert.Equal("2,6,6,0,0", LastReports(camera, 1));
            Assert.Equal(20, value);

            camera.setAutoExposureLock(true);
            camera.setExposure(3);
            camera.getAutoExposureLock(out isLock);
            // With the lock on, the exposure report is wrapped in an unlock (2,5,0) and a relock
            // (2,5,1), and reading the lock sends no report.
            Assert.Equal("2,5,1,0,0 2,5,0,0,0 2,6,3,0,0 2,5,1,0,0", LastReports(camera, 4));
            Assert.True(isLock);

            camera.getDefaultExposure(out value);
            Assert.Equal(0, value);
            Rig.Camera("P2V #2").getDefaultExposure(out value);
            Assert.Equal(8, value);
        }

        [Fact]
        public void InputReportsPostTheirNotificationsWithTheCamera()
        {
            Camera camera = Rig.Camera("VZ-1 #1");
            using (Recorder recorder = new Recorder("HID_SNAP_SHOT_BTN", "HID_FOCUS_BTN_PRESS", "HID_FOCUS_BEGIN", "HID_FOCUS_FINISH", "HID_S_AF", "HID_C_AF", "CAMERA_EXPOSURE_CHANGE"))
            {
                // Byte 1 of each report is the event code; 0x55 adds no recorded post, so the
                // seventh post comes from the 0x07 report below.
                foreach (byte code in new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x55 })
                    SpecifiedDevice.DeliverInputReport(camera.devicePath, new byte[] { 0x00, code, 0x00, 0x00, 0x00 });
                camera.setAutoExposureLock(true);
                // Byte 2, 0x0B, is the 11 checked as ExposureValue, and Lock is true because the
                // lock was set just before.
                SpecifiedDevice.DeliverInputReport(camera.devicePath, new byte[] { 0x00, 0x07, 0x0B, 0x00, 0x00 });

                Assert.Equal(new[] { "HID_SNAP_SHOT_BTN", "HID_FOCUS_BTN_PRESS", "HID_FOCUS_BEGIN", "HID_FOCUS_FINISH", "HID_S_AF", "HID_C_AF", "CAMERA_EXPOSURE_CHANGE" }, recorder.Posts.Select(p => p.Item1));
                Assert.All(recorder.Posts, p => Assert.Same(camera, p.Item2));
                // The focus button post carries the camera itself, not a Hashtable, so its entry
                // in infos is null.
                Assert.Same(camera, recorder.Posts[1].Item3);
                Hashtable[] infos = recorder.Posts.Select(p => p.Item3 as Hashtable).ToArray();
                Assert.Same(camera, infos[0]["Camera"]);
                Assert.Equal(new object[] { 0, 1 }, new[] { infos[2]["FocusStatus"], infos[3]["FocusStatus"] });
                Assert.Equal(new object[] { 0, 1 }, new[] { infos[4]["FocusMode"], infos[5]["FocusMode"] });
                Assert.Equal(11, infos[6]["ExposureValue"]);
                Assert.Equal(true, infos[6]["Lock"]);
            }
        }
    }
}
