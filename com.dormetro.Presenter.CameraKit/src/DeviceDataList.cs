namespace com.dormetro.Presenter.CameraKit
{
    /// <summary>
    /// The message of a camera's HID input report, named by the report's byte 1.
    /// </summary>
    public enum DeviceMessage
    {
        Unknown = 0x00,
        Snap_Shot_Btn = 0x01,
        Focus_Btn_Press = 0x02,
        Focus_Begin = 0x03,
        Focus_Finish = 0x04,
        S_AF = 0x05,
        C_AF = 0x06,
        Exposure = 0x07,
    }

    public static class DeviceDataList
    {
        /// <summary>
        /// Byte 1 names the message and byte 2 carries its value. A short report or a code that
        /// names no message gives Unknown.
        /// </summary>
        public static DeviceMessage GetMsgType(byte[] report)
        {
            if (report == null || report.Length < 3 || !System.Enum.IsDefined(typeof(DeviceMessage), (int)report[1]))
            {
                return DeviceMessage.Unknown;
            }
            return (DeviceMessage)report[1];
        }
    }
}
