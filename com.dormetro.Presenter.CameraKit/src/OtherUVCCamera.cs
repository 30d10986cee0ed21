/*
 * Narrows the format lists that camera base classes report, and holds two shared reference clocks.
 * OtherUVCCamera keeps only MJPG formats when any exist; otherwise it keeps the formats whose
 * second text token sorts first. P2V and P2V_R keep formats at least 640 wide that are not YUY2,
 * with repeats removed. P2V_R also turns on manual focus and auto exposure. Both keep the device
 * path and call usb.CheckDevicePresent when constructed.
 */
namespace com.dormetro.Presenter.CameraKit
{
    using DirectShowLib;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class OtherUVCCamera : UVCCamera
    {
        public OtherUVCCamera(DsDevice device)
            : base(device)
        {
        }

        ~OtherUVCCamera() { }

        /// <summary>
        /// A field, not a local: once any call finds an MJPG format, every later call keeps only
        /// MJPG formats.
        /// </summary>
        private bool isWith_MJPG = false;

        public override List<VideoResolutionFormat> supportedFormats()
        {
            List<VideoResolutionFormat> resolution_list_tmp = base.supportedFormats();

            List<VideoResolutionFormat> resolution_list_tmp2 = new List<VideoResolutionFormat>();

            List<string> resolutionFPSList = new List<string>();

            //All Camera_Start.First,we should determine if the camera_resolution_list is related MJPG;
            for (int i = 0; i < resolution_list_tmp.Count; i++)
            {
                if (!isWith_MJPG && resolution_list_tmp[i].mediaType == MediaSubType.MJPG)
                {
                    isWith_MJPG = true;
                    break;
                }

                string[] resolution = resolution_list_tmp[i].ToString().Split(' ');

                resolutionFPSList.Add(resolution[1]);

            }

            //Second,we divide it into two conditions.if the list is Y with MJPG ,we pick the MJPG's resolution into list.

            //The next case is N with MJPG,we pick the height's resolution into list.

            if (isWith_MJPG)
            {
                for (int i = 0; i < resolution_list_tmp.Count; i++)
                {
                    if (resolution_list_tmp[i].mediaType == MediaSubType.MJPG)
                        resolution_list_tmp2.Add(resolution_list_tmp[i]);
                }
            }
            else
            {
                // Sorted as strings, so the first token is the smallest text; for example, "15"
                // sorts before "5". Only formats whose token equals that first one are kept.
                resolutionFPSList.Sort();
                List<string> afterSortList = resolutionFPSList.Distinct().ToList<string>();

                for (int i = 0; i < resolution_list_tmp.Count; i++)
                {
                    string[] resolution = resolution_list_tmp[i].ToString().Split(' ');
                    if (resolution[1] == afterSortList[0])
                        resolution_list_tmp2.Add(resolution_list_tmp[i]);
                }
            }

            return resolution_list_tmp2;

        }

        public override CommendReturnValue getDefaultFormat(out VideoResolutionFormat format)
        {
            // Takes the last entry of the filtered list; an empty list throws
            // ArgumentOutOfRangeException.
            format = supportedFormats()[supportedFormats().Count-1];
            return CommendReturnValue.Succeeded;
        }
    }

    /// <summary>
    /// Point 2 View
    /// </summary>
    public class P2V : DORMETROCameraWithHID
    {
        private string m_DevicePath;

        public P2V(DirectShowLib.DsDevice device)
            : base(device)
        {
            this.m_DevicePath = device.DevicePath;
            this.usb.CheckDevicePresent();
        }

        public override string model
        {
            get { return @"DORMETRO Point 2 View"; }
        }

        public override string shortModel
        {
            get { return @"P2V"; }
        }

        public override string devicePath
        {
            get { return m_DevicePath; }
        }

        public override List<VideoResolutionFormat> supportedFormats()
        {
            List<VideoResolutionFormat> temp = base.supportedFormats();
            List<VideoResolutionFormat> tempList = new List<VideoResolutionFormat>();

            for (int i = 0; i < temp.Count; i++)
            {
                // Drops formats narrower than 640 and every YUY2 format; Distinct then removes
                // repeats using VideoResolutionFormat's default equality.
                if (temp[i].width >= 640 && temp[i].mediaType != MediaSubType.YUY2)
                {
                    tempList.Add(temp[i]);
                }
            }

            tempList = tempList.Distinct<VideoResolutionFormat>().ToList<VideoResolutionFormat>();

            return tempList;
        }
    }

    /// <summary>
    /// Point 2 View R
    /// </summary>
    public class P2V_R : DORMETROCameraWithHID
    {
        private string m_DevicePath;

        public P2V_R(DirectShowLib.DsDevice device)
            : base(device)
        {
            // Turns on manual focus and auto exposure on top of the flags the base constructor
            // set.
            this.m_Capability[Camera.Capability.ManualFocus] = true;
            this.m_Capability[Camera.Capability.AutoExposure] = true;

            this.m_DevicePath = device.DevicePath;
            this.usb.CheckDevicePresent();
        }

        public override string model
        {
            get { return @"DORMETRO Point 2 View"; }
        }

        public override string shortModel
        {
            get { return @"P2V"; }
        }

        public override string devicePath
        {
            get { return m_DevicePath; }
        }

        public override List<VideoResolutionFormat> supportedFormats()
        {
            List<VideoResolutionFormat> temp = base.supportedFormats();
            List<VideoResolutionFormat> tempList = new List<VideoResolutionFormat>();

            for (int i = 0; i < temp.Count; i++)
            {
                if (temp[i].width >= 640 && temp[i].mediaType != MediaSubType.YUY2)
                {
                    tempList.Add(temp[i]);
                }
            }

            tempList = tempList.Distinct<VideoResolutionFormat>().ToList<VideoResolutionFormat>();

            return tempList;
        }
    }

    public class MyClock
    {
        /// <summary>
        /// Static SystemClock instances created when MyClock is first used and shared by every
        /// caller.
        /// </summary>
        public static DirectShowLib.IReferenceClock refClock = new DirectShowLib.SystemClock();
        public static DirectShowLib.IReferenceClock refClock2 = new DirectShowLib.SystemClock();
    }
}
