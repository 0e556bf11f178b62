/*
 * Defines the shared constants and types of the update protocol: product and USB identifiers for
 * each target, packet size limits, command, status and event codes, and logical device numbers.
 * Two structs describe firmware image headers, and dfu_file_head_t can fill itself from raw bytes.
 * get_hexBinData maps a reported product id to an embedded firmware resource. It matches some ids
 * exactly and others only after masking off their low four bits.
 */
using System;

namespace jalroRio
{
    /// <summary>
    /// Holds only constants, nested types and static lookups, so it keeps no state.
    /// </summary>
    internal class wanidef
    {
        public const string DEVICE_TYPE_STR = "Mouse";

        /// <summary>
        /// These are const, so their values are copied into each caller at compile time, and
        /// changing one means rebuilding every user.
        /// </summary>
        public const bool WIRELESS_UPDATE_ENABLE = false;
        public const bool ENABLE_FORCE_DONGLE1_BOOTLOADER_UPDATE = false;
        public const bool ENABLE_FORCE_DONGLE2_BOOTLOADER_UPDATE = false;
        public const bool ENABLE_FORCE_DONGLE1K_BOOTLOADER_UPDATE = false;
        public const bool ENABLE_FORCE_DEVICE_BOOTLOADER_UPDATE = false;

        public const string windowTitle = "N7 MAX";
        /// <summary>
        /// ANDing any pid with this all-ones mask leaves it unchanged.
        /// </summary>
        public const uint pidMask = 0xffffffff;
        /// <summary>
        /// get_hexBinData masks the low nibble before comparing against this value, so 0x700
        /// through 0x70F all match it.
        /// </summary>
        public const uint NORDONGLE_PID = 0x700;
        public const uint DONGLE_MCU1_PID = 0x6e1;
        /// <summary>
        /// Has the same value as DONGLE2_MCU2_PID, and both select the same resource in
        /// get_hexBinData.
        /// </summary>
        public const uint DONGLE_MCU2_PID = 0x6f0;
        public const uint DONGLE2_MCU1_PID = 0x6e3;
        public const uint DONGLE2_MCU2_PID = 0x6f0;
        public const uint DEVICE_MCU1_PID = 0xA30;
        public const uint DEVICE_MCU2_PID = 0xA40;
        public const UInt16 NORDONGLE_MCU1_USB_VID = 0x1915;
        public const UInt16 NORDONGLE_MCU1_USB_PID = 0x723;
        public const UInt16 DONGLE_MCU1_USB_VID = 0x1915;
        public const UInt16 DONGLE_MCU1_USB_PID = 0x725;
        public const UInt16 DONGLE2_MCU1_USB_VID = 0x1915;
        public const UInt16 DONGLE2_MCU1_USB_PID = 0x734;
        public const UInt16 DEVICE_MCU1_USB_VID = 0x1915;
        public const UInt16 DEVICE_MCU1_USB_PID = 0x745;
        public const UInt16 NORDONGLE_MCU1_DFUUSB_VID = 0x1915;
        public const UInt16 NORDONGLE_MCU1_DFUUSB_PID = 0x823;
        public const UInt16 DONGLE_MCU1_DFUUSB_VID = 0x1915;
        public const UInt16 DONGLE_MCU1_DFUUSB_PID = 0x824;
        /// <summary>
        /// Zero for this target: it has no second VID/PID pair.
        /// </summary>
        public const UInt16 DONGLE2_MCU1_DFUUSB_VID = 0x0;
        public const UInt16 DONGLE2_MCU1_DFUUSB_PID = 0x0;
        public const UInt16 DEVICE_MCU1_DFUUSB_VID = 0x1915;
        public const UInt16 DEVICE_MCU1_DFUUSB_PID = 0x748;
        public const int USB_DATA_INTERFACE = 3;
        /// <summary>
        /// All three are 0x3b = 59. A 64-byte packet is 4 header bytes, then 59 payload bytes, then
        /// 1 checksum byte, and CUsbDfu copies exactly that payload.
        /// </summary>
        public const int USBDONGLEPACKKET_MAXSIZE = 0x3b;
        public const int WIRELESSPACKKET_MAXSIZE = 0x3b;
        public const int USBDEVICEPACKKET_MAXSIZE = 0x3b;

        public const byte DFU_CLEAR_FLAG = 0;
        /// <summary>
        /// 0x4a = 74. getDfuHexFileHeadInfo reads 73 bytes: 66 bytes of numeric fields plus 7 key
        /// bytes.
        /// </summary>
        public const int hex_file_head_t_size = 0x4a;
        public const int HEX_HEAD_SIZE = 0x4a;

        /// <summary>
        /// Values count up from 0: OK is 0 and CMD_STATUS_NOFLASH is 11. CUsbDfu accepts a reply
        /// only when byte 3 is 0.
        /// </summary>
        public enum CMD_STATUS_T
        {
            CMD_STATUS_OK = 0,
            DRIVER_ERROR_CHECKSUM,
            DRIVER_ERROR_DEVICETYPE,
            CMD_STATUS_BUSY,
            CMD_STATUS_ERROR,
            CMD_STATUS_NOTSURPORT,
            CMD_STATUS_DEVICEISOFFLINE,
            CMD_STATUS_BADDEVICE,
            CMD_STATUS_BADDATA,
            CMD_STATUS_DEVICEISNOTEXITED,
            CMD_STATUS_NOMOREDATA,
            CMD_STATUS_NOFLASH,
        }

        /// <summary>
        /// 0 to 10 are consecutive. DRIVER_SET_SN_CMD jumps to 28, so the next three are 29, 30 and
        /// 31. Every value fits the 5-bit command field of packet byte 0, whose maximum is 31.
        /// </summary>
        public enum DRIVER_CMD_T
        {
            DRIVER_SYSTEM_CMD = 0,
            DRIVER_NOTIFY_CMD,
            DRIVER_PROFILE_CMD,
            DRIVER_BUTTONS_CMD,
            DRIVER_PERFORMANCE_CMD,
            DRIVER_LIGHTING_CMD,
            DRIVER_LIGHTING_SYNC_CMD,
            DRIVER_MACROS_CMD,
            DRIVER_SURFACE_TUNING_CMD,
            DRIVER_RESET_CMD,
            DRIVER_FLASH_CMD,
            DRIVER_SET_SN_CMD = 28,
            DRIVER_DFU_CONTROL_CMD,
            DRIVER_DFU_DATA_CMD,
            DRIVER_CMD_ERROR,
        }

        /// <summary>
        /// Values are consecutive from 0, for example GET_USB_DFU_INFO_EVENT = 4. Inserting a
        /// member shifts every code after it.
        /// </summary>
        public enum EVENTCODE
        {
            EVENTCODE_BANK = 0,
            ERROR_EVENT,
            GET_USB_DEVICE_INFO_EVENT,
            GET_USB_DONGLE_INFO_EVENT,
            GET_USB_DFU_INFO_EVENT,
            GET_WIRELESS_INFO_EVENT,
            SET_USB_INTO_DFU_EVNET,
            DEVICE_ERROR_EVENT,
            DEVICE_GET_FIND_EVENT,
            DEVICE_GET_NAME_EVENT,
            DEVICE_GET_SN_EVENT,
            DFU_ERROR_EVENT,
            DFU_HEXERROR_EVENT,
            DFU_SENDERROR_EVENT,
            DFU_START_EVENT,
            DFU_UPDATING_EVENT,
            DFU_STEP_EVENT,
            DFU_END_EVENT,
            DFU_FAIL_EVENT,
            DFU_TIMEOUT,
            DFU_APPVERSION,
            DFU_WIRELESS_INTO_DFU,
            DFU_RESET_CMPA_OK
        }

        /// <summary>
        /// Stored in bits 5-6 of packet byte 0. Two bits are enough for all four values.
        /// </summary>
        public enum LOG_DEVICE_t
        {
            USB_SELF_DEVICE = 0,
            MCU2_DEVICE = 1,
            WIRELESS_DEVICE = 2,
            WIRELESS_DEVICE_MCU2 = 3
        }

        /* HEX文件头格式，版本随时更新 */
        public struct hex_file_head_t
        {
            /// <summary>
            /// Fields follow the order and widths that getDfuHexFileHeadInfo reads: 16-bit app,
            /// table and bootloader versions and a 32-bit sd_version. nc adds one trailing byte.
            /// </summary>
            public uint hexPID;
            public uint pagesize;
            public uint app_start;
            public uint app_size;
            public uint app_crc;
            public UInt16 app_version;
            public uint table_start;
            public uint table_size;
            public uint table_crc;
            public UInt16 table_version;
            public uint sd_start;
            public uint sd_size;
            public uint sd_crc;
            public uint sd_version;
            public uint bl_start;
            public uint bl_size;
            public uint bl_crc;
            public UInt16 bl_version;
            public byte[] aesKeys;
            public byte nc;
        }

        /* DFU头信息格式，版本随时更新 */
        public struct dfu_file_head_t
        {
            /// <summary>
            /// Same fields as hex_file_head_t, but every version is a uint. The parser still reads
            /// the app, table and bl versions as 16-bit values and widens them.
            /// </summary>
            public uint hexPID;
            public uint pagesize;
            public uint app_start;
            public uint app_size;
            public uint app_crc;
            public uint app_version;
            public uint table_start;
            public uint table_size;
            public uint table_crc;
            public uint table_version;
            public uint sd_start;
            public uint sd_size;
            public uint sd_crc;
            public uint sd_version;
            public uint bl_start;
            public uint bl_size;
            public uint bl_crc;
            public uint bl_version;
            public byte[] aesKeys;

            /// <summary>
            /// Reads fields with a running offset using BitConverter, which follows the machine's
            /// byte order. Offsets: app_version 20, table_start 22, sd_version 48, bl_version 64,
            /// and the keys at 66-72. info shorter than 73 bytes makes the reads throw.
            /// </summary>
            public void getDfuHexFileHeadInfo(byte[] info)
            {
                // A new array is allocated on each call, so an array returned by an earlier call
                // is not overwritten.
                aesKeys = new byte[7];

                int addr = 0;

                hexPID = BitConverter.ToUInt32(info, addr);
                addr += 4;

                pagesize = BitConverter.ToUInt32(info, addr);
                addr += 4;

                app_start = BitConverter.ToUInt32(info, addr);
                addr += 4;

                app_size = BitConverter.ToUInt32(info, addr);
                addr += 4;

                app_crc = BitConverter.ToUInt32(info, addr);
                addr += 4;

                app_version = BitConverter.ToUInt16(info, addr);
                addr += 2;

                table_start = BitConverter.ToUInt32(info, addr);
                addr += 4;

                table_size = BitConverter.ToUInt32(info, addr);
                addr += 4;

                table_crc = BitConverter.ToUInt32(info, addr);
                addr += 4;

                table_version = BitConverter.ToUInt16(info, addr);
                addr += 2;

                sd_start = BitConverter.ToUInt32(info, addr);
                addr += 4;

                sd_size = BitConverter.ToUInt32(info, addr);
                addr += 4;

                sd_crc = BitConverter.ToUInt32(info, addr);
                addr += 4;

                sd_version = BitConverter.ToUInt32(info, addr);
                addr += 4;

                bl_start = BitConverter.ToUInt32(info, addr);
                addr += 4;

                bl_size = BitConverter.ToUInt32(info, addr);
                addr += 4;

                bl_crc = BitConverter.ToUInt32(info, addr);
                addr += 4;

                bl_version = BitConverter.ToUInt16(info, addr);
                addr += 2;

                Array.Copy(info, addr, aesKeys, 0, aesKeys.Length);
            }
        }

        /// <summary>
        /// Starts at 1, so the default value 0 matches no member.
        /// </summary>
        public enum target_type_t
        {
            IS_USB_DONGLE_MCU1 = 1,
            IS_USB_DONGLE_MCU2,
            IS_USB_DEVICE_MCU1,
            IS_USB_DEVICE_MCU2,
            IS_WIRELESS_HID_DEVICE,
            IS_WIRELESS_HID_DEVICE_MCU2,
        }

        /// <summary>
        /// CUsbDfu.getsystemInfo writes pid, usbVID, usbPID, mac, dfumode, wirelessConnected and
        /// dfuVersion here.
        /// </summary>
        public struct this_info_t
        {
            public uint pid;
            public UInt16 usbVID;
            public UInt16 usbPID;
            public uint version;
            public uint dfuVersion;
            public uint sdVersion;
            public string mac;
            public string name;
            public byte snlen;
            public string sn;
            public byte batteryState;
            public byte batteryLevel;
            public bool dfumode;
            public bool wirelessConnected;
        }

        /// <summary>
        /// NONE is 0, which is also the enum's default value.
        /// </summary>
        public enum update_device_t
        {
            UPDATE_DEVICE_IS_NONE,
            UPDATE_DEVICE_IS_DONGLE_MCU1,
            UPDATE_DEVICE_IS_DONGLE_MCU2,
            UPDATE_DEVICE_IS_WIRELESS_MCU1,
            UPDATE_DEVICE_IS_WIRELESS_MCU2,
            UPDATE_DEVICE_IS_DEVICE_MCU1,
            UPDATE_DEVICE_IS_DEVICE_MCU2,
        }

        public enum update_type_t
        {
            UPDATE_TYPE_IS_NONE,
            UPDATE_TYPE_IS_AUTO,
            UPDATE_TYPE_IS_DONGLE,
            UPDATE_TYPE_IS_DEVICE,
        }

        public static string get_hexdata(uint PID)
        {
            return "";
        }

        /// <summary>
        /// Returns null when nothing matches. The exact-match branches are checked first. The later
        /// branches mask the low nibble, so 0x6f3 matches the 0x6f0 entries and 0x70a matches
        /// NORDONGLE_PID.
        /// </summary>
        public static byte[] get_hexBinData(uint PID)
        {
            byte[] temp = null;
            if (PID == DEVICE_MCU1_PID)
            {
                temp = FirmwareUpdateApp.Properties.Resources.deviceMCU1;
            }
            else if (PID == DEVICE_MCU2_PID)
            {
                temp = FirmwareUpdateApp.Properties.Resources.deviceMcu2;
            }
            else if (PID == DONGLE_MCU1_PID)
            {
                temp = FirmwareUpdateApp.Properties.Resources.dongMcu1;
            }
            else if (PID == DONGLE2_MCU1_PID)
            {
                temp = FirmwareUpdateApp.Properties.Resources.dongle2Mcu1;
            }
            else if ((PID & 0xfffffff0) == DONGLE2_MCU2_PID)
            {
                temp = FirmwareUpdateApp.Properties.Resources.dongleMcu2;
            }
            else if ((PID & 0xfffffff0) == DONGLE_MCU2_PID)
            {
                temp = FirmwareUpdateApp.Properties.Resources.dongleMcu2;
            }
            else if ((PID & 0xfffffff0) == NORDONGLE_PID)
            {
                temp = FirmwareUpdateApp.Properties.Resources.norDongMcu1;
            }
            return temp;
        }
    }
}
