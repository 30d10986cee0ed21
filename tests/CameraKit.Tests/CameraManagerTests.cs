/*
 * Tests of the shared CameraManager and NotificationCenter, run against the UsbLibrary, NativeWifi
 * and NetCameraServer code under stubs and the cameras that Rig provides. They check the camera
 * list built by the monitor, the order in which observers are added, posted to and removed, and
 * the refresh timer restarting when a camera is attached from a worker thread. With real network
 * namespaces they also check that a Wi-Fi gateway camera comes and goes with the
 * NATIVEWIFI_INTERFACES setting. Private members (the refresh timer field, detachDevice,
 * ScanIPCamera) are reached by reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using com.dormetro.Presenter.CameraKit;
using com.dormetro.Presenter.ToolKit;
using Xunit;

namespace CameraKit.Tests
{
    public class CameraManagerTests
    {
        [Fact]
        public void StartMonitorListsEachKnownCameraUnderItsModelAndPostsDeviceAttached()
        {
            List<object> attached = Rig.Attached;
            List<Camera> cameras = CameraManager.sharedManager.cameras;

            // Names are numbered per display model, while the types show that P2V #2 and Ziggi HD
            // #2 are other classes (P2V_R, ZiggiHD_2) under a shared name.
            Assert.Equal(new[] { "P2V #1", "P2V #2", "Ziggi #1", "Ziggi HD #1", "Ziggi HD #2", "VZ-1 #1" }, cameras.Select(c => c.CameraInstanceName));
            Assert.Equal(new[] { typeof(P2V), typeof(P2V_R), typeof(Ziggi), typeof(ZiggiHD), typeof(ZiggiHD_2), typeof(VZ_1) }, cameras.Select(c => c.GetType()));
            // Rig.Attached must equal the camera list item for item and in the same order.
            Assert.Equal(cameras.Cast<object>(), attached);
            // Clearing the returned list must leave the manager's six cameras in place, so cameras
            // hands out a copy.
            cameras.Clear();
            Assert.Equal(6, CameraManager.sharedManager.cameras.Count);
        }

        [Fact]
        public void ObserversOfANameAreCalledByEveryPostUntilRemoved()
        {
            List<string> calls = new List<string>();
            NotificationCenter.NotificationHandler first = (name, sender, userInfo) => calls.Add("first " + userInfo);
            NotificationCenter.NotificationHandler second = (name, sender, userInfo) => calls.Add("second " + userInfo);
            // Both handlers go under the same name; the first post must reach them in the order
            // they were added.
            NotificationCenter.defaultCenter.addNotificationObserver("TestNote", first);
            NotificationCenter.defaultCenter.addNotificationObserver("TestNote", second);

            NotificationCenter.defaultCenter.postNotification("TestNote", this, 1);
            // A post under another name reaches neither handler.
            NotificationCenter.defaultCenter.postNotification("OtherNote", this, 2);
            // Removal takes the very delegate instance that was added: after it only second gets
            // the post with 3, and once both are removed the post with 4 reaches nobody.
            NotificationCenter.defaultCenter.removeNotificationObserver("TestNote", first);
            NotificationCenter.defaultCenter.postNotification("TestNote", this, 3);
            NotificationCenter.defaultCenter.removeNotificationObserver("TestNote", second);
            NotificationCenter.defaultCenter.postNotification("TestNote", this, 4);

            Assert.Equal(new[] { "first 1", "second 1", "second 3" }, calls);
        }

        private class RefreshedCamera : Camera
        {
            /// <summary>
            /// Incremented with Interlocked because updateSelfInfo runs on the timer's thread while
            /// the test reads the count from its own.
            /// </summary>
            public int Refreshes;

            public override void updateSelfInfo()
            {
                Interlocked.Increment(ref Refreshes);
            }
        }

        /// <summary>
        /// The refresh timer stops when the list empties; the next camera, here attached from a
        /// timer thread as the network scan does, starts it again on the monitor's thread.
        /// </summary>
        [Fact]
        public async Task ARefreshTimerRestartedFromATimerThreadTicksOnTheMonitorsThread()
        {
            CameraManager manager = Rig.Manager;
            // The private DispatcherTimer is stopped by hand to put the manager in the state it
            // reaches when its list empties.
            DispatcherTimer timer = (DispatcherTimer)typeof(CameraManager).GetField("updateSelfInformation", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(manager);
            timer.Stop();
            RefreshedCamera camera = new RefreshedCamera { CameraInstanceName = "Refreshed #1" };
            // Task.Run makes attachDevice run on a thread-pool thread rather than the monitor's
            // dispatcher thread.
            await Task.Run(() => manager.attachDevice(camera));
            try
            {
                // Polls every 50 ms for up to 5 seconds; only a tick of the restarted timer raises
                // Refreshes above 0.
                DateTime deadline = DateTime.Now.AddSeconds(5);
                while (camera.Refreshes == 0 && DateTime.Now < deadline)
                    await Task.Delay(50);
                Assert.NotEqual(0, camera.Refreshes);
            }
            finally
            {
                // detachDevice is private, so it is invoked by reflection; it takes the camera out
                // of the shared manager whether or not the assertion passed.
                typeof(CameraManager).GetMethod("detachDevice", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(manager, new object[] { camera });
            }
        }

        private static string Run(string file, string arguments)
        {
            // Standard output is read to its end before standard error, and both go into the
            // assertion message when the exit code is not 0.
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, file + " " + arguments + ": " + output);
                return output;
            }
        }

        /// <summary>
        /// A Wi-Fi interface (one end of a veth pair) whose gateway is the camera stand-in, run in
        /// a network namespace of its own; needs root and iproute2.
        /// </summary>
        [Fact]
        public void AWifiGatewayCameraIsAttachedByProfileAndDroppedWhenWifiGoesDown()
        {
            const string camera = "10.254.77.1";
            // Before setup the camera address must be reached through a gateway, so the later 'dev
            // dmwifi0' answer comes from the links and routes added here.
            Assert.Contains(" via ", Run("ip", "route get " + camera));
            CameraManager manager = Rig.Manager;
            MethodInfo scan = typeof(CameraManager).GetMethod("ScanIPCamera", BindingFlags.Instance | BindingFlags.NonPublic);
            Process server = null;
            // With the scan timer off, ScanIPCamera runs only when the test invokes it.
            manager.refreshScanNetCameraTimerState(false);
            try
            {
                Run("ip", "netns add dmcam");
                // dmwifi0 stays here as the Wi-Fi interface and cam0 moves into dmcam to carry the
                // camera address; the /30 holds exactly the two hosts .1 and .2.
                Run("ip", "link add dmwifi0 type veth peer name cam0 netns dmcam");
                Run("ip", "addr add 10.254.77.2/30 dev dmwifi0");
                Run("ip", "link set dmwifi0 up");
                Run("ip", "-n dmcam addr add " + camera + "/30 dev cam0");
                Run("ip", "-n dmcam link set cam0 up");
                // This route makes the camera address a gateway on dmwifi0, which is what
                // GatewayPath is then expected to equal.
                Run("ip", "route add 198.51.100.0/24 via " + camera + " dev dmwifi0");
                Assert.Contains("dev dmwifi0", Run("ip", "route get " + camera));
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NetCameraServer.exe");
                // The server runs inside the namespace on port 80 of the camera address; reading
                // its first line waits until it listens before any scan.
                server = Process.Start(new ProcessStartInfo("ip", "netns exec dmcam mono " + exe + " --type iZiggi --address " + camera + " --port 80 --account admin --password secret --resolutions 1024x768@30")
                    { UseShellExecute = false, RedirectStandardOutput = true });
                Assert.StartsWith("listening", server.StandardOutput.ReadLine());

                using (Recorder recorder = new Recorder(CameraManager.Notification.DeviceAttached, CameraManager.Notification.DeviceDetached))
                {
                    // With this setting the WlanClient stub lists dmwifi0 as Connected with
                    // profile iZiggi while the link is up.
                    Environment.SetEnvironmentVariable("NATIVEWIFI_INTERFACES", "dmwifi0=iZiggi");
                    scan.Invoke(manager, null);
                    scan.Invoke(manager, null);
                    NetCamera netCamera = (NetCamera)manager.cameras.Single(c => c.CameraInstanceName == "iZiggi #1");
                    Assert.Equal(CameraManager.NetCameraType.IZiggi, netCamera.NetCameraType);
                    Assert.Equal(camera, netCamera.GatewayPath);

                    // Clearing the setting leaves no Wi-Fi interfaces, so the next scan must drop
                    // the camera.
                    Environment.SetEnvironmentVariable("NATIVEWIFI_INTERFACES", null);
                    scan.Invoke(manager, null);
                    Assert.DoesNotContain(netCamera, manager.cameras);
                    // Exactly one attach, then one detach, and each carries the camera as its
                    // third item.
                    Assert.Equal(new[] { "DeviceAttached", "DeviceDetached" }, recorder.Posts.Select(p => p.Item1));
                    Assert.All(recorder.Posts, p => Assert.Same(netCamera, p.Item3));
                }
            }
            finally
            {
                // Cleanup runs even after a failed assertion. Process.Start is used instead of Run
                // so a failing delete asserts nothing, and deleting dmcam removes cam0 and, with
                // it, its peer dmwifi0. The scan timer is then turned back on for the shared
                // manager.
                Environment.SetEnvironmentVariable("NATIVEWIFI_INTERFACES", null);
                if (server != null)
                    server.Kill();
                Process.Start("ip", "netns del dmcam").WaitForExit();
                manager.refreshScanNetCameraTimerState(true);
            }
        }
    }
}
