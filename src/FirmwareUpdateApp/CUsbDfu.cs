/*
 * Connects a USB HID port to the firmware-update engine mcu1Dfu. Incoming USB events only record a
 * flag or copy data into single-slot buffers, and OnMainProcess has to be called repeatedly to act
 * on them: it sends the pending 64-byte packet, parses the received one through on_rxProcess, and
 * turns connect or remove flags into OnConnected or onRemoved. After a connect, start_ReadInfo
 * sends a system-info request that onTimerEvent repeats until getsystemInfo parses a reply into
 * mcu1Info; after that, onTimerEvent passes ticks to mcu1Dfu. Each outgoing packet gets the
 * checksum from getPacketCrc and goes to the DFU or application transmit delegate, chosen by
 * usbIsDfuModeNow.
 */
using System;
using System.Windows.Forms;
using UsbLibrary;
using nRFReadyDongleLibrary;

namespace FirmwareUpdateApp
{
    internal class CUsbDfu
    {
        public delegate void onDfuStartCallBack_T(int type, uint pid);
        public delegate void onEventsCallBack_T(int code, int type, string objString);
        public delegate void usbTxDataCallback_T(byte[] data, int size);
        public usbTxDataCallback_T usbAppTxDataCallback;
        public usbTxDataCallback_T usbDfuTxDataCallback;
        public onEventsCallBack_T eventsCallBack;
        public UsbLibrary.UsbHidPort usbPort = new UsbLibrary.UsbHidPort();
        /// <summary>
        /// Chooses between usbDfuTxDataCallback and usbAppTxDataCallback for every send.
        /// OnConnected sets it, and getsystemInfo sets it to true on a DFU-mode reply. The
        /// constructor points both delegates at OnUsbTxDataCallback, so both routes end in the same
        /// transmit slot unless a caller replaces one.
        /// </summary>
        public bool usbIsDfuModeNow = false;
        /// <summary>
        /// getsystemInfo fills this and onRemoved clears pid and dfumode. pid is passed to
        /// dfu_Start, and dfumode decides whether packets with fromDfu set reach mcu1Dfu.
        /// </summary>
        public jalroRio.wanidef.this_info_t mcu1Info;
        public cyvoVik.wDFU mcu1Dfu;

        /// <summary>
        /// start_ReadInfo sets both flags and stop_ReadInfo clears both. While the timer flag is
        /// set, ticks resend the info request and do not reach mcu1Dfu.
        /// </summary>
        bool readInfoFlag;
        bool readInfoTimer_Enable;

        private byte[] ag_usb_rng = new byte[5];

        private nRFReadyDongle usbLib;

        /// <summary>
        /// on_rxProcess checks and reads fields in this copy, not in the caller's array. Its
        /// 64-byte size is the upper limit for the size argument.
        /// </summary>
        private byte[] usbDataReceiveBuffer = new byte[64];

        /// <summary>
        /// Connection latch: 1 means connected and 2 means removed, both waiting to be handled, and
        /// 0 means handled. A second event before OnMainProcess runs overwrites the first.
        /// </summary>
        private int usbDeviceAppConnectedState;

        /// <summary>
        /// Single-slot transmit queue filled by OnUsbTxDataCallback and sent by OnMainProcess. A
        /// packet queued before the previous one is sent replaces it.
        /// </summary>
        private bool usbDataTxFlag;
        private byte[] usbDataTxFifo = new byte[64];
        private int usbDataTxLength;

        private bool usbDataRxFlag;
        private byte[] usbDataRxFifo = new byte[64];
        private int usbDataRxLength;

        /// <summary>
        /// Routes mcu1Dfu's outgoing packets through onMcu1DfuTxDataCallback and its events through
        /// onEventCallback, sets the HID port's VID, PID and interface filter, and starts in
        /// application mode with pid 0.
        /// </summary>
        public CUsbDfu(int usbVID, int usbPID, int usbInterface)
        {
            usbIsDfuModeNow = false;
            mcu1Info.dfumode = false;
            mcu1Info.pid = 0;

            mcu1Dfu = new cyvoVik.wDFU();
            mcu1Dfu.usbTxDataCallback += new cyvoVik.wDFU.usbTxDataCallback_T(onMcu1DfuTxDataCallback);
            mcu1Dfu.onEventsCallBack += new cyvoVik.wDFU.onEventsCallBack_T(onEventCallback);

            readInfoFlag = false;
            readInfoTimer_Enable = false;

            Array.Clear(ag_usb_rng, 0, ag_usb_rng.Length);
            Array.Clear(usbDataReceiveBuffer, 0, usbDataReceiveBuffer.Length);

            usbPort.VendorId = usbVID;
            usbPort.ProductId = usbPID;
            usbPort.DFU_Flag = true;
            usbPort.isDongle_Flag = false;
            usbPort.PreferredInterface = usbInterface;

            // The usbLib event handlers only latch state or copy data, and OnMainProcess does the
            // actual work later.
            usbLib = new nRFReadyDongle(usbPort);
            usbLib.Connected += new EventHandler(this.OnUsbConnectedCallback);
            usbLib.Disconnected += new EventHandler(this.OnUsbRemovedCallback);
            usbLib.On_usbDataReceive += new EventHandler(this.OnUsbRxDataCallback);

            usbAppTxDataCallback += new usbTxDataCallback_T(this.OnUsbTxDataCallback);
            usbDfuTxDataCallback += new usbTxDataCallback_T(this.OnUsbTxDataCallback);
        }

        /// <summary>
        /// The two branches are exclusive: while info polling is enabled each tick resends the
        /// request, and otherwise the tick drives mcu1Dfu's timing.
        /// </summary>
        public void onTimerEvent()
        {
            if(this.readInfoTimer_Enable)
            {
                if (this.readInfoFlag)
                {
                    this.getInfoRequest();
                }
            }
            else
            {
                if (mcu1Dfu != null)
                {
                    mcu1Dfu.onTimerEvent();
                }
            }
        }

        /// <summary>
        /// After the checksum check, byte 0 is split into a logical device (bits 5-6) and a command
        /// (bits 0-4). For example, byte 0 = 0x00 gives USB_SELF_DEVICE and DRIVER_SYSTEM_CMD.
        /// System replies go to getsystemInfo, and other self-device commands go to mcu1Dfu.
        /// </summary>
        public void on_rxProcess(byte[] usbData, int size,bool fromDfu)
        {
            Array.Copy(usbData, 0, usbDataReceiveBuffer, 0, size);
            // 0x3b = 59 bytes. Copied from offset 4, they cover packet bytes 4 to 62 and stop just
            // before the checksum at byte 63.
            byte[] pData = new byte[jalroRio.wanidef.USBDEVICEPACKKET_MAXSIZE];

            // Packets that fail the check are dropped without any event. A size of 0 cannot be
            // checked, because the checksum byte is read at size - 1.
            if(!jalroRio.wanisharetoall.isPacketRight(ref usbDataReceiveBuffer,size))
            {
                return;
            }

            byte logDevice = (byte)((usbDataReceiveBuffer[0] >> 5) & 0x03);
            byte commandID = (byte)(usbDataReceiveBuffer[0] & 0x1f);
            if (logDevice == (byte)jalroRio.wanidef.LOG_DEVICE_t.USB_SELF_DEVICE)
            {
                if (commandID == ((byte)jalroRio.wanidef.DRIVER_CMD_T.DRIVER_SYSTEM_CMD))
                {
                    // Only a reply whose byte 3 is 0 is parsed. Any other reply is ignored, and
                    // onTimerEvent keeps re-requesting.
                    if (usbDataReceiveBuffer[3] == 0)
                    {
                        Array.Copy(usbDataReceiveBuffer, 4, pData, 0, pData.Length);
                        getsystemInfo(ref pData, logDevice);
                    }
                }
                else
                {
                    // Packets on the DFU path reach mcu1Dfu only after a reply reported DFU mode.
                    // Packets on the application path always do, and OnMainProcess always passes
                    // false.
                    if ((mcu1Info.dfumode&&fromDfu) || !fromDfu)
                    {
                        mcu1Dfu.rx_Process(usbDataReceiveBuffer, size);
                    }
                }
            }
        }

        /// <summary>
        /// Same frame as getInfoRequest except that its single data byte is 1. Returns true whether
        /// or not the packet is later sent.
        /// </summary>
        public bool clearAllRequest()
        {
            byte[] wniUsbPackData = new byte[1];

            wniUsbPackData[0] = 1;
            this.usbTxData((byte)jalroRio.wanidef.LOG_DEVICE_t.USB_SELF_DEVICE, (byte)jalroRio.wanidef.DRIVER_CMD_T.DRIVER_SYSTEM_CMD, 0, wniUsbPackData, wniUsbPackData.Length);

            return true;
        }

        /// <summary>
        /// Sends the first request immediately. onTimerEvent repeats it until getsystemInfo or
        /// stop_ReadInfo clears the flags.
        /// </summary>
        public void start_ReadInfo()
        {
            readInfoFlag = true;
            readInfoTimer_Enable = true;

            getInfoRequest();
       }

        public void stop_ReadInfo()
        {
            this.readInfoTimer_Enable = false;
            readInfoFlag = false;
        }

        /// <summary>
        /// Stops polling first so that onTimerEvent forwards ticks to mcu1Dfu. The pid from the
        /// last reply is passed along, and it is 0 if no reply came or the device was removed.
        /// </summary>
        public bool start_mcu1DFU(ref CNorsarioHex norsarioHex)
        {
            this.stop_ReadInfo();
            return mcu1Dfu.dfu_Start(this.mcu1Info.pid, norsarioHex, jalroRio.wanidef.USBDEVICEPACKKET_MAXSIZE, 1);
        }

        public void stop_mcu1Dfu()
        {
            mcu1Dfu.dfu_Stop();
        }

        public void stopALL()
        {
            stop_ReadInfo();
            stop_mcu1Dfu();
        }

        /// <summary>
        /// Clears the removed device's pid and DFU mode so they are not reused, then stops polling
        /// and any running update.
        /// </summary>
        public void onRemoved()
        {
            mcu1Info.dfumode = false;
            mcu1Info.pid = 0;
            this.stopALL();
        }

        /// <summary>
        /// OnMainProcess always passes false, so a new connection sends through the application
        /// delegate until a reply reports DFU mode.
        /// </summary>
        public void OnConnected(bool dfuMode)
        {
            usbIsDfuModeNow = dfuMode;
            this.start_ReadInfo();
        }

        public void getInfoRequest()
        {
            byte[] wniUsbPackData = new byte[1];

            this.usbTxData((byte)jalroRio.wanidef.LOG_DEVICE_t.USB_SELF_DEVICE, (byte)jalroRio.wanidef.DRIVER_CMD_T.DRIVER_SYSTEM_CMD, 0, wniUsbPackData, wniUsbPackData.Length);
        }

        /// <summary>
        /// Payload offsets count from packet byte 4: bytes 0-3 hold the little-endian pid, 4-5 the
        /// version, 6-10 the MAC, 11 the DFU flag, and 29-32 the USB VID and PID. For example,
        /// bytes 30 0A 00 00 give pid 0xA30. Polling stops before parsing, so any reply ends the
        /// request loop.
        /// </summary>
        public void getsystemInfo(ref byte[] pData, byte logDevice)
        {
            this.stop_ReadInfo();

            byte[] mac = new byte[5];
            if (logDevice == (byte)jalroRio.wanidef.LOG_DEVICE_t.USB_SELF_DEVICE)
            {
                uint pid;
                bool dfuFlag;
                pid = (uint)(pData[0] | pData[1] << 8 | pData[2] << 16 | pData[3] << 24);
                dfuFlag = pData[11] > 0;
                Console.WriteLine("pid="+pid.ToString("x4"));

                // A reply that is not in DFU mode leaves pid and the other fields as they were and
                // raises no event.
                if (!dfuFlag)
                {
                    mcu1Info.dfumode = false;
                    return;
                }

                mcu1Info.pid = pid;
                mcu1Info.usbVID = (ushort)(pData[29] | pData[30] << 8);
                mcu1Info.usbPID = (ushort)(pData[31] | pData[32] << 8);
                mcu1Info.wirelessConnected = false;

                Array.Copy(pData, 6, mac, 0, mac.Length);
                mcu1Info.mac = jalroRio.wanisharetoall.ToHexString(mac);

                // The flag byte is non-zero at this point, so the version goes into dfuVersion and
                // later sends use the DFU delegate.
                mcu1Info.dfumode = pData[11] > 0;
                if (mcu1Info.dfumode == true)
                {
                    mcu1Info.dfuVersion = (ushort)(pData[4] | pData[5] << 8);

                    this.usbIsDfuModeNow = true;
                }
                else
                {
                    mcu1Info.version = (ushort)(pData[4] | pData[5] << 8);
                }

                if (eventsCallBack != null)
                {
                    eventsCallBack((int)jalroRio.wanidef.EVENTCODE.GET_USB_DFU_INFO_EVENT, 1, mcu1Info.pid.ToString());
                }
            }
        }

        /// <summary>
        /// Frame layout: byte 0 holds the command in bits 0-4 with the logical device shifted to
        /// bit 5, byte 1 the low byte of packetIndex, byte 2 the length with bit 7 set, data from
        /// byte 3, and the checksum in byte 63. For example, device 0, command 0 and one data byte
        /// give 00 00 81 .... length above 60 would reach byte 63.
        /// </summary>
        public void usbTxData(byte logDevice,byte cmdID,UInt16 packetIndex,byte[] pData,int length)
        {
            byte[] usbTxData = new byte[64];
            usbTxData[0] = (byte)(cmdID | (logDevice << 5));
            usbTxData[1] = (byte)(packetIndex & 0xff);
            usbTxData[2] = (byte)(0x80 | length);
            Array.Copy(pData, 0, usbTxData, 3, length);
            usbTxData[0] |= 0x00;
            // Covers bytes 0 to 62. It is computed last because it depends on every other byte.
            usbTxData[63] = jalroRio.wanisharetoall.getPacketCrc(usbTxData, 64);
            if (this.usbIsDfuModeNow)
            {
                usbDfuTxDataCallback(usbTxData, usbTxData.Length);
            }
            else
            {
                usbAppTxDataCallback(usbTxData, usbTxData.Length);
            }
        }

        /// <summary>
        /// Copies mcu1Dfu's packet into a zeroed 64-byte frame, which pads short packets, then
        /// recomputes the checksum and routes the frame the same way usbTxData does. size must not
        /// exceed 64.
        /// </summary>
        private void onMcu1DfuTxDataCallback(byte[] data, int size)
        {
            byte[] usbTxData = new byte[64];

            Array.Copy(data, 0, usbTxData, 0, size);
            usbTxData[0] |= 0x00;
            usbTxData[63] = jalroRio.wanisharetoall.getPacketCrc(usbTxData, 64);
            if (this.usbIsDfuModeNow)
            {
                usbDfuTxDataCallback(usbTxData, usbTxData.Length);
            }
            else
            {
                usbAppTxDataCallback(usbTxData, usbTxData.Length);
            }
        }

        /// <summary>
        /// Events are dropped when no listener is assigned to eventsCallBack.
        /// </summary>
        private void onEventCallback(int code, int type, string objString)
        {
            if (eventsCallBack != null)
            {
                eventsCallBack(code, type, objString);
            }
        }

        /// <summary>
        /// Like onMcu1DfuTxDataCallback, but it ORs 0x20 into byte 0, which makes the logical
        /// device MCU2_DEVICE (0x20 &gt;&gt; 5 = 1), and it always uses the application delegate.
        /// </summary>
        private void onMcu2DfuTxDataCallback(byte[] data, int size)
        {
            byte[] usbTxData = new byte[64];

            Array.Copy(data, 0, usbTxData, 0, size);
            usbTxData[0] |= 0x20;
            usbTxData[63] = jalroRio.wanisharetoall.getPacketCrc(usbTxData, 64);
            usbAppTxDataCallback(usbTxData, usbTxData.Length);
        }

        public void OnUsbTxDataCallback(byte[] pData, int length)
        {
            Array.Copy(pData, usbDataTxFifo, length);
            usbDataTxLength = length;
            usbDataTxFlag = true;
        }

        /// <summary>
        /// A report that arrives before OnMainProcess runs replaces the previous unprocessed one.
        /// </summary>
        public void OnUsbRxDataCallback(object sender, EventArgs e)
        {
            Array.Copy(usbLib.usbReceiveDatabuffer, usbDataRxFifo, usbLib.usbReceiveDatasize);
            usbDataRxLength = usbLib.usbReceiveDatasize;
            usbDataRxFlag = true;
        }

        public void OnUsbConnectedCallback(object sender, EventArgs e)
        {
            usbDeviceAppConnectedState = 1;
        }

        public void OnUsbRemovedCallback(object sender, EventArgs e)
        {
            usbDeviceAppConnectedState = 2;
        }

        /// <summary>
        /// Each pass runs in this order: transmit, then receive, then connection changes. The info
        /// request queued by a connect is therefore sent on the next pass.
        /// </summary>
        public void OnMainProcess()
        {
            if(this.usbDataTxFlag== true)
            {
                if(usbLib.usbSendData(usbDataTxFifo)== false)
                {
                    this.usbDataTxFlag = false;
                }
            }

            if(this.usbDataRxFlag== true)
            {
                this.on_rxProcess(this.usbDataRxFifo, this.usbDataRxLength, false);
                this.usbDataRxFlag = false;
            }

            if (this.usbDeviceAppConnectedState == 1)
            {
                this.usbDeviceAppConnectedState = 0;
                OnConnected(false);
            }else if (this.usbDeviceAppConnectedState == 2)
            {
                this.usbDeviceAppConnectedState = 0;
                this.onRemoved();
            }
        }

        /// <summary>
        /// These three methods hand the host form's handle and window messages, and the device
        /// presence check, to usbPort.
        /// </summary>
        public void RegisterHandle(IntPtr handle)
        {
            usbPort.RegisterHandle(handle);
        }

        public void ParseMessages(ref Message m)
        {
            usbPort.ParseMessages(ref m);
        }

        public void CheckDevicePresentVIDPID()
        {
            usbPort.CheckDevicePresentVIDPID();
        }
    }
}
