/*
 * Wraps a DirectShow capture device as a Camera. The constructor builds a filter graph holding the
 * device's source filter and finds its capture pin. Formats are read from that pin, and image
 * settings go through the filter's proc-amp and camera-control interfaces. A UsbHidPort bound to
 * the video device path carries vendor reports such as powerline frequency. Each proc-amp or
 * camera-control call stores its HRESULT in the shared hr field, and getters derive their result
 * from it afterwards, so no other call may run between a read and its check. prepareToDetach
 * releases the COM objects, after which the interface-based setters and getters do nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DirectShowLib;
using UsbLibrary;

namespace com.dormetro.Presenter.CameraKit
{
    public class UVCCamera : Camera
    {
        /// <summary>
        /// While this is null, model and shortModel return "UVC Camera".
        /// </summary>
        public string m_ProductString = null;
        /// <summary>
        /// Subclasses set the vendor and product IDs on this port and subscribe to its events.
        /// </summary>
        protected UsbHidPort usb;
        /// <summary>
        /// Holds the HRESULT of the most recent COM call; 0 is S_OK, and any other value makes the
        /// getters return Failed.
        /// </summary>
        private int hr = 0;     
        private DsDevice m_device;
        public DsDevice mdevice { get { return m_device; } }
        protected int m_videoWidth;
        protected int m_videoHeight;
        /// <summary>
        /// Bytes per row: width × bytes per pixel. For example, 640 × (24 / 8) = 1920.
        /// </summary>
        protected int m_stride;
        protected VideoResolutionFormat m_videoFormat;
        IBaseFilter capFilter = null;
        IFilterGraph2 m_FilterGraph = null;
        /// <summary>
        /// The first output pin in the capture category; supportedFormats enumerates its stream
        /// capabilities.
        /// </summary>
        IPin pRaw;

        /// <summary>
        /// If adding the source filter fails, ThrowExceptionForHR throws, so no camera is built
        /// without its filter. The device path also becomes uuid and the HID port's video path.
        /// </summary>
        public UVCCamera(DsDevice device)
        {
            m_device = device;
            usb = new UsbHidPort();
            uuid = device.DevicePath;
            usb.VideoDevPath = device.DevicePath;
            m_FilterGraph = new FilterGraph() as IFilterGraph2;
            hr = m_FilterGraph.AddSourceFilterForMoniker(m_device.Mon, null, m_device.Name, out capFilter);
            DsError.ThrowExceptionForHR(hr);
            pRaw = DsFindPin.ByCategory(capFilter, PinCategory.Capture, 0);
            m_Capability[Capability.Resolution] = true;
        }


        /// <summary>
        /// Each object is released and nulled, so calling this again does nothing.
        /// </summary>
        public override void prepareToDetach()
        {
            if (m_FilterGraph != null)
            {
                Marshal.ReleaseComObject(m_FilterGraph);
                m_FilterGraph = null;
            }
            if (capFilter != null)
            {
                Marshal.ReleaseComObject(capFilter);
                capFilter = null;
            }
            if (pRaw != null)
            {
                Marshal.ReleaseComObject(pRaw);
                pRaw = null;
            }
        }
        ~UVCCamera()
        {
        }

        public override string model
        {
            get
            {
                if (m_ProductString == null) return "UVC Camera";
                else return m_ProductString;
            }
        }

        public override string shortModel
        {
            get
            {
                if (m_ProductString == null) return "UVC Camera";
                return m_ProductString;
            }
        }


        #region VideoFormat
        /// <summary>
        /// Reads the grabber's connected media type, takes width and height from its
        /// VideoInfoHeader, derives the stride, and frees the media type.
        /// </summary>
        private void SaveSizeInfo(ISampleGrabber sampGrabber)
        {
            AMMediaType media = new AMMediaType();

            sampGrabber.GetConnectedMediaType(media);

            // Grab the size for later
            VideoInfoHeader videoInfoHeader = (VideoInfoHeader)Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
            m_videoWidth = videoInfoHeader.BmiHeader.Width;
            m_videoHeight = videoInfoHeader.BmiHeader.Height;
            m_stride = m_videoWidth * (videoInfoHeader.BmiHeader.BitCount / 8);
            DsUtils.FreeAMMediaType(media);
            media = null;
        }
        /// <summary>
        /// Takes the pin's current format, replaces its subtype, overrides width and height only
        /// when they are positive, forces 24 bits, and writes the result back. mstride starts at 3
        /// and becomes width × 3, so a width of 1024 gives 3072. With a width of 0, the previous
        /// m_videoWidth is used for the stride. The finally block frees the media type even if
        /// SetFormat throws. pStill must expose IAMStreamConfig.
        /// </summary>
        public virtual void SetConfigParms(IPin pStill, VideoResolutionFormat format, out int mstride)
        {
            mstride = 3;
            AMMediaType media;
            VideoInfoHeader v;
            IAMStreamConfig videoStreamConfig = pStill as IAMStreamConfig;
            // Get the existing format block
            videoStreamConfig.GetFormat(out media);
            int w = format.width;
            int h = format.height;
            short bitcount = 24;
            media.subType = format.mediaType;
            try
            {
                // if overriding the width, set the width
                v = new VideoInfoHeader();
                Marshal.PtrToStructure(media.formatPtr, v);
                if (w > 0)
                {
                    v.BmiHeader.Width = w;
                    m_videoWidth = w;
                }

                // if overriding the Height, set the Height
                if (h > 0)
                {
                    v.BmiHeader.Height = h;
                    m_videoHeight = h;
                }

                // if overriding the bit depth, set it
                if (bitcount > 0)
                {
                    v.BmiHeader.BitCount = bitcount;
                    m_stride = m_videoWidth * (v.BmiHeader.BitCount / 8);
                    mstride = m_stride;
                }

                Marshal.StructureToPtr(v, media.formatPtr, false);
                videoStreamConfig.SetFormat(media);
            }
            finally
            {
                DsUtils.FreeAMMediaType(media);
                media = null;

            }
        }
        /// <summary>
        /// Keeps only VideoInfo entries with the MJPG or YUY2 subtype. One buffer of iSize bytes is
        /// reused for every capability structure, and each media type is freed inside the loop.
        /// </summary>
        public override List<VideoResolutionFormat> supportedFormats()
        {
            VideoInfoHeader v;
            IAMStreamConfig videoStreamConfig = pRaw as IAMStreamConfig;
            int iCount = 0, iSize = 0;
            videoStreamConfig.GetNumberOfCapabilities(out iCount, out iSize);

            IntPtr TaskMemPointer = Marshal.AllocCoTaskMem(iSize);
            AMMediaType media = null;
            List<VideoResolutionFormat> formats = new List<VideoResolutionFormat>();
            for (int x = 0; x < iCount; x++)
            {
                videoStreamConfig.GetStreamCaps(x, out media, TaskMemPointer);
                if (media.formatType == FormatType.VideoInfo)
                {
                    if (media.subType == MediaSubType.MJPG || media.subType == MediaSubType.YUY2)
                    {

                        v = (VideoInfoHeader)Marshal.PtrToStructure(media.formatPtr, typeof(VideoInfoHeader));
                        VideoResolutionFormat format = new VideoResolutionFormat();
                        format.width = v.BmiHeader.Width;
                        format.height = v.BmiHeader.Height;
                        format.mediaType = media.subType;
                        // AvgTimePerFrame is in 100 ns units, so 333333 gives 10000000 / 333333 =
                        // 30 fps. A zero value gives 0 fps.
                        format.fps = v.AvgTimePerFrame == 0 ? 0 : (int)(10000000 / v.AvgTimePerFrame);
                        formats.Add(format);
                    }

                }

                DsUtils.FreeAMMediaType(media);
            }


            // The negated comparison sorts widest first: widths 640, 1920, 1280 become 1920, 1280,
            // 640. List.Sort is unstable, so the order among equal widths is not kept.
            formats.Sort(delegate (VideoResolutionFormat x, VideoResolutionFormat y)
            {
                return -x.width.CompareTo(y.width);
            } );








            // The capability buffer is freed only after all entries have been read.
            Marshal.FreeCoTaskMem(TaskMemPointer);
            return formats;
        }
        public override CommendReturnValue setFormat(VideoResolutionFormat format)
        {
            m_videoFormat = format;
            return CommendReturnValue.Succeeded;
        }
        public override CommendReturnValue getFormat(out VideoResolutionFormat format)
        {
            format = m_videoFormat;
            return CommendReturnValue.Succeeded;
        }

        /// <summary>
        /// Re-enumerates the formats on every call and picks 1024×768. When several formats match,
        /// such as MJPG and YUY2, the last one in the sorted list wins. With no match it returns a
        /// freshly constructed VideoResolutionFormat and still reports Succeeded.
        /// </summary>
        public override CommendReturnValue getDefaultFormat(out VideoResolutionFormat format)
        {
            VideoResolutionFormat find = new VideoResolutionFormat();
            
            foreach (VideoResolutionFormat Vfmt in supportedFormats())
            {
                if (Vfmt.width == 1024 && Vfmt.height == 768)
                    find = Vfmt;

            }
            format = find;
            return CommendReturnValue.Succeeded;
        }

        /// <summary>
        /// Returns 8 only when an AutoExposure entry exists and is true, and 0 otherwise. The key
        /// is confirmed through enumeration before the map is indexed.
        /// </summary>
        public override CommendReturnValue getDefaultExposure(out Int16 value)
        {
            value = 0;
            foreach (KeyValuePair<Capability, Boolean> capab in m_Capability)
            {
                if (capab.Key == Capability.AutoExposure)
                {
                    if (m_Capability[Capability.AutoExposure])
                        value = 8;
                    break;
                }
            }

            return CommendReturnValue.Succeeded;
        }

        #endregion
        #region Middle Interface: Relate Control
        /// <summary>
        /// Always uses the manual flag. The HRESULT goes only into hr; the public setters return
        /// Succeeded regardless.
        /// </summary>
        private void VideoProcAmpSetValue(VideoProcAmpProperty prop, int value)
        {

            VideoProcAmpFlags flags = VideoProcAmpFlags.Manual;

            IAMVideoProcAmp vpa = capFilter as IAMVideoProcAmp;
            if (vpa != null)
            {
                hr = vpa.Set(prop, value, flags);
            }

        }

        /// <summary>
        /// A failed Get returns 0 and leaves its HRESULT in hr. Returns 0 when the filter has no
        /// proc-amp interface.
        /// </summary>
        private int VideoProcAmpGetValue(VideoProcAmpProperty prop)
        {
            IAMVideoProcAmp vpa = capFilter as IAMVideoProcAmp;
            if (vpa != null)
            {
                int lValue;
                VideoProcAmpFlags lFlags;
                hr = vpa.Get(prop, out lValue, out lFlags);
                if (hr == 0)
                {
                    return lValue;
                }
                else
                {
                    return 0;
                }
            }
            return 0;
        }


        /// <summary>
        /// Without the interface, all outputs are 0, the flag is None, and hr keeps its previous
        /// value.
        /// </summary>
        private void VideoProcAmpGetRange(VideoProcAmpProperty prop, out int min, out int max, out int delta, out int def, out VideoProcAmpFlags Flag)
        {
            IAMVideoProcAmp vpa = capFilter as IAMVideoProcAmp;
            min = max = delta = def = 0;
            Flag = VideoProcAmpFlags.None;
            if (vpa != null)
            {
                hr = vpa.GetRange(prop, out min, out max, out delta, out def, out Flag);
            }
        }


        /// <summary>
        /// Unlike VideoProcAmpSetValue, the caller chooses the flag, for example auto.
        /// </summary>
        public void VideoProcAmpSetAuto(VideoProcAmpProperty prop, int value, VideoProcAmpFlags Flag)
        {
            IAMVideoProcAmp vpa = capFilter as IAMVideoProcAmp;
            if (vpa != null)
            {
                hr = vpa.Set(prop, value, Flag);
            }
        }


       

        /// <summary>
        /// Returns the flags of the current setting, or None when the read fails or the interface
        /// is missing.
        /// </summary>
        private VideoProcAmpFlags VideoProcAmpGetAuto(VideoProcAmpProperty prop)
        {
            IAMVideoProcAmp vpa = capFilter as IAMVideoProcAmp;
            if (vpa != null)
            {
                int lValue;
                VideoProcAmpFlags lFlags;
                hr = vpa.Get(prop, out lValue, out lFlags);
                if (hr == 0)
                {
                    return lFlags;
                }
                else
                {
                    return VideoProcAmpFlags.None;
                }
            }
            return VideoProcAmpFlags.None;
        }


        /// <summary>
        /// Narrows to short; values outside the short range wrap. A type that is none of the listed
        /// ones leaves 0. A read the device fails gives Failed.
        /// </summary>
        private CommendReturnValue getAdjust_MiddleInterface(VideoProcAmpProperty propertyEnum, out short value, PropertyValueType type)
        {
            value = 0;
            if (type == PropertyValueType.Current)
            {
                value = (short)VideoProcAmpGetValue(propertyEnum);
            }
            else
            {
                int min, max, delta, def;
                VideoProcAmpFlags Flag;
                VideoProcAmpGetRange(propertyEnum, out min, out max, out delta, out def, out Flag);
                if (type == PropertyValueType.Minimum)
                {
                    value = (short)min;
                }
                else if (type == PropertyValueType.Maximum)
                {
                    value = (short)max;
                }
                else if (type == PropertyValueType.Default)
                {
                    value = (short)def;
                }
            }
            // hr comes from the Get or GetRange call above. If the filter lacks the interface, hr
            // still holds an earlier call's result. For example, a Minimum read with a range
            // minimum of -64 yields -64 and Succeeded.
            return hr == 0 ? CommendReturnValue.Succeeded : CommendReturnValue.Failed;
        }
        #endregion
        #region Usb interface
        /// <summary>
        /// Drops the report silently when no HID device is matched.
        /// </summary>
        private void UsbSendData(byte[] data)
        {
            if (usb.SpecifiedDevice != null)
            {
                usb.SpecifiedDevice.SendData(data);
            }
        }
        #endregion 
        /// <summary>
        /// Each setter forwards to the proc-amp and reports Succeeded; a device refusal shows up
        /// only in hr.
        /// </summary>
        public override CommendReturnValue setBrightness(short value)
        {
            VideoProcAmpSetValue(VideoProcAmpProperty.Brightness, value);
            return CommendReturnValue.Succeeded;
        }

        public override CommendReturnValue getBrightness(out short value, PropertyValueType type)
        {

            return getAdjust_MiddleInterface(VideoProcAmpProperty.Brightness, out value, type);
        }

        public override CommendReturnValue setContrast(short value)
        {
            VideoProcAmpSetValue(VideoProcAmpProperty.Contrast, value);
            return CommendReturnValue.Succeeded;
        }

        public override CommendReturnValue getContrast(out short value, PropertyValueType type)
        {
            return getAdjust_MiddleInterface(VideoProcAmpProperty.Contrast, out value, type);
        }





        public override CommendReturnValue setGamma(Int16 value)
        {
            VideoProcAmpSetValue(VideoProcAmpProperty.Gamma, value);
            return CommendReturnValue.Succeeded;
        }

        public override CommendReturnValue getGamma(out Int16 value, PropertyValueType type)
        {
            return getAdjust_MiddleInterface(VideoProcAmpProperty.Gamma, out value, type);
        }

        public override CommendReturnValue setHue(short value)
        {
            VideoProcAmpSetValue(VideoProcAmpProperty.Hue, value);
            return CommendReturnValue.Succeeded;
        }

        public override CommendReturnValue getHue(out short value, PropertyValueType type)
        {
            return getAdjust_MiddleInterface(VideoProcAmpProperty.Hue, out value, type);
        }

        public override CommendReturnValue setSaturation(short value)
        {
            VideoProcAmpSetValue(VideoProcAmpProperty.Saturation, value);
            return CommendReturnValue.Succeeded;
        }

        public override CommendReturnValue getSaturation(out short value, PropertyValueType type)
        {
            return getAdjust_MiddleInterface(VideoProcAmpProperty.Saturation, out value, type);
        }

        public override CommendReturnValue setSharpness(short value)
        {
            VideoProcAmpSetValue(VideoProcAmpProperty.Sharpness, value);
            return CommendReturnValue.Succeeded;
        }

        public override CommendReturnValue getSharpness(out short value, PropertyValueType type)
        {
            return getAdjust_MiddleInterface(VideoProcAmpProperty.Sharpness, out value, type);
        }

        /// <summary>
        /// Sends report 0x02 0x04, where byte 2 is 0x00 for 60 Hz and 0x01 for 50 Hz. Any other
        /// enum value leaves 0x00, the same as 60 Hz.
        /// </summary>
        public override CommendReturnValue setFrequency(PowerlineFrequency value)
        {

            byte[] senddata = new byte[]{ 0x02, 0x04, 0x00, 0x00, 0x00 };

            switch (value)
            {
                case PowerlineFrequency._60Hz:
                    senddata[2] = 0x00; //60Hz
                    break;
                case PowerlineFrequency._50Hz:
                    senddata[2] = 0x01; //50Hz
                    break;
                default:
                    break;
            }


            UsbSendData(senddata);

            return CommendReturnValue.Succeeded;
        }

        /// <summary>
        /// Sends query 0x02 0x00 0x04, then reads an input report with ID 0x01. Byte 1 equal to 0
        /// gives 60 Hz and 1 gives 50 Hz. Any other byte, or no matched device, leaves the 50 Hz
        /// default, and the result is always Succeeded.
        /// </summary>
        public override CommendReturnValue getFrequency(out PowerlineFrequency value, PropertyValueType type)
        {
            value = PowerlineFrequency._50Hz;

            byte[] senddata = new byte[] { 0x02, 0x00, 0x04, 0x00, 0x00 };
            byte[] receivedata;

            UsbSendData(senddata);
            if (usb.SpecifiedDevice != null)
            {
                receivedata = new byte[5];
                receivedata[0] = 0x01;
                usb.SpecifiedDevice.GetInputData(ref receivedata);

                if (receivedata[1] == 0x00 || receivedata[1] == 0x01)
                {
                    switch (receivedata[1])
                    {
                        case 0x00:
                            value = PowerlineFrequency._60Hz;
                            break;
                        case 0x01:
                            value = PowerlineFrequency._50Hz;
                            break;
                    }
                }
            }
            return CommendReturnValue.Succeeded;
        }
        /// <summary>
        /// A lock maps to the manual flag at the given distance. Unlocking passes the distance with
        /// the auto flag.
        /// </summary>
        public override CommendReturnValue setFocus(bool isFocusLock, short focusDistance)
        {
            if (isFocusLock)
            {
                CameraControlSetAuto(CameraControlProperty.Focus, focusDistance, CameraControlFlags.Manual);
            }
            else
            {
                CameraControlSetAuto(CameraControlProperty.Focus, focusDistance, CameraControlFlags.Auto);
            }
            return CommendReturnValue.Succeeded;
        }

        /// <summary>
        /// Current reads the live value; any other type reads the range. The result reflects hr
        /// from the last COM call made.
        /// </summary>
        public override CommendReturnValue getFocusValue(out short focusDistance, PropertyValueType type)
        {
            if (type == PropertyValueType.Current)
            {
                focusDistance = (short)CameraControlGetValue(CameraControlProperty.Focus);
            }
            else
                focusDistance = (short)getFocusRange(type);

            return hr == 0 ? CommendReturnValue.Succeeded : CommendReturnValue.Failed;
        }
        /// <summary>
        /// Types other than Maximum, Minimum and Default fall through to the default value.
        /// </summary>
        private int getFocusRange(PropertyValueType type)
        {
            int min = 0, max = 0, stepDelta = 0, defaultValue = 0;

            CameraControlGetRange(CameraControlProperty.Focus, out min, out max, out stepDelta, out defaultValue);
            switch (type)
            {
                case PropertyValueType.Maximum:
                    return max;
                case PropertyValueType.Minimum:
                    return min;
                case PropertyValueType.Default:
                    return defaultValue;
            }
            return defaultValue;
        }

        public override CommendReturnValue setWhiteBalance(Int16 value)
        {
            VideoProcAmpSetValue(VideoProcAmpProperty.WhiteBalance, value);
            return CommendReturnValue.Succeeded;
        }

        public override CommendReturnValue getWhiteBalance(out Int16 value, PropertyValueType type)
        {
            return getAdjust_MiddleInterface(VideoProcAmpProperty.WhiteBalance, out value, type);
        }
        /// <summary>
        /// The Get runs after the Set and overwrites hr, so the recorded HRESULT is the
        /// read-back's. A failed Set followed by a successful Get leaves hr at 0.
        /// </summary>
        private void CameraControlSetAuto(CameraControlProperty prop, int value, CameraControlFlags Flag)
        {
            IAMCameraControl ccp = capFilter as IAMCameraControl;
            if (ccp != null)
            {
                hr = ccp.Set(prop, value, Flag);
            }

            if (ccp != null)
            {
                int lValue;
                CameraControlFlags lFlags;
                hr = ccp.Get(prop, out lValue, out lFlags);
            }
        }
        private int CameraControlGetValue(CameraControlProperty prop)
        {
            IAMCameraControl ccp = capFilter as IAMCameraControl;
            if (ccp != null)
            {
                int lValue;
                CameraControlFlags lFlags;
                hr = ccp.Get(prop, out lValue, out lFlags);
                if (hr == 0)
                {
                    return lValue;
                }
                else
                {
                    return 0;
                }
            }
            return 0;
        }
        /// <summary>
        /// Without the interface, all outputs are zeroed and hr keeps its previous value.
        /// </summary>
        private void CameraControlGetRange(CameraControlProperty prop, out int min, out int max, out int stepDelta, out int defaultValue)
        {
            IAMCameraControl ccp = capFilter as IAMCameraControl;
            if (ccp != null)
            {
                CameraControlFlags Flag;
                hr = ccp.GetRange(prop, out min, out max, out stepDelta, out defaultValue, out Flag);
            }
            else
            {
                min = max = stepDelta = defaultValue = 0;
            }
        }


    }
}
