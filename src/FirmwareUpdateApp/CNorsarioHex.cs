/*
 * Holds a firmware image and checks it before an update. Each loader clears the previous image and
 * reads the header into hexInfo. It then derives the expected size as the header plus the app,
 * table, bl and sd sizes plus a 4-byte checksum, and requires the header PID to equal the target
 * PID with its low 4 bits cleared. check_hexFile verifies the checksum, and on failure hexfileData
 * is left null with hexfileSize 0.
 */
using System;
using jalroRio;

namespace FirmwareUpdateApp
{
    class CNorsarioHex
    {

        public byte[] hexfileData;
        public int hexfileSize;
        public wanidef.dfu_file_head_t hexInfo;


        public CNorsarioHex()
        {
            hexfileData = null;
            hexfileSize = 0;
        }

        public bool getHexInfo(UInt32 pid)
        {
            hexInfo.getDfuHexFileHeadInfo(hexfileData);
            // Size is computed from the header, for example 74+1000+0+0+0+4 = 1078. An image
            // shorter than that fails the check.
            hexfileSize = wanidef.HEX_HEAD_SIZE + (int)hexInfo.app_size + (int)hexInfo.table_size + (int)hexInfo.bl_size + (int)hexInfo.sd_size + 4;
            // The low 4 bits of the target PID are ignored, so 0x12345678 matches a header PID of
            // 0x12345670.
            if ((pid & 0xFFFFFFF0) == hexInfo.hexPID)
            {
                if (check_hexFile(hexfileData, hexfileSize) == true)
                {
                    return true;
                }
            }
            clearHexInfo();
            return false;
        }

        public void clearHexInfo()
        {
            hexfileData = null;
            hexfileSize = 0;
        }

        public bool check_hexFile(byte[] hexdata, int fileSize)
        {
            if ((fileSize <= wanidef.HEX_HEAD_SIZE) || (fileSize > hexdata.Length))
            {
                return false;
            }
            uint sum = 0;
            UInt32 head_sum = 0;
            UInt32 head_crc = 0;
            // The value checked is the byte sum of all but the last 4 bytes, plus the header bytes
            // summed again, XORed with the sum of each byte XOR the low byte of its index. For
            // example, byte 300 holding 0x10 adds 0x2C ^ 0x10 = 0x3C. The uint sums wrap on
            // overflow.
            for (int count = 0; count < fileSize - 4; count++)
            {
                sum += hexdata[count];
            }
            for (int headCheck = 0; headCheck < wanidef.HEX_HEAD_SIZE; ++headCheck)
            {
                head_sum += hexdata[headCheck];
            }
            for (int count = 0; count < (fileSize - 4); count++)
            {
                head_crc += (UInt32)((byte)count ^ hexdata[count]);
            }
            sum += head_sum;
            sum ^= head_crc;
            // BitConverter reads the last 4 bytes in machine byte order.
            return sum == BitConverter.ToUInt32(hexdata, fileSize - 4);
        }

        public bool readHexFromRc(UInt32 pid)
        {
            clearHexInfo();
            hexfileData = wanidef.get_hexBinData(pid);
            // getHexInfo replaces this resource length with the size derived from the header.
            hexfileSize = hexfileData.Length;
            return getHexInfo(pid);
        }

        // 從提供的data查看是否有對應的HEX資料，並取出hex值
        public bool readHexFromData(UInt32 pid, byte[] pHexData)
        {
            // 清除目前的Hex資訊
            clearHexInfo();

            hexInfo.getDfuHexFileHeadInfo(pHexData);
            hexfileSize = wanidef.HEX_HEAD_SIZE + (int)hexInfo.app_size + (int)hexInfo.table_size + (int)hexInfo.bl_size + (int)hexInfo.sd_size + 4;
            if ((pid & 0xFFFFFFF0) == hexInfo.hexPID)
            {
                if (check_hexFile(pHexData, hexfileSize) == true)
                {
                    // Only the first hexfileSize bytes are kept, so anything after the checksum is
                    // dropped.
                    hexfileData = new byte[hexfileSize];
                    Array.Copy(pHexData, 0, hexfileData, 0, hexfileSize);
                    return true;
                }
            }
            clearHexInfo();
            return false;
        }

        public bool loadHexFileInfo(UInt32 pid, ref wanidef.dfu_file_head_t info)
        {
            // Reads only the header; no PID match or checksum check is done.
            byte[] pHexData = wanidef.get_hexBinData(pid);
            if ((pHexData != null) && (pHexData.Length > wanidef.HEX_HEAD_SIZE))
            {
                info.getDfuHexFileHeadInfo(pHexData);
                return true;
            }
            return false;
        }
    }
}
