/*
 * Builds a heads-up display as SVG text that is laid over a video frame. Each call to
 * GetSvgOverlayData makes RenderOverlay empty the one shared SvgGroup and fill it again from an
 * OverlayState, then serializes the whole document to a UTF-8 string. The caller's flags choose
 * which parts are drawn: the roll and pitch needles, the HUD (horizon, altimeter, speed tape), and
 * the crosshair, tracker box and telemetry text. Every size and position comes from frameWidth and
 * frameHeight, so the resolution must be set before rendering. The blink field flips on each
 * render, and DrawHorizontalNeedle reads it to make the roll needle flash.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;

using Svg;

using PririTix.Utilities;

namespace PririTix.gst_player
{
	/// <summary>
	/// Holds one SvgDocument for the whole lifetime of the object; each draw helper only appends
	/// elements to svgGroup and relies on RenderOverlay having cleared it first.
	/// </summary>
	class VideoOverlay
	{
        /// <summary>
        /// Side of the yellow tracker square; DrawTrackerRectangle offsets by 32, half of this, so
        /// the square is centred on the tracked point.
        /// </summary>
        private const int TRACKER_ICON_SIZE = 64;
        /// <summary>
        /// Outline width shared by the crosshair, tracker box and needle frames.
        /// </summary>
        private const int STROKE_WIDTH = 2;

        /// <summary>
        /// Created once in the constructor, together with svgGroup; the group is the document's
        /// only child and all drawing goes into it.
        /// </summary>
        private SvgDocument svgDocument = null;
        private SvgGroup svgGroup = null;

		/// <summary>
		/// Starts at 0, and with 0 every derived size collapses, including a font size of 0, until
		/// a resolution is set.
		/// </summary>
		private int frameWidth = 0;
        public int FrameWidth {
            get { return frameWidth; }
            // The setter pushes the new size into the document at once; setting width and height
            // one at a time therefore updates the document twice, while SetOverlayResolution does
            // it once.
            set { frameWidth = value; UpdateOverlayResolution(); }
        }

        private int frameHeight = 0;
        public int FrameHeight {
            get { return frameHeight; }
            set { frameHeight = value; UpdateOverlayResolution(); }
        }
        /// <summary>
        /// Toggled at the start of every RenderOverlay, so its value alternates between consecutive
        /// output frames.
        /// </summary>
        private bool blink = false;

        /// <summary>
        /// The document starts at 0x0 with a matching viewBox; callers must set a resolution before
        /// output is useful.
        /// </summary>
        public VideoOverlay()
		{
            if (svgDocument == null)
            {
                svgDocument = new SvgDocument {
                    Width = frameWidth,
                    Height = frameHeight,
                    ViewBox = new SvgViewBox(0, 0, frameWidth, frameHeight)
                };
                svgGroup = new SvgGroup();
                svgDocument.Children.Add(svgGroup);
            }
        }

        public void SetOverlayResolution(int width, int height)
        {
            frameWidth = width;
            frameHeight = height;
            UpdateOverlayResolution();
        }
        /// <summary>
        /// Width, height and viewBox are kept equal, so one SVG user unit equals one frame pixel
        /// and the draw helpers can work directly in pixel coordinates.
        /// </summary>
        private void UpdateOverlayResolution()
        {
            if (svgDocument == null)
                return;

            svgDocument.Width = frameWidth;
            svgDocument.Height = frameHeight;
            svgDocument.ViewBox = new SvgViewBox(0, 0, frameWidth, frameHeight);
        }
        public string GetSvgOverlayData(OverlayState overlayState, bool drawHUD, bool drawData, bool drawNeedle)
        {
            // Rendering must come first because Write serializes whatever children svgGroup holds
            // at that moment.
            RenderOverlay(overlayState, drawHUD, drawData, drawNeedle);

            string svgOverlayDataString = "";
            using (MemoryStream svgOverlayStream = new MemoryStream())
            {
                svgDocument.Write(svgOverlayStream, true);
                // GetBuffer returns the whole backing array, which can be longer than the data
                // written, so only the first Length bytes are decoded.
                svgOverlayDataString = Encoding.UTF8.GetString(svgOverlayStream.GetBuffer(), 0, (int)svgOverlayStream.Length);
            }
            return svgOverlayDataString;
        }
		/// <summary>
		/// Clears the group and redraws the selected parts in a fixed order; later elements are
		/// written after earlier ones, so they paint over them.
		/// </summary>
		private void RenderOverlay(OverlayState overlayState, bool drawHUD, bool drawData, bool drawNeedle)
		{
			if (svgGroup != null)
			{
                // Flipping here, before any drawing, is what makes the out-of-range roll needle
                // alternate between red and white on successive calls.
                blink = !blink;

                svgGroup.Children.Clear();

                // Rows and font scale with frame height; at 720 px high both are 30, so each text
                // column's rows fall at y = 30, 60, 90 and so on.
                int lineSpacing = frameHeight / 24;
                int fontsize = frameHeight / 24;

                // A zero fov suppresses both needles even when drawNeedle is true.
                if (overlayState.fov != 0 && drawNeedle)
				{
                    DrawHorizontalNeedle(overlayState.roll, -180, 180);
                    DrawVerticalNeedle(overlayState.pitch, -50, 50);
                }

                if (drawHUD)
                {  
                    DrawHorizonOverlay(overlayState.uavRoll, overlayState.uavPitch, overlayState.uavYaw);
                    DrawAltimeter(overlayState.uavAlt, fontsize);
                    DrawSpeedIndicator(overlayState.uavAirspeed, fontsize);
                }

                if (drawData)
				{

                    DrawCrosshair();
                    DrawTrackerRectangle(overlayState.trackerX, overlayState.trackerY);

					// Each text column restarts ystep at 0, so its first row sits one lineSpacing
					// below the top and is not cut off at y = 0, since SVG text y is the baseline.
					int ystep = 0;
					int x = 30;
					// ToString follows the current culture, so the Replace forces a dot as the
					// decimal mark where the culture uses a comma.
					DrawTextLine("LAT:" + overlayState.uavLat.ToString("0.00000").Replace(',','.') , x, ystep += lineSpacing, fontsize); // Latitude in WGS84
					DrawTextLine("LON:" + overlayState.uavLon.ToString("0.00000").Replace(',', '.'), x, ystep += lineSpacing, fontsize); // Longitude in WGS84
					DrawTextLine("ALT:" + overlayState.uavAlt.ToString("0.0").Replace(',', '.') + " m", x, ystep += lineSpacing, fontsize); // Altitude
					DrawTextLine("BAT: " + overlayState.uavBatVoltage.ToString("0.00").Replace(',', '.') + " V", x, ystep += lineSpacing, fontsize); // Battery voltage
					DrawTextLine("BAT: " + overlayState.uavBatRemaining.ToString("0").Replace(',', '.') + " %", x, ystep += lineSpacing, fontsize); // Remaining battery energy

					ystep = 0;
					// The columns start at fixed fractions of the width; at 1280 px wide the x
					// positions are 30, 320, 704 and 1024.
					x = (int)(frameWidth * 0.25f);
                    DrawTextLine("ASPD: " + overlayState.uavAirspeed.ToString("0.00").Replace(',', '.') + " m/s", x, ystep += lineSpacing, fontsize); // Airspeed
                    DrawTextLine("DIST: " + overlayState.uavDistanceToHome.ToString("0").Replace(',', '.') + " m", x, ystep += lineSpacing, fontsize);
					DrawTextLine("HEAD: " + overlayState.uavYaw.ToString("0.0").Replace(',', '.'), x, ystep += lineSpacing, fontsize); // Heading (yaw)

					ystep = 0;
					x = (int)(frameWidth * 0.55f);
					DrawTextLine("LAT:" + overlayState.targetLat.ToString("0.00000").Replace(',', '.'), x, ystep += lineSpacing, fontsize); // Target Latitude in WGS84
					DrawTextLine("LON:" + overlayState.targetLon.ToString("0.00000").Replace(',', '.'), x, ystep += lineSpacing, fontsize); // Target Longitude in WGS84
					
					ystep = 0;
					x = (int)(frameWidth * 0.8f);
					
                    // Rows in this column are added only when their data exists, so a missing FOV
                    // moves the mode and REC lines up one row.
                    if(overlayState.fov != 0)
					{
						DrawTextLine("FOV:" + overlayState.fov.ToString("0.0").Replace(',', '.'), x, ystep += lineSpacing, fontsize); // FOV from gimbal i.e. zoom level
					}
					if (overlayState.cameraMode != null)
					{
						DrawTextLine(overlayState.cameraMode.ToUpper(), x, ystep += lineSpacing, fontsize); // Gimbal camera mode
					}
					if (overlayState.recording)
					{
						DrawTextLine("REC", x, ystep += lineSpacing, fontsize, Color.Red); // Indicator for recording
					}
                }
            }
		}

		/// <summary>
		/// Appends one text element to svgGroup, white unless a colour is given, with a 1-unit
		/// black outline so the text stays readable over bright or dark video.
		/// </summary>
		private void DrawTextLine(string textLine, int X, int Y, int fontSize, Color ? textColor = null)
		{
			Color color = textColor == null ? Color.White : (Color)textColor;
			SvgElementCollection elements = svgGroup.Children;

			SvgText t = new SvgText(textLine);
			t.Stroke = new SvgColourServer(Color.Black); // Set outline color to shadow color
			t.Fill = new SvgColourServer(color);
			t.FontSize = fontSize;
			t.FontWeight = SvgFontWeight.W200;
			t.FontFamily = "Consolas";
			
			t.StrokeWidth = 1; // Set outline width to determine the border size
			t.X.Add(X);
			t.Y.Add(Y);

			elements.Add(t);
		}

        /// <summary>
        /// Draws two horizon segments that share one centre: each runs from horizontLineWidth out
        /// from the centre to 60 px from it, leaving a 120 px gap in the middle.
        /// </summary>
        private void DrawHorizonOverlay(float roll, float pitch, float yaw, Color ? color = null)
        {
            int horizontLineWidth = frameWidth / 6;
            int maxPitchOffset = frameHeight / 8;

            // Helpers.map gets pitch with the range -45..45 and the target range ±frameHeight/8;
            // the result moves the centre up or down from mid-frame.
            float pitchLineOffset = Helpers.map(pitch, -45f, 45f, -maxPitchOffset, maxPitchOffset);

            int centerX = frameWidth / 2;
            int centerY = (frameHeight / 2) + (int)pitchLineOffset;

            // All four points are rotated about the same shifted centre by -roll, so the two
            // segments stay on one line and tilt against the roll.
            Point leftPoint = Helpers.RotatePoint(new Point(centerX - horizontLineWidth, centerY), new Point(centerX, centerY), -roll);
            Point middleLeftPoint = Helpers.RotatePoint(new Point(centerX - 60, centerY), new Point(centerX, centerY), -roll);
            Point middleRightPoint = Helpers.RotatePoint(new Point(centerX + 60, centerY), new Point(centerX, centerY), -roll);
            Point rightPoint = Helpers.RotatePoint(new Point(centerX + horizontLineWidth, centerY), new Point(centerX, centerY), -roll);

            SvgElementCollection elements = svgGroup.Children;
            SvgLine c = new SvgLine()
            {
                StartX = leftPoint.X,
                StartY = leftPoint.Y,
                EndX = middleLeftPoint.X,
                EndY = middleLeftPoint.Y
            };

            c.Fill = new SvgColourServer(color == null ? Color.White : (Color)color);
            c.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
            c.StrokeWidth = 3;
            elements.Add(c);

            elements = svgGroup.Children;
            c = new SvgLine()
            {
                StartX = middleRightPoint.X,
                StartY = middleRightPoint.Y,
                EndX = rightPoint.X,
                EndY = rightPoint.Y
            };

            c.Fill = new SvgColourServer(color == null ? Color.White : (Color)color);
            c.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
            c.StrokeWidth = 3;
            elements.Add(c);
        }
		/// <summary>
		/// Draws an altitude tape right of centre: a vertical bar frameWidth/8 above and below
		/// mid-height, 50 px brackets at both ends, a longer centre pointer, and the current value
		/// printed beside it.
		/// </summary>
		private void DrawAltimeter(float value, int fontsize, Color? color = null)
		{
			int lineWidth = frameWidth / 4;
			// The half-height comes from frameWidth, not frameHeight, so the tape's length follows
			// the frame width.
			int lineYHeight = frameWidth / 8;
			int centerX = frameWidth / 2;
			int centerY = frameHeight / 2;

			SvgElementCollection elements = svgGroup.Children;
			SvgLine c = new SvgLine()
			{
				StartX = centerX + lineWidth,
				StartY = (centerY - lineYHeight),
				EndX = centerX + lineWidth,
				EndY = (centerY + lineYHeight)
			};

			c.Fill = new SvgColourServer(color == null ? Color.White : (Color)color);
			c.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
			c.StrokeWidth = 3;

			elements.Add(c);
            elements = svgGroup.Children;
			c = new SvgLine()
			{
				StartX = centerX + lineWidth,
				StartY = (centerY - lineYHeight),
				EndX = (centerX + lineWidth) + 50,
				EndY = (centerY - lineYHeight)
			};

			c.Fill = new SvgColourServer(color == null ? Color.White : (Color)color);
			c.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
			c.StrokeWidth = 3;
			elements.Add(c);

            elements = svgGroup.Children;
			c = new SvgLine()
			{
				StartX = centerX + lineWidth,
				StartY = (centerY + lineYHeight),
				EndX = (centerX + lineWidth) + 50,
				EndY = (centerY + lineYHeight)
			};

			c.Fill = new SvgColourServer(color == null ? Color.White : (Color)color);
			c.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
			c.StrokeWidth = 3;
			elements.Add(c);

			elements = svgGroup.Children;
			c = new SvgLine()
			{
				StartX = centerX + lineWidth - 10,
				StartY = centerY,
				EndX = (centerX + lineWidth) + 70,
				EndY = centerY
			};

			c.Fill = new SvgColourServer(color == null ? Color.White : (Color)color);
			c.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
			c.StrokeWidth = 2;
			elements.Add(c);

			DrawTextLine(value.ToString("0.00").Replace(',', '.'), centerX + lineWidth + 100, centerY + 10, fontsize, Color.White);

            int numberOfLineSteps = 21; // odd!
			// Spaces 21 ticks over the full bar; at 1280 px wide the bar spans 320 px and the step
			// is about 15.24 px.
			float lineStep = (lineYHeight * 2) / (float)numberOfLineSteps;

			// define min and max values to be shown
			float minMapY = value - (numberOfLineSteps * 0.5f); // minimum value is the numbers left on top
			float minY = centerY - lineYHeight;

			float lineX = centerX + lineWidth;
			// Walks the integer altitudes within 10.5 of the value; for a value of 100 that is i =
			// 90 to 110, which gives 21 ticks.
			for (long i = (int)(value - ((float)numberOfLineSteps / 2)) + 1; i <= value + ((float)numberOfLineSteps / 2); i++)
			{
				if((i % 5) == 0)
				{
					elements = svgGroup.Children;
					// Written out, the y position is centerY + lineYHeight - lineStep*(i - value +
					// 10.5), so i equal to the value lands on the centre pointer and higher values
					// move up.
					c = new SvgLine()
					{
						StartX = lineX, // right
						StartY = minY - (lineStep * (i - minMapY)) + (lineYHeight * 2),
						EndX = lineX + 40,
						EndY = minY - (lineStep * (i - minMapY)) + (lineYHeight * 2)
					};
					c.Fill = new SvgColourServer(color == null ? Color.White : (Color)color);
					c.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
					c.StrokeWidth = 1;
					elements.Add(c);

					// Only every fifth tick gets a longer mark and a number; the number is
					// right-aligned to 5 characters at a fixed size of 22.
					DrawTextLine(String.Format("{0,5}", i), (int)lineX + 50, (int)(minY - (lineStep * (i - minMapY)) + (lineYHeight * 2)) + 5, 22);
				}
				else
				{
					elements = svgGroup.Children;
					c = new SvgLine()
					{
						StartX = lineX, // right
						StartY = minY - (lineStep * (i - minMapY)) + (lineYHeight * 2),
						EndX = lineX + 20,
						EndY = minY - (lineStep * (i - minMapY)) + (lineYHeight * 2)
					};
					c.Fill = new SvgColourServer(color == null ? Color.White : (Color)color);
					c.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
					c.StrokeWidth = 1;
					elements.Add(c);
				}
			}
		}
		/// <summary>
		/// The mirror image of DrawAltimeter on the left of centre: ticks point left, 16 steps span
		/// the bar, and the value is printed 150 px left of the bar with one decimal.
		/// </summary>
		private void DrawSpeedIndicator(float value, int fontsize, Color? color = null)
		{
			int lineWidth = frameWidth / 4;
			int lineYHeight = frameWidth / 8;
			int centerX = frameWidth / 2;
			int centerY = frameHeight / 2;

			SvgElementCollection elements = svgGroup.Children;
			SvgLine c = new SvgLine()
			{
				StartX = centerX - lineWidth,
				StartY = centerY - lineYHeight,
				EndX = centerX - lineWidth,
				EndY = centerY + lineYHeight
			};

			c.Fill = new SvgColourServer(color == null ? Color.White : (Color)color);
			c.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
			c.StrokeWidth = 3;
			elements.Add(c);

			elements = svgGroup.Children;
			c = new SvgLine()
			{
				StartX = centerX - lineWidth,
				StartY = centerY - lineYHeight,
				EndX = (centerX - lineWidth) - 50,
				EndY = centerY - lineYHeight
			};

			c.Fill = new SvgColourServer(color == null ? Color.White : (Color)color);
			c.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
			c.StrokeWidth = 3;
			elements.Add(c);

			elements = svgGroup.Children;
			c = new SvgLine()
			{
				StartX = centerX - lineWidth,
				StartY = centerY + lineYHeight,
				EndX = (centerX - lineWidth) - 50,
				EndY = centerY + lineYHeight
			};

			c.Fill = new SvgColourServer(color == null ? Color.White : (Color)color);
			c.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
			c.StrokeWidth = 3;
			elements.Add(c);

			elements = svgGroup.Children;
			c = new SvgLine()
			{
				StartX = centerX - lineWidth + 10,
				StartY = centerY,
				EndX = (centerX - lineWidth) - 70,
				EndY = centerY
			};

			c.Fill = new SvgColourServer(color == null ? Color.White : (Color)color);
			c.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
			c.StrokeWidth = 2;
			elements.Add(c);
			DrawTextLine(value.ToString("0.0").Replace(',', '.'), centerX - lineWidth - 150, centerY + 10, fontsize, Color.White);

			int numberOfLineSteps = 16;
			// At 1280 px wide the bar spans 320 px, so each of the 16 steps is 20 px and a speed
			// value sits 8 steps above the bottom end, exactly at centerY.
			float lineStep = (lineYHeight * 2) / (float)numberOfLineSteps;

			// define min and max values to be shown
			float minMapY = value - (numberOfLineSteps * 0.5f); // minimum value is the numbers left on top
			float minY = centerY - lineYHeight;

			float lineX = centerX - lineWidth;
			// Both bounds are truncated to long; for a speed of 12.3 the loop runs i = 5 to 20.
			for (long i = (long)(value - ((float)numberOfLineSteps / 2)) + 1; i <= (long)(value + ((float)numberOfLineSteps / 2)); i++)
			{
				if ((i % 5) == 0)
				{
					elements = svgGroup.Children;
					c = new SvgLine()
					{
						StartX = lineX,
						StartY = minY - (lineStep * (i - minMapY)) + (lineYHeight * 2),
						EndX = lineX - 40,
						EndY = minY - (lineStep * (i - minMapY)) + (lineYHeight * 2)
					};
					c.Fill = new SvgColourServer(color == null ? Color.White : (Color)color);
					c.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
					c.StrokeWidth = 1;
					elements.Add(c);

					DrawTextLine(String.Format("{0,5}", i), (int)lineX - 70, (int)(minY - (lineStep * (i - minMapY)) + (lineYHeight * 2)) + 5, 22);
				}
				else
				{
					elements = svgGroup.Children;
					c = new SvgLine()
					{
						StartX = lineX,
						StartY = minY - (lineStep * (i - minMapY)) + (lineYHeight * 2),
						EndX = lineX - 20,
						EndY = minY - (lineStep * (i - minMapY)) + (lineYHeight * 2)
					};
					c.Fill = new SvgColourServer(color == null ? Color.White : (Color)color);
					c.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
					c.StrokeWidth = 1;
					elements.Add(c);
				}
			}
		}

		/// <summary>
		/// Draws a plus of two 64 px lines crossing at the frame centre.
		/// </summary>
		private void DrawCrosshair(Color ? color = null)
        {
			int crossSize = 32;

			int centerX = frameWidth / 2;
			int centerY = frameHeight / 2;

			SvgElementCollection elements = svgGroup.Children;
            SvgLine c = new SvgLine()
            {
                StartX = centerX,
                StartY = centerY - crossSize,
                EndX = centerX,
                EndY = centerY + crossSize
            };

            c.Fill = new SvgColourServer(color == null ? Color.White : (Color)color);
		    c.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
			c.StrokeWidth = STROKE_WIDTH;

			elements.Add(c);

			elements = svgGroup.Children;
			c = new SvgLine()
			{
				StartX = centerX - crossSize,
				StartY = centerY,
				EndX = centerX + crossSize,
				EndY = centerY
			};

			c.Fill = new SvgColourServer(Color.White);
			c.Stroke = new SvgColourServer(Color.White);
			c.StrokeWidth = STROKE_WIDTH;

			elements.Add(c);
		}

        /// <summary>
        /// Draws the tracker square centred on (x, y) in frame pixels.
        /// </summary>
        private void DrawTrackerRectangle(int x, int y)
        {
            // (0, 0) is treated as "no target", so nothing is drawn for it.
            if(x == 0 && y == 0)
                return;

			int crossSize = 32;

			SvgElementCollection elements = svgGroup.Children;
			SvgRectangle c = new SvgRectangle()
			{
				X = x-crossSize,
                Y = y-crossSize,
				Width = TRACKER_ICON_SIZE,
				Height = TRACKER_ICON_SIZE
			};

			c.Fill = new SvgColourServer(Color.Transparent);
			c.Stroke = new SvgColourServer(Color.Yellow);
			c.StrokeWidth = STROKE_WIDTH;

			elements.Add(c);
		}

        /// <summary>
        /// Draws a pitch gauge on the left edge: a slot about 1% of the frame width wide and half
        /// the frame height tall, centred vertically, with a centre line and a dot for the value.
        /// </summary>
        private void DrawVerticalNeedle(float needlePosition, int minMapY = -50, int maxMapY = 50, Color ? color = null)
        {
            // At 1280x720 the half-width is 6 and the half-height 180, giving a 12x360 slot from y
            // 180 to 540.
            int width = (int)Math.Round(frameWidth * 0.01f * 0.5f);
            int height = (int)Math.Round((frameHeight * 0.5f) * 0.5f);

            int x = 1;
            int centerY = frameHeight / 2;

            SvgElementCollection elements = svgGroup.Children;
            SvgRectangle c = new SvgRectangle()
            {
                X = x,
                Y = centerY-height,
                Width = width * 2,
                Height = height*2
            };

            c.Fill = new SvgColourServer(Color.Transparent);
            c.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
            c.StrokeWidth = STROKE_WIDTH;
            elements.Add(c);

            elements = svgGroup.Children;
            SvgLine l = new SvgLine()
            {
                StartX = x,
                StartY = centerY,
                EndX = x+(width*2),
                EndY = centerY
            };

            l.Fill = new SvgColourServer(Color.Transparent);
            l.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
            l.StrokeWidth = STROKE_WIDTH;
            elements.Add(l);

            // Clamping keeps the dot inside the slot; values past ±50 stop at the ends.
            if (needlePosition > maxMapY)
                needlePosition = maxMapY;
            if (needlePosition < minMapY)
                needlePosition = minMapY;

            // The minimum of the range goes to the top of the slot and the maximum to the bottom,
            // because SVG y grows downward.
            int pullyPosition = (int)Helpers.map(needlePosition, minMapY, maxMapY, centerY - height, centerY + height);

            elements = svgGroup.Children;
            SvgCircle p = new SvgCircle()
            {
                CenterX = x + width,
                CenterY = pullyPosition,
                Radius = width
                
            };

            p.Fill = new SvgColourServer(color == null ? Color.White : (Color)color);
            p.Stroke = new SvgColourServer(color == null ? Color.White : (Color)color);
            elements.Add(p);
        }

        /// <summary>
        /// Draws a roll gauge along the bottom edge: a slot half the frame width wide with a dot
        /// for the value, which turns red on blink frames when near its limits.
        /// </summary>
        private void DrawHorizontalNeedle(float needlePosition, int minMapX = -180, int maxMapX = 180, Color ? color = null)
        {
			bool blnRange = false;
			// Only one wrap by 360 is done, so 200 becomes -160; values beyond ±540 stay out of
			// range and are caught by the clamp below.
			if (needlePosition > 180)
			{
				needlePosition -= 360;
			}
			if (needlePosition < -180)
			{
				needlePosition += 360;
			}
			// With the default limits this flags any roll beyond ±144.
			blnRange = needlePosition > maxMapX * 0.8 || needlePosition < minMapX * 0.8;

			Color clrNeedle = color == null ? Color.White : (Color)color;

			// Only the default colour flashes; an explicit colour is always kept, and red appears
			// only on the renders where blink is true.
			if(color == null && blnRange && blink)
			{
				clrNeedle = Color.Red;
			}

            // At 1280x720 the half-width is 320 and the half-height rounds 5.4 down to 5, so the
            // slot is 640x10.
            int width = (int)Math.Round((frameWidth * 0.5f) * 0.5f);
            int height = (int)Math.Round(frameHeight * 0.015f * 0.5f);

            int centerX = frameWidth / 2;
            // Puts the slot's bottom edge one pixel above the frame's last row, at y 709 to 719
            // for a 720 px frame.
            int lineOffset = frameHeight - 1 - height * 2;

            SvgElementCollection elements = svgGroup.Children;
            SvgRectangle c = new SvgRectangle()
            {
                X = centerX-width,
				Y = lineOffset,
                Width = width * 2,
                Height = height*2
            };

            c.Fill = new SvgColourServer(Color.Transparent);
            c.Stroke = new SvgColourServer(clrNeedle);
            c.StrokeWidth = STROKE_WIDTH;
            elements.Add(c);

            if (needlePosition > maxMapX)
                needlePosition = maxMapX;
            if (needlePosition < minMapX)
                needlePosition = minMapX;

            // After clamping, the left end of the slot is the minimum and the right end the
            // maximum; with the defaults the slot spans x 320 to 960 at 1280 px wide.
            int pullyPosition = (int)Helpers.map(needlePosition, minMapX, maxMapX, centerX - width, centerX + width);

            elements = svgGroup.Children;
            SvgCircle p = new SvgCircle()
            {
                CenterX = pullyPosition,
                CenterY = lineOffset+height,
                Radius = height,
				
            };
			
            p.Fill = new SvgColourServer(clrNeedle);
            p.Stroke = new SvgColourServer(clrNeedle);
            elements.Add(p);
        }
    }
}
