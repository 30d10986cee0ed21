// Stand-in for UsbLibrary, the HID channel of a DORMETRO camera (a device). The virtual HID
// device of a camera is found by vendor id 0x1778, a product id and the camera's video device
// path. It keeps the value of each vendor command it is sent ([0x02, command, value, 0, 0]) and
// answers a query ([0x02, 0x00, command, ...]) on the next GetInputData with that value in byte 1.
// A test or run delivers an input report with DeliverInputReport.
using System;
using System.Collections.Generic;

namespace UsbLibrary
{
    public class DataRecievedEventArgs : EventArgs
    {
        public byte[] data;

        public DataRecievedEventArgs(byte[] data)
        {
            this.data = data;
        }
    }

    public delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);

    public class SpecifiedDevice
    {
        public const int DORMETROVendorId = 0x1778;

        private static readonly Dictionary<string, SpecifiedDevice> s_Devices = new Dictionary<string, SpecifiedDevice>();
        internal static event DataRecievedEventHandler InputReport;

        private readonly byte[] m_Values = new byte[256];
        private readonly List<byte[]> m_Received = new List<byte[]>();
        private byte m_Reply;

        public static SpecifiedDevice FindSpecifiedDevice(int vendorId, int productId, string videoDevPath)
        {
            if (vendorId != DORMETROVendorId || productId == 0 || videoDevPath == null)
                return null;
            lock (s_Devices)
            {
                SpecifiedDevice device;
                if (!s_Devices.TryGetValue(videoDevPath, out device))
                {
                    device = new SpecifiedDevice();
                    s_Devices.Add(videoDevPath, device);
                }
                return device;
            }
        }

        /// <summary>
        /// The device of a video device path, or null when no port has found it.
        /// </summary>
        public static SpecifiedDevice ForVideoDevice(string videoDevPath)
        {
            lock (s_Devices)
            {
                SpecifiedDevice device;
                s_Devices.TryGetValue(videoDevPath, out device);
                return device;
            }
        }

        /// <summary>
        /// The camera with this video device path sends an input report to every open port.
        /// </summary>
        public static void DeliverInputReport(string videoDevPath, byte[] report)
        {
            SpecifiedDevice device = ForVideoDevice(videoDevPath);
            DataRecievedEventHandler handler = InputReport;
            if (device != null && handler != null)
                handler(device, new DataRecievedEventArgs(report));
        }

        /// <summary>
        /// Copies of the output reports the device got, oldest first.
        /// </summary>
        public List<byte[]> ReceivedReports
        {
            get
            {
                lock (m_Received)
                    return new List<byte[]>(m_Received);
            }
        }

        public void SendData(byte[] data)
        {
            lock (m_Received)
            {
                m_Received.Add((byte[])data.Clone());
                if (data[1] == 0x00)
                    m_Reply = m_Values[data[2]];
                else
                    m_Values[data[1]] = data[2];
            }
        }

        public void GetInputData(ref byte[] data)
        {
            lock (m_Received)
                data[1] = m_Reply;
        }
    }

    public class UsbHidPort
    {
        public int VendorId;
        public int ProductId;
        public string VideoDevPath;

        public event EventHandler OnSpecifiedDeviceArrived;
        public event DataRecievedEventHandler OnDataRecieved;

        public SpecifiedDevice SpecifiedDevice { get; private set; }

        public void CheckDevicePresent()
        {
            SpecifiedDevice device = SpecifiedDevice.FindSpecifiedDevice(VendorId, ProductId, VideoDevPath);
            if (device == null || device == SpecifiedDevice)
                return;
            SpecifiedDevice = device;
            SpecifiedDevice.InputReport += (sender, args) =>
            {
                DataRecievedEventHandler handler = OnDataRecieved;
                if (handler != null)
                    handler(sender, args);
            };
            if (OnSpecifiedDeviceArrived != null)
                OnSpecifiedDeviceArrived(this, EventArgs.Empty);
        }
    }
}
