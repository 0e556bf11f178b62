/*
 * Tests drive the firmware update flow in CUsbEvents against the units simulated by the Bench
 * helpers. Each test sets up plugged units with Start, then triggers startAutoUpdate, DeviceChange
 * or reStartFirmwareUpdate. It calls Pump repeatedly until a condition holds, then checks msgInfo,
 * barStep, finishFlag and each unit's versions and written data. Pump's optional action runs on
 * every pump, which lets a test sample progress or record the order of updates while the flow
 * runs.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;
using static FirmwareUpdateApp.Tests.Bench;

namespace FirmwareUpdateApp.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void NoUnitListsBundledVersionsAndAsksForOne()
        {
            CUsbEvents events = Start();
            // The bundled list uses "\n\r" between entries, and the prompt to plug in a unit must
            // come last.
            Assert.Contains("1. Mouse MCU1 : 1.02\n\r2. Mouse MCU2 : 1.05\n\r3. 8K Dongle MCU1:2.03\n\r"
                + "4. 8KP Dongle MCU1:2.04\n\r5. 8K Dongle MCU2:3.01\n\r6. 1K Dongle:1.10", events.msgInfo);
            Assert.EndsWith("Please plug in the device or dongle into the USB port of this PC", events.msgInfo);
        }

        [Fact]
        public void PluggedUnitsAreListedAgainstTheLatest()
        {
            CUsbEvents events = Start(OldMouse);
            Assert.Contains("1. Mouse MCU1's version:1.00,The latest version: 1.02\n\r"
                + "2. Mouse MCU2's version:1.05,The latest version: 1.05", events.msgInfo);
            Assert.EndsWith("Please press [OK] to start firmware update or press [Abort] to exit", events.msgInfo);

            // A second unit is plugged in while the list is already shown, so DeviceChange must
            // make the listing grow to a third entry.
            Plug(OldMouse, "1915:0723:3 mcu1=700,0110,0100,0");
            DeviceChange(events);
            Assert.True(Pump(events, () => events.msgInfo.Contains("3. 1K Dongle's version:1.10,The latest version: 1.10")));
        }

        [Fact]
        public void ApplicationUpdateEndsWithTheUnitCurrent()
        {
            CUsbEvents events = Start(OldMouse);
            var bar = new List<int>();
            events.startAutoUpdate();
            Assert.True(Pump(events, () => events.finishFlag, () => bar.Add(events.barStep)));
            Assert.Contains("Firmware all are the latest version", events.msgInfo);
            Assert.Equal(100, events.barStep);
            // At least one sampled step must lie strictly between 0 and 100, so progress cannot
            // jump straight to done.
            Assert.Contains(bar, step => step > 0 && step < 100);
            Assert.Equal(0x0102, Unit(0x745).Mcu1.Version);
            // The data the MCU received must equal what AppSection yields for the bundled image,
            // not just carry the right version number.
            Assert.Equal(AppSection(Properties.Resources.deviceMCU1), Unit(0x745).Mcu1.Written);
        }

        /// <summary>
        /// Records the order in which the unit MCUs reach the bundled application versions.
        /// </summary>
        static List<string> RunAll(CUsbEvents events, params (int productId, bool mcu2, int version)[] mcus)
        {
            var order = new List<string>();
            events.startAutoUpdate();
            // Done only when finishFlag is set and every requested MCU has been seen at its target
            // version, so a flow that finishes without updating one of them fails the assert.
            Assert.True(Pump(events, () => events.finishFlag && order.Count == mcus.Length, () =>
            {
                foreach (var m in mcus)
                {
                    var unit = Unit(m.productId);
                    // Builds a label from the product id in hex, so (0x725, false, …) gives "725
                    // mcu1".
                    string name = m.productId.ToString("x") + (m.mcu2 ? " mcu2" : " mcu1");
                    // The action runs on every pump, so the Contains check records each MCU once,
                    // at the first pump where it matches. MCUs matching on the same pump are added
                    // in argument order.
                    if ((m.mcu2 ? unit.Mcu2 : unit.Mcu1).Version == m.version && !order.Contains(name))
                        order.Add(name);
                }
            }));
            return order;
        }

        [Fact]
        public void SeveralOutdatedMcusAreUpdatedInTurn()
        {
            CUsbEvents events = Start("1915:0745:3 mcu1=a30,0102,0101,0 mcu2=a40,0100,0100,0",
                "1915:0725:3 mcu1=6e1,0200,0201,6ad690 mcu2=6f0,0300,0100,0");
            var order = RunAll(events, (0x745, true, 0x0105), (0x725, true, 0x0301), (0x725, false, 0x0203));
            // Only the outdated MCUs are listed, and they must finish in exactly this order.
            Assert.Equal(new[] { "745 mcu2", "725 mcu2", "725 mcu1" }, order);
        }

        [Fact]
        public void UnitInItsBootloaderIdentityIsRecovered()
        {
            CUsbEvents events = Start("1915:0823:3 mcu1=700,0100,0100,0,boot app=0723");
            // While its MCU is in the bootloader, the unit is reported at 0.00 against the bundled
            // 1.10.
            Assert.Contains("1. 1K Dongle's version:0.00,The latest version: 1.10", events.msgInfo);
            events.startAutoUpdate();
            Assert.True(Pump(events, () => Unit(0x723) != null));
            var unit = Unit(0x723);
            Assert.Equal(0x0110, unit.Mcu1.Version);
            Assert.False(unit.Mcu1.InBootloader);

            int received = unit.Received;
            DeviceChange(events);
            // After the unit reappears, the flow must finish and the unit must receive more data
            // within 200 pumps.
            Assert.True(Pump(events, () => events.finishFlag && unit.Received > received, runs: 200));
            received = unit.Received;
            // 500 idle pumps with no new data received show that the finished update is not
            // started again.
            Pump(events, () => false, runs: 500);
            Assert.Equal(received, unit.Received);
            Assert.Contains("Firmware all are the latest version", events.msgInfo);
        }

        [Fact]
        public void McuInItsBootloaderIsUpdatedFirst()
        {
            CUsbEvents events = Start("1915:0745:3 mcu1=a30,0100,0101,0,boot mcu2=a40,0100,0100,0");
            // The MCU flagged as in its bootloader is listed at 0.00 and must be written before
            // MCU2.
            Assert.Contains("1. Mouse MCU1's version:0.00", events.msgInfo);
            var order = RunAll(events, (0x745, false, 0x0102), (0x745, true, 0x0105));
            Assert.Equal(new[] { "745 mcu1", "745 mcu2" }, order);
            Assert.False(Unit(0x745).Mcu1.InBootloader);
        }

        [Fact]
        public void BootloaderAndSoftDeviceAreWrittenBeforeTheApplication()
        {
            CUsbEvents events = Start("1915:0745:3 mcu1=a30,0100,0100,0 mcu2=a40,0105,0100,0",
                "1915:0725:3 mcu1=6e1,0200,0201,6ad000 mcu2=6f0,0301,0100,0");
            RunAll(events, (0x745, false, 0x0102), (0x725, false, 0x0203));
            var mouse = Unit(0x745).Mcu1;
            var dongle = Unit(0x725).Mcu1;
            Assert.Equal(new[] { 0x0102, 0x0101 }, new int[] { mouse.Version, mouse.Bootloader });
            // SoftDevice is cast so that all three values compare as ints in one array.
            Assert.Equal(new[] { 0x0203, 0x0201, 0x6AD690 }, new int[] { dongle.Version, dongle.Bootloader, (int)dongle.SoftDevice });
            Assert.Equal(AppSection(Properties.Resources.dongMcu1), dongle.Written);
        }

        [Fact]
        public void RestartDuringAnUpdateStartsTheUnitAgain()
        {
            CUsbEvents events = Start("1915:0745:3 mcu1=a30,0100,0100,0 mcu2=a40,0105,0100,0");
            var mcu = Unit(0x745).Mcu1;
            var bar = new List<int>();
            events.startAutoUpdate();
            // Restarts only after the bootloader has been written and progress is past 60, so the
            // application write is under way.
            Assert.True(Pump(events, () => mcu.Bootloader == 0x0101 && events.barStep > 60));
            int written = mcu.Written.Count;
            events.reStartFirmwareUpdate();
            // Written shrinking within 10 pumps shows the restart began the unit again from the
            // start rather than resuming.
            Assert.True(Pump(events, () => mcu.Written.Count < written, runs: 10));
            Assert.True(Pump(events, () => events.finishFlag, () => bar.Add(events.barStep)));
            Assert.All(bar, step => Assert.InRange(step, 0, 100));
            Assert.Equal(0x0102, mcu.Version);
            Assert.Equal(AppSection(Properties.Resources.deviceMCU1), mcu.Written);
        }

        [Fact]
        public void UnplugDuringAnUpdateStopsIt()
        {
            CUsbEvents events = Start(OldMouse);
            events.startAutoUpdate();
            Assert.True(Pump(events, () => events.barStep > 20));
            var unit = Unit(0x745);
            // Plug with no units, followed by DeviceChange, removes the unit in the middle of the
            // update.
            Plug();
            DeviceChange(events);
            int received = unit.Received;
            Pump(events, () => false, runs: 500);
            // No data arrives over 500 pumps, and the version stays at 0x0100.
            Assert.Equal(received, unit.Received);
            Assert.Equal(0x0100, unit.Mcu1.Version);
        }
    }
}
