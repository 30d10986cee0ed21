/*
 * Models a capture device and its settings in a uniform way. VideoResolutionFormat describes one
 * capture mode. The abstract Camera answers every format and image-setting call with Unsupported
 * and a zeroed out value until a subclass overrides that call, so callers should check the
 * returned CommendReturnValue before trusting an out parameter. Subclasses declare extra features
 * by adding entries to the protected capability dictionary, which hasCapability reads. Each
 * instance gets a fresh Guid at construction, and its display text is the CameraInstanceName that
 * CameraManager assigns before attaching it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Management;

using DirectShowLib;
using Net = System.Management;
using NativeWifi;
using System.Windows;
using System.Windows.Threading;
namespace com.dormetro.Presenter.CameraKit
{
    /// <summary>
    /// Plain value for one capture mode; the default value has width and height 0, fps 0 and an
    /// unset media type.
    /// </summary>
    public struct VideoResolutionFormat
    {
        /// <summary>
        /// A 0 x 0 size is treated as the automatic mode and shown as "Auto"; otherwise width 1280
        /// and height 720 give "1280 x 720", with spaces around the x.
        /// </summary>
        public string resolutionString
        {
            get
            {
                if(this.width==0 && this.height==0)
                    return "Auto";
                return this.width.ToString() + " x " + this.height.ToString();
            }
        }

        public int width;
        public int height;
        /// <summary>
        /// DirectShow media subtype; ToString names only MJPG and YUY2, and any other subtype
        /// prints an empty label.
        /// </summary>
        public Guid mediaType;
        public int fps;
        /// <summary>
        /// Compact form with no spaces around the x: 640, 480, MJPG and 30 give "640x480 MJPG fps
        /// 30". An unrecognised subtype leaves two spaces before "fps".
        /// </summary>
        public override string ToString()
        {
            string tmpMediaType="";
            if (mediaType == MediaSubType.MJPG)
                tmpMediaType = "MJPG";
            else if (mediaType == MediaSubType.YUY2)
                tmpMediaType = "YUY2";
            return width + "x" + height + " " + tmpMediaType + " fps " + fps;
        }
    };

    public abstract class Camera
    {
        /// <summary>
        /// 继续保留uuid(现在成了cameraInstanceName)的原因是它可以支持用户对webcam的选择
        /// 即使当用户同时插入几个webcam时也可以让这个webcam(默认第一个)和API的一个device绑定
        /// </summary>
        public virtual string uuid
        {
            get
            {
                return m_UUID;
            }
            set
            {
                m_UUID = value;
            }
        }

        /// <summary>
        /// Written only in the constructor and exposed read-only through uniqueID, so it stays the
        /// same for the life of the object.
        /// </summary>
        private Guid m_GUID;

        public virtual Guid uniqueID
        {
            get
            {
                return m_GUID;
            }
        }
        /// <summary>
        /// 设备的唯一标示
        /// </summary>
        private string m_UUID;

        public virtual string model
        {
            get { return null; }
        }
        public virtual string shortModel
        {
            get { return null; }
        }
        public virtual string devicePath
        {
            get { return null; }
        }

        public enum Capability
        {
            Zoom,
            Mirror,
            Rotate,
            Resolution,
            Exposure,
            AutoExposure,
            WhiteBalance,
            ManualFocus,
        }

        /// <summary>
        /// A capability counts only when its key is present and set to true, so a missing key reads
        /// as false and subclasses can simply leave unsupported entries out.
        /// </summary>
        public bool hasCapability(Capability capability)
        {
            return m_Capability.ContainsKey(capability) && m_Capability[capability];
        }
        /// <summary>
        /// Filled by constructors: the base sets Zoom, Mirror and Rotate, and a subclass such as
        /// DummyCamera adds Resolution.
        /// </summary>
        protected Dictionary<Capability, bool> m_Capability = new Dictionary<Capability, bool>();

        #region Camera Setting
        /// <summary>
        /// Result of every setting call; the base class returns Unsupported everywhere, which keeps
        /// an absent feature distinct from Failed.
        /// </summary>
        public enum CommendReturnValue
        {
            Unsupported,
            Succeeded,
            Failed,
        }

        /// <summary>
        /// Every camera, including subclasses that chain to this constructor, starts with a new
        /// random Guid and with Zoom, Mirror and Rotate enabled.
        /// </summary>
        public Camera()
        {
            m_GUID = Guid.NewGuid();
            m_Capability[Capability.Zoom] = true;
            m_Capability[Capability.Mirror] = true;
            m_Capability[Capability.Rotate] = true;
        }

        // ONLY FOR LIBUVC
        public virtual void prepareToWork(){ }

        // ONLY FOR LIBUVC
        public virtual void prepareToDetach() { }

        /// <summary>
        /// CameraManager's half-second refresh timer calls this on every listed camera while
        /// holding the list lock; it does nothing unless overridden.
        /// </summary>
        public virtual void updateSelfInfo() { }

        /// <summary>
        /// Returns null rather than an empty list when unsupported. printCameraInfo checks for
        /// null, but the USB scan in CameraManager reads Count on the result, so a subclass built
        /// there is expected to return a list.
        /// </summary>
        public virtual List<VideoResolutionFormat> supportedFormats()
        {
            return null;
        }
        public virtual CommendReturnValue setFormat(VideoResolutionFormat format)
        {
            return CommendReturnValue.Unsupported;
        }
        /// <summary>
        /// When Unsupported is returned, the out value is the default 0 x 0 format, which
        /// resolutionString shows as "Auto".
        /// </summary>
        public virtual CommendReturnValue getFormat(out VideoResolutionFormat format)
        {
            format = new VideoResolutionFormat();
            return CommendReturnValue.Unsupported;
        }

        public virtual CommendReturnValue getDefaultFormat(out VideoResolutionFormat format)
        {
            format = new VideoResolutionFormat();
            return CommendReturnValue.Unsupported;
        }

        /// <summary>
        /// Uses the instance name, which stays null until it is assigned; CameraManager assigns
        /// names of the form "&lt;shortModel&gt; #n".
        /// </summary>
        public override string ToString()
        {
            return CameraInstanceName;
        }

        /// <summary>
        /// Writes one console line per format using VideoResolutionFormat.ToString, and prints
        /// nothing when the list is null.
        /// </summary>
        public void printCameraInfo()
        {
            List<VideoResolutionFormat> formats = supportedFormats();
            if (formats != null)
            {
                foreach (VideoResolutionFormat format in formats)
                {
                    Console.WriteLine(format.ToString());
                }
            }
        }
        /// <summary>
        /// Chooses what a getter reports: one of the range bounds, the default or the current
        /// setting.
        /// </summary>
        public enum PropertyValueType
        {
            Maximum,
            Minimum,
            Default,
            Current,
        }

        public enum AutoFocusMode
        {
            Unknown = 0,

            /// <summary>
            /// 单次的自动对焦
            /// </summary>
            Once = 1,
            /// <summary>
            /// 连续的自动对焦
            /// </summary>
            Continuous = 2
        };
    
        #region Brightness

        /// <summary>
        /// Every Int16 getter in this region follows one pattern: the out value is 0 and the result
        /// Unsupported unless overridden, so a 0 on its own does not show that the device reported
        /// zero.
        /// </summary>
        public virtual CommendReturnValue setBrightness(Int16 value)
        {
            return CommendReturnValue.Unsupported;
        }
        public virtual CommendReturnValue getBrightness(out Int16 value, PropertyValueType type)
        {
            value = 0;
            return CommendReturnValue.Unsupported;
        }
        #endregion

        #region Contrast
        public virtual CommendReturnValue setContrast(Int16 value)
        {
            return CommendReturnValue.Unsupported;
        }
        public virtual CommendReturnValue getContrast(out Int16 value, PropertyValueType type)
        {
            value = 0;
            return CommendReturnValue.Unsupported;
        }
        #endregion

        #region Gamma
        public virtual CommendReturnValue setGamma(Int16 value)
        {
            return CommendReturnValue.Unsupported;
        }
        public virtual CommendReturnValue getGamma(out Int16 value, PropertyValueType type)
        {
            value = 0;
            return CommendReturnValue.Unsupported;
        }
        #endregion

        #region Hue
        public virtual CommendReturnValue setHue(Int16 value)
        {
            return CommendReturnValue.Unsupported;
        }
        public virtual CommendReturnValue getHue(out Int16 value, PropertyValueType type)
        {
            value = 0;
            return CommendReturnValue.Unsupported;
        }
        #endregion

        #region Saturation
        public virtual CommendReturnValue setSaturation(Int16 value)
        {
            return CommendReturnValue.Unsupported;
        }
        public virtual CommendReturnValue getSaturation(out Int16 value, PropertyValueType type)
        {
            value = 0;
            return CommendReturnValue.Unsupported;
        }
        #endregion

        #region Sharpness
        public virtual CommendReturnValue setSharpness(Int16 value)
        {
            return CommendReturnValue.Unsupported;
        }
        public virtual CommendReturnValue getSharpness(out Int16 value, PropertyValueType type)
        {
            value = 0;
            return CommendReturnValue.Unsupported;
        }
        #endregion

        #region WhiteBalance
        public virtual CommendReturnValue setWhiteBalance(Int16 value)
        {
            return CommendReturnValue.Unsupported;
        }
        public virtual CommendReturnValue getWhiteBalance(out Int16 value, PropertyValueType type)
        {
            value = 0;
            return CommendReturnValue.Unsupported;
        }
        /// <summary>
        /// Delegate field that receives the camera and an Int16 white balance value when invoked;
        /// it is null until assigned.
        /// </summary>
        public deleWhiteBalanceCallback whitebalanceCallback;

        public virtual CommendReturnValue setAutoWhiteBalance(Boolean value)
        {
            return CommendReturnValue.Unsupported;
        }
        public virtual CommendReturnValue getAutoWhiteBalance(out Boolean value, PropertyValueType type)
        {
            value = false;
            return CommendReturnValue.Unsupported;
        }

        /// <summary>
        /// Takes the lock flag and the distance together in one call; the base ignores both.
        /// </summary>
        public virtual CommendReturnValue setFocus(Boolean isFocusLock, Int16 focusDistance)
        {
            return CommendReturnValue.Unsupported;
        }
        public virtual CommendReturnValue getFocus(out Int16 value, PropertyValueType type)
        {
            value = 0;
            return CommendReturnValue.Unsupported;
        }

        public virtual CommendReturnValue getFocusValue(out Int16 value, PropertyValueType type)
        {
            value = 0;
            return CommendReturnValue.Unsupported;
        }

        public delegate void deleWhiteBalanceCallback(Camera cam, Int16 value);
        public virtual CommendReturnValue setAutoExposureLock(Boolean value)
        {
            return CommendReturnValue.Unsupported;
        }
        public virtual CommendReturnValue getAutoExposureLock(out Boolean value)
        {
            value = false;
            return CommendReturnValue.Unsupported;
        }

        public virtual CommendReturnValue setExposure(Int16 value)
        {
            return CommendReturnValue.Unsupported;
        }
        public virtual CommendReturnValue getExposure(out Int16 value, PropertyValueType type)
        {
            value = 0;
            return CommendReturnValue.Unsupported;
        }
        /// <summary>
        /// Unlike getExposure, this takes no PropertyValueType.
        /// </summary>
        public virtual CommendReturnValue getDefaultExposure(out Int16 value)
        {
            value = 0;
            return CommendReturnValue.Unsupported;
        }
        #endregion WhiteBalance
        public enum PowerlineFrequency
        {

            /// <summary>
            /// The leading underscores are required because C# identifiers cannot start with a
            /// digit; _50Hz is also the out value the base getter reports.
            /// </summary>
            _50Hz, _60Hz
        }
        public virtual CommendReturnValue setFrequency(PowerlineFrequency value)
        {
            return CommendReturnValue.Unsupported;
        }
        public virtual CommendReturnValue getFrequency(out PowerlineFrequency value, PropertyValueType type)
        {
            value = PowerlineFrequency._50Hz;
            return CommendReturnValue.Unsupported;
        }

        #region getFirmwareVersionI
        /// <summary>
        /// Gives an empty string when unsupported. CameraManager.attachDevice logs whatever this
        /// returns for cameras that are not NetCamera.
        /// </summary>
        public virtual CommendReturnValue getFirmwareVersion(out String ver)
        {
            ver = "";
            return CommendReturnValue.Unsupported;
        }

        public virtual void startFocus() { }
        

        #endregion
        #endregion

        /// <summary>
        /// Serves as the uniqueness key when CameraManager numbers cameras, and as the lookup key
        /// for a network camera named "&lt;name&gt; #1".
        /// </summary>
        public virtual string CameraInstanceName
        {
            get
            {
                return m_CameraInstanceName;
            }
            set
            {
                m_CameraInstanceName = value;
            }
        }
        private string m_CameraInstanceName;
    }
}
