/*
 * Runs firmware updates for a USB dongle with up to two MCUs through a flag-driven loop. USB
 * callbacks stage one outgoing and one incoming 64-byte frame, plus a pending connect or removal,
 * and OnMainProcess acts on them. After a connect, onTimerEvent keeps sending info requests until
 * getsystemInfo parses a reply, ends polling and fills mcu1Info and mcu2Info. start_mcu1DFU or
 * start_mcu2DFU then hands a CNorsarioHex to a wDFU engine, which the timer ticks. Each engine
 * frame is tagged with a logical device and given a fresh CRC here before it is staged.
 */
using System;
using System.Windows.Forms;
using cyvoVik;
using UsbLibrary;
using jalroRio;
using nRFReadyDongleLibrary;

namespace FirmwareUpdateApp
{
    /// <summary>
    /// Same structure and packet rules as CNorsarioDevice. The difference is that an info reply raises
    /// event code 3 instead of 2, and there are extra tx helpers that tag frames as logical devices
    /// 2 and 3.
    /// </summary>
    class CNorsarioDongle
    {

        public delegate void onEventsCallBack_T(int code, int type, String objString);
        public delegate void usbTxDataCallback_T(byte[] data, int size);
        public delegate void onDfuStartCallBack_T(int type, uint pid);

        /// <summary>
        /// The constructor points both delegates at OnUsbTxDataCallback, and usbIsDfuModeNow
        /// decides which one carries self and MCU1 frames.
        /// </summary>
        public usbTxDataCallback_T usbAppTxDataCallback;
        public usbTxDataCallback_T usbDfuTxDataCallback;
        public onEventsCallBack_T eventsCallBack;

        public Boolean dfuInAnotherUSBFlag;
        /// <summary>
        /// Starts false and is reset by OnConnected. It turns true when an info reply shows MCU1 in
        /// DFU mode, which switches self and MCU1 frames to usbDfuTxDataCallback.
        /// </summary>
        public Boolean usbIsDfuModeNow;
        /// <summary>
        /// Updated only by a reply whose MCU1 PID equals customerPID. Until then pid is 0, and
        /// start_mcu1DFU passes that value on.
        /// </summary>
        public wanidef.this_info_t mcu1Info;
        public wanidef.this_info_t mcu2Info;
        public wDFU mcu1Dfu;
        public wDFU mcu2Dfu;

        /// <summary>
        /// The two polling flags are always set and cleared together; while they are set, timer
        /// ticks send info requests rather than ticking the engines.
        /// </summary>
        private Boolean readInfoFlag;
        private Boolean readInfoTimer_Enable;
        private UInt32 customerPID;
        private nRFReadyDongle usbLib;
        /// <summary>
        /// 1 marks a pending connect, 2 a pending removal and 0 nothing. OnMainProcess handles the
        /// value and resets it to 0.
        /// </summary>
        private int usbDeviceAppConnectedState;
        private byte[] ag_usb_rng = new byte[5];
        private Boolean usbDataTxFlag;
        private int usbDataTxLength;
        /// <summary>
        /// One staged outgoing frame; staging another before it is sent overwrites it.
        /// </summary>
        private byte[] usbDataTxFifo = new byte[64];
        private Boolean usbDataRxFlag;
        private int usbDataRxLength;
        /// <summary>
        /// One staged incoming frame, held until OnMainProcess parses it.
        /// </summary>
        private byte[] usbDataRxFifo = new byte[64];
        private byte[] usbDataReceiveBuffer = new byte[64];
        public UsbLibrary.UsbHidPort usbPort = new UsbLibrary.UsbHidPort();

        /// <summary>
        /// Sets VID, PID and interface on the HID port, wraps the port in nRFReadyDongle and
        /// subscribes to its connect, disconnect and receive events. Each engine has its own tx
        /// handler for tagging its MCU's frames, and engine events from both go through
        /// onEventCallback.
        /// </summary>
        public CNorsarioDongle(uint pid, int usbVID, int usbPID, int usbInterface)
        {
            customerPID = pid;
            usbIsDfuModeNow = false;
            mcu1Info.dfumode = false;
            mcu1Info.pid = 0;
            mcu2Info.dfumode = false;
            mcu2Info.pid = 0;
            mcu1Dfu = new wDFU();
            mcu1Dfu.usbTxDataCallback += new wDFU.usbTxDataCallback_T(onMcu1DfuTxDataCallback);
            mcu1Dfu.onEventsCallBack += new wDFU.onEventsCallBack_T(onEventCallback);
            mcu2Dfu = new wDFU();
            mcu2Dfu.usbTxDataCallback += new wDFU.usbTxDataCallback_T(onMcu2DfuTxDataCallback);
            mcu2Dfu.onEventsCallBack += new wDFU.onEventsCallBack_T(onEventCallback);
            readInfoFlag = false;
            readInfoTimer_Enable = false;
            Array.Clear(ag_usb_rng, 0, ag_usb_rng.Length);
            Array.Clear(usbDataReceiveBuffer, 0, usbDataReceiveBuffer.Length);
            usbPort.VendorId = usbVID;
            usbPort.ProductId = usbPID;
            usbPort.DFU_Flag = true;
            usbPort.isDongle_Flag = false;
            usbPort.PreferredInterface = usbInterface;
            usbLib = new nRFReadyDongle(usbPort);
            usbLib.Connected += new System.EventHandler(this.OnUsbConnectedCallback);
            usbLib.Disconnected += new System.EventHandler(this.OnUsbRemovedCallback);
            usbLib.On_usbDataReceive += new System.EventHandler(this.OnUsbRxDataCallback);

            // Because both delegates share one handler, app-mode and DFU-mode frames end up in the
            // same staging buffer unless the owner rebinds them.
            usbAppTxDataCallback += new usbTxDataCallback_T(this.OnUsbTxDataCallback);
            usbDfuTxDataCallback += new usbTxDataCallback_T(this.OnUsbTxDataCallback);
        }


        /// <summary>
        /// Call from a periodic timer. A tick during polling resends the info request, which covers
        /// a lost request or reply; after polling stops, ticks go to both DFU engines.
        /// </summary>
        public void onTimerEvent()
        {
            if (readInfoTimer_Enable == true)
            {
                if (readInfoFlag == true)
                {
                    getInfoRequest();
                }
            }
            else
            {
                if (mcu1Dfu != null)
                {
                    mcu1Dfu.onTimerEvent();
                }
                if (mcu2Dfu != null)
                {
                    mcu2Dfu.onTimerEvent();
                }
            }
        }

        public void on_rxProcess(byte[] usbData, int size, bool fromDfu)
        {
            // size must be at most 64, since the frame is copied into the 64-byte buffer before
            // isPacketRight rejects bad frames.
            Array.Copy(usbData, 0, usbDataReceiveBuffer, 0, size);

            byte[] info = new byte[wanidef.USBDONGLEPACKKET_MAXSIZE];
            byte commandID;
            byte logDev;

            if (false == wanisharetoall.isPacketRight(ref usbDataReceiveBuffer, size))
            {
                return;
            }
            // Bits 5-6 of byte 0 hold the logical device and bits 0-4 the command. For example,
            // 0x43 decodes to device 2 and command 3.
            logDev = (byte)((usbDataReceiveBuffer[0] >> 5) & 0x03);
            commandID = (byte)((usbDataReceiveBuffer[0]) & 0x1F);
            if (logDev == (byte)wanidef.LOG_DEVICE_t.USB_SELF_DEVICE)
            {
                if (commandID == (byte)wanidef.DRIVER_CMD_T.DRIVER_SYSTEM_CMD)
                {
                    // An info reply is parsed only for a system frame whose byte 3 is 0, starting
                    // from byte 4.
                    if (usbDataReceiveBuffer[3] == 0)
                    {
                        Array.Copy(usbDataReceiveBuffer, 4, info, 0, info.Length);
                        getsystemInfo(ref info, logDev);
                    }
                }
                else
                {
                    // The MCU1 engine always gets app-path frames, but gets frames marked as from
                    // DFU only while MCU1 is in DFU mode.
                    if (((mcu1Info.dfumode == true) && fromDfu == true) || fromDfu == false)
                    {
                        mcu1Dfu.rx_Process(usbDataReceiveBuffer, size);
                    }
                }
            }
            else if (logDev == (byte)wanidef.LOG_DEVICE_t.MCU2_DEVICE)
            {
                if (mcu2Dfu != null)
                {
                    mcu2Dfu.rx_Process(usbDataReceiveBuffer, size);
                }
            }
        }

        /// <summary>
        /// Stages a frame like getInfoRequest's with payload 0x01 and always returns true; nothing
        /// goes out until OnMainProcess runs.
        /// </summary>
        public Boolean clearAllRequest()
        {
            byte[] data = new byte[1] { 0x01 };
            usbTxData(0, 0x00, 0x0000, data, data.Length);

            return true;
        }

        public void start_ReadInfo()
        {
            readInfoFlag = true;
            readInfoTimer_Enable = true;

            // The first request goes out now instead of on the next tick.
            getInfoRequest();
        }

        public void stop_ReadInfo()
        {
            readInfoTimer_Enable = false;
            readInfoFlag = false;
        }

        public Boolean start_mcu1DFU(ref CNorsarioHex norsarioHex)
        {
            stop_ReadInfo();

            // The PID passed here stays 0 until a matching info reply has been parsed.
            return mcu1Dfu.dfu_Start(mcu1Info.pid, norsarioHex, wanidef.USBDONGLEPACKKET_MAXSIZE, 1);

        }

        public Boolean start_mcu2DFU(ref CNorsarioHex norsarioHex)
        {
            stop_ReadInfo();

            return mcu2Dfu.dfu_Start(mcu2Info.pid, norsarioHex, wanidef.USBDONGLEPACKKET_MAXSIZE, 2);

        }

        public void stop_mcu1Dfu()
        {
            mcu1Dfu.dfu_Stop();
        }

        public void stop_mcu2Dfu()
        {
            if (mcu2Dfu != null)
            {
                mcu2Dfu.dfu_Stop();
            }
        }

        public void startReadWirelessInfo()
        {

        }

        public void stop_ReadWirelessInfo()
        {

        }


        public void startWirelesssDfuRequest(byte type)
        {

        }


        /// <summary>
        /// onRemoved calls this on device removal, so polling and both engines stop together.
        /// </summary>
        public void stopALL()
        {
            stop_ReadInfo();
            stop_mcu1Dfu();
            stop_mcu2Dfu();
        }

        public void onRemoved()
        {
            stopALL();
        }

        /// <summary>
        /// Used with false by OnMainProcess on every connect; a DFU-mode info reply can switch the
        /// mode afterwards.
        /// </summary>
        public void OnConnected(bool dfuMode)
        {
            usbIsDfuModeNow = dfuMode;
            start_ReadInfo();
        }

        /// <summary>
        /// Produces the frame 00 00 81 00, then zeros and a CRC in byte 63: logical device 0,
        /// command 0, one payload byte 0x00.
        /// </summary>
        public void getInfoRequest()
        {
            byte[] data = new byte[1] { 0x00 };
            usbTxData(0, 0x00, 0x0000, data, data.Length);
        }

        public void get_wirelessInfo_request()
        {

        }

        public void getsystemInfo(ref byte[] pData, byte logDevice)
        {
            // Polling ends before the PID check, so a mismatched reply also ends it, returns
            // without an event and leaves mcu1Info.pid unchanged.
            stop_ReadInfo();

            byte[] source = new byte[5];

            if (logDevice == (byte)wanidef.LOG_DEVICE_t.USB_SELF_DEVICE)
            {
                // Fields are little-endian, so bytes 0x78, 0x56, 0x34, 0x12 give 0x12345678.
                UInt32 tmpPID = (UInt32)(pData[0] | (pData[1] << 8) | (pData[2] << 16) | (pData[3] << 24));
                Console.WriteLine("pid=" + tmpPID.ToString("x4"));
                if (customerPID != tmpPID)
                {
                    mcu1Info.dfumode = false;
                    return;
                }

                // Layout: MCU1 uses 0-3 for the PID, 4-5 for the version, 6-10 for the MAC and 11
                // for the DFU flag. MCU2 uses the same layout shifted by 12, with byte 24 read for
                // wirelessConnected. Bytes 25-28 hold MCU2 VID and PID, and bytes 29-32 hold MCU1
                // VID and PID.
                mcu1Info.pid = tmpPID;
                mcu1Info.usbVID = (UInt16)(pData[29] | pData[30] << 8);
                mcu1Info.usbPID = (UInt16)(pData[31] | pData[32] << 8);
                mcu1Info.wirelessConnected = false;
                Array.Copy(pData, 6, source, 0, source.Length);
                mcu1Info.mac = wanisharetoall.ToHexString(source);
                mcu1Info.dfumode = pData[11] > 0x00;
                // In DFU mode, bytes 4-5 land in dfuVersion rather than version, and
                // usbIsDfuModeNow turns true so later self and MCU1 frames use the DFU delegate.
                if (mcu1Info.dfumode)
                {
                    mcu1Info.dfuVersion = (UInt16)(pData[4] | (pData[5] << 8));
                    usbIsDfuModeNow = true;
                }
                else
                {
                    mcu1Info.version = (UInt16)(pData[4] | (pData[5] << 8));
                }

                int info_index = 12;

                UInt32 tmpPID2 = (UInt32)(pData[info_index + 0] | (pData[info_index + 1] << 8) | (pData[info_index + 2] << 16) | (pData[info_index + 3] << 24));
                // A zero MCU2 PID only clears dfumode; the other mcu2Info fields keep whatever an
                // earlier reply stored.
                if (tmpPID2 == 0)
                {
                    mcu2Info.dfumode = false;
                }
                else
                {
                    mcu2Info.pid = tmpPID2;
                    mcu2Info.usbVID = (UInt16)(pData[25] | pData[26] << 8);
                    mcu2Info.usbPID = (UInt16)(pData[27] | pData[28] << 8);
                    mcu2Info.dfumode = pData[info_index + 11] > 0x00;
                    if (mcu2Info.dfumode == false)
                    {
                        mcu2Info.version = (UInt16)(pData[info_index + 4] | (pData[info_index + 5] << 8));
                    }
                    Array.Copy(pData, info_index + 6, source, 0, source.Length);
                    mcu2Info.mac = wanisharetoall.ToHexString(source);
                    mcu1Info.wirelessConnected = pData[info_index + 12] > 0x00;
                }

                // The PID goes out as a decimal string, for example 0x12345678 as "305419896".
                eventsCallBack((int)wanidef.EVENTCODE.GET_USB_DONGLE_INFO_EVENT, 1, mcu1Info.pid.ToString());
            }
        }

        /// <summary>
        /// ORs 0x02 &lt;&lt; 5 = 0x40 into byte 0, so a frame starting 0x05 becomes 0x45, which
        /// on_rxProcess decodes as device 2 and command 5. It then recomputes the CRC and sends
        /// through usbAppTxDataCallback.
        /// </summary>
        private void onWirelessMcu1DfuTxDataCallback(byte[] data, int size)
        {
            byte[] wData = new byte[64];
            Array.Copy(data, 0, wData, 0, size);
            wData[0] |= (0x02 << 5);
            wData[63] = wanisharetoall.getPacketCrc(wData, 64);
            usbAppTxDataCallback(wData, wData.Length);
        }

        /// <summary>
        /// Same as the previous helper with 0x03 &lt;&lt; 5 = 0x60, so byte 0 0x05 becomes 0x65,
        /// logical device 3.
        /// </summary>
        private void onWirelessMcu2DfuTxDataCallback(byte[] data, int size)
        {
            byte[] wData = new byte[64];
            Array.Copy(data, 0, wData, 0, size);
            wData[0] |= (0x03 << 5);
            wData[63] = wanisharetoall.getPacketCrc(wData, 64);
            usbAppTxDataCallback(wData, wData.Length);
        }

        /// <summary>
        /// Frame layout: byte 0 is cmdID OR'd with logDevice &lt;&lt; 5, byte 1 is packetIndex
        /// &amp; 0xFF, byte 2 is 0x80 OR'd with the length, the payload runs from byte 3 and byte
        /// 63 holds the CRC. Only the low byte of packetIndex is sent, so index 0x0102 goes out as
        /// 0x02.
        /// </summary>
        public void usbTxData(byte logDevice, byte cmdID, ushort packetIndex, byte[] pData, int length)
        {
            byte[] wData = new byte[64];

            wData[0] = (byte)(cmdID | (logDevice << 5));
            wData[1] = (byte)(packetIndex & 0xFF);
            wData[2] = (byte)(0x80 | length);
            Array.Copy(pData, 0, wData, 3, length);
            wData[0] |= (0x00 << 5);
            wData[63] = wanisharetoall.getPacketCrc(wData, 64);
            if (usbIsDfuModeNow == true)
            {
                usbDfuTxDataCallback(wData, wData.Length);
            }
            else
            {
                usbAppTxDataCallback(wData, wData.Length);
            }
        }

        /// <summary>
        /// Copies the engine frame into 64 bytes, writes a fresh CRC into byte 63 and picks the
        /// delegate by usbIsDfuModeNow, as usbTxData does. Array.Copy throws if size exceeds 64.
        /// </summary>
        private void onMcu1DfuTxDataCallback(byte[] data, int size)
        {
            byte[] wData = new byte[64];
            Array.Copy(data, 0, wData, 0, size);
            wData[0] |= (0x00 << 5);
            wData[63] = wanisharetoall.getPacketCrc(wData, 64);
            if (usbIsDfuModeNow == true)
            {
                usbDfuTxDataCallback(wData, wData.Length);
            }
            else
            {
                usbAppTxDataCallback(wData, wData.Length);
            }
        }

        /// <summary>
        /// Passes engine events on to the owner, or drops them when none is subscribed.
        /// </summary>
        private void onEventCallback(int code, int type, String objString)
        {
            if (eventsCallBack != null)
            {
                eventsCallBack(code, type, objString);
            }
        }

        /// <summary>
        /// Tags the frame with logical device 1 (0x20 in byte 0), recomputes the CRC and always
        /// uses usbAppTxDataCallback.
        /// </summary>
        private void onMcu2DfuTxDataCallback(byte[] data, int size)
        {
            byte[] wData = new byte[64];
            Array.Copy(data, 0, wData, 0, size);
            wData[0] |= (0x01 << 5);
            wData[63] = wanisharetoall.getPacketCrc(wData, 64);
            usbAppTxDataCallback(wData, wData.Length);
        }

        /// <summary>
        /// Stages the frame and sets the flag; OnMainProcess performs the send.
        /// </summary>
        public void OnUsbTxDataCallback(byte[] pData, int length)
        {
            Array.Copy(pData, usbDataTxFifo, length);
            usbDataTxLength = length;
            usbDataTxFlag = true;
        }

        /// <summary>
        /// Snapshots the library receive buffer so the staged copy is independent of the library's
        /// next receive.
        /// </summary>
        public void OnUsbRxDataCallback(object sender, EventArgs e)
        {
            Array.Copy(this.usbLib.usbReceiveDatabuffer, usbDataRxFifo, this.usbLib.usbReceiveDatasize);
            usbDataRxLength = this.usbLib.usbReceiveDatasize;
            usbDataRxFlag = true;
        }

        /// <summary>
        /// This and the removal handler only record the change; OnMainProcess acts on it.
        /// </summary>
        public void OnUsbConnectedCallback(object sender, EventArgs e)
        {
            usbDeviceAppConnectedState = 1;
        }

        public void OnUsbRemovedCallback(object sender, EventArgs e)
        {
            usbDeviceAppConnectedState = 2;
        }

        /// <summary>
        /// Drains the flags set by USB events. The tx flag is cleared once usbSendData returns
        /// false (sent), so a frame that could not be sent repeats on the next call.
        /// </summary>
        public void OnMainProcess()
        {
            // The send step runs first, so a frame staged during the previous call's parsing goes
            // out before the next frame is parsed.
            if (usbDataTxFlag == true)
            {
                if (usbLib.usbSendData(usbDataTxFifo) == false)
                {
                    usbDataTxFlag = false;
                }
            }

            if (usbDataRxFlag == true)
            {
                on_rxProcess(usbDataRxFifo, usbDataRxLength, false);
                usbDataRxFlag = false;
            }

            // Each connect restarts in app mode and starts info polling; removal stops polling and
            // both engines.
            if (usbDeviceAppConnectedState == 1)
            {
                usbDeviceAppConnectedState = 0;
                OnConnected(false);
            }
            else if (usbDeviceAppConnectedState == 2)
            {
                usbDeviceAppConnectedState = 0;
                onRemoved();
            }
        }

        /// <summary>
        /// This and the next two methods hand the form's window handle, window messages and
        /// presence check to usbPort.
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
