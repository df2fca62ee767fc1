using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace PririTix.Utilities
{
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

    public struct PLLA
    {
        public float Lat;
        public float Lng;
        public float Alt;
    }
}
