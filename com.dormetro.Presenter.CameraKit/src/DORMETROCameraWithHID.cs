/*
 * Adds HID traffic to the vendor camera. Incoming reports from the matched USB device are
 * classified and republished through the notification center, and outgoing 5-byte reports that
 * start with 0x02 drive focus, exposure and the auto-exposure lock. The exposure and lock getters
 * answer from cached fields and do not query the device. All sends go through usbSendData, which
 * drops the report when no device is matched. setExposure calls setAutoExposureLock around its own
 * send whenever the lock is on.
 */
using System;
using System.Collections;

using UsbLibrary;
using com.dormetro.Presenter.ToolKit;

namespace com.dormetro.Presenter.CameraKit
{
    public class DORMETROCameraWithHID : DORMETROCamera
    {
        private const string HID_FOCUS_BTN_PRESS = "HID_FOCUS_BTN_PRESS";
        private const string MANAGER_EXPOSURE = "MANAGER_EXPOSURE";

        /// <summary>
        /// Holds the last value passed to setExposure, including out-of-range ones. It stays 0
        /// until the first call, whatever the device reports.
        /// </summary>
        protected Int16 m_Exposure;

        /// <summary>
        /// Mirrors the last setAutoExposureLock call and is copied into every exposure-change
        /// notification.
        /// </summary>
        public bool m_this_camera_auto_exposure_isLock = false;
        /// <summary>
        /// The base constructor has already set the vendor and product IDs on usb before these
        /// handlers are attached.
        /// </summary>
        public DORMETROCameraWithHID(DirectShowLib.DsDevice device)
            : base(device)
        {
            usb.OnSpecifiedDeviceArrived += new EventHandler(usb_OnSpecifiedDeviceArrived);
            usb.OnDataRecieved += new DataRecievedEventHandler(usb_OnDataRecieved);
            m_Capability[Capability.Exposure] = true;
        }
        void usb_OnSpecifiedDeviceArrived(object sender, EventArgs e)
        {

        }


        /// <summary>
        /// Reports from any device other than usb.SpecifiedDevice are ignored. Every notification
        /// except the focus button press carries a Hashtable with "Camera"; the focus press passes
        /// the camera itself as its payload. FocusStatus is 0 for begin and 1 for finish, and
        /// FocusMode is 0 for S_AF and 1 for C_AF.
        /// </summary>
        void usb_OnDataRecieved(object sender, UsbLibrary.DataRecievedEventArgs args)
        {
            SpecifiedDevice device = sender as SpecifiedDevice;
            if (usb.SpecifiedDevice != null)
            {
                if (usb.SpecifiedDevice.Equals(device))
                {
                    DeviceMessage msg = DeviceDataList.GetMsgType(args.data);
                    Hashtable h = new Hashtable();
                    h.Add("Camera", this);
                    switch (msg)
                    {
                        case DeviceMessage.Snap_Shot_Btn:
                            NotificationCenter.defaultCenter.postNotification("HID_SNAP_SHOT_BTN", this, h);
                            break;
                        case DeviceMessage.Focus_Btn_Press:
                            NotificationCenter.defaultCenter.postNotification(HID_FOCUS_BTN_PRESS, this, this);
                            break;
                        case DeviceMessage.Focus_Begin:
                            h.Add("FocusStatus", 0);//begin
                            NotificationCenter.defaultCenter.postNotification("HID_FOCUS_BEGIN", this, h);
                            break;
                        case DeviceMessage.Focus_Finish:
                            h.Add("FocusStatus", 1);//finish
                            NotificationCenter.defaultCenter.postNotification("HID_FOCUS_FINISH", this, h);
                            break;
                        case DeviceMessage.S_AF:
                            h.Add("FocusMode", 0);
                            NotificationCenter.defaultCenter.postNotification("HID_S_AF",this,h);
                            break;
                        case DeviceMessage.C_AF:
                            h.Add("FocusMode", 1);
                            NotificationCenter.defaultCenter.postNotification("HID_C_AF", this, h);
                            break;
                        case DeviceMessage.Exposure:
                            // The exposure value is byte 2 of the report, in 0–255. It is posted
                            // in its own table together with the current lock flag.
                            int val = args.data[2];
                            Hashtable exposure = new Hashtable();
                            exposure.Add("Camera", this);
                            exposure.Add("ExposureValue", val);
                            exposure.Add("Lock", m_this_camera_auto_exposure_isLock);
							NotificationCenter.defaultCenter.postNotification("CAMERA_EXPOSURE_CHANGE", this, exposure);
                            break;
                        default: break;
                    }

                }
            }
        }
        #region Middle Interface: Relate Control

        /// <summary>
        /// Sends command byte 0x4f with an all-zero payload and reads no reply.
        /// </summary>
        public override void startFocus()
        {
            byte[] data = new byte[5];
            data[0] = 0x02;
            data[1] = 0x4f; // 79
            data[2] = data[3] = data[4] = 0x00;
            usbSendData(data);
        }
        public void usbSendData(byte[] data)
        {
            if (usb.SpecifiedDevice != null)
            {
                usb.SpecifiedDevice.SendData(data);
            }
        }
        #endregion

        #region Processing Amp
        /// <summary>
        /// When the lock is on, the order is: unlock, pause 200 ms, send, then relock. Values
        /// outside 0–15 keep the payload byte at 0x06, yet they are still cached and reported as
        /// Succeeded. For example, value 20 sends 0x06 and sets m_Exposure to 20.
        /// </summary>
        public override CommendReturnValue setExposure(Int16 value)
        {
			bool Lock = m_this_camera_auto_exposure_isLock;
			if (Lock) {
				setAutoExposureLock (false);
				System.Threading.Thread.Sleep (200);
			}
			
            byte[] data = new byte[5];
			data [0] = 0x02;    //vendor 
            data[1] = 0x06;
            data[2] = 0x06;
			data [3] = 0x00;
			data [4] = 0x00;
			if (value >= 0 && value <= 15)
					data [2] = (byte)value;
            usbSendData(data);
			
			if (Lock)
				setAutoExposureLock (true);
			
            m_Exposure = value;
            return CommendReturnValue.Succeeded;
        }

        public override CommendReturnValue getExposure(out short value, PropertyValueType type)
        {
            value = m_Exposure;
            return CommendReturnValue.Succeeded;
        }

        /// <summary>
        /// The cached flag changes before the send, so it changes even when no device is matched
        /// and the report is dropped.
        /// </summary>
        public override CommendReturnValue setAutoExposureLock(bool isLock)
        {
            m_this_camera_auto_exposure_isLock = isLock;
            byte[] data = new byte[5];
            data[0] = 0x02;
            data[1] = 0x05;
            if (isLock)
                data[2] = 0x01;
            else
                data[2] = 0x00;
            data[4] = 0x00;
            data[3] = 0x00;
            usbSendData(data);
            return CommendReturnValue.Succeeded;
        }

        public override CommendReturnValue getAutoExposureLock(out bool value)
        {
            value = m_this_camera_auto_exposure_isLock;
            return CommendReturnValue.Succeeded;
        }
        #endregion
        /// <summary>
        /// Sends query 0x02 0x00 0x03, then reads an input report whose buffer starts with report
        /// ID 0x01; the focus value is byte 1. With no matched device the value stays 0 and the
        /// result is still Succeeded.
        /// </summary>
        public override CommendReturnValue getFocus(out Int16 value, PropertyValueType type)
        {
            value = 0;
            byte[] data = new byte[5];
            data[0] = 0x02;
            data[1] = 0x00;
            data[2] = 0x03;
            data[3] = 0x00;
            data[4] = 0x00;
            usbSendData(data);

            if (usb != null && usb.SpecifiedDevice != null)
            {
                byte[] receivedata = new byte[5];
                receivedata[0] = 0x01;
                usb.SpecifiedDevice.GetInputData(ref receivedata);
                value = receivedata[1];
            }


            return CommendReturnValue.Succeeded;
        }

    }
}
