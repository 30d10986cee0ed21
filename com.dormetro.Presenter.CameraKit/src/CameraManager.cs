/*
 * Keeps the process-wide list of cameras and announces changes through the notification center.
 * startMonitor scans DirectShow video inputs once, starts WMI device-change watchers whose
 * handlers rescan on the application dispatcher, and starts a ten-second timer that probes the
 * gateway of each connected Wi-Fi interface for a network camera. attachDevice and detachDevice
 * are the only methods that change the list: they post DeviceAttached or DeviceDetached and start
 * or stop a half-second dispatcher timer that refreshes each camera. lockObj guards the list, and
 * the cameras property hands out a copy so callers can iterate without holding the lock.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;

using DirectShowLib;
using System.Net;
using Net = System.Management;
using NativeWifi;
using System.Windows;
using System.Collections;
using System.Windows.Threading;

namespace com.dormetro.Presenter.CameraKit
{
    public class CameraManager
    {
        /// <summary>
        /// 扫描网路摄像头的设置(数据、结构体等)
        /// </summary>
        #region
        public enum SetWifiLoginType
        {
            None,
            GetAllResolution,
            GetCurrentResolution,
        }
        
        /// <summary>
        /// The net camera type
        /// </summary>
        public enum NetCameraType
        {
            None,
            WS01,
            IZiggi,
        }
        #endregion

        /// <summary>
        /// Returns a copy taken under lockObj: adding to or removing from it does not affect the
        /// manager, and cameras attached later do not appear in it.
        /// </summary>
        public List<Camera> cameras
        {
            get
            {
                lock (lockObj)
                {
                    return new List<Camera>(m_CameraList);
                }
            }
        }

        /// <summary>
        /// Notification names. This class itself posts only DeviceAttached and DeviceDetached, each
        /// with the camera as the payload, plus "LogKit" entries.
        /// </summary>
        public abstract class Notification
        {
            public const string DeviceAttached = "DeviceAttached";
            public const string DeviceDetached = "DeviceDetached";
            public const string DeviceSelected = "DeviceSelected";
            public const string HID_SNAP_SHOT_BTN = "HID_SNAP_SHOT_BTN";
            public const string HID_FOCUS_BTN_PRESS = "HID_FOCUS_BTN_PRESS";
            public const string HID_FOCUS_BEGIN = "HID_FOCUS_BEGIN";
            public const string HID_FOCUS_FINISH = "HID_FOCUS_FINISH";
            public const string HID_S_AF = "HID_S_AF";
            public const string HID_C_AF = "HID_C_AF";
            public const string CAMERA_EXPOSURE_CHANGE = "CAMERA_EXPOSURE_CHANGE";
        }

        private static CameraManager m_manager = null;

        DispatcherTimer updateSelfInformation;
        /// <summary>
        /// Captured when the singleton is constructed, so the refresh timer built in attachDevice
        /// ticks on that thread's dispatcher even when attachDevice runs on a timer thread.
        /// </summary>
        Dispatcher m_MonitorDispatcher = Dispatcher.CurrentDispatcher;
        /// <summary>
        /// Guards m_CameraList; the cameras getter, the USB rescan, the refresh tick, the network
        /// scan checks and the add and remove calls all take it.
        /// </summary>
        object lockObj = new object();
        List<Camera> m_CameraList = new List<Camera>();

        /// <summary>
        /// Raises ScanIPCamera every 10000 ms on a thread-pool thread once init has wired Elapsed
        /// and set AutoReset; nothing starts it before startMonitor.
        /// </summary>
        System.Timers.Timer scanNetCameraTimer = new System.Timers.Timer(10000);    // 10 secs
        System.Timers.Timer pingIP_Timer = new System.Timers.Timer(10000);   // 10 secs

        /// <summary>
        /// Makes repeated startMonitor calls no-ops until stopMonitor runs, and makes stopMonitor a
        /// no-op before any start.
        /// </summary>
        bool m_IsMonitoring = false;
        /// <summary>
        /// When false, devices whose path lacks the vid_1778 fragment are still built as
        /// OtherUVCCamera but are not added to the list.
        /// </summary>
        bool m_IsSupportOtherUVCCamera = false;

        /// <summary>
        /// Wi-Fi profile name of the most recently seen connected interface; detachNetCameraDevice
        /// looks for "&lt;gatewayName&gt; #1" and clears this field after removing that camera.
        /// </summary>
        string gatewayName = "";
        #region Singleton
        /// <summary>
        /// Private, so the only instance comes from sharedManager; it only wires the network timer,
        /// and no scanning happens until startMonitor.
        /// </summary>
        CameraManager()
        {
            init();
 
        }
        #endregion

        #region startMonitor & stopMonitor
        ManagementEventWatcher watcherAttach;
        ManagementEventWatcher watcherRemove;

        /// <summary>
        /// The order of steps is deliberate: the USB list is filled before the WMI watchers start,
        /// then one network scan runs synchronously on the calling thread. After a one-second sleep
        /// of that same thread, the repeating timer starts.
        /// </summary>
        public void startMonitor(bool isSupportOtherUVCCamera = false)
        {
            if (!m_IsMonitoring)
            {
                // Log entries are Hashtables keyed "0" to "6": message, file name, line number,
                // method, calling method, error text and stack trace. They are posted under the
                // name "LogKit".
                Hashtable ht = new Hashtable();
                ht.Add("0", "CameraManager.cs; start set scan camera status");
                ht.Add("1", new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName());
                ht.Add("2", new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                ht.Add("3", new System.Diagnostics.StackTrace(true).GetFrame(0).GetMethod().Name);
                ht.Add("4", new System.Diagnostics.StackTrace(true).GetFrame(1).GetMethod().Name);
                ht.Add("5", "");
                ht.Add("6", null);
                com.dormetro.Presenter.ToolKit.NotificationCenter.defaultCenter.postNotification("LogKit", this, ht);

                // Stored before the first scan so that scanUVCCameras already applies it.
                m_IsSupportOtherUVCCamera = isSupportOtherUVCCamera;

                sharedManager.scanUVCCameras();
                startUSBHandler();
                m_IsMonitoring = true;

                sharedManager.ScanIPCamera();
                if (!scanNetCameraTimer.Enabled)
                {
                    Thread.Sleep(1000);
                    scanNetCameraTimer.Start();
                }
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread, not the UI thread, so the scan below must take lockObj
        /// itself before reading the list.
        /// </summary>
        void scanNetCameraTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            ScanIPCamera();
        }

        /// <summary>
        /// Posts DeviceDetached with a null sender for each listed camera, but leaves the cameras
        /// in the list and does not call prepareToDetach. It then disposes the network timer and
        /// ends the whole process with Environment.Exit, so nothing after the call runs.
        /// </summary>
        public void stopMonitor()
        {
            if (m_IsMonitoring)
            {
                stopUSBHandler();
                m_IsMonitoring = false;
                for (int i = 0; i < m_CameraList.Count; ++i)
                {
                    com.dormetro.Presenter.ToolKit.NotificationCenter.defaultCenter.postNotification(Notification.DeviceDetached, null, m_CameraList[i]);
                }
                scanNetCameraTimer.Stop();
                scanNetCameraTimer.Dispose();
                if (updateSelfInformation != null && updateSelfInformation.IsEnabled)
                {
                    updateSelfInformation.Stop();
                }
                Environment.Exit(Environment.ExitCode);
            }
        }

        /// <summary>
        /// Pauses or resumes the periodic network scans without touching the USB watchers; resuming
        /// does not trigger an immediate scan.
        /// </summary>
        public void refreshScanNetCameraTimerState(bool isWork)
        {
            if (isWork)
            {
                scanNetCameraTimer.Start();
                return;
            }
            scanNetCameraTimer.Stop();
        }
        #endregion

       void startUSBHandler()
        {
            AddUSBRemovalHandler();
            AddUSBInsertionHandler();
        }

       /// <summary>
       /// The null checks cover a stop before any start; the watchers are stopped but not disposed
       /// or cleared.
       /// </summary>
       void stopUSBHandler()
       {
           if (watcherRemove != null)
           {
               watcherRemove.Stop();
           }
           if (watcherAttach!=null)
           {
               watcherAttach.Stop();
           }
       }
       void AddUSBRemovalHandler()
       {
            watcherRemove = new ManagementEventWatcher();
           watcherRemove.EventArrived += new EventArrivedEventHandler(USBRemoved);
           // In Win32_DeviceChangeEvent, EventType 3 means removal and 2 (below) means arrival.
           // The handlers ignore the event data, so any device change, not only a camera, triggers
           // a full video-input rescan.
           watcherRemove.Query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3");
           watcherRemove.Start();
       }

       void AddUSBInsertionHandler()
       {
           watcherAttach = new ManagementEventWatcher();
           watcherAttach.EventArrived += new EventArrivedEventHandler(USBAdded);
           watcherAttach.Query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2");
           watcherAttach.Start();
       }

       /// <summary>
       /// Runs on a WMI thread. Both timers are paused so the periodic refresh and the network scan
       /// do not touch the camera list during the rescan; the network scan resumes only if it was
       /// running.
       /// </summary>
       void USBAdded(object sender, EventArgs e)
       {
           if (updateSelfInformation != null && updateSelfInformation.IsEnabled)
           {
               updateSelfInformation.Stop();
           }
           bool isScanningNet = scanNetCameraTimer != null && scanNetCameraTimer.Enabled;
           if (isScanningNet)
           {
               scanNetCameraTimer.Stop();
           }
           // Invoke blocks this WMI thread until the rescan finishes on the application
           // dispatcher. DirectShow enumeration and the attach notifications therefore happen on
           // the UI thread, and the count check below sees the updated list.
           System.Windows.Application.Current.Dispatcher.Invoke(new Action(() => { 
           scanUVCCameras(); }));

           // Runs after the rescan; attachDevice may already have created and started a new
           // refresh timer during it, and detachDevice stops the timer when the list becomes
           // empty.
           if (m_CameraList.Count != 0)
           {
               if (updateSelfInformation != null || !updateSelfInformation.IsEnabled)
               {
                   updateSelfInformation.Start();
               }
           }
           if (isScanningNet)
           {
               scanNetCameraTimer.Start();
           }
       }

       /// <summary>
       /// Same sequence as USBAdded: pause both timers, rescan on the dispatcher, then resume. The
       /// rescan detaches each UVC camera whose device path is gone.
       /// </summary>
       void USBRemoved(object sender, EventArgs e)
       {

           if (updateSelfInformation != null && updateSelfInformation.IsEnabled)
           {
               updateSelfInformation.Stop();
           }
           bool isScanningNet = scanNetCameraTimer != null && scanNetCameraTimer.Enabled;
           if (isScanningNet)
           {
               scanNetCameraTimer.Stop();
           }
           System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
           {
               scanUVCCameras();
           }));
           if (m_CameraList.Count != 0)
           {
               if (updateSelfInformation != null || !updateSelfInformation.IsEnabled)
               {
                   updateSelfInformation.Start();
               }
           }
           if (isScanningNet)
           {
               scanNetCameraTimer.Start();
           }
       }
        /// <summary>
        /// Lazy creation without a lock; the first access is expected from one thread, the UI
        /// thread, whose dispatcher then runs the refresh timer.
        /// </summary>
        public static CameraManager sharedManager
        {
            get
            {
                if (m_manager == null)
                    m_manager = new CameraManager();
                return m_manager;
            }
        }

        /// <summary>
        /// Chooses the camera subclass by substring matches on the DirectShow device path. Paths
        /// containing vid_1778 are mapped by their pid_ fragment, and several pids share one class.
        /// A vid_1778 path with none of the listed pids falls through to return null, which
        /// scanUVCCameras skips. Any other path becomes an OtherUVCCamera.
        /// </summary>
        private Camera createDORMETROCameraInstance(DsDevice dsdevice)
        {
            string devicePath = dsdevice.DevicePath;
            // string.IndexOf(string) is case-sensitive, so the fragments must appear in lower case
            // in the path, and a fragment at index 0 does not count as a match.
            if (devicePath.IndexOf("vid_1778") > 0)
            {
                if (devicePath.IndexOf("pid_0204") > 0)
                {
                    return new P2V(dsdevice);
                }
                else if (devicePath.IndexOf("pid_0205") > 0)
                {
                    return new Ziggi(dsdevice);
                }
                else if (devicePath.IndexOf("pid_0206") > 0)
                {
                    return new ZiggiHD(dsdevice);
                }
                else if (devicePath.IndexOf("pid_0207") > 0)
                {
                    return new VZ_1(dsdevice);
                }
                else if (devicePath.IndexOf("pid_0208") > 0)
                {
                    return new P2V_R(dsdevice);
                }
                else if (devicePath.IndexOf("pid_0209") > 0)
                {
                    return new P2V_R(dsdevice);
                }
                else if (devicePath.IndexOf("pid_0210") > 0)
                {
                    return new ZiggiHD(dsdevice);
                }
                else if (devicePath.IndexOf("pid_0211") > 0)
                {
                    return new VZ_1(dsdevice);
                }
                else if (devicePath.IndexOf("pid_0212") > 0)
                {
                    return new ZiggiHD_2(dsdevice);
                }
                else if (devicePath.IndexOf("pid_0214") > 0)
                {
                    return new P2V_R(dsdevice);
                }
                else if (devicePath.IndexOf("pid_0215") > 0)
                {
                    return new VZ_1(dsdevice);
                }
                else if (devicePath.IndexOf("pid_0216") > 0)
                {
                    return new ZiggiHD(dsdevice);
                }
            }
            else
            {
                return new OtherUVCCamera(dsdevice);
            }
            //P2V_R(OpenMic,Non UVC device)-----0x0325:pid_0208, 0x0336:pid_0209, 0x0344:pid_0214
            //VZ_1(OpenMic,Non UVC device)-----0x0317:pid_0207, 0x0326:pid_0211, 0x0335:pid_0215
            //Ziggi HD OpenMic(Non UVC device)-----0x0330:pid_0210, 0x0336:pid_0216
            return null;
        }

        #region deviceManagement

        /* 背景：
         * audio manager、和midea server，只在UVCCam存在时才会发通知，且只要一个UVCCam存在，就会有通知
         * 所以该单例类可以采用定时监查机制:若camera1第一次存在，则CameraManager会通知presenter;
         * 若采取实时监查plugInCamera机制,第二个插入的camera会被检测到而被判断存在。
         * 
         * 2012-11-22 for net camera
         * 本来是在CameraManager中来扫描和维护相机列表（m_CameraList）的，但是考虑到网路相机与usb相机是两种不同的情况,
         * 而且我希望是将CameraManager对于相机的实例化放在使用时才进行，也就是如果IPAD或Mediaserver不需要扫描相机或可以避免
         * 相机的扫描。因此这里将网路相机的处理shu写在CameraManager
         */

        /// <summary>
        /// 扫描网路相机
        /// </summary>
        #region
        void init()
        {
            scanNetCameraTimer.AutoReset = true;
            scanNetCameraTimer.Elapsed += new System.Timers.ElapsedEventHandler(scanNetCameraTimer_Elapsed);
        }
        //检查USB、网路相机（每搜索一次10秒）以后main当中
       void scanUSBCameras()
       {
           
       }
        
        /// <summary>
        /// Brings the list in line with DirectShow's current video inputs in two passes under
        /// lockObj. First, each UVCCamera whose uuid is not among the current device paths is
        /// detached. Then each device path that no listed camera holds as uuid is turned into a
        /// camera, filtered, numbered and attached. Cameras that are not UVCCamera, such as
        /// NetCamera, are never removed here.
        /// </summary>
        void scanUVCCameras()
        {
            lock (lockObj)
            {
                DsDevice[] devices = DsDevice.GetDevicesOfCat(FilterCategory.VideoInputDevice);
                List<string> newDevicePathes = scanDevicePathes(devices);

                // Removals are collected first because detachDevice removes entries from
                // m_CameraList, and a List cannot change while the foreach above enumerates it.
                List<Camera> nonexistentCameraList = new List<Camera>();

                foreach (Camera camera in m_CameraList)
                {
                    UVCCamera uvcCamera = camera as UVCCamera;
                    if (uvcCamera != null)
                    {
                        if (!newDevicePathes.Contains(uvcCamera.uuid))
                        {
                            nonexistentCameraList.Add(camera);
                        }
                    }
                }

                foreach (Camera camera in nonexistentCameraList)
                {
                    detachDevice(camera);
                }

                foreach (DsDevice device in devices)
                {
                    if (!isExistingCamera(device.DevicePath))
                    {
                        Camera camera = createDORMETROCameraInstance(device);
                        bool isIntoCameraList = true;
                        // Only an OtherUVCCamera depends on the startMonitor flag; classes matched
                        // by pid are always eligible.
                        if (camera is OtherUVCCamera)
                        {
                            isIntoCameraList = m_IsSupportOtherUVCCamera;
                        }

                        // A null camera or one that reports no formats is not listed.
                        if (isIntoCameraList && camera != null && camera.supportedFormats().Count != 0)
                        {
                            // Picks the lowest free suffix. With "X #1" and "X #3" listed, i = 1
                            // is taken and i = 2 is free, so the new camera becomes "X #2". The
                            // loop ends because the list is finite.
                            for (int i = 1; true; i++)
                            {
                                string possibleCameraInstanceName = camera.shortModel + " #" + i;
                                bool isExisting = false;
                                for (int ii = 0; ii < m_CameraList.Count; ++ii)
                                {
                                    if (m_CameraList[ii].CameraInstanceName == possibleCameraInstanceName)
                                    {
                                        isExisting = true;
                                        break;
                                    }
                                }
                                if (!isExisting)
                                {
                                    camera.CameraInstanceName = possibleCameraInstanceName;
                                    break;
                                }
                            }

                            // attachDevice takes lockObj again; Monitor locks are re-entrant on
                            // the same thread, so this nested call does not block.
                            attachDevice(camera);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each Wi-Fi interface that is connected, this reads the profile name and the first
        /// gateway address. If no camera named "&lt;profile&gt; #1" is listed, it builds a
        /// NetCamera for port 8080 on that gateway and attaches it as "&lt;shortModel&gt; #1" when
        /// its type is not None. If such a camera is listed, it pings the gateway instead. A
        /// disconnected interface, or having no interfaces at all, detaches the network camera at
        /// once. Exceptions, such as an interface with no gateway address at index 0, are logged
        /// and not rethrown.
        /// </summary>
        private void ScanIPCamera()
        {
            WlanClient client = new WlanClient();
            if (client.Interfaces.Length > 0)
            {
                try
                {
                    for (int i = 0; i < client.Interfaces.Length; ++i)
                    {
                        if (client.Interfaces[i].InterfaceState == Wlan.WlanInterfaceState.Connected)
                        {
                            gatewayName = client.Interfaces[i].CurrentConnection.profileName;
                            IPAddress gateway = client.Interfaces[i].NetworkInterface.GetIPProperties().GatewayAddresses[0].Address;
                            bool isListed = false;
                            // A lock without braces covers only the for statement that follows, so
                            // the list is released before the NetCamera is built.
                            lock (lockObj)
                            for (int ii = 0; ii < m_CameraList.Count; ++ii)
                            {
                                if (m_CameraList[ii].CameraInstanceName == gatewayName + " #1")
                                {
                                    isListed = true;
                                    break;
                                }
                            }
                            if (!isListed)
                            {
                                NetCamera ncam = new NetCamera(gatewayName, gateway.ToString(), new IPEndPoint(gateway, 8080));
                                if (ncam.NetCameraType != CameraManager.NetCameraType.None)
                                {
                                    bool find = false;
                                    lock (lockObj)
                                    for (int ii = 0; ii < m_CameraList.Count; ii++)
                                    {
                                        if (m_CameraList[ii].CameraInstanceName == ncam.shortModel + " #1")
                                        {
                                            find = true;
                                        }
                                    }
                                    // A camera already listed under the same name is logged
                                    // instead of being attached a second time.
                                    if (!find)
                                    {
                                        ncam.CameraInstanceName = ncam.shortModel + " #1";
                                        attachDevice(ncam);
                                    }
                                    else
                                    {
                                        Hashtable pht = new Hashtable();
                                        pht.Add("0", "CameraManager.cs; get the same net camera that is already add to camera list");
                                        pht.Add("1", new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName());
                                        pht.Add("2", new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                                        pht.Add("3", new System.Diagnostics.StackTrace(true).GetFrame(0).GetMethod().Name);
                                        pht.Add("4", new System.Diagnostics.StackTrace(true).GetFrame(1).GetMethod().Name);
                                        pht.Add("5", "");
                                        pht.Add("6", null);
                                        com.dormetro.Presenter.ToolKit.NotificationCenter.defaultCenter.postNotification("LogKit", this, pht);
                                    }
                                }
                            }
                            else
                            {
                                // The ping blocks this timer thread, and connect_Count carries
                                // over between scans. Three failed scans in a row, about 30 s at
                                // the 10 s interval, detach the camera; any success resets the
                                // count to 0.
                                bool pingResult = PingIP(gateway.ToString());
                                if (!pingResult)
                                {
                                    ++connect_Count;
                                    if (connect_Count == 3)
                                    {
                                        detachNetCameraDevice();
                                        connect_Count = 0;   
                                    }
                                }
                                else
                                {
                                    connect_Count = 0; 
                                }
                            }
                        }
                        else
                        {
                            detachNetCameraDevice();
                        }
                    }
                }
                catch (Exception e)
                {
                    Hashtable ht = new Hashtable();
                    ht.Add("0", "CameraManager.cs");
                    ht.Add("1", new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName());
                    ht.Add("2", new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                    ht.Add("3", new System.Diagnostics.StackTrace(true).GetFrame(0).GetMethod().Name);
                    ht.Add("4", new System.Diagnostics.StackTrace(true).GetFrame(1).GetMethod().Name);
                    ht.Add("5", e.Message);
                    ht.Add("6", new System.Diagnostics.StackTrace(e));

                    com.dormetro.Presenter.ToolKit.NotificationCenter.defaultCenter.postNotification("LogKit", this, ht);
                }
            }
            else 
            {
                detachNetCameraDevice();   
            }
        }

        /// <summary>
        /// Counts consecutive failed gateway pings; it is shared by all interfaces and reset on
        /// success or after a detach.
        /// </summary>
        int connect_Count = 0;
        /// <summary>
        /// Loops over the cameras copy so that detachDevice can remove from the real list during
        /// the loop. It matches "&lt;gatewayName&gt; #1" and clears gatewayName after a removal.
        /// </summary>
        private void detachNetCameraDevice()
        {
            foreach (Camera camera in cameras)
            {
                if (camera.CameraInstanceName == gatewayName + " #1")
                {
                    detachDevice(camera);
                    gatewayName = "";
                }
            }
        }
        /// <summary>
        /// IPAddress.Parse throws on malformed text, and Ping.Send blocks for up to its default
        /// timeout. Any reply status other than Success counts as unreachable.
        /// </summary>
        private bool PingIP(string ipPath)
        {
            IPAddress ipa = System.Net.IPAddress.Parse(ipPath);
            System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping();

            System.Net.NetworkInformation.PingReply pr = ping.Send(ipa);
            ping.Dispose();
            if (pr.Status == System.Net.NetworkInformation.IPStatus.Success)
            {
                return true;
            }
            else 
            {
                return false;
            }
        }

        private void CameraManager_WlanConnectionNotification(Wlan.WlanNotificationData notifyData, Wlan.WlanConnectionNotificationData connNotifyData)
        {

        }

        #endregion
        /// <summary>
        /// Copies the device paths in enumeration order, keeping duplicates; an empty device array
        /// gives an empty list.
        /// </summary>
        private  List<string> scanDevicePathes(DsDevice[] devices)
        {
            List<string> devicePathes = new List<string>();
            foreach (DsDevice device in devices)
            {
                devicePathes.Add(device.DevicePath);
            }
            return devicePathes;
        }

        /// <summary>
        /// Linear search comparing a device path with each camera's uuid; scanUVCCameras calls it
        /// while holding lockObj.
        /// </summary>
        private bool isExistingCamera(string devicePath)
        {
            bool isExisting = false;
            foreach (Camera camera in m_CameraList)
            {
                if (devicePath == camera.uuid)
                {
                    isExisting = true;
                    break;
                }
            }
            return isExisting;
        }

        /// <summary>
        /// Ignores null and does not check for duplicates, so callers must do that. DeviceAttached
        /// is posted outside the lock, on whichever thread called this method. If no refresh timer
        /// is running, a new one is created on the captured dispatcher at Background priority with
        /// a 0.5 s interval. An existing stopped timer is replaced, not restarted.
        /// </summary>
        public void attachDevice(Camera camera)
        {
            if (camera != null)
            {
                lock (lockObj)
                {
                    m_CameraList.Add(camera);
                }
                com.dormetro.Presenter.ToolKit.NotificationCenter.defaultCenter.postNotification(Notification.DeviceAttached, this, camera);
                if (updateSelfInformation == null || !updateSelfInformation.IsEnabled)
                {
                    updateSelfInformation = null;
                    updateSelfInformation = new DispatcherTimer(DispatcherPriority.Background, m_MonitorDispatcher);
                    updateSelfInformation.Interval = TimeSpan.FromSeconds(0.5);
                    updateSelfInformation.Tick += new EventHandler(updateSelfInformation_Tick);
                    updateSelfInformation.Start();
                }

                
                if (camera is NetCamera)
                {
                    Hashtable ht = new Hashtable();
                    ht.Add("0", "CameraManager.cs; add camera: " + camera.CameraInstanceName + "; \n\tWayPath: " + (camera as NetCamera).GatewayPath);
                    ht.Add("1", new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName());
                    ht.Add("2", new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                    ht.Add("3", new System.Diagnostics.StackTrace(true).GetFrame(0).GetMethod().Name);
                    ht.Add("4", new System.Diagnostics.StackTrace(true).GetFrame(1).GetMethod().Name);
                    ht.Add("5", "");
                    ht.Add("6", null);
                    com.dormetro.Presenter.ToolKit.NotificationCenter.defaultCenter.postNotification("LogKit", this, ht);
                }
                else
                {
                    // Stays empty when the camera answers Unsupported, so the log line then shows
                    // an empty firmware version.
                    String cameraFirmwareVersion = "";
                    camera.getFirmwareVersion(out cameraFirmwareVersion);
                    Hashtable ht = new Hashtable();
                    ht.Add("0", "CameraManager.cs; add camera: " + camera.CameraInstanceName + "; \n\tdevice path: " + camera.devicePath + "; \n\tFirmwareVersion: " + cameraFirmwareVersion);
                    ht.Add("1", new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName());
                    ht.Add("2", new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                    ht.Add("3", new System.Diagnostics.StackTrace(true).GetFrame(0).GetMethod().Name);
                    ht.Add("4", new System.Diagnostics.StackTrace(true).GetFrame(1).GetMethod().Name);
                    ht.Add("5", "");
                    ht.Add("6", null);
                    com.dormetro.Presenter.ToolKit.NotificationCenter.defaultCenter.postNotification("LogKit", this, ht);
                }
            }
        }

        /// <summary>
        /// Runs on the monitor dispatcher every half second and calls updateSelfInfo on each camera
        /// while holding lockObj. List changes from other threads wait until every camera has
        /// finished.
        /// </summary>
        void updateSelfInformation_Tick(object sender, EventArgs e)
        {
            lock (lockObj)
            for (int i = 0; i < m_CameraList.Count; ++i)
            {
                m_CameraList[i].updateSelfInfo();
            }
        }

        /// <summary>
        /// Calls prepareToDetach while the camera is still listed, removes it under lockObj, then
        /// posts DeviceDetached and a log entry. A camera that is not in the list is ignored, but
        /// the empty-list check still runs, so the refresh timer stops whenever no cameras remain.
        /// </summary>
        private void detachDevice(Camera camera)
        {
            if (m_CameraList.Contains(camera))
            {
                camera.prepareToDetach();

                lock (lockObj)
                {
                    m_CameraList.Remove(camera);
                }
                com.dormetro.Presenter.ToolKit.NotificationCenter.defaultCenter.postNotification(Notification.DeviceDetached, this, camera);

                Hashtable ht = new Hashtable();
                ht.Add("0", "CameraManager.cs; remove camera: " + camera.CameraInstanceName);
                ht.Add("1", new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileName());
                ht.Add("2", new System.Diagnostics.StackTrace(true).GetFrame(0).GetFileLineNumber());
                ht.Add("3", new System.Diagnostics.StackTrace(true).GetFrame(0).GetMethod().Name);
                ht.Add("4", new System.Diagnostics.StackTrace(true).GetFrame(1).GetMethod().Name);
                ht.Add("5", "");
                ht.Add("6", null);
                com.dormetro.Presenter.ToolKit.NotificationCenter.defaultCenter.postNotification("LogKit", this, ht);
            }
            if (m_CameraList.Count == 0)
            {
                if (updateSelfInformation != null && updateSelfInformation.IsEnabled)
                {
                    updateSelfInformation.Stop();
                }
            }
        }
        #endregion
    }
}
