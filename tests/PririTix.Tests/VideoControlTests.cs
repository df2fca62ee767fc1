/*
 * Tests VideoControl as a WinForms control. One test checks that a missing pipeline.cfg is
 * created, then uses the README pipeline to show live H.264 over RTP on screen and compares two
 * screen grabs. The others check that raw mouse messages become the control's mouse events, that
 * Reinit and SetPipelineState swap and pause a pipeline, and that the distance to home is
 * computed. Until and Grab are polling helpers, and GstDecoderTests uses Until as well. Any
 * pipeline.cfg that was present is restored afterwards.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using PririTix.Common;
using PririTix.gst_player;
using Xunit;

// windows, GStreamer pipelines and ~/gdPlayer/pipeline.cfg are shared: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PririTix.Tests
{
    public class VideoControlTests
    {
        // the one-line pipeline.cfg of the README: video, recording and overlay at once
        const string ConfigPipeline = "appsrc name=source ! application/x-rtp, media=video, clock-rate=90000, encoding-name=MP2T-ES ! rtpjitterbuffer ! rtpmp2tdepay ! tee name=t ! queue ! tsdemux ! h264parse ! avdec_h264 ! videoconvert ! rsvgoverlay name=overlay ! videoconvert ! autovideosink name=sink sync=false";

        [Fact]
        public void PacketsPushedShowAsMovingVideoInsideTheControl()
        {
            string cfg = Path.Combine(ConnectionManager.GetDocumentsPath, "pipeline.cfg");
            string saved = File.Exists(cfg) ? File.ReadAllText(cfg) : null;
            try
            {
                // With pipeline.cfg deleted, constructing a VideoControl is expected to write a
                // default one that contains an appsrc named source.
                File.Delete(cfg);
                new VideoControl();
                Assert.Contains("appsrc name=source", File.ReadAllText(cfg));

                // The next VideoControl is expected to read this configuration when it is
                // constructed.
                File.WriteAllText(cfg, ConfigPipeline);
                Form form = new Form() { ClientSize = new Size(320, 240) };
                VideoControl video = new VideoControl() { Dock = DockStyle.Fill };
                form.Controls.Add(video);
                form.Show();

                // Port 0 lets the system choose a free port, which is then read back and passed to
                // the sender.
                UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                int port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
                // gst-launch-1.0 must be on the PATH. It sends 200 live 320x240 frames as H.264 in
                // MPEG-TS over RTP, which the depayloader and demuxer in ConfigPipeline unpack.
                // key-int-max=10 makes keyframes frequent, so decoding can start soon.
                Process source = Process.Start("gst-launch-1.0", "-q videotestsrc is-live=true num-buffers=200 ! video/x-raw,width=320,height=240 ! x264enc tune=zerolatency key-int-max=10 ! mpegtsmux ! rtpmp2tpay ! udpsink host=127.0.0.1 port=" + port);
                new Thread(() =>
                {
                    IPEndPoint from = null;
                    // The loop never ends; as a background thread it stops with the test process.
                    while (true)
                        video.PushBuffer(udp.Receive(ref from));
                }) { IsBackground = true }.Start();

                Bitmap first = Grab(video, 3000);
                Bitmap second = Grab(video, 500);
                // The sender is killed before the asserts, so it stops even when one of them
                // fails.
                source.Kill();
                // More than 4 distinct colours means a picture rather than a blank area. Different
                // pixels 500 ms apart mean the video is moving.
                Assert.True(Colours(first) > 4, "the control shows a picture");
                Assert.NotEqual(Pixels(first), Pixels(second));
                form.Close();
            }
            finally
            {
                if (saved == null)
                    File.Delete(cfg);
                else
                    File.WriteAllText(cfg, saved);
            }
        }

        // the window messages that the X11 driver makes of the mouse
        class MouseProbe : VideoControl
        {
            public void Send(int msg, int x, int y)
            {
                // lParam holds y in the high 16 bits and x in the low 16 bits, so x=10 and y=20
                // give 0x0014000A. wParam 1 is MK_LBUTTON, the left button held.
                Message m = Message.Create(Handle, msg, (IntPtr)1, (IntPtr)((y << 16) | x));
                // Calling WndProc directly feeds the message to the control without a message loop
                // or a shown window.
                WndProc(ref m);
            }
        }

        [Fact]
        public void MouseEventsReachTheHostsHandlers()
        {
            MouseProbe video = new MouseProbe();
            var seen = new System.Collections.Generic.List<string>();
            video.Click += (s, e) => seen.Add("Click " + ((MouseEventArgs)e).X);
            video.DoubleClick += (s, e) => seen.Add("DoubleClick " + ((MouseEventArgs)e).X);
            video.MouseDown += (s, e) => seen.Add("MouseDown " + ((MouseEventArgs)e).X);
            video.MouseUp += (s, e) => seen.Add("MouseUp " + ((MouseEventArgs)e).X);
            video.MouseMove += (s, e) => seen.Add("MouseMove " + ((MouseEventArgs)e).Y);

            video.Send(0x200, 10, 20); // WM_MOUSEMOVE
            video.Send(0x201, 10, 20); // WM_LBUTTONDOWN
            video.Send(0x202, 10, 20); // WM_LBUTTONUP
            video.Send(0x203, 10, 20); // WM_LBUTTONDBLCLK
            video.Send(0x202, 10, 20);

            // The expected order follows the messages sent. Move gives MouseMove with Y=20, down
            // gives MouseDown, and the first up gives Click before MouseUp. The double-click
            // message gives MouseDown then DoubleClick, and the last up gives MouseUp but no
            // Click.
            Assert.Equal(new[] { "MouseMove 20", "MouseDown 10", "Click 10", "MouseUp 10", "MouseDown 10", "DoubleClick 10", "MouseUp 10" }, seen);
        }

        [Fact]
        public void ReinitSwitchesThePipelineAndStatesApply()
        {
            VideoControl video = new VideoControl();
            video.Reinit("appsrc name=source caps=video/x-raw,format=RGB,width=8,height=4,framerate=0/1 ! videoconvert ! appsink name=sink");
            // The pipeline is paused before the frame is pushed, so the frame is queued but not
            // handed out.
            video.SetPipelineState(Gst.State.Paused);
            video.PushBuffer(new byte[8 * 4 * 3]);
            Thread.Sleep(500);
            // 1280 is still the width the control reports before any frame has arrived.
            Assert.Equal(1280, video.FrameWidth); // a paused appsink hands out no sample

            video.SetPipelineState(Gst.State.Playing);
            // After Playing, the queued 8x4 RGB frame gives 8, 4 and 8 * 4 * 3 = 96 bytes.
            Assert.True(Until(() => video.FrameWidth == 8 && video.FrameHeight == 4 && video.FrameBufferSize == 8 * 4 * 3));
        }

        [Fact]
        public void DistanceToHomeIsComputed()
        {
            VideoControl video = new VideoControl();
            video.SetUavPosition(46.0569f, 14.5058f, 300f);
            // home 1 km north, in degrees x 1e7 and millimetres
            video.SetHomePosition(460659320f, 145058000f, 290000f);
            // Trace: 460659320 / 1e7 = 46.065932°, which is 0.009032° north of 46.0569°. With an
            // earth radius of 6371 km, 0.009032° along a meridian is about 1004 m, inside
            // 995..1005.
            Assert.InRange(video.GetOverlayState().uavDistanceToHome, 995, 1005);
        }

        // waits up to 5 s for the condition
        internal static bool Until(Func<bool> condition)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition() && clock.ElapsedMilliseconds < 5000)
                Thread.Sleep(20);
            // The condition is checked once more after the loop, so the result shows the final
            // state even if the time ran out between polls. A condition with side effects, such as
            // PushBuffer, runs that extra time too.
            return condition();
        }

        static Bitmap Grab(Control control, int afterMs)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < afterMs)
            {
                // DoEvents pumps the WinForms message loop so the form keeps painting while the
                // test waits.
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Bitmap bitmap = new Bitmap(control.Width, control.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
                g.CopyFromScreen(control.PointToScreen(Point.Empty), Point.Empty, control.Size);
            return bitmap;
        }

        static int[] Pixels(Bitmap bitmap)
        {
            // Index i walks the pixels row by row, from x = i % width and y = i / width.
            return Enumerable.Range(0, bitmap.Width * bitmap.Height).Select(i => bitmap.GetPixel(i % bitmap.Width, i / bitmap.Width).ToArgb()).ToArray();
        }

        static int Colours(Bitmap bitmap)
        {
            return Pixels(bitmap).Distinct().Count();
        }
    }
}
