// Stand-in for DirectShowLib, the managed wrapper of DirectShow (a Windows host) and of the
// capture device behind it. A test or run plugs in virtual capture devices with
// VirtualCaptureDevice.Plug and takes them out with Unplug; DsDevice.GetDevicesOfCat lists the
// plugged ones. Each device keeps its current mode and its picture and camera-control values,
// each within a fixed range with a default, and refuses an out-of-range value, or any call once
// unplugged, with a failed HRESULT. VirtualCaptureDevice.HeldFormatBlocks counts the format
// blocks handed out and not yet freed with DsUtils.FreeAMMediaType.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        /// <summary>
        /// This is a new random Guid each run, and so are the other category, type and subtype
        /// Guids here except MJPG and YUY2. In DirectShowLib these are fixed, well-known Guids.
        /// </summary>
        public static readonly Guid VideoInputDevice = Guid.NewGuid();
    }

    public static class PinCategory
    {
        public static readonly Guid Capture = Guid.NewGuid();
    }

    public static class FormatType
    {
        public static readonly Guid VideoInfo = Guid.NewGuid();
    }

    public static class MediaType
    {
        public static readonly Guid Video = Guid.NewGuid();
    }

    public static class MediaSubType
    {
        public static readonly Guid MJPG = FourCC("MJPG");
        public static readonly Guid YUY2 = FourCC("YUY2");
        public static readonly Guid RGB32 = Guid.NewGuid();

        /// <summary>
        /// A FourCC subtype is the code in the first four bytes of the base media Guid.
        /// </summary>
        public static Guid FourCC(string code)
        {
            int value = code[0] | code[1] << 8 | code[2] << 16 | code[3] << 24;
            return new Guid(value, 0x0000, 0x0010, 0x80, 0x00, 0x00, 0xaa, 0x00, 0x38, 0x9b, 0x71);
        }
    }

    public enum VideoProcAmpProperty
    {
        Brightness,
        Contrast,
        Hue,
        Saturation,
        Sharpness,
        Gamma,
        /// <summary>
        /// WhiteBalance is 6 here. In DirectShowLib, ColorEnable has 6 and WhiteBalance 7, followed
        /// by BacklightCompensation and Gain, none of which exist here.
        /// </summary>
        WhiteBalance,
    }

    [Flags]
    public enum VideoProcAmpFlags
    {
        None = 0,
        Auto = 1,
        Manual = 2,
    }

    public enum CameraControlProperty
    {
        /// <summary>
        /// Focus is 0 here. DirectShowLib has Pan, Tilt, Roll, Zoom, Exposure and Iris ahead of it,
        /// which gives Focus 6.
        /// </summary>
        Focus,
    }

    [Flags]
    public enum CameraControlFlags
    {
        None = 0,
        Auto = 1,
        Manual = 2,
    }

    public static class DsError
    {
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int E_PROP_ID_UNSUPPORTED = unchecked((int)0x80070490);
        public const int E_DEVICE_NOT_CONNECTED = unchecked((int)0x8007048F);

        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
                throw new COMException("DirectShow call failed", hr);
        }
    }

    /// <summary>
    /// Only width, height and bit count are kept, so this block is smaller than DirectShowLib's
    /// BitmapInfoHeader, which starts with Size and also has Planes, Compression, ImageSize and
    /// more. VideoInfoHeader likewise lacks the source and target rectangles and the bit rates.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        public int Width;
        public int Height;
        public short BitCount;
    }

    [StructLayout(LayoutKind.Sequential)]
    public class VideoInfoHeader
    {
        public long AvgTimePerFrame;
        public BitmapInfoHeader BmiHeader;
    }

    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
        public Guid formatType;
        public int formatSize;
        public IntPtr formatPtr;
    }

    public static class DsUtils
    {
        public static void FreeAMMediaType(AMMediaType mediaType)
        {
            if (mediaType != null && mediaType.formatPtr != IntPtr.Zero)
            {
                Interlocked.Decrement(ref VirtualCaptureDevice.s_HeldFormatBlocks);
                Marshal.FreeCoTaskMem(mediaType.formatPtr);
                mediaType.formatPtr = IntPtr.Zero;
                mediaType.formatSize = 0;
            }
        }
    }

    /// <summary>
    /// One capture mode of a virtual device: a FourCC such as MJPG or YUY2, size and frame rate.
    /// </summary>
    public struct VideoMode
    {
        public string FourCC;
        public int Width;
        public int Height;
        public int Fps;

        public VideoMode(string fourCC, int width, int height, int fps)
        {
            FourCC = fourCC;
            Width = width;
            Height = height;
            Fps = fps;
        }

        internal AMMediaType ToMediaType()
        {
            VideoInfoHeader header = new VideoInfoHeader { AvgTimePerFrame = Fps == 0 ? 0 : 10000000L / Fps };
            header.BmiHeader.Width = Width;
            header.BmiHeader.Height = Height;
            header.BmiHeader.BitCount = (short)(FourCC == "YUY2" ? 16 : 24);
            AMMediaType media = new AMMediaType { majorType = MediaType.Video, subType = MediaSubType.FourCC(FourCC), formatType = FormatType.VideoInfo };
            media.formatSize = Marshal.SizeOf(typeof(VideoInfoHeader));
            media.formatPtr = Marshal.AllocCoTaskMem(media.formatSize);
            Interlocked.Increment(ref VirtualCaptureDevice.s_HeldFormatBlocks);
            Marshal.StructureToPtr(header, media.formatPtr, false);
            return media;
        }
    }

    /// <summary>
    /// A device's adjustable property: a fixed range and default, and its value and flags.
    /// </summary>
    internal class DeviceProperty
    {
        public readonly int Min, Max, Step, Default;
        public int Value;
        public int Flags;

        public DeviceProperty(int min, int max, int step, int def, int flags)
        {
            Min = min;
            Max = max;
            Step = step;
            Default = Value = def;
            Flags = flags;
        }

        public int Set(int value, int flags)
        {
            if (value < Min || value > Max)
                return DsError.E_INVALIDARG;
            Value = value;
            Flags = flags;
            return 0;
        }
    }

    public class VirtualCaptureDevice
    {
        private static readonly List<VirtualCaptureDevice> s_Plugged = new List<VirtualCaptureDevice>();
        internal static int s_HeldFormatBlocks;

        internal readonly object Sync = new object();
        internal readonly Dictionary<VideoProcAmpProperty, DeviceProperty> ProcAmp = new Dictionary<VideoProcAmpProperty, DeviceProperty>
        {
            { VideoProcAmpProperty.Brightness, new DeviceProperty(-64, 64, 1, 0, (int)VideoProcAmpFlags.Manual) },
            { VideoProcAmpProperty.Contrast, new DeviceProperty(0, 95, 1, 32, (int)VideoProcAmpFlags.Manual) },
            { VideoProcAmpProperty.Hue, new DeviceProperty(-2000, 2000, 1, 0, (int)VideoProcAmpFlags.Manual) },
            { VideoProcAmpProperty.Saturation, new DeviceProperty(0, 100, 1, 64, (int)VideoProcAmpFlags.Manual) },
            { VideoProcAmpProperty.Sharpness, new DeviceProperty(1, 7, 1, 2, (int)VideoProcAmpFlags.Manual) },
            { VideoProcAmpProperty.Gamma, new DeviceProperty(100, 300, 1, 100, (int)VideoProcAmpFlags.Manual) },
            { VideoProcAmpProperty.WhiteBalance, new DeviceProperty(2800, 6500, 10, 4600, (int)VideoProcAmpFlags.Auto) },
        };
        internal readonly Dictionary<CameraControlProperty, DeviceProperty> CameraControl = new Dictionary<CameraControlProperty, DeviceProperty>
        {
            { CameraControlProperty.Focus, new DeviceProperty(0, 1023, 1, 68, (int)CameraControlFlags.Auto) },
        };

        public string Name { get; private set; }
        public string DevicePath { get; private set; }
        public VideoMode[] Modes { get; private set; }
        public VideoMode CurrentMode { get; internal set; }

        public static int HeldFormatBlocks
        {
            get { return s_HeldFormatBlocks; }
        }

        public bool IsPlugged
        {
            get
            {
                lock (s_Plugged)
                    return s_Plugged.Contains(this);
            }
        }

        public static VirtualCaptureDevice Plug(string name, string devicePath, params VideoMode[] modes)
        {
            VirtualCaptureDevice device = new VirtualCaptureDevice { Name = name, DevicePath = devicePath, Modes = modes };
            if (modes.Length > 0)
                device.CurrentMode = modes[0];
            lock (s_Plugged)
                s_Plugged.Add(device);
            return device;
        }

        public void Unplug()
        {
            lock (s_Plugged)
                s_Plugged.Remove(this);
        }

        internal static VirtualCaptureDevice[] Plugged
        {
            get
            {
                lock (s_Plugged)
                    return s_Plugged.ToArray();
            }
        }
    }

    public class DsDevice
    {
        internal DsDevice(VirtualCaptureDevice device)
        {
            Mon = device;
        }

        /// <summary>
        /// This is the virtual device itself, where DirectShowLib's Mon is a COM IMoniker.
        /// </summary>
        public VirtualCaptureDevice Mon { get; private set; }

        public string Name
        {
            get { return Mon.Name; }
        }

        public string DevicePath
        {
            get { return Mon.DevicePath; }
        }

        public static DsDevice[] GetDevicesOfCat(Guid filterCategory)
        {
            // Any other category gives an empty list here, whereas DirectShowLib enumerates that
            // category's system devices.
            if (filterCategory != FilterCategory.VideoInputDevice)
                return new DsDevice[0];
            return VirtualCaptureDevice.Plugged.Select(d => new DsDevice(d)).ToArray();
        }
    }

    public interface IBaseFilter
    {
    }

    public interface IPin
    {
    }

    public interface IReferenceClock
    {
    }

    public class SystemClock : IReferenceClock
    {
    }

    public interface IAMStreamConfig
    {
        int GetFormat(out AMMediaType mediaType);
        int SetFormat(AMMediaType mediaType);
        int GetNumberOfCapabilities(out int count, out int size);
        int GetStreamCaps(int index, out AMMediaType mediaType, IntPtr streamCaps);
    }

    public interface IAMVideoProcAmp
    {
        int GetRange(VideoProcAmpProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out VideoProcAmpFlags capsFlags);
        int Set(VideoProcAmpProperty property, int value, VideoProcAmpFlags flags);
        int Get(VideoProcAmpProperty property, out int value, out VideoProcAmpFlags flags);
    }

    public interface IAMCameraControl
    {
        int GetRange(CameraControlProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out CameraControlFlags capsFlags);
        int Set(CameraControlProperty property, int value, CameraControlFlags flags);
        int Get(CameraControlProperty property, out int value, out CameraControlFlags flags);
    }

    /// <summary>
    /// The source filter of a virtual device, with its picture and camera controls.
    /// </summary>
    internal class CaptureFilter : IBaseFilter, IAMVideoProcAmp, IAMCameraControl
    {
        internal readonly VirtualCaptureDevice Device;
        internal readonly CapturePin Pin;

        public CaptureFilter(VirtualCaptureDevice device)
        {
            Device = device;
            Pin = new CapturePin(device);
        }

        private int GetRange<T>(Dictionary<T, DeviceProperty> properties, T key, out int min, out int max, out int step, out int def, out int flags)
        {
            DeviceProperty property;
            min = max = step = def = flags = 0;
            lock (Device.Sync)
            {
                if (!Device.IsPlugged)
                    return DsError.E_DEVICE_NOT_CONNECTED;
                if (!properties.TryGetValue(key, out property))
                    return DsError.E_PROP_ID_UNSUPPORTED;
                min = property.Min;
                max = property.Max;
                step = property.Step;
                def = property.Default;
                flags = property.Flags;
                return 0;
            }
        }

        private int Set<T>(Dictionary<T, DeviceProperty> properties, T key, int value, int flags)
        {
            DeviceProperty property;
            lock (Device.Sync)
            {
                if (!Device.IsPlugged)
                    return DsError.E_DEVICE_NOT_CONNECTED;
                return properties.TryGetValue(key, out property) ? property.Set(value, flags) : DsError.E_PROP_ID_UNSUPPORTED;
            }
        }

        private int Get<T>(Dictionary<T, DeviceProperty> properties, T key, out int value, out int flags)
        {
            DeviceProperty property;
            value = flags = 0;
            lock (Device.Sync)
            {
                if (!Device.IsPlugged)
                    return DsError.E_DEVICE_NOT_CONNECTED;
                if (!properties.TryGetValue(key, out property))
                    return DsError.E_PROP_ID_UNSUPPORTED;
                value = property.Value;
                flags = property.Flags;
                return 0;
            }
        }

        public int GetRange(VideoProcAmpProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out VideoProcAmpFlags capsFlags)
        {
            int flags;
            int hr = GetRange(Device.ProcAmp, property, out min, out max, out steppingDelta, out defaultValue, out flags);
            capsFlags = (VideoProcAmpFlags)flags;
            return hr;
        }

        public int Set(VideoProcAmpProperty property, int value, VideoProcAmpFlags flags)
        {
            return Set(Device.ProcAmp, property, value, (int)flags);
        }

        public int Get(VideoProcAmpProperty property, out int value, out VideoProcAmpFlags flags)
        {
            int current;
            int hr = Get(Device.ProcAmp, property, out value, out current);
            flags = (VideoProcAmpFlags)current;
            return hr;
        }

        public int GetRange(CameraControlProperty property, out int min, out int max, out int steppingDelta, out int defaultValue, out CameraControlFlags capsFlags)
        {
            int flags;
            int hr = GetRange(Device.CameraControl, property, out min, out max, out steppingDelta, out defaultValue, out flags);
            capsFlags = (CameraControlFlags)flags;
            return hr;
        }

        public int Set(CameraControlProperty property, int value, CameraControlFlags flags)
        {
            return Set(Device.CameraControl, property, value, (int)flags);
        }

        public int Get(CameraControlProperty property, out int value, out CameraControlFlags flags)
        {
            int current;
            int hr = Get(Device.CameraControl, property, out value, out current);
            flags = (CameraControlFlags)current;
            return hr;
        }
    }

    /// <summary>
    /// The capture pin of a virtual device: its modes as capabilities and its current format.
    /// </summary>
    internal class CapturePin : IPin, IAMStreamConfig
    {
        private readonly VirtualCaptureDevice m_Device;

        public CapturePin(VirtualCaptureDevice device)
        {
            m_Device = device;
        }

        public int GetNumberOfCapabilities(out int count, out int size)
        {
            count = m_Device.Modes.Length;
            // Size is 0 here, where DirectShowLib's capture pins report the size of
            // VIDEO_STREAM_CONFIG_CAPS. GetStreamCaps below writes nothing to streamCaps, which
            // DirectShow fills with that structure.
            size = 0;
            return 0;
        }

        public int GetStreamCaps(int index, out AMMediaType mediaType, IntPtr streamCaps)
        {
            mediaType = null;
            if (index < 0 || index >= m_Device.Modes.Length)
                return DsError.E_INVALIDARG;
            mediaType = m_Device.Modes[index].ToMediaType();
            return 0;
        }

        public int GetFormat(out AMMediaType mediaType)
        {
            lock (m_Device.Sync)
                mediaType = m_Device.CurrentMode.ToMediaType();
            return 0;
        }

        /// <summary>
        /// Takes the mode of the same subtype and size.
        /// </summary>
        public int SetFormat(AMMediaType mediaType)
        {
            if (mediaType == null || mediaType.formatType != FormatType.VideoInfo || mediaType.formatPtr == IntPtr.Zero)
                return DsError.E_INVALIDARG;
            VideoInfoHeader header = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
            foreach (VideoMode mode in m_Device.Modes)
            {
                // The frame rate in AvgTimePerFrame is ignored: the first mode of matching subtype
                // and size is taken at its own rate, whereas DirectShow's SetFormat applies the
                // requested rate.
                if (MediaSubType.FourCC(mode.FourCC) == mediaType.subType && mode.Width == header.BmiHeader.Width && mode.Height == header.BmiHeader.Height)
                {
                    lock (m_Device.Sync)
                        m_Device.CurrentMode = mode;
                    return 0;
                }
            }
            return DsError.E_INVALIDARG;
        }
    }

    public static class DsFindPin
    {
        public static IPin ByCategory(IBaseFilter filter, Guid pinCategory, int index)
        {
            CaptureFilter capture = filter as CaptureFilter;
            // Only index 0 of the Capture category on a virtual source filter is found, and any
            // other filter gives null. DirectShowLib's ByCategory walks the pins of any filter.
            return capture != null && pinCategory == PinCategory.Capture && index == 0 ? capture.Pin : null;
        }
    }
}
