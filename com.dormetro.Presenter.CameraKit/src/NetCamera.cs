/*
 * Drives a camera reached over HTTP at GatewayPath. The constructor probes two CGI endpoints to
 * choose the IZiggi or WS01 type and sets capability flags. setNetCamera then fetches the
 * resolution list with the stored account and password and builds a polling timer, and setFormat
 * sends the chosen resolution and starts that timer. Each tick, serialized by pollingLock, rereads
 * device values for IZiggi and posts exposure and focus notifications through NotificationCenter,
 * or only reprobes for WS01. Every request goes through UrlRequest, which yields null on failure,
 * and a login answer of -1 posts WifiLogin_Manager so credentials can be supplied.
 */
namespace com.dormetro.Presenter.CameraKit
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Net;
    using System.Timers;
    using com.dormetro.Presenter.ToolKit;
    using Newtonsoft.Json.Linq;
    using System.Collections;
    using System.Diagnostics;
    using DirectShowLib;
    using System.Drawing.Imaging;
    using System.Net.NetworkInformation;
    using System.Reflection;

    public class NetCamera : Camera
    {
        #region Properties

        /// <summary>
        /// Reset Resolution Delegate
        /// </summary>
        /// <param name="formatIndex"></param>
        public delegate void NetCamera_ResetResolution(int formatIndex);

        /// <summary>
        /// Router name given to the constructor; model and shortModel are built from it.
        /// </summary>
        private string cameraName;
        /// <summary>
        /// DeviceAccount and DevicePassword are sent URL-escaped as id and pwd in api.cgi queries;
        /// getAllResolution sends nothing while either is null.
        /// </summary>
        public string DeviceAccount;
        public string DevicePassword;
        public IPEndPoint DeviceIPEndPoint;
        public string GatewayPath;
        /// <summary>
        /// Created only by setNetCamera for a recognised type, started by setFormat, and stopped
        /// and disposed by DeviceDisconnected or the finalizer; stays null for type None.
        /// </summary>
        private System.Timers.Timer pollingTimers;
        /// <summary>
        /// Taken with TryEnter around each tick so that two ticks never run at the same time.
        /// </summary>
        private readonly object pollingLock = new object();
        /// <summary>
        /// Only checked for null: while it is null, a tick returns before posting any exposure or
        /// focus notification.
        /// </summary>
        public System.Threading.SynchronizationContext sync;
        private CameraManager.NetCameraType m_NetCameraType;
        /// <summary>
        /// Together with oldStatus, tracks one focus cycle across ticks so that HID_FOCUS_BEGIN and
        /// HID_FOCUS_FINISH are each posted once per cycle.
        /// </summary>
        private bool isFocusButtonPress;
        private int oldStatus;

        /// <summary>
        /// Cleared at the start of setFormat and set again as soon as GatewayPath is known, before
        /// the resolution request is sent.
        /// </summary>
        public bool videoIsReady;

        /// <summary>
        /// Last format applied or requested; getFormat returns it and getCurrentResolution falls
        /// back to its size.
        /// </summary>
        protected VideoResolutionFormat m_videoFormat;

        /// <summary>
        /// Fields read from the JSON reply to set_hid.cgi with command=10; each member maps to one
        /// JSON key, such as Exposure or Focus Mode.
        /// </summary>
        private enum deviceValueItem
        {
            Status,
            Exposure,
            FocusMode,
            FocusStatus,
            PowerFrequency
        }

        /// <summary>
        /// The numeric value is sent as the command parameter of set_hid.cgi; for example, Exposure
        /// becomes command=3.
        /// </summary>
        public enum deviceSetItem
        {
            Power = 0x01,
            AEON = 0x02,
            Exposure = 0x03,
            Focus = 0x04
        }

        /// <summary>
        /// Set once by the constructor, and reset to None by setNetCamera when a camera that logs
        /// in lists no resolutions.
        /// </summary>
        public CameraManager.NetCameraType NetCameraType
        {
            get { return m_NetCameraType; }
        }

        /// <summary>
        /// Check CameraName is WS01
        /// </summary>
        /// <returns></returns>
        private bool CheckWS01()
        {
            if (GatewayPath != null)
            {
                // A 200 answer to a bare api.cgi request marks the camera as WS01; any other
                // status, or a request that fails, gives false.
                string url = "http://" + GatewayPath + "/api.cgi";

                HttpWebResponse response = UrlRequest(url);

                if (response == null)
                    return false;

                // The using disposes the response once its status has been read.
                using (response)
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }


        /// <summary>
        /// Check CameraName is iZiggi type
        /// </summary>
        /// <returns></returns>
        private bool CheckIZiggi()
        {
            if (GatewayPath != null)
            {
                // Probed before api.cgi in the constructor, so a device that answers both
                // endpoints is taken as IZiggi.
                string url = "http://" + GatewayPath + "/ipevoapi.cgi";

                HttpWebResponse response = UrlRequest(url);

                if (response == null)
                    return false;

                using (response)
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        public string SettingUrl
        {
            // Prefixes GatewayPath with the http scheme; a null GatewayPath yields the bare
            // prefix.
            get { return @"http://" + GatewayPath; }
        }

        #endregion

        #region -- Wifi Setting -- 
        /// <summary>
        /// Reused for every WifiLogin_Manager post: it is cleared and refilled with Camera, Type
        /// and Data each time.
        /// </summary>
        Hashtable setWifiLoginInformation = new Hashtable();
        #endregion

        #region -- CameraKit Function -- 

        /// <summary>
        /// Runs both HTTP probes synchronously, so construction can wait as long as UrlRequest's
        /// timeout for each probe; the detected type decides which capability flags are switched
        /// off.
        /// </summary>
        public NetCamera(string routerName, string gatewayPath, IPEndPoint deviceIPEndPoint)
        {
            cameraName = routerName;
            GatewayPath = gatewayPath;
            DeviceIPEndPoint = deviceIPEndPoint;

            if (CheckIZiggi())
            {
                m_NetCameraType = CameraManager.NetCameraType.IZiggi;

                // Resolution is enabled and both exposure flags are cleared; other flags keep the
                // values they already had.
                m_Capability[Camera.Capability.Resolution] = true;

                m_Capability[Camera.Capability.Exposure] = false;
                m_Capability[Camera.Capability.AutoExposure] = false;
            }
            else if (CheckWS01())
            {
                // WS01 gets no resolution, manual focus, white balance or exposure control.
                m_NetCameraType = CameraManager.NetCameraType.WS01;
                m_Capability[Camera.Capability.Resolution] = false;
                m_Capability[Camera.Capability.ManualFocus] = false;
                m_Capability[Camera.Capability.WhiteBalance] = false;

                m_Capability[Camera.Capability.Exposure] = false;
                m_Capability[Camera.Capability.AutoExposure] = false;
            }
            else
            {
                // With None, later device methods take their fallback paths and setNetCamera
                // builds no timer.
                m_NetCameraType = CameraManager.NetCameraType.None;
            }
        }

        /// <summary>
        /// Starts at -1 so that the first reading that differs posts CAMERA_EXPOSURE_CHANGE;
        /// afterwards it holds the last posted exposure.
        /// </summary>
        private int lastExposureValue = -1;

        /// <summary>
        /// For CameraKit set all resolution and fps 
        /// </summary>
        /// <returns></returns>
        public bool setNetCamera()
        {
            bool isLogin = false;

            // getAllResolution appends to allResolutionList and returns that same list, so
            // emptying it first keeps a second call from doubling the entries.
            allResolutionList.Clear();

            allResolutionList = getAllResolution(GatewayPath, ref isLogin);

            // A camera that logs in but lists no resolutions is demoted to None, which skips the
            // timer below; a failed login keeps the probed type.
            if (isLogin)
            {
                if (allResolutionList == null || allResolutionList.Count == 0)
                {
                    m_NetCameraType = CameraManager.NetCameraType.None;
                }
            }

            if (m_NetCameraType != CameraManager.NetCameraType.None)
            {
                // IZiggi is polled every second and WS01 every three seconds.
                if (m_NetCameraType == CameraManager.NetCameraType.IZiggi)
                {
                    pollingTimers = new System.Timers.Timer(1000);
                }
                else if (m_NetCameraType == CameraManager.NetCameraType.WS01)
                {
                    pollingTimers = new System.Timers.Timer(3000);
                }
                // A tick that comes while the previous one still waits on the camera is skipped.
                pollingTimers.Elapsed += delegate (object timer, ElapsedEventArgs args)
                {
                    // System.Timers.Timer raises Elapsed on pool threads, so slow HTTP ticks could
                    // otherwise overlap.
                    if (System.Threading.Monitor.TryEnter(pollingLock))
                    {
                        try
                        {
                            deviceValueTimer_Elapsed(timer, args);
                        }
                        finally
                        {
                            System.Threading.Monitor.Exit(pollingLock);
                        }
                    }
                };
            }

            // True only when the device answered login 0; it is false when the request failed or
            // the credentials were missing or rejected.
            return isLogin;
        }

        /// <summary>
        /// Ordered by getAllResolution; supportedFormats hands out this same instance, and
        /// ResetResolution reports indexes into it.
        /// </summary>
        public List<VideoResolutionFormat> allResolutionList = new List<VideoResolutionFormat>();

        /// <summary>
        /// For WS01, a tick only repeats the api.cgi probe and discards its result. For IZiggi, it
        /// first resends a resolution whose request failed, then reads the device values and posts
        /// notifications.
        /// </summary>
        private void deviceValueTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (m_NetCameraType == CameraManager.NetCameraType.WS01)
            {
                CheckWS01();
                return;
            }

            else if (m_NetCameraType == CameraManager.NetCameraType.IZiggi)
            {
                // Set by setFormat_WebResponse when its request got no response; new_Format holds
                // the format to resend.
                if (isResponse_format_null)
                {
                    setFormat(new_Format);
                }

                // A Status of 1 means the camera returned valid values; GetDeviceValue gives -1 on
                // any failure, which skips the rest of the tick. Each further read below is its
                // own request.
                if (GetDeviceValue(deviceValueItem.Status) == 1)
                {
                    Dictionary<deviceValueItem, int> valueD;
                    valueD = getAllDeviceValue();

                    if (sync == null || valueD == null)
                        return;

                    // The change is detected from valueD, but the value that is stored and posted
                    // comes from a fresh GetDeviceValue request; Lock carries the flag set by
                    // setAutoExposureLock.
                    if (lastExposureValue != valueD[deviceValueItem.Exposure])
                    {
                        lastExposureValue = GetDeviceValue(deviceValueItem.Exposure);
                        Console.WriteLine(GetDeviceValue(deviceValueItem.Exposure));
                        Hashtable info = new Hashtable();
                        info.Add("Camera", this);
                        info.Add("ExposureValue", lastExposureValue);
                        info.Add("Lock", netCamera_auto_exposure_isLock);

                        NotificationCenter.defaultCenter.postNotification("CAMERA_EXPOSURE_CHANGE", this, info);
                    }


                    // Focus mode is posted on every tick, not only when it changes: 0 as HID_S_AF
                    // and 1 as HID_C_AF; other values post nothing.
                    int focusMode = valueD[deviceValueItem.FocusMode];
                    switch (focusMode)
                    {
                        case 0:
                            {
                                Hashtable info = new Hashtable();
                                info.Add("Camera", this);
                                info.Add("FocusMode", 0);

                                NotificationCenter.defaultCenter.postNotification("HID_S_AF", this, info);
                            }
                            break;
                        case 1:
                            {
                                Hashtable info = new Hashtable();
                                info.Add("Camera", this);
                                info.Add("FocusMode", 1);

                                NotificationCenter.defaultCenter.postNotification("HID_C_AF", this, info);
                            }
                            break;
                        default:
                            break;
                    }

                    // Example across ticks: a FocusStatus of 1 sets oldStatus to 1, so
                    // HID_FOCUS_BEGIN is posted and oldStatus drops to 0. Further readings of 1
                    // post nothing, and the first 0 clears isFocusButtonPress and posts
                    // HID_FOCUS_FINISH.
                    if (valueD[deviceValueItem.FocusStatus] == 1)
                    {
                        if (!isFocusButtonPress)
                        {
                            oldStatus = valueD[deviceValueItem.FocusStatus];
                        }
                        isFocusButtonPress = true;
                    }

                    if (isFocusButtonPress)
                    {
                        switch (valueD[deviceValueItem.FocusStatus])
                        {
                            case 0:
                                {
                                    isFocusButtonPress = false;
                                    Hashtable info = new Hashtable();
                                    info.Add("Camera", this);
                                    // The FocusStatus value posted is the reverse of the device
                                    // reading: FINISH carries 1 and BEGIN carries 0.
                                    info.Add("FocusStatus", 1);

                                    NotificationCenter.defaultCenter.postNotification("HID_FOCUS_FINISH", this, info);
                                }
                                break;
                            case 1:
                                {
                                    if (oldStatus == 1)
                                    {
                                        oldStatus = 0;
                                        Hashtable info = new Hashtable();
                                        info.Add("Camera", this);
                                        info.Add("FocusStatus", 0);

                                        NotificationCenter.defaultCenter.postNotification("HID_FOCUS_BEGIN", this, info);
                                    }
                                }
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops and disposes the timer if one was created; DeviceDisconnected does the same when
        /// the camera is detached.
        /// </summary>
        ~NetCamera()
        {
            if (pollingTimers != null)
            {
                pollingTimers.Stop();
                pollingTimers.Dispose();
            }
        }

        public override string model
        {
            get { return "DORMETRO " + cameraName; }
        }

        public override string shortModel
        {
            get { return cameraName; }
        }

        /// <summary>
        /// Requests camlist=1 with the credentials and appends each CAM entry to allResolutionList.
        /// isLogin is set to true only for login 0 and to false for -1, a non-200 status or a
        /// missing gateway or credentials. It is left as passed when UrlRequest returns null. The
        /// list comes back unchanged whenever no entries were parsed.
        /// </summary>
        public List<VideoResolutionFormat> getAllResolution(string gatewayPath, ref bool isLogin)
        {
            /*Return the allResolution in one time*/
            if (gatewayPath != null)
            {
                if (DeviceAccount != null && DevicePassword != null)
                {
                    // Credentials are escaped so that characters such as & or = cannot split the
                    // query.
                    string url = @"http://" + gatewayPath + @"/api.cgi?id=" + EscapeQueryValue(DeviceAccount) + @"&pwd=" + EscapeQueryValue(DevicePassword) + @"&camlist=1";

                    HttpWebResponse response = UrlRequest(url);

                    if (response == null)
                    {
                        return allResolutionList;
                    }

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (HttpWebResponse httpResponse = response)
                        {
                            if (httpResponse.StatusCode == HttpStatusCode.OK)
                            {
                                using (StreamReader reader = new StreamReader(httpResponse.GetResponseStream()))
                                {
                                    string temp = reader.ReadToEnd();
                                    JObject jsonParsed = JObject.Parse(temp);

                                    int parseInt;
                                    // A missing or non-numeric login field makes int.Parse throw,
                                    // and nothing here catches it.
                                    parseInt = int.Parse(jsonParsed["login"].ToString());

                                    if (parseInt == -1)
                                    {
                                        isLogin = false;
                                        setWifiLoginInformation.Clear();
                                        setWifiLoginInformation.Add("Camera", this);
                                        setWifiLoginInformation.Add("Type", CameraManager.SetWifiLoginType.GetAllResolution);
                                        setWifiLoginInformation.Add("Data", gatewayPath);
                                        NotificationCenter.defaultCenter.postNotification("WifiLogin_Manager", this, setWifiLoginInformation);
                                    }
                                    else if (parseInt == 0)
                                    {
                                        isLogin = true;

                                        JArray allResolution = jsonParsed["CAM"] as JArray;


                                        for (int i = 0; i < allResolution.Count; i++)
                                        {
                                            // Example entry: resolution "1280x720" with fps "30.0"
                                            // gives width 1280, height 720 and fps 30; the
                                            // fractional part of fps is dropped and every entry is
                                            // tagged MJPG.
                                            string[] resolution = allResolution[i]["resolution"].ToString().Split('x');
                                            string[] fps = allResolution[i]["fps"].ToString().Split('.');
                                            VideoResolutionFormat temp2;
                                            temp2.width = int.Parse(resolution[0]);
                                            temp2.height = int.Parse(resolution[1]);
                                            temp2.fps = int.Parse(fps[0]);
                                            temp2.mediaType = MediaSubType.MJPG;
                                            allResolutionList.Add(temp2);
                                        }

                                        // Only the first entry is repositioned: it goes before the
                                        // first later entry that is wider, and then the whole list
                                        // is reversed. Example widths [1920, 640, 1280]: removing
                                        // 1920 leaves [640, 1280], no entry is wider so 1920 goes
                                        // at the end, and reversing gives [1920, 1280, 640].
                                        if (allResolutionList.Count > 0)
                                        {
                                            VideoResolutionFormat top = allResolutionList[0];
                                            allResolutionList.RemoveAt(0);
                                            for (int i = 0; i <= allResolutionList.Count; i++)
                                            {
                                                if (i == allResolutionList.Count || allResolutionList[i].width > top.width)
                                                {
                                                    allResolutionList.Insert(i, top);
                                                    break;
                                                }
                                            }
                                            allResolutionList.Reverse();
                                        }
                                    }
                                }
                                return allResolutionList;
                            }
                        }
                    }
                    else
                    {
                        isLogin = false;
                        return allResolutionList;
                    }
                }
            }
            isLogin = false;
            return allResolutionList;
        }

        /// <summary>
        /// Asks for the active resolution with get_resolution=1. Falls back to m_videoFormat's size
        /// when the request returns null or isLogin ends false. Returns an empty Size when
        /// GatewayPath is null or the status is not 200. A parse exception is logged and leaves the
        /// result as it was, normally empty.
        /// </summary>
        public Size getCurrentResolution(ref bool isLogin)
        {
            Size resolutionTemp = new Size();
            if (GatewayPath != null)
            {
                // Unlike getAllResolution, null credentials are still sent, as empty id and pwd
                // values.
                string url = @"http://" + GatewayPath + @"/api.cgi?id=" + EscapeQueryValue(DeviceAccount) + @"&pwd=" + EscapeQueryValue(DevicePassword) + @"&get_resolution=1";

                HttpWebResponse response = UrlRequest(url);

                if (response == null)
                {
                    resolutionTemp = new Size(m_videoFormat.width, m_videoFormat.height);
                    return resolutionTemp;
                }

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (HttpWebResponse httpResponse = response)
                    {
                        if (httpResponse.StatusCode == HttpStatusCode.OK)
                        {
                            using (StreamReader reader = new StreamReader(httpResponse.GetResponseStream()))
                            {
                                try
                                {
                                    string temp = reader.ReadToEnd();

                                    JObject jsonParsed = JObject.Parse(temp);

                                    int parseInt;

                                    parseInt = int.Parse(jsonParsed["login"].ToString());

                                    if (parseInt == -1)
                                    {
                                        isLogin = false;
                                        setWifiLoginInformation.Clear();
                                        setWifiLoginInformation.Add("Camera", this);
                                        setWifiLoginInformation.Add("Type", CameraManager.SetWifiLoginType.GetCurrentResolution);
                                        setWifiLoginInformation.Add("Data", null);
                                        NotificationCenter.defaultCenter.postNotification("WifiLogin_Manager", this, setWifiLoginInformation);
                                    }
                                    else if (parseInt == 0)
                                    {
                                        isLogin = true;
                                    }

                                    if (isLogin)
                                    {
                                        JArray resolution = jsonParsed["GET_RESOLUTION"] as JArray;
                                        string resolutionString = resolution[0]["resolution"].ToString();
                                        string[] resolutionStringSplit = resolutionString.Split('x');
                                        // Example: "1920x1080" gives Size(1920, 1080).
                                        resolutionTemp = new Size(int.Parse(resolutionStringSplit[0]), int.Parse(resolutionStringSplit[1]));
                                    }
                                    else
                                    {
                                        resolutionTemp = new Size(m_videoFormat.width, m_videoFormat.height);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine(@"getCurrentResolution : " + ex.Message);
                                }
                            }
                        }
                    }
                }
            }

            return resolutionTemp;
        }

        #endregion

        #region -- HID-UVC Camera API -- 

        //ezHID...............................................................................
        /// <summary>
        /// Get All Device Value on ezHID
        /// </summary>
        /// <returns></returns>
        private Dictionary<deviceValueItem, int> getAllDeviceValue()
        {
            if (m_NetCameraType == CameraManager.NetCameraType.WS01)
            {
                return null;
            }
            else
            {
                if (GatewayPath != null)
                {
                    string url = "http://" + GatewayPath + "/set_hid.cgi?" + "command=10";

                    HttpWebResponse iZiggi_CGI_response = UrlRequest(url);

                    if (iZiggi_CGI_response == null)
                        return null;

                    if (iZiggi_CGI_response.StatusCode == HttpStatusCode.OK)
                    {
                        using (HttpWebResponse httpResponse = iZiggi_CGI_response)
                        {
                            if (httpResponse.StatusCode == HttpStatusCode.OK)
                            {
                                using (StreamReader reader = new StreamReader(httpResponse.GetResponseStream()))
                                {

                                    try
                                    {
                                        string temp = reader.ReadToEnd();
                                        JObject jsonParsed = JObject.Parse(temp);
                                        int status = int.Parse(jsonParsed["Status"].ToString());

                                        if (status == 1)
                                        {
                                            return new Dictionary<deviceValueItem, int>()
                                {
                                    { deviceValueItem.Status, status},
                                    { deviceValueItem.Exposure, int.Parse(jsonParsed["Exposure"].ToString())},
                                    { deviceValueItem.FocusMode, int.Parse(jsonParsed["Focus Mode"].ToString())},
                                    { deviceValueItem.FocusStatus, int.Parse(jsonParsed["Focus Status"].ToString())},
                                    { deviceValueItem.PowerFrequency, int.Parse(jsonParsed["Power Frequency"].ToString())}
                                };
                                        }
                                        return null;
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine(@"getAllDeviceValue" + ex.Message);
                                        return null;
                                    }
                                }
                            }
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Get Device Value
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private int GetDeviceValue(deviceValueItem item)
        {
            if (m_NetCameraType == CameraManager.NetCameraType.WS01)
            {
                return -1;
            }
            else
            {
                if (GatewayPath != null)
                {
                    string url = "http://" + GatewayPath + "/set_hid.cgi?" + "command=10";
                    HttpWebResponse iZiggi_CGI_response = UrlRequest(url);

                    if (iZiggi_CGI_response == null)
                        return -1;

                    if (iZiggi_CGI_response.StatusCode == HttpStatusCode.OK)
                    {
                        using (HttpWebResponse httpResponse = iZiggi_CGI_response)
                        {
                            if (httpResponse.StatusCode == HttpStatusCode.OK)
                            {
                                using (StreamReader reader = new StreamReader(httpResponse.GetResponseStream()))
                                {

                                    try
                                    {
                                        string temp = reader.ReadToEnd();
                                        JObject jsonParsed = JObject.Parse(temp);
                                        if (int.Parse(jsonParsed["Status"].ToString()) == 1)
                                        {
                                            int returnValue;
                                            switch (item)
                                            {
                                                case deviceValueItem.Status:
                                                    returnValue = int.Parse(jsonParsed["Status"].ToString());
                                                    break;
                                                case deviceValueItem.Exposure:
                                                    returnValue = int.Parse(jsonParsed["Exposure"].ToString());
                                                    break;
                                                case deviceValueItem.FocusMode:
                                                    returnValue = int.Parse(jsonParsed["Focus Mode"].ToString());
                                                    break;
                                                case deviceValueItem.FocusStatus:
                                                    returnValue = int.Parse(jsonParsed["Focus Status"].ToString());
                                                    break;
                                                case deviceValueItem.PowerFrequency:
                                                    returnValue = int.Parse(jsonParsed["Power Frequency"].ToString());
                                                    break;
                                                default:
                                                    returnValue = -1;
                                                    break;
                                            }
                                            return returnValue;
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Console.WriteLine(ex.Message);
                                    }
                                }
                            }
                        }
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Set Device Value
        /// </summary>
        /// <param name="item"></param>
        /// <param name="value"></param>
        /// <returns></returns>

        private bool SetDeviceValue(deviceSetItem item, int value)
        {
            if (m_NetCameraType == CameraManager.NetCameraType.WS01)
            {
                return false;
            }
            else
            {
                if (GatewayPath != null)
                {
                    string url = "http://" + GatewayPath + "/set_hid.cgi?" + "command=" + (int)item;
                    if (value.ToString() != null)
                    {
                        url = url + "&" + "value=" + value;
                    }

                    HttpWebResponse iZiggi_CGI_response = UrlRequest(url);

                    if (iZiggi_CGI_response == null)
                        return false;

                    if (iZiggi_CGI_response.StatusCode == HttpStatusCode.OK)
                    {
                        using (HttpWebResponse httpResponse = iZiggi_CGI_response)
                        {
                            if (httpResponse.StatusCode == HttpStatusCode.OK)
                            {
                                using (StreamReader reader = new StreamReader(httpResponse.GetResponseStream()))
                                {
                                    string temp = reader.ReadToEnd();
                                    JObject jsonParsed = JObject.Parse(temp);
                                    int replyto = int.Parse(jsonParsed["Status"].ToString());
                                    if (replyto == 1)
                                        return true;
                                    else
                                        return false;
                                }
                            }
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Run before the camera is detached; it only stops polling.
        /// </summary>
        public override void prepareToDetach()
        {
            DeviceDisconnected();
        }

        private void DeviceDisconnected()
        {
            if (pollingTimers != null)
            {
                pollingTimers.Stop();
                pollingTimers.Dispose();
            }
        }


        /// <summary>
        /// Returns the field itself rather than a copy, so callers see later changes made by
        /// setNetCamera.
        /// </summary>
        public override List<VideoResolutionFormat> supportedFormats()
        {
            return allResolutionList;
        }


        /// <summary>
        /// Last format the camera accepted; an fps of 0 marks that none has been recorded yet.
        /// </summary>
        VideoResolutionFormat current_Format = new VideoResolutionFormat();

        /// <summary>
        /// Format to resend on the next IZiggi tick after a resolution request got no response.
        /// </summary>
        VideoResolutionFormat new_Format = new VideoResolutionFormat();

        /// <summary>
        /// For either recognised type, stores the format, sends resolution=WxH to api.cgi and
        /// starts the timer if it is not running. Returns Succeeded whenever GatewayPath is set,
        /// whatever the camera replied; Failed when it is null; and Unsupported for type None. The
        /// tick calls this again to resend a failed request.
        /// </summary>
        public override CommendReturnValue setFormat(VideoResolutionFormat format)
        {
            videoIsReady = false;

            if (m_NetCameraType == CameraManager.NetCameraType.IZiggi || m_NetCameraType == CameraManager.NetCameraType.WS01)
            {
                m_videoFormat = format;

                if (GatewayPath != null)
                {
                    videoIsReady = true;
                    // Example: 1280x720 adds resolution=1280x720; fps and media type are not sent.
                    string url = "http://" + GatewayPath + "/api.cgi?id=" + EscapeQueryValue(DeviceAccount) + "&pwd=" + EscapeQueryValue(DevicePassword) + "&resolution=" + format.width + "x" + format.height;
                    // m_videoFormat ends up as the format the camera accepted, or as the previous
                    // one when it refused or the request failed.
                    m_videoFormat = setFormat_WebResponse(url, format);

                    if (pollingTimers != null)
                    {
                        if (!pollingTimers.Enabled)
                        {
                            pollingTimers.Start();
                        }
                    }
                    return CommendReturnValue.Succeeded;
                }
                return CommendReturnValue.Failed;
            }
            return CommendReturnValue.Unsupported;
        }

        /// <summary>
        /// Set when a resolution request gets no response, and cleared only when a later request is
        /// accepted.
        /// </summary>
        bool isResponse_format_null = false;

        /// <summary>
        /// Get the Camera_API response
        /// </summary>
        /// <param name="command"></param>
        /// <param name="format"></param>
        /// <returns></returns>
        private VideoResolutionFormat setFormat_WebResponse(string command, VideoResolutionFormat format)
        {
            /*First time's current_Format = default(m_videoFormat)*/
            if (current_Format.fps == 0)
            {
                current_Format = format;
            }

            HttpWebResponse response = UrlRequest(command);

            // With no response, the old format stays current and the requested one is queued for
            // the polling tick to resend.
            if (response == null)
            {
                new_Format = format;
                isResponse_format_null = true;
                return current_Format;
            }
            else if (response.StatusCode == HttpStatusCode.OK)
            {
                using (HttpWebResponse httpResponse = response)
                {
                    if (httpResponse.StatusCode == HttpStatusCode.OK)
                    {
                        using (StreamReader reader = new StreamReader(httpResponse.GetResponseStream()))
                        {
                            try
                            {
                                string temp = reader.ReadToEnd();
                                JObject jsonParsed = JObject.Parse(temp);

                                int parseInt;
                                parseInt = int.Parse(jsonParsed["login"].ToString());

                                JArray resolution = (JArray)jsonParsed["RESOLUTION"];

                                // A resolution of "-1" in the reply means refused: the previous
                                // format is restored and any queued retry stays pending; otherwise
                                // the new format becomes current.
                                if (resolution[0]["resolution"].ToString().CompareTo("-1") == 0)
                                {
                                    m_videoFormat = current_Format;
                                }
                                else
                                {
                                    current_Format = format;
                                    isResponse_format_null = false;
                                }

                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine(@"reader.ReadToEnd() : " + ex.Message);
                            }
                        }
                    }
                }
            }
            return current_Format;
        }

        /// <summary>
        /// Assigned by the owner; ResetResolution invokes it only when a matching entry exists.
        /// </summary>
        public NetCamera_ResetResolution NetCamera_ResetResolutionCallBack;

        /// <summary>
        /// Reports the index of the first allResolutionList entry whose width and height match the
        /// camera's active size; nothing is called when none matches or the callback is null.
        /// Example: with [1920x1080, 1280x720] and the camera at 1280x720, the callback receives 1.
        /// </summary>
        public void ResetResolution()
        {
            bool isLogin = true;
            getCurrentResolution(ref isLogin);

            Size size = getCurrentResolution(ref isLogin);

            for (int i = 0; i < allResolutionList.Count; i++)
            {
                if (allResolutionList[i].width == size.Width && allResolutionList[i].height == size.Height)
                {
                    if (NetCamera_ResetResolutionCallBack != null)
                    {
                        NetCamera_ResetResolutionCallBack(i);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Every type, including None, returns the cached m_videoFormat as Succeeded without making
        /// a request.
        /// </summary>
        public override CommendReturnValue getFormat(out VideoResolutionFormat format)
        {
            switch (m_NetCameraType)
            {
                case CameraManager.NetCameraType.WS01:
                    format = m_videoFormat;
                    return CommendReturnValue.Succeeded;
                case CameraManager.NetCameraType.IZiggi:
                    format = m_videoFormat;
                    return CommendReturnValue.Succeeded;
                default:
                    format = m_videoFormat;
                    return CommendReturnValue.Succeeded;
            }
            
        }

        /// <summary>
        /// Picks the last supported entry of exactly 1024x768; when there is none, a default-valued
        /// format is still returned as Succeeded.
        /// </summary>
        public override CommendReturnValue getDefaultFormat(out VideoResolutionFormat format)
        {
            VideoResolutionFormat temp = new VideoResolutionFormat();
            foreach (VideoResolutionFormat v in supportedFormats())
            {
                if (v.width == 1024 && v.height == 768)
                {
                    temp = v;
                }
            }
            format = temp;
            return CommendReturnValue.Succeeded;
        }

        /// <summary>
        /// Reads FocusMode through getAllDeviceValue; a null result throws when indexed and is
        /// caught, giving value 1 and Unsupported.
        /// </summary>
        public override CommendReturnValue getFocus(out short value, PropertyValueType type)
        {
            if (m_NetCameraType == CameraManager.NetCameraType.WS01)
            {
                value = 1;
                return CommendReturnValue.Unsupported;
            }

            try
            {
                value = (short)getAllDeviceValue()[deviceValueItem.FocusMode];
                return CommendReturnValue.Succeeded;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                value = 1;
                return CommendReturnValue.Unsupported;
            }
        }

        /// <summary>
        /// isFocus true is sent to the device as value 0.
        /// </summary>
        public override void startFocus()
        {
            setFocus(true, 0);
        }

        /// <summary>
        /// Maps isFocus true to 0 and false to 1 for the Focus command, sends it once more if the
        /// first send fails, and returns Succeeded regardless of the device replies.
        /// </summary>
        public override CommendReturnValue setFocus(bool isFocus, short focusDistance)
        {
            if (m_NetCameraType == CameraManager.NetCameraType.WS01)
            {
                return CommendReturnValue.Unsupported;
            }

            int setValue = 0;
            if (isFocus == true)
            {
                setValue = 0;
            }
            else
            {
                setValue = 1;
            }

            if (!SetDeviceValue(deviceSetItem.Focus, setValue))
            {
                SetDeviceValue(deviceSetItem.Focus, setValue);
            }
            return CommendReturnValue.Succeeded;
        }

        /// <summary>
        /// Held only locally and forwarded as Lock in CAMERA_EXPOSURE_CHANGE; setAutoExposureLock
        /// sends nothing to the device.
        /// </summary>
        private bool netCamera_auto_exposure_isLock;
        public override CommendReturnValue setAutoExposureLock(bool value)
        {
            if (m_NetCameraType == CameraManager.NetCameraType.WS01)
            {
                return CommendReturnValue.Unsupported;
            }
            netCamera_auto_exposure_isLock = value;
            return CommendReturnValue.Succeeded;
        }

        /// <summary>
        /// Clears the lock flag around the send and restores it afterwards, so the flag reads false
        /// only while the request runs; a failed send is tried once more and the result is always
        /// Succeeded for IZiggi.
        /// </summary>
        public override CommendReturnValue setExposure(short value)
        {
            if (m_NetCameraType == CameraManager.NetCameraType.WS01)
            {
                value = 8;
                return CommendReturnValue.Unsupported;
            }

            var currentIsLock = netCamera_auto_exposure_isLock;
            if (currentIsLock)
            {
                setAutoExposureLock(false);
            }

            if (!SetDeviceValue(deviceSetItem.Exposure, value))
            {
                SetDeviceValue(deviceSetItem.Exposure, value);
            }

            if (currentIsLock)
            {
                setAutoExposureLock(true);
            }

            return CommendReturnValue.Succeeded;
        }

        /// <summary>
        /// One command=10 request; a failed read gives -1 cast to short, still returned as
        /// Succeeded.
        /// </summary>
        public override CommendReturnValue getExposure(out short value, PropertyValueType type)
        {
            if (m_NetCameraType == CameraManager.NetCameraType.WS01)
            {
                value = 8;
                return CommendReturnValue.Unsupported;
            }
            value = (short)GetDeviceValue(deviceValueItem.Exposure);
            return CommendReturnValue.Succeeded;
        }


        /// <summary>
        /// Fixed value for every type; no request is made.
        /// </summary>
        public override CommendReturnValue getDefaultExposure(out short value)
        {
            value = 8;
            return CommendReturnValue.Succeeded;
        }

        #endregion

        /// <summary>
        /// Null becomes an empty value; otherwise reserved characters are percent-encoded, so
        /// "a&amp;b" becomes "a%26b".
        /// </summary>
        private static string EscapeQueryValue(string value)
        {
            return value == null ? string.Empty : Uri.EscapeDataString(value);
        }

        /// <summary>
        /// HttpWebResponse Request Function
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private HttpWebResponse UrlRequest(string url)
        {
            HttpWebResponse response = null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Timeout = 30000; //30sec

                response = (HttpWebResponse)request.GetResponse();
                return response;
            }
            catch (Exception ex)
            {
                // Keys 1 to 4 describe a new trace taken here (this method and its caller), not
                // the exception; key 6 carries the exception's own trace.
                Hashtable info = new Hashtable();
                info.Add("0", "NetCamera.cs");
                info.Add("1", new StackTrace(true).GetFrame(0).GetFileName());
                info.Add("2", new StackTrace(true).GetFrame(0).GetFileLineNumber());
                info.Add("3", new StackTrace(true).GetFrame(0).GetMethod().Name);
                info.Add("4", new StackTrace(true).GetFrame(1).GetMethod().Name);
                info.Add("5", ex.Message);
                info.Add("6", new StackTrace(ex));
                NotificationCenter.defaultCenter.postNotification("LogKit", this, info);
                Console.WriteLine(@"UrlRequest : " + ex.Message);
                return response;
            }
        }
    }
}
