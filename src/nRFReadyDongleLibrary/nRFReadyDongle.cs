using System;

namespace nRFReadyDongleLibrary
{
    /*
     * RF Communication Protocol
     * 
     * Wireless Enmurate ID Process Command List
     * 
     * 0: Wireless Address Exchange Command. Linux App Send Wireless Address to Boot Loader Device. Current Wireless Address Send Back as Ack.
     * 1: Service ID Request Command. Boot Loader Device Send Service IDRequest command to Linux App(mouse threshold, mouse sensitivity, opacity level, game pattern, profile data, etc). Linux App Send Back Reply Address.
     * 2: Service ID Request Grant. Linux App Send Request Grant to Boot Loader Device.
     * 3: Service ID Request Reject. Linux App Send Request Reject to Boot Loader Device. Boot Loader Device Send Back Ack.
     * 4: Request Message Cancel. Boot Loader Device Send Request Cancel to Linux App. Linux App Send Back Ack.
     * 5: Eumurate ID Exchange Complete. Boot Loader Device Send Exchange Complete Command to Linux App. Linux APP Send Back Ack. 
     * 6: Linux App Active Message. While Linux App Working, Send Active massage to Boot Loader Device First, If Boot Loader Device Didn't Get Massage, Boot Loader Device Send Address Exchange Command. 
     */

    public class nRFReadyDongle
    {
        /// <summary>
        /// Command numbers of the address exchange described above.
        /// </summary>
        public enum Commands
        {
            HostAddressExchanged        = 0x00,
            HostIDRequestReceived       = 0x01,
            HostIDRequestGrant          = 0x02,
            HostIDRequestReject         = 0x03,
            HostIDRequestCancel         = 0x04,
            HostIDExchangeComplete      = 0x05,
            PCAppActive                 = 0x06,
        }

        private UsbLibrary.UsbHidPort usb;
        public int usbReceiveDatasize;
        public byte[] usbReceiveDatabuffer = new byte[64];
        /// <summary>
        /// Set before a send and cleared by a send that succeeds or by OnDataSend.
        /// </summary>
        private bool pendingTX;
        public event EventHandler            Connected;
        public event EventHandler            Disconnected;
        public event EventHandler            On_usbDataReceive;

        public nRFReadyDongle(UsbLibrary.UsbHidPort Usb)
        {
            usb = Usb;
            usb.OnDataRecieved     += new UsbLibrary.DataRecievedEventHandler(usb_OnDataRecieved);
            usb.OnSpecifiedDeviceArrived += new EventHandler(usb_OnSpecifiedDeviceArrived);
            usb.OnSpecifiedDeviceRemoved += new EventHandler(usb_OnSpecifiedDeviceRemoved);
            usb.OnDeviceArrived    += new EventHandler(usb_OnDeviceArrived);
            usb.OnDeviceRemoved    += new EventHandler(usb_OnDeviceRemoved);
            usb.OnDataSend         += new EventHandler(usb_OnDataSend);
        }

        /// <summary>
        /// Returns true when the send failed or no device is present, and false when SendData
        /// succeeded.
        /// </summary>
        public bool usbSendData(byte[] txData)
        {
            pendingTX = true;
            if (usb.SpecifiedDevice == null)
            {
                return true;
            }
            pendingTX = (!usb.SpecifiedDevice.SendData(txData));
            return pendingTX;
        }
        private void usb_OnDataSend(object sender, EventArgs e)
        {
            pendingTX = false;
        }

        private void usb_OnDeviceRemoved(object sender, EventArgs e)
        {

        }

        private void usb_OnDeviceArrived(object sender, EventArgs e)
        {

        }

        private void usb_OnSpecifiedDeviceRemoved(object sender, EventArgs e)
        {
            Disconnected?.Invoke(this, new EventArgs());
        }

        private void usb_OnSpecifiedDeviceArrived(object sender, EventArgs e)
        {
            Connected?.Invoke(this, new EventArgs());
        }

        /// <summary>
        /// Removes the leading report id byte. The buffer is reused for each report, so a handler
        /// must read it before the next report arrives, and a report longer than 65 bytes makes
        /// Array.Copy throw.
        /// </summary>
        private void usb_OnDataRecieved(object sender, UsbLibrary.DataRecievedEventArgs args)
        {
            this.usbReceiveDatasize = args.data.Length-1;
            Array.Copy(args.data, 1, this.usbReceiveDatabuffer, 0, usbReceiveDatasize);
            On_usbDataReceive?.Invoke(this, new EventArgs());//global event, call slot
        }
    }
}
