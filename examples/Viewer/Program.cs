/*
 * Builds a window around a VideoControl and feeds it datagrams from a background thread. Marking
 * that thread as background lets its endless receive loop end with the process once
 * Application.Run returns after the form closes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using PririTix.gst_player;

namespace PririTix.Viewer
{
    static class Program
    {
        // Hosts a VideoControl: each UDP datagram on the port (first argument, default 3000)
        // goes to PushBuffer; the R key starts and stops recording.
        [STAThread]
        static void Main(string[] args)
        {
            // int.Parse throws on a non-numeric argument such as "abc", so startup stops before
            // any window appears.
            int port = args.Length > 0 ? int.Parse(args[0]) : 3000;

            // KeyPreview lets the form see key presses before the docked video control that holds
            // focus.
            Form form = new Form() { Text = "PririTix Viewer", ClientSize = new System.Drawing.Size(1280, 720), KeyPreview = true };
            VideoControl video = new VideoControl() { Dock = DockStyle.Fill, DrawHUD = true };
            form.Controls.Add(video);

            video.RecordStateChanged += (s, recording) => video.SetRecordState(recording);
            form.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.R)
                    return;
                if (video.IsRecording)
                    video.RecordDisable();
                else
                    video.RecordEnable();
            };

            UdpClient udp = new UdpClient(port);
            new Thread(() =>
            {
                // Each Receive overwrites this with the sender's address, which the loop never
                // reads.
                IPEndPoint from = null;
                while (true)
                    video.PushBuffer(udp.Receive(ref from));
            }) { IsBackground = true }.Start();

            Application.Run(form);
        }
    }
}
