/*
 * Exception for HID device failures; two factory methods format its message, one adding the last
 * Win32 error code.
 */
using System;
using System.Runtime.InteropServices;

namespace UsbLibrary
{
    public class HIDDeviceException : ApplicationException
    {
        public HIDDeviceException(string strMessage)
            : base(strMessage)
        {
        }
        public static HIDDeviceException GenerateWithWinError(string strMessage)
        {
            // Appends the last Win32 error as eight uppercase hex digits, so error 5 reads
            // "WinEr:00000005".
            return new HIDDeviceException(string.Format("Msg:{0} WinEr:{1:X8}", strMessage, Marshal.GetLastWin32Error()));
        }
        public static HIDDeviceException GenerateError(string strMessage)
        {
            return new HIDDeviceException(string.Format("Msg:{0}", strMessage));
        }
    }
}
