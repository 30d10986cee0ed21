/*
 * Plugs a fixed set of virtual capture devices and starts the camera monitor on them once per test
 * run, in a static constructor, so every test shares the same cameras through
 * CameraManager.sharedManager. The monitor is started on a background thread that then runs a WPF
 * dispatcher, and the constructor blocks until startMonitor has returned. DeviceAttached posts
 * made during that start are collected into Attached, and the observer is removed afterwards.
 * Recorder separately subscribes to a set of notification names and keeps every post until it is
 * disposed. Test parallelization is switched off for the assembly because all tests share these
 * devices and singletons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using com.dormetro.Presenter.CameraKit;
using com.dormetro.Presenter.ToolKit;
using DirectShowLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CameraKit.Tests
{
    /// <summary>
    /// Plugs the virtual devices once and starts the camera monitor on them, as the program does,
    /// on a thread that then runs its dispatcher like the program's UI thread; Attached holds what
    /// the monitor's start posted.
    /// </summary>
    public static class Rig
    {
        /// <summary>
        /// Filled only while the static constructor's observer is registered, so it holds the
        /// cameras attached by the monitor's start and nothing attached later.
        /// </summary>
        public static readonly List<object> Attached = new List<object>();

        /// <summary>
        /// Device(instance) depends on this layout: PathOf("vid_1778&amp;pid_0205", "7&amp;ziggi")
        /// puts "#7&amp;ziggi&amp;" in the path, which "#7&amp;ziggihd&amp;" does not contain, so
        /// each instance matches exactly one device.
        /// </summary>
        public static string PathOf(string vidPid, string instance)
        {
            return @"\\?\usb#" + vidPid + "&mi_00#" + instance + "&0&0000#{65e8773d-8f56-11d0-a3b9-00a0c9223196}\\global";
        }

        /// <summary>
        /// Order and repeats matter to the format tests: MJPG 1024x768 appears twice and NV12
        /// 800x600 is the only NV12 entry.
        /// </summary>
        public static readonly VideoMode[] Modes =
        {
            new VideoMode("YUY2", 640, 480, 30),
            new VideoMode("MJPG", 1024, 768, 30),
            new VideoMode("MJPG", 320, 240, 15),
            new VideoMode("YUY2", 1280, 720, 10),
            new VideoMode("MJPG", 1920, 1080, 30),
            new VideoMode("MJPG", 1024, 768, 30),
            new VideoMode("NV12", 800, 600, 30),
        };

        static Rig()
        {
            string[] paths =
            {
                PathOf("vid_1778&pid_0204", "7&p2v"), PathOf("vid_046d&pid_0825", "7&other"), PathOf("vid_1778&pid_0208", "7&p2vr"),
                PathOf("vid_1778&pid_0205", "7&ziggi"), PathOf("vid_1778&pid_0206", "7&ziggihd"), PathOf("vid_1778&pid_0212", "7&ziggihd2"),
                PathOf("vid_1778&pid_0207", "7&vz1"), PathOf("vid_1778&pid_0300", "7&unknown"),
            };
            foreach (string path in paths)
                VirtualCaptureDevice.Plug("USB Video Device", path, Modes);
            // Plugged with no modes, so this device reports no formats at all.
            VirtualCaptureDevice.Plug("USB Video Device", PathOf("vid_1778&pid_0205", "7&noformats"));
            List<object> attached = Attached;
            NotificationCenter.NotificationHandler record = (name, sender, camera) => attached.Add(camera);
            NotificationCenter.defaultCenter.addNotificationObserver(CameraManager.Notification.DeviceAttached, record);
            using (ManualResetEvent started = new ManualResetEvent(false))
            {
                // startMonitor runs on this thread, and Dispatcher.Run then keeps the thread
                // processing its dispatcher queue like a UI thread.
                new Thread(() =>
                {
                    CameraManager.sharedManager.startMonitor(false);
                    started.Set();
                    Dispatcher.Run();
                }) { IsBackground = true, Name = "UI" }.Start();
                // Blocks until startMonitor has returned, so Attached already holds what the start
                // posted when the observer is removed below.
                started.WaitOne();
            }
            NotificationCenter.defaultCenter.removeNotificationObserver(CameraManager.Notification.DeviceAttached, record);
        }

        public static CameraManager Manager
        {
            get { return CameraManager.sharedManager; }
        }

        public static DsDevice Device(string instance)
        {
            // Single throws when no device, or more than one device, carries the instance in its
            // path.
            return DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice).Single(d => d.DevicePath.Contains("#" + instance + "&"));
        }

        public static Camera Camera(string instanceName)
        {
            return CameraManager.sharedManager.cameras.Single(c => c.CameraInstanceName == instanceName);
        }
    }

    /// <summary>
    /// Records the posts of the given notification names until disposed.
    /// </summary>
    public sealed class Recorder : IDisposable
    {
        public readonly List<Tuple<string, object, object>> Posts = new List<Tuple<string, object, object>>();
        private readonly string[] m_Names;

        public Recorder(params string[] names)
        {
            m_Names = names;
            foreach (string name in names)
                NotificationCenter.defaultCenter.addNotificationObserver(name, Record);
        }

        /// <summary>
        /// Posts can arrive from threads other than the test's, so each add is done under a lock on
        /// Posts.
        /// </summary>
        private void Record(string name, object sender, object userInfo)
        {
            lock (Posts)
                Posts.Add(Tuple.Create(name, sender, userInfo));
        }

        public void Dispose()
        {
            foreach (string name in m_Names)
                NotificationCenter.defaultCenter.removeNotificationObserver(name, Record);
        }
    }
}
