// Stand-in for the USB HID library: the report that a unit sends back.
using System;

namespace UsbLibrary
{
    public delegate void DataRecievedEventHandler(object sender, DataRecievedEventArgs args);

    public class DataRecievedEventArgs : EventArgs
    {
        /// <summary>
        /// The report id byte (0) and the 64-byte report.
        /// </summary>
        public byte[] data;

        public DataRecievedEventArgs(byte[] data)
        {
            this.data = data;
        }
    }
}
