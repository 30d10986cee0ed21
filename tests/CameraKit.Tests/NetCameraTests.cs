/*
 * Tests of NetCamera against a NetCameraServer run in this process on a free loopback port, with
 * account admin and password secret. Serve starts a server of the given type and gives its gateway
 * path, and LoggedIn opens a camera on it and asserts the login. The tests cover type detection,
 * login and the resolution list, setting the resolution, and HID values set through the server,
 * with polling posts recorded by name.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using com.dormetro.Presenter.CameraKit;
using Xunit;

namespace CameraKit.Tests
{
    public class NetCameraTests
    {
        private static int FreePort()
        {
            // Port 0 lets the system pick a free port, which is read and then released for the
            // server to bind.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static NetCameraServer.NetCameraServer Serve(string type, out string gatewayPath, params string[] resolutions)
        {
            int port = FreePort();
            gatewayPath = "127.0.0.1:" + port;
            if (resolutions.Length == 0)
                resolutions = new[] { "640x480@30", "1024x768@30", "1920x1080@15" };
            NetCameraServer.NetCameraServer server = new NetCameraServer.NetCameraServer(type, "127.0.0.1", port, "admin", "secret", resolutions);
            server.Start();
            return server;
        }

        private static NetCamera LoggedIn(string gatewayPath)
        {
            NetCamera camera = new NetCamera("iZiggi", gatewayPath, null);
            camera.DeviceAccount = "admin";
            camera.DevicePassword = "secret";
            Assert.True(camera.setNetCamera());
            return camera;
        }

        [Fact]
        public void TheCameraTypeIsTheOneTheGatewayAnswersAs()
        {
            string gatewayPath;
            using (Serve("iZiggi", out gatewayPath))
                Assert.Equal(CameraManager.NetCameraType.IZiggi, new NetCamera("iZiggi", gatewayPath, null).NetCameraType);
            using (Serve("WS01", out gatewayPath))
                Assert.Equal(CameraManager.NetCameraType.WS01, new NetCamera("WS01", gatewayPath, null).NetCameraType);
            Assert.Equal(CameraManager.NetCameraType.None, new NetCamera("none", "127.0.0.1:" + FreePort(), null).NetCameraType);
        }

        [Fact]
        public void LoginGivesTheResolutionsAndARefusedLoginPostsWifiLogin()
        {
            string gatewayPath, widestFirstPath;
            using (Serve("iZiggi", out gatewayPath))
            using (Recorder recorder = new Recorder("WifiLogin_Manager"))
            {
                // The device lists 640x480 first, yet the formats come widest first; the second
                // server, listing them in another order, must give the same order.
                Assert.Equal(new[] { "1920x1080 MJPG fps 15", "1024x768 MJPG fps 30", "640x480 MJPG fps 30" }, LoggedIn(gatewayPath).supportedFormats().Select(f => f.ToString()));
                using (Serve("iZiggi", out widestFirstPath, "1920x1080@15", "640x480@30", "1024x768@30"))
                    Assert.Equal(new[] { "1920x1080 MJPG fps 15", "1024x768 MJPG fps 30", "640x480 MJPG fps 30" }, LoggedIn(widestFirstPath).supportedFormats().Select(f => f.ToString()));

                NetCamera refused = new NetCamera("iZiggi", gatewayPath, null);
                refused.DeviceAccount = "admin";
                refused.DevicePassword = "wrong";
                // A wrong password makes the server answer login -1: setNetCamera fails, no
                // formats are kept, and one WifiLogin_Manager post carries the camera, the
                // GetAllResolution type and the gateway path.
                Assert.False(refused.setNetCamera());
                Assert.Empty(refused.supportedFormats());
                Hashtable info = (Hashtable)recorder.Posts.Single().Item3;
                Assert.Same(refused, info["Camera"]);
                Assert.Equal(CameraManager.SetWifiLoginType.GetAllResolution, info["Type"]);
                Assert.Equal(gatewayPath, info["Data"]);
            }
        }

        [Fact]
        public void SetFormatChangesTheDevicesResolutionAndResetReportsItsIndex()
        {
            string gatewayPath;
            using (Serve("iZiggi", out gatewayPath))
            {
                NetCamera camera = LoggedIn(gatewayPath);
                try
                {
                    bool isLogin = true;
                    VideoResolutionFormat format;
                    // Index 1 of the widest-first list is 1024x768, which the server then reports
                    // as current.
                    Assert.Equal(Camera.CommendReturnValue.Succeeded, camera.setFormat(camera.supportedFormats()[1]));
                    Assert.Equal(new Size(1024, 768), camera.getCurrentResolution(ref isLogin));

                    // 800x600 is not on the server's list, so it answers -1, and both the kept
                    // format and the device stay at 1024x768.
                    camera.setFormat(new VideoResolutionFormat { width = 800, height = 600, fps = 30 });
                    camera.getFormat(out format);
                    Assert.Equal("1024 x 768", format.resolutionString);
                    Assert.Equal(new Size(1024, 768), camera.getCurrentResolution(ref isLogin));

                    int reset = -1;
                    camera.NetCamera_ResetResolutionCallBack = index => reset = index;
                    camera.ResetResolution();
                    // The index is 1, the place of 1024x768 in the supported formats.
                    Assert.Equal(1, reset);
                }
                finally
                {
                    camera.prepareToDetach();
                }
            }
        }

        [Fact]
        public void FocusAndExposureReachTheDeviceAndPollingPostsTheirChanges()
        {
            string gatewayPath;
            using (Serve("iZiggi", out gatewayPath))
            using (Recorder recorder = new Recorder("CAMERA_EXPOSURE_CHANGE", "HID_S_AF", "HID_C_AF", "HID_FOCUS_BEGIN", "HID_FOCUS_FINISH"))
            {
                NetCamera camera = LoggedIn(gatewayPath);
                // A plain SynchronizationContext posts callbacks to the thread pool, so
                // notifications from polling need no dispatcher.
                camera.sync = new SynchronizationContext();
                try
                {
                    short value;
                    camera.setExposure(5);
                    camera.getExposure(out value, Camera.PropertyValueType.Current);
                    Assert.Equal(5, value);
                    camera.setFocus(false, 0);
                    camera.getFocus(out value, Camera.PropertyValueType.Current);
                    Assert.Equal(1, value);

                    camera.setFormat(camera.supportedFormats()[0]);
                    // Waiting for HID_C_AF before startFocus is what puts it ahead of HID_S_AF in
                    // the order checked at the end.
                    WaitFor(recorder, "HID_C_AF");
                    camera.setExposure(11);
                    // On the server only command 4 with value 0 sets Focus Status 1 for FocusTime
                    // (1.5 s), and it also sets Focus Mode to 0; the waits expect the begin/finish
                    // pair and HID_S_AF to follow.
                    camera.startFocus();
                    WaitFor(recorder, "HID_FOCUS_FINISH");
                    WaitFor(recorder, "HID_S_AF");
                }
                finally
                {
                    camera.prepareToDetach();
                }
                var posts = recorder.Posts.ToList();
                Assert.All(posts, p => Assert.Same(camera, p.Item2));
                // Distinct folds any repeated exposure posts, so only the order 5 then 11 is
                // checked.
                Assert.Equal(new object[] { 5, 11 }, posts.Where(p => p.Item1 == "CAMERA_EXPOSURE_CHANGE").Select(p => ((Hashtable)p.Item3)["ExposureValue"]).Distinct());
                Assert.Equal(new[] { "HID_FOCUS_BEGIN", "HID_FOCUS_FINISH" }, posts.Select(p => p.Item1).Where(n => n.StartsWith("HID_FOCUS_")));
                Assert.True(posts.FindIndex(p => p.Item1 == "HID_C_AF") < posts.FindIndex(p => p.Item1 == "HID_S_AF"));
            }
        }

        private static void WaitFor(Recorder recorder, string name)
        {
            DateTime deadline = DateTime.Now.AddSeconds(10);
            // Polls a ToArray snapshot every 50 ms for up to 10 seconds; the final Contains fails
            // the test if the post never came.
            while (!recorder.Posts.ToArray().Any(p => p.Item1 == name) && DateTime.Now < deadline)
                Thread.Sleep(50);
            Assert.Contains(recorder.Posts.ToArray(), p => p.Item1 == name);
        }
    }
}
