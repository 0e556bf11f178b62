// Stand-in for the USB HID library: the opened unit of one UsbHidPort.
namespace UsbLibrary
{
    public class SpecifiedDevice
    {
        private UsbHidPort port;
        internal UsbUnit unit;

        internal SpecifiedDevice(UsbHidPort port, UsbUnit unit)
        {
            this.port = port;
            this.unit = unit;
        }

        /// <summary>
        /// Hands a 64-byte report to the unit; false when the unit is no longer there under this
        /// port's identity. The unit's reply comes back through the port's OnDataRecieved.
        /// </summary>
        public bool SendData(byte[] data)
        {
            if (!UsbUnits.IsPlugged(unit, port.VendorId, port.ProductId, port.PreferredInterface))
            {
                return false;
            }
            byte[] reply = unit.Receive(data);
            port.RaiseDataSend();
            if (reply != null)
            {
                byte[] report = new byte[reply.Length + 1];
                reply.CopyTo(report, 1);
                port.RaiseDataRecieved(report);
            }
            return true;
        }
    }
}
