using System;
using System.Windows.Forms;
using jalroRio;

namespace FirmwareUpdateApp
{
    /// <summary>
    /// Shows what CUsbEvents reports and hands it the window's handle, messages and timer ticks.
    /// </summary>
    public partial class MainForm : Form
    {
        CUsbEvents usbEvents = new CUsbEvents();

        public MainForm()
        {
            InitializeComponent();
            this.Text = wanidef.windowTitle;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            usbEvents.RegisterHandle(this.Handle);
        }

        protected override void WndProc(ref Message m)
        {
            usbEvents.ParseMessages(ref m);
            base.WndProc(ref m);
        }

        private void usbTimer_Tick(object sender, EventArgs e)
        {
            usbEvents.usbProcess();
            if (usbEvents.msgUpdateFlag)
            {
                usbEvents.msgUpdateFlag = false;
                textBoxInfo.Text = usbEvents.msgInfo;
            }
            if (usbEvents.barUpdateFlag)
            {
                usbEvents.barUpdateFlag = false;
                progressBar.Value = usbEvents.barStep;
            }
        }

        private void secondTimer_Tick(object sender, EventArgs e)
        {
            usbEvents.OnTimerEvent();
        }

        private void buttonOK_Click(object sender, EventArgs e)
        {
            if (usbEvents.finishFlag)
            {
                this.Close();
            }
            else
            {
                usbEvents.reStartFirmwareUpdate();
            }
        }

        private void buttonAbort_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
