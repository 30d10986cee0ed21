/*
 * Adapts a generic UVC camera to a vendor device by reading the vendor and product IDs from the
 * DirectShow device path and giving them to the inherited USB HID port, and it reads a firmware
 * version from the Windows registry entry for the same USB device. The base constructor runs
 * first, so the HID port object exists before the IDs are assigned.
 */
using System;
using DirectShowLib;
using Microsoft.Win32;
using UsbLibrary;

namespace com.dormetro.Presenter.CameraKit
{
    public class DORMETROCamera : UVCCamera
    {
        public DORMETROCamera(DsDevice device) : base(device) 
        {
            setUsbReceiverPidVid(device.DevicePath);
        }
        /// <summary>
        /// The vendor token must appear after the first character of the path, or nothing is set.
        /// IndexOf with a string is case-sensitive here, so the tokens must appear in lowercase as
        /// written. Product tokens are tried in order and the first match wins. If the vendor token
        /// matches but none of the listed product tokens does, ProductId keeps its previous value.
        /// </summary>
        private void setUsbReceiverPidVid(string devicePath)
        {
            if (devicePath.IndexOf("vid_1778") > 0)
            {
                usb.VendorId = 0x1778;
                if (devicePath.IndexOf("pid_0204") > 0)
                    usb.ProductId = 0x0204;
                else if (devicePath.IndexOf("pid_0205") > 0)
                    usb.ProductId = 0x0205;
                else if (devicePath.IndexOf("pid_0206") > 0)
                    usb.ProductId = 0x0206;
                else if (devicePath.IndexOf("pid_0207") > 0)
                    usb.ProductId = 0x0207;
                else if (devicePath.IndexOf("pid_0208") > 0)
                    usb.ProductId = 0x0208;
                else if (devicePath.IndexOf("pid_0209") > 0)
                    usb.ProductId = 0x0209;
                else if (devicePath.IndexOf("pid_0210") > 0)
                    usb.ProductId = 0x0210;
                else if (devicePath.IndexOf("pid_0211") > 0)
                    usb.ProductId = 0x0211;
                else if (devicePath.IndexOf("pid_0212") > 0)
                    usb.ProductId = 0x0212;
                else if (devicePath.IndexOf("pid_0214") > 0)
                    usb.ProductId = 0x0214;
                else if (devicePath.IndexOf("pid_0215") > 0)
                    usb.ProductId = 0x0215;
                else if (devicePath.IndexOf("pid_0216") > 0)
                    usb.ProductId = 0x0216;
            }
        }
        /// <summary>
        /// The device path is split on '#', and segments 1 and 2 form the Enum\USB registry key.
        /// The first entry of the multi-string HardwareID value is split on '&amp;', and it needs
        /// more than three pieces. The version is the third piece minus its first four characters:
        /// "USB\VID_aaaa&amp;PID_bbbb&amp;REV_0123&amp;MI_00" gives "REV_0123", which becomes
        /// "0123". A missing device, key or value, or too few pieces, gives Unsupported with an
        /// empty string.
        /// </summary>
        public override CommendReturnValue getFirmwareVersion(out string ver)
        {
            ver = "";
            if (mdevice != null)
            {
                string[] keys = null;
                string[] parts = mdevice.DevicePath.Split('#');

                string keyPath = @"SYSTEM\CurrentControlSet\Enum\USB\" + parts[1] + @"\" + parts[2];

                using (RegistryKey BaseSKey = Registry.LocalMachine.OpenSubKey(keyPath))
                if (BaseSKey != null)
                {
                    keys = (String[])(BaseSKey.GetValue("HardwareID"));

                    if (keys != null)
                    {
                        parts = keys[0].Split('&');

                        if (parts != null && parts.Length > 3)
                        {
                            ver = parts[2].Substring(4, parts[2].Length - 4);
                            return CommendReturnValue.Succeeded;
                        }
                    }
                }
            }
            return CommendReturnValue.Unsupported;

        }
    }
}
