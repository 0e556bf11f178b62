// Stand-in for the USB HID library: a port that looks for its unit in the list of plugged units
// (UsbUnits) instead of the Windows HID API.
using System;
using System.Windows.Forms;

namespace UsbLibrary
{
    public class UsbHidPort
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private IntPtr handle;

        public int VendorId;
        public int ProductId;
        public int PreferredInterface;
        public bool DFU_Flag;
        public bool isDongle_Flag;
        public SpecifiedDevice SpecifiedDevice;

        public event EventHandler OnSpecifiedDeviceArrived;
        public event EventHandler OnSpecifiedDeviceRemoved;
        public event EventHandler OnDeviceArrived;
        public event EventHandler OnDeviceRemoved;
        public event EventHandler OnDataSend;
        public event DataRecievedEventHandler OnDataRecieved;

        /// <summary>
        /// Device changes then reach this port on the window's thread, as WM_DEVICECHANGE would.
        /// </summary>
        public void RegisterHandle(IntPtr Handle)
        {
            handle = Handle;
            UsbUnits.Changed += OnUnitsChanged;
        }

        private void OnUnitsChanged()
        {
            Control window = Control.FromHandle(handle);
            if (window != null && window.IsHandleCreated && !window.IsDisposed)
            {
                window.BeginInvoke(new MethodInvoker(CheckDevicePresentVIDPID));
            }
        }

        public void ParseMessages(ref Message m)
        {
            if (m.Msg == WM_DEVICECHANGE)
            {
                CheckDevicePresentVIDPID();
            }
        }

        public void CheckDevicePresentVIDPID()
        {
            UsbUnit unit = UsbUnits.Find(VendorId, ProductId, PreferredInterface);
            if (SpecifiedDevice != null && SpecifiedDevice.unit != unit)
            {
                SpecifiedDevice = null;
                OnDeviceRemoved?.Invoke(this, EventArgs.Empty);
                OnSpecifiedDeviceRemoved?.Invoke(this, EventArgs.Empty);
            }
            if (SpecifiedDevice == null && unit != null)
            {
                SpecifiedDevice = new SpecifiedDevice(this, unit);
                OnDeviceArrived?.Invoke(this, EventArgs.Empty);
                OnSpecifiedDeviceArrived?.Invoke(this, EventArgs.Empty);
            }
        }

        internal void RaiseDataSend()
        {
            OnDataSend?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseDataRecieved(byte[] report)
        {
            OnDataRecieved?.Invoke(this, new DataRecievedEventArgs(report));
        }
    }
}
