using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using UsbLibrary;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FirmwareUpdateApp.Tests
{
    /// <summary>
    /// Plugs stand-in units through their list file and drives CUsbEvents as the window does.
    /// </summary>
    static class Bench
    {
        public const string OldMouse = "1915:0745:3 mcu1=a30,0100,0101,0 mcu2=a40,0105,0100,0";

        public static void Plug(params string[] lines)
        {
            string path = Environment.GetEnvironmentVariable("USB_UNITS");
            if (path == null || !File.Exists(path))
            {
                path = Path.GetTempFileName();
                Environment.SetEnvironmentVariable("USB_UNITS", path);
            }
            File.WriteAllLines(path, lines);
        }

        public static CUsbEvents Start(params string[] lines)
        {
            Environment.SetEnvironmentVariable("USB_UNITS", null);
            Plug(lines);
            CUsbEvents events = new CUsbEvents();
            Pump(events, () => false, runs: 20);
            return events;
        }

        public static void DeviceChange(CUsbEvents events)
        {
            Message m = Message.Create(IntPtr.Zero, 0x0219, IntPtr.Zero, IntPtr.Zero);
            events.ParseMessages(ref m);
        }

        /// <summary>
        /// Runs the window's fast timer, with a one-second tick every 50 runs, until done holds.
        /// </summary>
        public static bool Pump(CUsbEvents events, Func<bool> done, Action each = null, int runs = 5000)
        {
            for (int i = 1; i <= runs; i++)
            {
                events.usbProcess();
                if (i % 50 == 0)
                    events.OnTimerEvent();
                each?.Invoke();
                if (done())
                    return true;
            }
            return false;
        }

        public static UsbUnit Unit(int productId)
        {
            return UsbUnits.Plugged.SingleOrDefault(u => u.ProductId == productId);
        }

        public static byte[] AppSection(byte[] image)
        {
            return image.Skip(74).Take(BitConverter.ToInt32(image, 12)).ToArray();
        }
    }
}
