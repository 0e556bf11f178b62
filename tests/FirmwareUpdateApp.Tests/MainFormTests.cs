using System;
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace FirmwareUpdateApp.Tests
{
    public class MainFormTests
    {
        static bool Wait(Func<bool> done)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done() && watch.ElapsedMilliseconds < 10000)
                Application.DoEvents();
            return done();
        }

        [Fact]
        public void OkRunsTheUpdateAndThenCloses()
        {
            Environment.SetEnvironmentVariable("USB_UNITS", null);
            Bench.Plug(Bench.OldMouse);
            using (MainForm form = new MainForm())
            {
                Control text = form.Controls["textBoxInfo"];
                Button ok = (Button)form.Controls["buttonOK"];
                form.Show();
                Assert.True(Wait(() => text.Text.Contains("Please press [OK]")));
                ok.PerformClick();
                Assert.True(Wait(() => text.Text.Contains("Firmware all are the latest version")));
                Assert.Equal(100, ((ProgressBar)form.Controls["progressBar"]).Value);
                ok.PerformClick();
                Assert.True(form.IsDisposed || !form.Visible);
            }
        }
    }
}
