using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace PririTix.Utilities
{
    /// <summary>
    /// Error is set by RunBackgroundOperationAsync when the DoWork handler throws.
    /// </summary>
    public struct ProgressWorkerEventArgs 
    {
        /// <summary>Data used by the background operation.</summary>
        public object Argument;
        /// <summary>The result of the background operation.</summary>
        public object Result;
        /// <summary>Exception object in the event of a failure.</summary>
        public Exception Error;
    }

    public delegate void DoWorkEventHandler(IProgressReporterDialog sender);

    public interface IProgressReporterDialog
    {
        /// <summary>Occurs when RunWorkerAsync is called.</summary>
        event DoWorkEventHandler DoWork;

        /// <summary>Gets the arguments use for the background operation.</summary>
        ProgressWorkerEventArgs doWorkArgs { get; set; }

        void Dispose();
        void RunBackgroundOperationAsync();
        void UpdateProgressAndStatus(int progress, string status);

        System.IAsyncResult BeginInvoke(Delegate method);
    }

    public class ProgressReporterDialog : Form, IProgressReporterDialog
    {
        Label lblStatus = new Label() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        ProgressBar progressBar = new ProgressBar() { Dock = DockStyle.Bottom, Style = ProgressBarStyle.Marquee };

        public event DoWorkEventHandler DoWork;

        public ProgressWorkerEventArgs doWorkArgs { get; set; }

        public ProgressReporterDialog()
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            ClientSize = new Size(400, 80);
            Controls.Add(lblStatus);
            Controls.Add(progressBar);
        }

        /// <summary>Shows the dialog modally while DoWork runs on a background thread; returns when the work has ended.</summary>
        public void RunBackgroundOperationAsync()
        {
            // The worker starts from Shown so the window handle exists before it calls
            // BeginInvoke. It is a background thread, so it cannot keep the process alive.
            Shown += (s, e) => new Thread(() =>
            {
                try
                {
                    if (DoWork != null)
                        DoWork(this);
                }
                catch (Exception ex)
                {
                    // doWorkArgs is a struct property, so it is copied, changed and stored back.
                    // Setting a field directly on the property would not compile.
                    ProgressWorkerEventArgs args = doWorkArgs;
                    args.Error = ex;
                    doWorkArgs = args;
                }
                // Close is marshalled to the UI thread, which ends ShowDialog.
                BeginInvoke((MethodInvoker)Close);
            }) { IsBackground = true }.Start();
            ShowDialog();
        }

        /// <summary>Shows the status; progress -1 is unknown (marquee), else a percentage. Safe from any thread.</summary>
        public void UpdateProgressAndStatus(int progress, string status)
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)(() => UpdateProgressAndStatus(progress, status)));
                return;
            }
            lblStatus.Text = status;
            // Values above 100 are clamped to the ProgressBar's default maximum. Any negative
            // value switches back to marquee.
            progressBar.Style = progress < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            if (progress >= 0)
                progressBar.Value = Math.Min(progress, 100);
        }
    }

    public struct PLLA
    {
        public float Lat;
        public float Lng;
        public float Alt;
    }
}
