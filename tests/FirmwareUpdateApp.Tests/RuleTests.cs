using jalroRio;
using Xunit;

namespace FirmwareUpdateApp.Tests
{
    public class RuleTests
    {
        [Fact]
        public void BundledImagesAreReadAndBadOnesRefused()
        {
            CNorsarioHex hex = new CNorsarioHex();
            foreach (uint pid in new uint[] { 0xA30, 0xA40, 0x6E1, 0x6E3, 0x6F0, 0x700 })
            {
                Assert.True(hex.readHexFromRc(pid), pid.ToString("x"));
            }
            byte[] image = Properties.Resources.deviceMcu2;
            Assert.True(hex.readHexFromData(0xA40, image));
            Assert.False(hex.readHexFromData(0xA30, image));

            image[100] ^= 0x01;
            Assert.False(hex.readHexFromData(0xA40, image));
            hex.hexfileData = image;
            Assert.False(hex.getHexInfo(0xA40));
            Assert.Null(hex.hexfileData);

            image = Properties.Resources.deviceMcu2;
            System.Array.Resize(ref image, image.Length - 10);
            Assert.False(hex.readHexFromData(0xA40, image));
        }

        [Fact]
        public void SendWithNoUnitIsNotSentAndPlugNeedsNoHandler()
        {
            Bench.Plug();
            UsbLibrary.UsbHidPort port = new UsbLibrary.UsbHidPort { VendorId = 0x1915, ProductId = 0x745, PreferredInterface = 3 };
            nRFReadyDongleLibrary.nRFReadyDongle usb = new nRFReadyDongleLibrary.nRFReadyDongle(port);
            byte[] frame = new byte[64];
            frame[63] = wanisharetoall.getPacketCrc(frame, 64);
            Assert.True(usb.usbSendData(frame));

            Bench.Plug(Bench.OldMouse);
            port.CheckDevicePresentVIDPID();
            Assert.False(usb.usbSendData(frame));
        }

        [Fact]
        public void FileCheckTakesTheNameAfterEitherSeparator()
        {
            string text = "data";
            Assert.True(wanisharetoall.check_fileMD5(@"C:\a/b\name.txt", text + "%" + wanisharetoall.get_md5("name" + text, "43143219978mzda900.zip")));
            Assert.True(wanisharetoall.check_hexFileMD5(@"C:\a/b\n.hex", text + "%" + wanisharetoall.get_md5("n.hex" + text, "tjrmwuqpmrpdlkfdspsm")));
        }

        static byte[] InfoReply(uint pid)
        {
            byte[] reply = new byte[64];
            reply[2] = 0x80 | 60;
            reply[4] = (byte)pid;
            reply[5] = (byte)(pid >> 8);
            reply[8] = 0x01;
            reply[9] = 0x01;
            reply[63] = wanisharetoall.getPacketCrc(reply, 64);
            return reply;
        }

        [Fact]
        public void InfoReplyCountsOnlyWithItsCheckByteAndTheUnitsPid()
        {
            CNorsarioDevice device = new CNorsarioDevice(0xA30, 0x1915, 0x745, 3);
            int events = 0;
            device.eventsCallBack = (code, type, text) => events++;

            byte[] reply = InfoReply(0xA30);
            reply[63]++;
            device.on_rxProcess(reply, 64, false);
            device.on_rxProcess(InfoReply(0xA31), 64, false);
            Assert.Equal(0u, device.mcu1Info.pid);
            Assert.Equal(0, events);

            device.on_rxProcess(InfoReply(0xA30), 64, false);
            Assert.Equal(0xA30u, device.mcu1Info.pid);
            Assert.Equal(0x0101u, device.mcu1Info.version);
            Assert.Equal(1, events);
        }
    }
}
