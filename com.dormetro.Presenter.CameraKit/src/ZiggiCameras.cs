/*
 * Three DORMETRO camera models on the HID camera base, each giving its model names and taking its
 * device path from the wrapped DirectShow device. Every constructor checks through usb that the
 * device is present, after the base constructor has run.
 */
using DirectShowLib;

namespace com.dormetro.Presenter.CameraKit
{
    public class Ziggi : DORMETROCameraWithHID
    {
        public Ziggi(DsDevice device) : base(device)
        {
            this.usb.CheckDevicePresent();
        }

        public override string model { get { return @"DORMETRO Ziggi"; } }
        public override string shortModel { get { return @"Ziggi"; } }
        public override string devicePath { get { return mdevice.DevicePath; } }
    }

    public class ZiggiHD : DORMETROCameraWithHID
    {
        public ZiggiHD(DsDevice device) : base(device)
        {
            this.usb.CheckDevicePresent();
        }

        public override string model { get { return @"DORMETRO Ziggi HD"; } }
        public override string shortModel { get { return @"Ziggi HD"; } }
        public override string devicePath { get { return mdevice.DevicePath; } }
    }

    /// <summary>
    /// Adds no members: it runs ZiggiHD's constructor, presence check included, and reports the
    /// Ziggi HD names.
    /// </summary>
    public class ZiggiHD_2 : ZiggiHD
    {
        public ZiggiHD_2(DsDevice device) : base(device)
        {
        }
    }

    public class VZ_1 : DORMETROCameraWithHID
    {
        public VZ_1(DsDevice device) : base(device)
        {
            this.usb.CheckDevicePresent();
        }

        public override string model { get { return @"DORMETRO VZ-1"; } }
        public override string shortModel { get { return @"VZ-1"; } }
        public override string devicePath { get { return mdevice.DevicePath; } }
    }
}
