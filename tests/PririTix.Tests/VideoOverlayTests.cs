/*
 * Checks that rendering one sample overlay state at 1280x720 yields SVG with formatted telemetry
 * text, a recording label, the camera mode and drawn HUD shapes.
 */
using PririTix.gst_player;
using Xunit;

namespace PririTix.Tests
{
    public class VideoOverlayTests
    {
        [Fact]
        public void SvgHoldsTheTelemetryLinesAndTheHud()
        {
            VideoOverlay overlay = new VideoOverlay();
            overlay.SetOverlayResolution(1280, 720);
            // The lowercase camera mode is expected upper-cased in the SVG.
            OverlayState state = new OverlayState() { uavLat = 46.05691f, uavLon = 14.50582f, uavAlt = 312.5f, recording = true, fov = 30f, roll = 10f, uavPitch = 5f, cameraMode = "observation" };

            string svg = overlay.GetSvgOverlayData(state, true, true, true);

            Assert.Contains("LAT:46.05691", svg);
            Assert.Contains("LON:14.50582", svg);
            // Altitude 312.5 is expected here as written, but with two decimals on the altimeter.
            Assert.Contains("ALT:312.5 m", svg);
            Assert.Contains(">REC<", svg);
            Assert.Contains("FOV:30.0", svg);
            Assert.Contains("OBSERVATION", svg);
            Assert.Contains(">312.50<", svg); // the altimeter's reading
            Assert.Contains("<line", svg);
            Assert.Contains("<circle", svg); // the needles
        }
    }
}
