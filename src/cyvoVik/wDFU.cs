/*
 * Drives a firmware update over USB HID reports as a step machine. dfu_Start or wirelessdfu_Start
 * loads an image, splits it into application and soft-device/bootloader buffers, and begins at the
 * request step. tx_Process sends the message for the current step through usbTxDataCallback.
 * rx_Process parses each reply, moves to the next step only when the reply fits the current one,
 * and then calls tx_Process again. While the timer is enabled, onTimerEvent calls tx_Process on
 * each tick so an unanswered message is sent again; progress and results go out through
 * onEventsCallBack.
 */
using System;
using jalroRio;
using static jalroRio.wanidef;

namespace cyvoVik
{
    /// <summary>
    /// Holds one update session at a time; all progress lives in the fields below, and each new
    /// start clears the previous session through dfu_Stop.
    /// </summary>
    public class wDFU
    {
        public delegate void onDfuStartCallBack_T(int type, uint pid);
        public delegate void onEventsCallBack_T(int code, int type, string objString);
        public delegate void usbTxDataCallback_T(byte[] data, int size);

        /// <summary>
        /// Receives every outgoing report; each array starts with its report id, and size gives how
        /// many bytes to send.
        /// </summary>
        public usbTxDataCallback_T usbTxDataCallback;
        /// <summary>
        /// Receives start, step, updating, end, fail and hex-error events; the second argument is
        /// the target type, except for step events, where it carries the percentage.
        /// </summary>
        public onEventsCallBack_T onEventsCallBack;
        public onDfuStartCallBack_T onDfuStartCallBack;
        /// <summary>
        /// Set while tx_Process is sending, so calls from rx_Process or onTimerEvent do not start
        /// another send until it returns.
        /// </summary>
        bool tx_Process_flag;
        #region DFU_variable
        /// <summary>
        /// Goes out as the flag byte of the start request.
        /// </summary>
        byte wirelessStepFlag;
        /// <summary>
        /// Five-byte address copied in by wirelessdfu_Start and appended to the start request.
        /// </summary>
        byte[] wirelessAddress = new byte[5];
        /// <summary>
        /// Update path chosen on the hex-info reply: 7 for soft device, bootloader and app, 6 for
        /// bootloader and app, 4 for app only; reported in the start and end events.
        /// </summary>
        int hexfileType;

        byte[] hexfile;
        ulong hexfileSize;
        /// <summary>
        /// Parsed from the image by load_hexfile; its sizes, start addresses, CRCs and versions
        /// fill every command and data report.
        /// </summary>
        dfu_file_head_t hexFileHeadInfo;

        /// <summary>
        /// Application bytes plus table bytes, copied from just after the header.
        /// </summary>
        byte[] apphexData = null;
        uint apphexDataSize = 0;

        /// <summary>
        /// Soft device bytes followed by bootloader bytes; stays null when the image holds neither.
        /// </summary>
        byte[] boothexData = null;
        uint boothexDataSize = 0;

        target_type_t dfu_type;

        byte[] dfu_mac = new byte[8];
        byte[] dfu_rng = new byte[5];

        /// <summary>
        /// Filled at indexes 0 to 3 from the app-start reply and echoed in the app-finish report.
        /// </summary>
        byte[] flash_dfu_appRngCheck = new byte[5];
        /// <summary>
        /// Filled at indexes 0 to 3 from the bootloader-start reply and echoed in the boot-finish
        /// report.
        /// </summary>
        byte[] flash_dfu_bootRngCheck = new byte[5];
        /// <summary>
        /// Five bytes taken from the device's start reply and sent back in the hex-info report.
        /// </summary>
        byte[] flash_dfu_mac = new byte[5];

        


        /// <summary>
        /// Goes out as the fourth byte of each command report and names the command.
        /// </summary>
        enum dfuCmdType_t
        {
            CMD_DFU_NONE = 0,
            CMD_DFU_START,
            CMD_DFU_HEX_INFO,
            CMD_DFU_SOFTDEVICE_START,
            CMD_DFU_BOOTLOADER_START,
            CMD_DFU_BOOTLOADER_FINISH,
            CMD_DFU_APP_START,
            CMD_DFU_APP_FINISH,
            CMD_DFU_RESET_CMPA = 0xff
        }
        /// <summary>
        /// Session steps; tx_Process sends one message per step, and DFU_NONE sends nothing.
        /// </summary>
        enum dfu_step_t
        {
            DFU_NONE = 0,
            DFU_START,
            DFU_HEX_INFO,
            DFU_APP_START,
            DFU_APP_UPDATING,
            DFU_APP_FINISH,
            DFU_SOFTDEVICE_START,
            DFU_SOFTDEVICE_UPDATING,
            DFU_BOOTLOADER_START,
            DFU_BOOTLOADER_UPDATING,
            DFU_BOOTLOADER_FINISH
        }
        private dfu_step_t dfu_step;

        bool dfu_startflag;
        bool dfu_doneflag;

        /// <summary>
        /// Image bytes per data report; packet_size replaces it on each start, and it is the
        /// divisor for packet counts.
        /// </summary>
        uint flash_update_packetMaxSize = 28;
        /// <summary>
        /// Number of packets in the image now being sent, set by the matching info sender.
        /// </summary>
        uint flash_update_packetTotal;
        /// <summary>
        /// Index of the packet awaiting an ack; it goes out as the 16-bit serial in data reports
        /// and is compared with the serial in acks.
        /// </summary>
        ushort flash_update_packetIndex;
        bool flash_update_headFlag = false;
        uint flash_update_pageStart;
        byte flash_update_packetsize;
        /// <summary>
        /// Versions read from the device's start reply and compared with the image header to choose
        /// the update path.
        /// </summary>
        uint flash_softDeviceVersion;
        uint flash_bootloaderVersion;
        /// <summary>
        /// Set when a bootloader finishes and the session restarts from the request step, so the
        /// progress bar keeps its range instead of being reset.
        /// </summary>
        bool restartFromBootUpdate = false;
        #endregion


        /// <summary>
        /// Progress range and position; loadingBar_Step divides by bar_max.
        /// </summary>
        int bar_max = 0;
        int bar_index = 0;

        #region BOOTLOADER_UPDATE_FLAG
        /// <summary>
        /// Returned by readBootloaderUpdateFlag for the matching PID.
        /// </summary>
        bool dongle1Mcu1Flag = false;
        bool dongle1Mcu2Flag = false;
        bool dongle2Mcu1Flag = false;
        bool dongle2Mcu2Flag = false;
        bool dongle1KMcu1Flag = false;

        bool deviceMcu1Flag = false;
        bool deviceMcu2Flag = false;

        /// <summary>
        /// Full PID given to dfu_Start, kept before its low four bits are cleared.
        /// </summary>
        uint currentPID = 0;

        #endregion

        bool timer_enable = false;
        /// <summary>
        /// reTxProcessTimerCnt counts ticks since the last send; dfuTimeOutCnt adds 1000 per tick
        /// and returns to zero once it passes 30000.
        /// </summary>
        int reTxProcessTimerCnt , dfuTimeOutCnt;

        /// <summary>
        /// Leaves the session idle; the caller must assign the callbacks before any start.
        /// </summary>
        public wDFU()
        {
            timer_enable = false;
            flash_update_packetMaxSize = 28;
            dfu_startflag = dfu_doneflag = false;

            tx_Process_flag = false;

            apphexData = null;
            boothexData = null;
        }
        //=========================================================================

        public void onTimerEvent()
        {
            // Ticks do nothing until dfuStart enables the timer, and again after dfu_Stop disables
            // it.
            if (timer_enable == false)
            {
                return;
            }
            reTxProcessTimerCnt++;
            // A threshold of 1 means each tick resends the current step's message; tx_Process also
            // zeroes the counter whenever it sends.
            if (reTxProcessTimerCnt >= 1)
            {
                reTxProcessTimerCnt = 0;
                if (tx_Process_flag == false)
                {
                    tx_Process();
                }
            }
            // Each call is counted as one second.
            dfuTimeOutCnt += 1000;  //1000ms
            if (dfuTimeOutCnt > 30000)//30s
            {
                dfuTimeOutCnt = 0;
            }
        }
        public void rx_Process(byte[] pData, int size)
        {
            // Bit 7 of byte 0 marks a long header and its low five bits give the command: 0x9E
            // yields flag 0x80 and command 0x1E, while 0x1D yields flag 0 and command 0x1D.
            byte flag = (byte)(pData[0] & 0x80);
            byte cmd = (byte)(pData[0] & 0x1F);
            int serial = pData[1];
            int payloadsize = (pData[2] & 0x7F);
            // With the flag set, the serial is 16-bit little-endian in bytes 1 and 2 and the
            // length moves to byte 3, so the payload starts at 4 instead of 3.
            if (flag > 0)
            {
                serial = (pData[1] | (pData[2] << 8));
                payloadsize = (pData[3] & 0x7F);
            }
            // Payload positions past the copied length stay zero, so checks on them read zero.
            byte[] payLoads = new byte[64];
            if (payloadsize > 0)
            {
                Array.Copy(pData, (flag > 0) ? 4 : 3, payLoads, 0, payloadsize);
            }
            switch (cmd)
            {
                // payLoads[0] gives the reply kind; each kind acts only in the step that expects
                // it, so replies to resent commands change nothing.
                case 0x1D://dfu command reply
                    if (payLoads[0] == 0x01)//success start
                    {
                        if (payLoads[1] == 0x00)//在线
                        {
                            byte[] mac = new byte[5];
                            Array.Copy(payLoads, 2, mac, 0, mac.Length);
                            this.onEventsCallBack((int)EVENTCODE.DFU_WIRELESS_INTO_DFU, (int)dfu_type, wanisharetoall.ToHexString(mac));
                        }
                        else
                        {
                            if (dfu_step == dfu_step_t.DFU_START)
                            {
                                Array.Copy(payLoads, 2, flash_dfu_mac, 0, flash_dfu_mac.Length);//bootloader mac
                                // Payload bytes 7 to 10 form a little-endian value, so 0x34, 0x12,
                                // 0x00, 0x00 gives 0x1234; bytes 11 and 12 give the bootloader
                                // version the same way.
                                flash_softDeviceVersion = (uint)(payLoads[7] | payLoads[8] << 8 |
                                                                 payLoads[9] << 16 | payLoads[10] << 24);
                                flash_bootloaderVersion = (uint)(payLoads[11] | payLoads[12] << 8);

                                dfu_step = dfu_step_t.DFU_HEX_INFO;
                            }
                        }
                    }
                    else if (payLoads[0] == 0x02)//dfu not start
                    {
                        if (dfu_step == dfu_step_t.DFU_HEX_INFO)
                        {
                            uint hexfileTotalcount = 0;
                            hexfileType = 0;
                            // The first mismatch picks the path: a different soft device version
                            // with soft device data, else a different bootloader version with
                            // bootloader data, else app only; each total counts the parts still to
                            // send plus the table.
                            if (flash_softDeviceVersion != hexFileHeadInfo.sd_version && hexFileHeadInfo.sd_size > 0)
                            {
                                dfu_step = dfu_step_t.DFU_SOFTDEVICE_START;
                                hexfileTotalcount = hexFileHeadInfo.sd_size + hexFileHeadInfo.bl_size + hexFileHeadInfo.app_size + hexFileHeadInfo.table_size;
                                hexfileType = 7; //sd_bl_app
                            }
                            else if (flash_bootloaderVersion != hexFileHeadInfo.bl_version && hexFileHeadInfo.bl_size > 0)
                            {
                                dfu_step = dfu_step_t.DFU_BOOTLOADER_START;
                                hexfileTotalcount = hexFileHeadInfo.bl_size + hexFileHeadInfo.app_size + hexFileHeadInfo.table_size;
                                hexfileType = 6; //bl_app
                            }
                            else
                            {
                                dfu_step = dfu_step_t.DFU_APP_START;
                                hexfileTotalcount = hexFileHeadInfo.app_size + hexFileHeadInfo.table_size;
                                hexfileType = 4;//just_app
                            }
                            // With 5600 total bytes at 28 per packet the bar gets 200 steps;
                            // skipped after a bootloader restart so one bar spans the whole
                            // update.
                            if (restartFromBootUpdate == false)
                            {
                                loadingBar_init((int)(hexfileTotalcount / flash_update_packetMaxSize));
                            }
                            // Announces the chosen path number.
                            this.onEventsCallBack((int)EVENTCODE.DFU_START_EVENT, (int)dfu_type, hexfileType.ToString());
                        }
                    }
                    else if (payLoads[0] == 0x06)
                    {
                        if (dfu_step == dfu_step_t.DFU_APP_START)
                        {
                            // + binds tighter than ^, so each byte is (a + b) ^ c cut to 8 bits;
                            // payload bytes 1, 2 and 5 holding 1, 2 and 4 give (1 + 2) ^ 4 = 7.
                            flash_dfu_appRngCheck[0] = (byte)(payLoads[1] + payLoads[2] ^ payLoads[5]);
                            flash_dfu_appRngCheck[1] = (byte)(payLoads[2] + payLoads[3] ^ payLoads[4]);
                            flash_dfu_appRngCheck[2] = (byte)(payLoads[5] + payLoads[4] ^ payLoads[2]);
                            flash_dfu_appRngCheck[3] = (byte)(payLoads[4] + payLoads[5] ^ payLoads[1]);

                            // Data packets start on the next tx_Process, from the index that the
                            // app-info sender set to 0.
                            dfu_step = dfu_step_t.DFU_APP_UPDATING;
                            string typestring = "1#";
                            typestring += wanisharetoall.get_bcmVersionString((ushort)hexFileHeadInfo.app_version);
                            this.onEventsCallBack((int)EVENTCODE.DFU_UPDATING_EVENT, (int)dfu_type, typestring);
                        }
                    }
                    else if (payLoads[0] == 0x07)
                    {
                        if (dfu_step == dfu_step_t.DFU_APP_FINISH)
                        {
                            // The session ends: in DFU_NONE further tx_Process calls send nothing.
                            restartFromBootUpdate = false;
                            dfu_step = dfu_step_t.DFU_NONE;
                            dfu_doneflag = true;
                            string typestring = "1#";
                            typestring += wanisharetoall.get_bcmVersionString((ushort)hexFileHeadInfo.app_version);
                            this.onEventsCallBack((int)EVENTCODE.DFU_END_EVENT, (int)dfu_type, (typestring + "#" + hexfileType.ToString()));
                        }
                    }
                    else if (payLoads[0] == 0x03)
                    {
                        // Soft device acceptance carries no check bytes; its data packets go out
                        // next.
                        if (dfu_step == dfu_step_t.DFU_SOFTDEVICE_START)
                        {
                            dfu_step = dfu_step_t.DFU_SOFTDEVICE_UPDATING;
                            string typestring = "2#";
                            typestring += wanisharetoall.get_versionString((ushort)hexFileHeadInfo.sd_version);
                            this.onEventsCallBack((int)EVENTCODE.DFU_UPDATING_EVENT, (int)dfu_type, typestring);
                        }
                    }
                    else if (payLoads[0] == 0x04)
                    {
                        if (dfu_step == dfu_step_t.DFU_BOOTLOADER_START)
                        {
                            flash_dfu_bootRngCheck[0] = (byte)(payLoads[1] + payLoads[2] ^ payLoads[5]);
                            flash_dfu_bootRngCheck[1] = (byte)(payLoads[2] + payLoads[3] ^ payLoads[4]);
                            flash_dfu_bootRngCheck[2] = (byte)(payLoads[5] + payLoads[4] ^ payLoads[2]);
                            flash_dfu_bootRngCheck[3] = (byte)(payLoads[4] + payLoads[5] ^ payLoads[1]);

                            // Bootloader data packets start on the next tx_Process, from the index
                            // the bootloader-info sender set to 0.
                            dfu_step = dfu_step_t.DFU_BOOTLOADER_UPDATING;
                            string typestring = "3#";
                            typestring += wanisharetoall.get_bcmVersionString((ushort)hexFileHeadInfo.bl_version);
                            this.onEventsCallBack((int)EVENTCODE.DFU_UPDATING_EVENT, (int)dfu_type, typestring);
                        }
                    }
                    else if (payLoads[0] == 0x05)
                    {
                        if (dfu_step == dfu_step_t.DFU_BOOTLOADER_FINISH)
                        {
                            // Status 0 restarts from the request step, so the device is asked
                            // again and the path is chosen from the versions it then reports;
                            // status 4 reports failure and keeps the step, so the finish report
                            // goes out again.
                            if (payLoads[1] == 0x00)
                            {
                                restartFromBootUpdate = true;
                                dfu_step = dfu_step_t.DFU_START;
                                string typestring = "2#" + wanisharetoall.get_bcmVersionString((ushort)hexFileHeadInfo.bl_version);
                                this.onEventsCallBack((int)EVENTCODE.DFU_END_EVENT, (int)dfu_type, (typestring + "#" + hexfileType.ToString()));
                            }
                            else if (payLoads[1] == 0x04)
                            {
                                this.onEventsCallBack((int)EVENTCODE.DFU_FAIL_EVENT, (int)dfu_type, "DFU_BOOTLOADER Faile");
                            }
                        }
                    }

                    break;

                case 0x1E://dfu data ack
                    // An ack advances only when its serial equals the pending index; any other ack
                    // is dropped and the timer resends the pending packet.
                    if (dfu_step == dfu_step_t.DFU_APP_UPDATING)
                    {
                        if (flash_update_packetIndex == serial)
                        {
                            // The last ack changes the step without a progress step; with 4
                            // packets, the ack for index 3 ends the image.
                            if (flash_update_packetIndex + 1 == flash_update_packetTotal)
                            {
                                dfu_step = dfu_step_t.DFU_APP_FINISH;
                            }
                            else
                            {
                                flash_update_packetIndex++;
                                loadingBar_Step();
                            }
                        }
                    }
                    else if (dfu_step == dfu_step_t.DFU_SOFTDEVICE_UPDATING)
                    {
                        if (flash_update_packetIndex == serial)
                        {
                            if (flash_update_packetIndex + 1 == flash_update_packetTotal)
                            {
                                // The bootloader always follows the soft device, so its info
                                // report is sent next.
                                dfu_step = dfu_step_t.DFU_BOOTLOADER_START;
                            }
                            else
                            {
                                flash_update_packetIndex++;
                                loadingBar_Step();
                            }
                        }
                    }
                    else if (dfu_step == dfu_step_t.DFU_BOOTLOADER_UPDATING)
                    {
                        if (flash_update_packetIndex == serial)
                        {
                            if (flash_update_packetIndex + 1 == flash_update_packetTotal)
                            {
                                dfu_step = dfu_step_t.DFU_BOOTLOADER_FINISH;
                            }
                            else
                            {
                                flash_update_packetIndex++;
                                loadingBar_Step();
                            }
                        }
                    }
                    break;
                default:
                    break;
            }

            // Sends the next step's message at once rather than waiting for a timer tick.
            if (tx_Process_flag == false)
            {
                tx_Process();
            }
        }

        public void tx_Process()
        {
            // Nothing is sent before dfuStart or after dfu_Stop.
            if (dfu_startflag == false)
            {
                return;
            }
            tx_Process_flag = true;
            // Each send, from a reply or the timer, restarts the resend count.
            reTxProcessTimer_Reset();

            switch (dfu_step)
            {
                case dfu_step_t.DFU_START:
                    waniusb_senddfu_request(wirelessStepFlag);
                    break;
                case dfu_step_t.DFU_HEX_INFO:
                    waniusb_senddfu_hexinfo();
                    break;
                case dfu_step_t.DFU_APP_START:
                    waniusb_senddfu_appinfo();
                    break;
                case dfu_step_t.DFU_APP_UPDATING:
                    waniusb_senddfu_AppUpdate();
                    break;
                case dfu_step_t.DFU_APP_FINISH:
                    waniusb_senddfu_appFinish();
                    break;
                case dfu_step_t.DFU_SOFTDEVICE_START:
                    waniusb_senddfu_softdeviceinfo();
                    break;
                case dfu_step_t.DFU_SOFTDEVICE_UPDATING:
                    waniusb_senddfu_softDeviceUpdate();
                    break;
                case dfu_step_t.DFU_BOOTLOADER_START:
                    waniusb_senddfu_bootloaderinfo();
                    break;
                case dfu_step_t.DFU_BOOTLOADER_UPDATING:
                    waniusb_senddfu_bootloaderUpdate();
                    break;
                case dfu_step_t.DFU_BOOTLOADER_FINISH:
                    waniusb_senddfu_bootFinish();
                    break;
            }

            tx_Process_flag = false;
        }

        /// <summary>
        /// Starts a session only if the header PID equals PID with its low four bits cleared
        /// (0x12345678 becomes 0x12345670); a mismatch returns false with no event, and hexObj must
        /// be a FirmwareUpdateApp.CNorsarioHex or the cast throws.
        /// </summary>
        public bool dfu_Start(uint PID, object hexObj, uint packet_size, int dfuType)
        {
            FirmwareUpdateApp.CNorsarioHex whex = (FirmwareUpdateApp.CNorsarioHex)hexObj;
            // Clears any earlier session first, so a start that fails leaves the session idle.
            dfu_Stop();
            currentPID = PID;
            PID = PID & 0xfffffff0;
            if (whex.hexInfo.hexPID == PID)
            {
                if (load_hexfile(PID, whex.hexfileData, whex.hexfileSize))
                {
                    // Draws a new five-byte random value for each session.
                    dfu_rng = wanisharetoall.getRNG(5);
                    dfu_type = (target_type_t)dfuType;
                    // packet_size must leave room for the 4-byte header in the 64-byte report and
                    // fit in the low seven bits of the length byte, so it can be at most 60.
                    flash_update_packetMaxSize = packet_size;
                    dfuStart();
                    return true;
                }
                else
                {
                    this.onEventsCallBack((int)EVENTCODE.DFU_HEXERROR_EVENT, (int)dfu_type, "");
                    return false;
                }
            }
            return false;
        }
        /// <summary>
        /// Works like dfu_Start, but also stores the address sent in the start request, takes the
        /// target type as is, and raises a hex-error event on any failure, PID mismatch included.
        /// </summary>
        private bool wirelessdfu_Start(uint PID, ref FirmwareUpdateApp.CNorsarioHex norsarioHex, uint packet_size, target_type_t dfuType, byte[] dfu_address)
        {
            dfu_Stop();
            PID = PID & 0xfffffff0;
            if (norsarioHex.hexInfo.hexPID == PID)
            {
                // dfu_address must hold at least five bytes.
                Array.Copy(dfu_address, this.wirelessAddress, 5);
                if (load_hexfile(PID, norsarioHex.hexfileData, norsarioHex.hexfileSize))
                {
                    this.dfu_rng = wanisharetoall.getRNG(5);
                    this.dfu_type = dfuType;
                    this.flash_update_packetMaxSize = packet_size;
                    dfuStart();
                    return true;
                }
            }
            this.onEventsCallBack((int)EVENTCODE.DFU_HEXERROR_EVENT, (int)dfu_type, "");
            return false;
        }

        private bool dfu_ison()
        {
            return (dfu_startflag);
        }
        private bool dfu_isFinished()
        {
            return (dfu_doneflag);
        }
        /// <summary>
        /// Enables onTimerEvent and zeroes both counters.
        /// </summary>
        void reTxProcessTimer_Start()
        {
            this.timer_enable = true;
            reTxProcessTimerCnt = 0;
            dfuTimeOutCnt = 0;
        }
        void reTxProcessTimer_Reset()
        {
            reTxProcessTimerCnt = 0;
        }
        void reTxProcessTimer_Stop()
        {
            dfuTimeOutCnt = 0;
            reTxProcessTimerCnt = 0;
            timer_enable = false;
        }
        /// <summary>
        /// Splits the image into the buffers the data senders read; it must hold HEX_HEAD_SIZE
        /// header bytes plus every size in the header, or Array.Copy throws.
        /// </summary>
        private bool load_hexfile(uint PID, byte[] hexdata, int hexfileSize)
        {
            this.hexfile = hexdata;
            hexFileHeadInfo.getDfuHexFileHeadInfo(this.hexfile);

            // With app 1000 and table 24 this is 1024 bytes, and the soft device then starts at
            // HEX_HEAD_SIZE + 1024.
            apphexDataSize = hexFileHeadInfo.app_size + hexFileHeadInfo.table_size;
            apphexData = new byte[apphexDataSize];
            // The application data starts after the header, and the soft device and bootloader
            // follow it.
            Array.Copy(this.hexfile, HEX_HEAD_SIZE, this.apphexData, 0, apphexDataSize);

            if (hexFileHeadInfo.sd_size > 0 || hexFileHeadInfo.bl_size > 0)
            {
                // The bootloader sender reads this buffer starting at offset sd_size.
                boothexDataSize = hexFileHeadInfo.sd_size + hexFileHeadInfo.bl_size;
                boothexData = new byte[boothexDataSize];
                Array.Copy(this.hexfile, (HEX_HEAD_SIZE + apphexDataSize), this.boothexData, 0, boothexDataSize);
            }
            return true;
        }
        /// <summary>
        /// Sends the start request at once, then enables the timer, which sends it again on each
        /// tick until the device replies.
        /// </summary>
        public void dfuStart()
        {
            dfu_step = dfu_step_t.DFU_START;
            dfu_doneflag = false;
            dfu_startflag = true;
            if (tx_Process_flag == false)
            {
                tx_Process();
            }
            reTxProcessTimer_Start();
        }
        /// <summary>
        /// Returns to idle, stops the timer and drops the image buffers; header info and check
        /// bytes stay until the next load.
        /// </summary>
        public void dfu_Stop()
        {
            dfu_step = dfu_step_t.DFU_NONE;
            this.reTxProcessTimer_Stop();

            hexfile = null;
            hexfileSize = 0;
            this.apphexData = null;
            this.apphexDataSize = 0;
            this.boothexData = null;
            this.boothexDataSize = 0;
            this.dfu_startflag = this.dfu_doneflag = false;
            tx_Process_flag = false;
            restartFromBootUpdate = false;
        }
        /// <summary>
        /// Maps a PID to its flag; any other PID gives false.
        /// </summary>
        public bool readBootloaderUpdateFlag(uint pid)
        {
            if (pid == DONGLE_MCU1_PID)
            {
                return dongle1Mcu1Flag;
            }
            else if (pid == DONGLE_MCU2_PID)
            {
                return dongle1Mcu2Flag;
            }
            else if (pid == DONGLE2_MCU1_PID)
            {
                return dongle2Mcu1Flag;
            }
            else if (pid == DONGLE2_MCU2_PID)
            {
                return dongle2Mcu2Flag;
            }
            else if (pid == NORDONGLE_PID)
            {
                return dongle1KMcu1Flag;
            }
            else if (pid == DEVICE_MCU1_PID)
            {
                return deviceMcu1Flag;
            }
            else if (pid == DEVICE_MCU2_PID)
            {
                return deviceMcu2Flag;
            }
            return false;
        }
        /********************************************************************************************/
        //wanidfu protocol data
        public void norsarioDfu_Send(byte[] pData, int size)
        {
            // usbTxDataCallback must be set, or this call throws.
            this.usbTxDataCallback(pData, size);
        }

        public void waniusb_senddfu_request(byte flag)//0 mouse  1 keyboard
        {
            // 14 bytes: report id, serial, command byte, start command, PID little-endian, the
            // flag and the five-byte address.
            byte[] txdata = {
                0x1D,                       //report_id
                0x00,                       //SerialL
                0x8B,                       //cmd
                (byte)dfuCmdType_t.CMD_DFU_START,  //dfu start

                (byte)((this.hexFileHeadInfo.hexPID >> 0) & 0xff),
                (byte)((this.hexFileHeadInfo.hexPID >> 8) & 0xff),
                (byte)((this.hexFileHeadInfo.hexPID >> 16) & 0xff),
                (byte)((this.hexFileHeadInfo.hexPID >> 24) & 0xff),
                flag,
                this.wirelessAddress[0],
                this.wirelessAddress[1],
                this.wirelessAddress[2],
                this.wirelessAddress[3],
                this.wirelessAddress[4],
            };
            norsarioDfu_Send(txdata, txdata.Length);
        }
        public void waniusb_senddfu_hexinfo()
        {
            // 16 bytes: the five address bytes from the start reply and the first seven header key
            // bytes.
            byte[] txdata = {
                0x1D,                           //report_id
                0x00,                           //packetIndex
                0x8D,                           //cmd
                (byte)dfuCmdType_t.CMD_DFU_HEX_INFO, //dfu hexInfo
                           flash_dfu_mac[0],
                           flash_dfu_mac[1],
                           flash_dfu_mac[2],
                           flash_dfu_mac[3],
                           flash_dfu_mac[4],
                           this.hexFileHeadInfo.aesKeys[0],
                           this.hexFileHeadInfo.aesKeys[1],
                           this.hexFileHeadInfo.aesKeys[2],
                           this.hexFileHeadInfo.aesKeys[3],
                           this.hexFileHeadInfo.aesKeys[4],
                           this.hexFileHeadInfo.aesKeys[5],
                           this.hexFileHeadInfo.aesKeys[6]
            };
            norsarioDfu_Send(txdata, txdata.Length);
        }
        public void waniusb_senddfu_appinfo()
        {
            // Rounds up: app_size 100 at 28 per packet gives (100 + 27) / 28 = 4 packets, indices
            // 0 to 3; only app_size counts, so table bytes are not sent, and each resend keeps the
            // index at 0.
            flash_update_packetTotal = (this.hexFileHeadInfo.app_size + this.flash_update_packetMaxSize - 1) / this.flash_update_packetMaxSize;
            flash_update_packetIndex = 0;
            // Start address, size and CRC each go out as four bytes, low byte first.
            byte[] txdata = {
                0x1D,                           //report_id
                0x00,                           //packetIndex
                0x8D,                           //cmd
                (byte)dfuCmdType_t.CMD_DFU_APP_START,   //dfu downstart
                (byte)((this.hexFileHeadInfo.app_start>>0)&0xff),  //dfu start flash address fireware store in flash
                (byte)((this.hexFileHeadInfo.app_start>>8)&0xff),  //
                (byte)((this.hexFileHeadInfo.app_start>>16)&0xff),  //
                (byte)((this.hexFileHeadInfo.app_start>>24)&0xff),  // the 4 bytes flashaddress  fireware store in flash
                (byte)((this.hexFileHeadInfo.app_size>>0)&0xff),   //dfu firmware size
                (byte)((this.hexFileHeadInfo.app_size>>8)&0xff),   //
                (byte)((this.hexFileHeadInfo.app_size>>16)&0xff),   //
                (byte)((this.hexFileHeadInfo.app_size>>24)&0xff),   // the 4 bytes fireware size
                (byte)((this.hexFileHeadInfo.app_crc>>0)&0xff),    //the fireware bytes crc
                (byte)((this.hexFileHeadInfo.app_crc>>8)&0xff),   //
                (byte)((this.hexFileHeadInfo.app_crc>>16)&0xff),   //
                (byte)((this.hexFileHeadInfo.app_crc>>24)&0xff),   //the 4 bytes crc of fireware

            };
            norsarioDfu_Send(txdata, txdata.Length);
        }
        public void waniusb_senddfu_softdeviceinfo()
        {
            // Same rounding over sd_size; resets the index for the soft device image.
            flash_update_packetTotal = (this.hexFileHeadInfo.sd_size + this.flash_update_packetMaxSize - 1) / this.flash_update_packetMaxSize;
            flash_update_packetIndex = 0;
            byte[] txdata = {
                0x1D,                           //report_id
                0x00,                           //packetIndex
                0x8D,                           //cmd
                (byte)dfuCmdType_t.CMD_DFU_SOFTDEVICE_START,   //dfu softdevice
                (byte)((this.hexFileHeadInfo.sd_start>>0)&0xff),  //dfu start flash address fireware store in flash
                (byte)((this.hexFileHeadInfo.sd_start>>8)&0xff),  //
                (byte)((this.hexFileHeadInfo.sd_start>>16)&0xff),  //
                (byte)((this.hexFileHeadInfo.sd_start>>24)&0xff),  // the 4 bytes flashaddress  fireware store in flash
                (byte)((this.hexFileHeadInfo.sd_size>>0)&0xff),   //dfu firmware size
                (byte)((this.hexFileHeadInfo.sd_size>>8)&0xff),   //
                (byte)((this.hexFileHeadInfo.sd_size>>16)&0xff),   //
                (byte)((this.hexFileHeadInfo.sd_size>>24)&0xff),   // the 4 bytes fireware size
                (byte)((this.hexFileHeadInfo.sd_crc>>0)&0xff),    //the fireware bytes crc
                (byte)((this.hexFileHeadInfo.sd_crc>>8)&0xff),   //
                (byte)((this.hexFileHeadInfo.sd_crc>>16)&0xff),   //
                (byte)((this.hexFileHeadInfo.sd_crc>>24)&0xff),   //the 4 bytes crc of fireware
            };
            norsarioDfu_Send(txdata, txdata.Length);
        }
        public void waniusb_senddfu_bootloaderinfo()
        {
            // Same rounding over bl_size; resets the index for the bootloader image.
            flash_update_packetTotal = (this.hexFileHeadInfo.bl_size + this.flash_update_packetMaxSize - 1) / this.flash_update_packetMaxSize;
            flash_update_packetIndex = 0;
            byte[] txdata = {
                0x1D,                           //report_id
                0x00,                           //packetIndex
                0x8D,                           //cmd
                (byte)dfuCmdType_t.CMD_DFU_BOOTLOADER_START,   //dfu bootloader
                (byte)((this.hexFileHeadInfo.bl_start>>0)&0xff),  //dfu start flash address fireware store in flash
                (byte)((this.hexFileHeadInfo.bl_start>>8)&0xff),  //
                (byte)((this.hexFileHeadInfo.bl_start>>16)&0xff),  //
                (byte)((this.hexFileHeadInfo.bl_start>>24)&0xff),  // the 4 bytes flashaddress  fireware store in flash
                (byte)((this.hexFileHeadInfo.bl_size>>0)&0xff),   //dfu firmware size
                (byte)((this.hexFileHeadInfo.bl_size>>8)&0xff),   //
                (byte)((this.hexFileHeadInfo.bl_size>>16)&0xff),   //
                (byte)((this.hexFileHeadInfo.bl_size>>24)&0xff),   // the 4 bytes fireware size
                (byte)((this.hexFileHeadInfo.bl_crc>>0)&0xff),    //the fireware bytes crc
                (byte)((this.hexFileHeadInfo.bl_crc>>8)&0xff),   //
                (byte)((this.hexFileHeadInfo.bl_crc>>16)&0xff),   //
                (byte)((this.hexFileHeadInfo.bl_crc>>24)&0xff),   //the 4 bytes crc of fireware
            };
            norsarioDfu_Send(txdata, txdata.Length);
        }


        /// <summary>
        /// Data reports use id 0x9E, a 16-bit index, and a length byte followed by up to
        /// flash_update_packetMaxSize bytes. Bit 7 of the length byte marks the last packet; for
        /// example 100 bytes at 28 per packet ends with index 3 and length 0x80 | 16.
        /// </summary>
        public void waniusb_senddfu_AppUpdate()
        {
            byte[] txdata = new byte[64];

            txdata[0] = 0x9E;           //report_id
            txdata[1] = (byte)((this.flash_update_packetIndex >> 0) & 0xff);  //SerialL
            txdata[2] = (byte)((this.flash_update_packetIndex >> 8) & 0xff);  //serialH
            // Bytes left from the pending index on: 100 bytes at index 3 and 28 per packet leave
            // 100 - 84 = 16; the ack handling keeps the index below packetTotal.
            uint remainSize = (this.hexFileHeadInfo.app_size - (this.flash_update_packetIndex * this.flash_update_packetMaxSize));
            byte dfu_packetsize = (byte)this.flash_update_packetMaxSize;
            if (remainSize <= this.flash_update_packetMaxSize)
            {
                dfu_packetsize = (byte)remainSize;
                txdata[3] = (byte)(0x80 | dfu_packetsize);
            }
            else
            {
                txdata[3] = dfu_packetsize;
            }
            Array.Copy(apphexData, flash_update_packetIndex * flash_update_packetMaxSize, txdata, 4, dfu_packetsize);
            // Sends only the header and the chunk, not all 64 bytes.
            norsarioDfu_Send(txdata, dfu_packetsize + 4);
        }
        public void waniusb_senddfu_softDeviceUpdate()
        {
            byte[] txdata = new byte[64];

            txdata[0] = 0x9E;           //report_id
            txdata[1] = (byte)((this.flash_update_packetIndex >> 0) & 0xff);  //SerialL
            txdata[2] = (byte)((this.flash_update_packetIndex >> 8) & 0xff);  //serialH
            uint remainSize = (this.hexFileHeadInfo.sd_size - (this.flash_update_packetIndex * this.flash_update_packetMaxSize));
            byte dfu_packetsize = (byte)this.flash_update_packetMaxSize;
            if (remainSize <= this.flash_update_packetMaxSize)
            {
                dfu_packetsize = (byte)remainSize;
                txdata[3] = (byte)(0x80 | dfu_packetsize);
            }
            else
            {
                txdata[3] = dfu_packetsize;
            }
            // The soft device sits at the front of boothexData, so its offset is worked out as for
            // the app.
            Array.Copy(boothexData, this.flash_update_packetIndex * this.flash_update_packetMaxSize, txdata, 4, dfu_packetsize);
            norsarioDfu_Send(txdata, dfu_packetsize + 4);
        }
        public void waniusb_senddfu_bootloaderUpdate()
        {
            byte[] txdata = new byte[64];
            txdata[0] = 0x9E;           //report_id
            txdata[1] = (byte)((this.flash_update_packetIndex >> 0) & 0xff);  //SerialL
            txdata[2] = (byte)((this.flash_update_packetIndex >> 8) & 0xff);  //serialH
            uint remainSize = (this.hexFileHeadInfo.bl_size - (this.flash_update_packetIndex * this.flash_update_packetMaxSize));
            byte dfu_packetsize = (byte)this.flash_update_packetMaxSize;
            if (remainSize <= this.flash_update_packetMaxSize)
            {
                dfu_packetsize = (byte)remainSize;
                txdata[3] = (byte)(0x80 | dfu_packetsize);
            }
            else
            {
                txdata[3] = dfu_packetsize;
            }
            // The bootloader follows the soft device, so sd_size is added; with sd_size 1000,
            // index 2 and 28 per packet, reading starts at 1056.
            Array.Copy(boothexData, this.flash_update_packetIndex * this.flash_update_packetMaxSize + hexFileHeadInfo.sd_size, txdata, 4, dfu_packetsize);
            norsarioDfu_Send(txdata, dfu_packetsize + 4);
        }
        public void waniusb_senddfu_appFinish()
        {
            // 11 bytes: finish command, a zero byte, the four check bytes from the app-start reply
            // and the low 16 bits of the app version, low byte first.
            byte[] txdata = {
                0x1D,                           //report_id
                0x00,                           //SerialL
                0x88,                           //cmd
                (byte)dfuCmdType_t.CMD_DFU_APP_FINISH,     //dfu finish
                (byte)0x00,                 //more index

                flash_dfu_appRngCheck[0],
                flash_dfu_appRngCheck[1],
                flash_dfu_appRngCheck[2],
                flash_dfu_appRngCheck[3],
                (byte)((this.hexFileHeadInfo.app_version>>0)&0xff),
                (byte)((this.hexFileHeadInfo.app_version>>8)&0xff)
            };
            norsarioDfu_Send(txdata, txdata.Length);
        }
        public void waniusb_senddfu_bootFinish()
        {
            // 16 bytes: like the app finish, but with the bootloader check bytes, the bootloader
            // version in two bytes, the soft device version in four and a trailing zero.
            byte[] txdata = {
                0x1D,                           //report_id
                0x00,                           //SerialL
                0x8C,                           //cmd
                (byte)dfuCmdType_t.CMD_DFU_BOOTLOADER_FINISH,     //dfu finish
                (byte)0x00,                 //more index

                flash_dfu_bootRngCheck[0],
                flash_dfu_bootRngCheck[1],
                flash_dfu_bootRngCheck[2],
                flash_dfu_bootRngCheck[3],
                (byte)((this.hexFileHeadInfo.bl_version>>0)&0xff),
                (byte)((this.hexFileHeadInfo.bl_version>>8)&0xff),
                (byte)((this.hexFileHeadInfo.sd_version>>0)&0xff),
                (byte)((this.hexFileHeadInfo.sd_version>>8)&0xff),
                (byte)((this.hexFileHeadInfo.sd_version>>16)&0xff),
                (byte)((this.hexFileHeadInfo.sd_version>>24)&0xff),
                0x00
            };
            norsarioDfu_Send(txdata, txdata.Length);
        }

        /// <summary>
        /// Called with the packet count when the hex-info reply arrives.
        /// </summary>
        public void loadingBar_init(int maxValue)
        {
            bar_max = maxValue;
            bar_index = 0;
        }
        public void loadingBar_maxAdd(int offsetValue)
        {
            bar_max += offsetValue;
        }
        /// <summary>
        /// Integer percentage: bar_max 200 and bar_index 50 give 25; it goes out as the type
        /// argument and as text, and bar_max must be nonzero or the division throws.
        /// </summary>
        public void loadingBar_Step()
        {
            bar_index++;
            int process = bar_index * 100 / bar_max;
            this.onEventsCallBack((int)EVENTCODE.DFU_STEP_EVENT, process, process.ToString());
        }
    }
}
