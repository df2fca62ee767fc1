/*
 * Drives GstDecoder through real GStreamer pipelines that are fed from appsrc. The first test
 * sends raw RGB frames and checks that the output frame, its size and the resolution event follow
 * the stream. It also checks that a frame already taken is not overwritten by later ones. The
 * second test records the raw bytes that reach the tee into rec_*.ts files and checks where the
 * recording starts and stops, including when the pipeline is replaced. The third test checks that
 * the SVG made by VideoOverlay is painted onto the frames by rsvgoverlay.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PririTix.Common;
using PririTix.gst_player;
using Xunit;

namespace PririTix.Tests
{
    public class GstDecoderTests
    {
        [Fact]
        public void EachFrameLandsInTheOutputBufferAndTheSizeFollowsTheStream()
        {
            // The caps describe 4x2 RGB, so each pushed frame must be 4 * 2 * 3 = 24 bytes. The
            // names source, t and sink are the element names this pipeline gives to GstDecoder.
            GstDecoder decoder = new GstDecoder("appsrc name=source caps=video/x-raw,format=RGB,width=4,height=2,framerate=0/1 ! tee name=t ! videoconvert ! video/x-raw,format=RGB ! appsink name=sink", IntPtr.Zero);
            int resolutionChanges = 0;
            decoder.ResolutionChanged += (s, e) => resolutionChanges++;
            // Values 10, 20 … 240 make every byte distinct and stay below 256, so a swapped or
            // shifted byte would fail the comparison.
            byte[] frame = Enumerable.Range(1, 4 * 2 * 3).Select(i => (byte)(i * 10)).ToArray();

            // nothing recorded yet: nothing to disable, and the video goes on
            Assert.False(decoder.RecordDisable());
            Assert.True(decoder.PushBuffer(frame));

            // Frames pass through the pipeline asynchronously, so the test polls until the 24
            // bytes come out unchanged.
            Assert.True(VideoControlTests.Until(() => frame.SequenceEqual(decoder.GetOutputFrame())));
            Assert.Equal(1, resolutionChanges);
            Assert.Equal(4, decoder.get_frame_width);
            Assert.Equal(2, decoder.get_frame_height);
            // 24 bytes, the same as the pushed frame.
            Assert.Equal((ulong)frame.Length, decoder.frame_buffer_size);

            // a frame taken stays as it was while the next one comes in
            byte[] taken = decoder.GetOutputFrame();
            byte[] next = frame.Reverse().ToArray();
            Assert.True(decoder.PushBuffer(next));
            Assert.True(VideoControlTests.Until(() => next.SequenceEqual(decoder.GetOutputFrame())));
            // `taken` still holds the first frame after the second arrives, so GetOutputFrame must
            // not hand out one array that later frames overwrite.
            Assert.Equal(frame, taken);
            decoder.Release();
        }

        [Fact]
        public void RecordingWritesTheStreamUntilDisabled()
        {
            // There are no caps and no decoding, so the bytes reach the tee exactly as pushed,
            // which lets the file be compared byte for byte.
            GstDecoder decoder = new GstDecoder("appsrc name=source ! tee name=t ! queue ! fakesink", IntPtr.Zero);
            var states = new System.Collections.Generic.List<bool>();
            decoder.RecordStateChanged += (s, recording) => states.Add(recording);
            // Files that already exist are listed so that only the file this test creates is
            // looked at.
            string[] before = Directory.GetFiles(ConnectionManager.GetRecordingsPath, "rec_*.ts");

            Assert.True(decoder.RecordEnable());
            Assert.True(decoder.IsRecording);
            // already recording: a second start changes nothing
            Assert.False(decoder.RecordEnable());
            // a live stream keeps coming
            string file = null;
            // Buffers are pushed on every poll until exactly one new file exists and has data. If
            // PushBuffer returns false, that poll fails, because && stops there.
            Assert.True(VideoControlTests.Until(() => decoder.PushBuffer(new byte[4096]) &&
                (file = Directory.GetFiles(ConnectionManager.GetRecordingsPath, "rec_*.ts").Except(before).SingleOrDefault()) != null &&
                new FileInfo(file).Length > 0), "the recording grows");
            byte[] last = Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray();
            decoder.PushBuffer(last);
            // The pause gives the recording branch time to write the buffer before the length is
            // read.
            Thread.Sleep(300);

            Assert.True(decoder.RecordDisable());
            long length = new FileInfo(file).Length;
            decoder.PushBuffer(last);
            Thread.Sleep(300);

            // The file ends with the 4096 bytes pushed just before RecordDisable, and it does not
            // grow after that, so nothing pushed after disabling is written.
            Assert.Equal(last, File.ReadAllBytes(file).Skip((int)length - last.Length));
            Assert.Equal(length, new FileInfo(file).Length);
            Assert.False(decoder.IsRecording);
            // The event fires once on start and once on stop. The refused second RecordEnable
            // raises nothing.
            Assert.Equal(new[] { true, false }, states);
            File.Delete(file);

            // a new pipeline stops the one before, which writes out its recording; recording starts again
            Assert.True(decoder.RecordEnable());
            decoder.PushBuffer(last);
            Thread.Sleep(300);
            file = Directory.GetFiles(ConnectionManager.GetRecordingsPath, "rec_*.ts").Except(before).Single();
            decoder.SetPipeline("appsrc name=source ! tee name=t ! queue ! fakesink", false);
            // Only one buffer was pushed into this recording, so the whole file is expected to
            // equal it once SetPipeline has replaced the old pipeline.
            Assert.Equal(last, File.ReadAllBytes(file));
            Assert.False(decoder.IsRecording);
            Assert.True(decoder.RecordEnable());
            decoder.Release();
            foreach (string recording in Directory.GetFiles(ConnectionManager.GetRecordingsPath, "rec_*.ts").Except(before))
                File.Delete(recording);
        }

        [Fact]
        public void OverlaySvgIsDrawnOnThePicture()
        {
            // 64x48 BGRA goes in and RGB comes out, so an output frame is 64 * 48 * 3 = 9216
            // bytes.
            GstDecoder decoder = new GstDecoder("appsrc name=source caps=video/x-raw,format=BGRA,width=64,height=48,framerate=0/1 ! videoconvert ! rsvgoverlay name=overlay ! videoconvert ! video/x-raw,format=RGB ! appsink name=sink", IntPtr.Zero);
            VideoOverlay overlay = new VideoOverlay();
            overlay.SetOverlayResolution(64, 48);
            decoder.SvgData = overlay.GetSvgOverlayData(new OverlayState(), false, true, false);

            // black frames in: anything bright comes out of the overlay (its crosshair)
            Assert.True(VideoControlTests.Until(() => decoder.PushBuffer(new byte[64 * 48 * 4]) && decoder.GetOutputFrame().Length == 64 * 48 * 3 && decoder.GetOutputFrame().Any(b => b > 200)));
            decoder.Release();
        }
    }
}
