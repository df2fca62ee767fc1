/*
 * Wraps a GstDecoder in a WinForms control. It reads the pipeline text from a config file, creates
 * the decoder on the control's own window handle so video renders inside the control, and forwards
 * the decoder's recording and state calls. Setter methods fill an OverlayState with UAV and camera
 * telemetry. A 250 ms timer turns that state into SVG for the pipeline's overlay element. Static
 * helpers write GPS and EXIF tags into a JPEG copy of an image.
 */
using Gst;
using PririTix.Utilities;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;


namespace PririTix.gst_player
{
    public class VideoControl : UserControl
    {
        public bool DrawHUD = false;
        public int FrameWidth
        {
            // Reports 0 without a decoder. Otherwise it reports the decoder's width, which stays
            // at its 1280x720 default until the first sample with another size arrives.
            get
            {
                // route request to decoder control
                if (gstDecoder == null)
                    return 0;
                else
                    return gstDecoder.get_frame_width;
            }
        }
        public int FrameHeight
        {
            get
            {
                // route request to decoder control
                if (gstDecoder == null)
                    return 0;
                else
                    return gstDecoder.get_frame_height;
            }
        }
        public ulong FrameBufferSize
        {
            get
            {
                // route request to decoder control
                if (gstDecoder == null)
                    return 0;
                else
                    return gstDecoder.frame_buffer_size;
            }
        }

        GstDecoder gstDecoder;

        // double click
        public event EventHandler DoubleClick;
        protected void onDoubleClick(MouseEventArgs e)
        {
            if (DoubleClick != null)
                DoubleClick(this, e);
        }

        // click
        public event EventHandler Click;
        protected void onClick(MouseEventArgs e)
        {
            if (Click != null)
                Click(this, e);
        }

        // mouse down
        public event EventHandler MouseDown;
        protected void onMouseDown(MouseEventArgs e)
        {
            if (MouseDown != null)
                MouseDown(this, e);
        }

        // mouse up
        public event EventHandler MouseUp;
        protected void onMouseUp(MouseEventArgs e)
        {
            if (MouseUp != null)
                MouseUp(this, e);
        }

        // mouse move
        public event EventHandler MouseMove;
        protected void onMouseMove(MouseEventArgs e)
        {
            if (MouseMove != null)
                MouseMove(this, e);
        }

        #region Overrides
        /// <summary>
        /// The base handlers are not called, so only the events declared in this class fire for
        /// these mouse actions.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            onClick(e);
        }

        // mouse down
        protected override void OnMouseDown(MouseEventArgs e)
        {
            onMouseDown(e);
        }

        // mouse move
        protected override void OnMouseMove(MouseEventArgs e)
        {
            onMouseMove(e);
        }
        protected override void OnDoubleClick(EventArgs e)
        {
            onDoubleClick((MouseEventArgs)e);
        }

        // mouse up
        protected override void OnMouseUp(MouseEventArgs e)
        {
            onMouseUp(e);
        }
        #endregion

        /// <summary>
        /// Builds the config path in a gdPlayer subfolder of the user's Personal folder, creating
        /// the folder on first use.
        /// </summary>
        private string getConfigPath(string filename)
        {
            string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
            string path = folder + $"{Path.DirectorySeparatorChar}gdPlayer{Path.DirectorySeparatorChar}";
            if (!System.IO.Directory.Exists(path))
                System.IO.Directory.CreateDirectory(path);

            return  Path.Combine(path, filename);
        }
        /// <summary>
        /// The built-in pipeline is written to pipeline.cfg only when the file does not exist. An
        /// existing but empty file falls back to this default and is left unchanged.
        /// </summary>
        private string readPipelineConfig()
        {
            string pipeline = "appsrc name=source ! application/x-rtp, media=video, clock-rate=90000, encoding-name=MP2T-ES ! rtpjitterbuffer ! rtpmp2tdepay ! tsdemux ! h264parse ! avdec_h264 ! videoconvert ! autovideosink name=sink sync=false";

            string filePath = getConfigPath("pipeline.cfg");

            if (System.IO.File.Exists(filePath))
            {
                var fromFile = System.IO.File.ReadAllText(filePath);
                if (!string.IsNullOrEmpty(fromFile))
                    pipeline = fromFile;
            }
            else
            {
                System.IO.File.WriteAllText(filePath, pipeline);
            }

            return pipeline;
        } // readPipelineConfig

        public bool DrawOverlay = true;
        public bool OverlayDefined = true;

        //constructor
        public VideoControl()
        {
            string GstPipeline = readPipelineConfig();
            // Spaces are removed before the test, so "name = overlay" also counts. The default
            // pipeline has no overlay element, so OverlayDefined becomes false for it.
            if (!GstPipeline.Replace(" ", "").Contains("name=overlay"))
                OverlayDefined = false;

            // Removes Windows line breaks so a pipeline split over several lines in the file
            // parses as one launch string.
            GstPipeline = GstPipeline.Replace("\r\n", "");

            // Reading this.Handle forces the native window to exist here, before GstDecoder stores
            // it for the video overlay.
            gstDecoder = new GstDecoder(GstPipeline, this.Handle);

            //Initialize graphics            
            InitializeComponent();

            // Runs after the decoder exists, because InitOverlay subscribes to decoder events only
            // when gstDecoder is non-null.
            InitOverlay();
        }

        /// <summary>
        /// An empty argument reloads pipeline.cfg; any other text is used as the pipeline itself.
        /// Either way OverlayDefined can only be cleared here, never set back to true.
        /// </summary>
        public void Reinit(string pipeline = "")
        {
            if (gstDecoder != null)
                gstDecoder.Release();

            if (String.IsNullOrEmpty(pipeline))
            {
                string GstPipeline = readPipelineConfig();
                if (!GstPipeline.Contains("name=overlay"))
                    OverlayDefined = false;

                gstDecoder.SetPipeline(GstPipeline, false);
            }
            else
            {
                if (!pipeline.Contains("name=overlay"))
                    OverlayDefined = false;

                gstDecoder.SetPipeline(pipeline, false);
            }
        } // Reinit

        VideoOverlay videoOverlay;
        OverlayState overlayState;
        /// <summary>
        /// Subscribes to the decoder so overlay resolution follows each frame-size change, and
        /// re-raises recording changes with this control as sender.
        /// </summary>
        private void InitOverlay()
        {
            // init overlay
            videoOverlay = new VideoOverlay();
            videoOverlay.SetOverlayResolution(FrameWidth, FrameHeight);

            if (gstDecoder != null)
            {
                gstDecoder.ResolutionChanged += (object s, EventArgs e) =>
                {
                    videoOverlay.SetOverlayResolution(FrameWidth, FrameHeight);
                };

                gstDecoder.RecordStateChanged += (object s, bool e) =>
                {
                    if (RecordStateChanged != null)
                        RecordStateChanged(this, e);
                };

                // Every tick rebuilds the SVG from overlayState and assigns it to SvgData. The
                // decoder then writes it into the pipeline's "overlay" element, if one exists.
                Timer uiUpdateTimer = new Timer() { Interval = 250 };
                uiUpdateTimer.Tick += (object s, EventArgs e) =>
                {
                    // The overlay is also drawn when DrawOverlay is off but a nonzero camera FOV
                    // is set. An empty string clears the overlay.
                    if (DrawOverlay || overlayState.fov != 0)
                        gstDecoder.SvgData = videoOverlay.GetSvgOverlayData(overlayState, DrawHUD, DrawOverlay, overlayState.fov != 0);
                    else
                        gstDecoder.SvgData = "";
                };
                uiUpdateTimer.Enabled = true;

            }// gstDecoder != null
        } // InitOverlay

        // add Properties to the jpeg image
        public enum ExifTagTypes : short
        {
            /// <summary>
            /// These numbers are the EXIF data type codes stored in PropertyItem.Type by
            /// AddProperty.
            /// </summary>
            BYTE = 1,
            ASCII = 2,
            SHORT = 3,
            LONG = 4,
            RATIONAL = 5,
            UNDEFINED = 6,
            SLONG = 7,
            SRATIONAL = 10
        }

        /// <summary>
        /// The decoder's success flag is dropped, so callers can't tell a rejected buffer from an
        /// accepted one.
        /// </summary>
        public void PushBuffer(Byte[] dataBuffer)
        {
            gstDecoder.PushBuffer(dataBuffer);
        }

        /// <summary>
        /// Saves the image as JPEG into memory and reloads it, so tags are set on a JPEG copy and
        /// the original is unchanged. A negative latitude such as -33.8 is stored as 33.8 with
        /// reference 'S'; longitude is handled the same way with 'W'.
        /// </summary>
        private static System.Drawing.Image Geotag(System.Drawing.Image original, double lat, double lng, double alt)
        {
            char latRef = 'N';
            if (lat < 0)
            {
                latRef = 'S';
                lat = -lat;
            }
            char lonRef = 'E';
            if (lng < 0)
            {
                lonRef = 'W';
                lng = -lng;
            }

            MemoryStream ms = new MemoryStream();
            original.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
            ms.Seek(0, SeekOrigin.Begin);
            Image im = Image.FromStream(ms);
            // Tags 0 to 6 are GPS IFD entries. Tag 5, the altitude reference, is not written.
            AddProperty(im, 0, (short)ExifTagTypes.BYTE, new byte[] { 2, 3, 0, 0 });   // GPSVersionId
            // writing GPS fields
            AddProperty(im, 1, (short)ExifTagTypes.ASCII, new byte[] { (byte)latRef, 0 });  // GPSLatitudeRef
            AddProperty(im, 2, (short)ExifTagTypes.RATIONAL, ConvertToRationalTriplet(lat));
            AddProperty(im, 3, (short)ExifTagTypes.ASCII, new byte[] { (byte)lonRef, 0 }); // GPSLongitudeRef
            AddProperty(im, 4, (short)ExifTagTypes.RATIONAL, ConvertToRationalTriplet(lng));
            AddProperty(im, 6, (short)ExifTagTypes.RATIONAL, ConvertToRational(alt, 1000));

            DateTime dateTime = DateTime.Now;
            var date = dateTime.ToString("yyyy:MM:dd HH:mm:ss");
            var bytes = System.Text.Encoding.ASCII.GetBytes(date);
            var finalBytes = bytes.Concat(new byte[] { 0x00 }).ToArray();
            AddProperty(im, 36867, (short)ExifTagTypes.ASCII, finalBytes); //DateTimeOriginal

            var montxt = System.Text.Encoding.ASCII.GetBytes("dranerel");
            var montxtBytes = montxt.Concat(new byte[] { 0x00 }).ToArray();
            AddProperty(im, 271, (short)ExifTagTypes.ASCII, montxtBytes); //Make

            var moditxt = System.Text.Encoding.ASCII.GetBytes("videoplayer");
            var moditxtBytes = moditxt.Concat(new byte[] { 0x00 }).ToArray();
            AddProperty(im, 272, (short)ExifTagTypes.ASCII, moditxtBytes); //Model

            return im;
        }

        private static byte[] ConvertToRational(double value, uint denominator)
        {
            // Scales the value by the denominator and rounds it into a numerator. For example,
            // altitude 123.4567 with 1000 gives 123457/1000 as eight little-endian bytes.
            return BitConverter.GetBytes((uint)Math.Round(value * denominator))
                .Concat(BitConverter.GetBytes(denominator)).ToArray();
        }

        private static byte[] ConvertToRationalTriplet(double value)
        {
            // Splits decimal degrees into three rationals. For example, 45.5125 gives 45/1
            // degrees, 30/1 minutes, and 4500/100 seconds, since 0.75 minutes times 60 times 100
            // is 4500.
            int degrees = (int)Math.Floor(value);
            value = (value - degrees) * 60;
            int minutes = (int)Math.Floor(value);
            value = (value - minutes) * 60 * 100;
            int seconds = (int)Math.Round(value);
            // get bytes
            byte[] bytes = new byte[4 * 3 * 2]; // (4 bytes per int) * (3 for lat/long/alt) * 2 for rational
            int start = 0;
            Array.Copy(BitConverter.GetBytes(degrees), 0, bytes, start, 4);
            start += 4;
            Array.Copy(BitConverter.GetBytes(1), 0, bytes, start, 4);
            start += 4;
            Array.Copy(BitConverter.GetBytes(minutes), 0, bytes, start, 4);
            start += 4;
            Array.Copy(BitConverter.GetBytes(1), 0, bytes, start, 4);
            start += 4;
            Array.Copy(BitConverter.GetBytes(seconds), 0, bytes, start, 4);
            start += 4;
            Array.Copy(BitConverter.GetBytes(100), 0, bytes, start, 4);
            return bytes;
        }

        private static void AddProperty(Image img, int id, short type, byte[] value)
        {
            // PropertyItem has no public constructor, so the image's first existing item is reused
            // as a template. The image must already carry at least one property item.
            PropertyItem pi = img.PropertyItems[0];
            pi.Id = id;
            pi.Type = type;
            pi.Len = value.Length;
            pi.Value = value;
            img.SetPropertyItem(pi);
        }

        public void SetPipelineState(State state)
        {
            //route request to decoder control
            gstDecoder.SetPipelineState(state);
        }

        // video recording
        public event EventHandler<bool> RecordStateChanged;
        /// <summary>
        /// Reads the decoder's flag, which is set only when the tee link succeeds and is reset each
        /// time the pipeline is rebuilt.
        /// </summary>
        public bool IsRecording { get => gstDecoder.IsRecording; }
        
        public bool RecordEnable()
        {
            return gstDecoder.RecordEnable();
        }

        public bool RecordDisable()
        {
            return gstDecoder.RecordDisable();
        }

        public void UpdateTrackerPosition(short x, short y)
        {
            overlayState.trackerX = x;
            overlayState.trackerY = y;
        } // UpdateTrackerPosition

        /// <summary>
        /// Only changes what the overlay shows. Actual recording is started and stopped through
        /// RecordEnable and RecordDisable.
        /// </summary>
        public void SetRecordState(bool state)
        {
            overlayState.recording = state;
        }

        public void SetUavAttitude(float roll, float pitch, float yaw)
        {
            overlayState.uavRoll = roll;
            overlayState.uavPitch = pitch;
            // Shifts negative yaw into the 0 to 360 range for the overlay. For example, -90
            // becomes 270.
            if (yaw < 0)
                overlayState.uavYaw = yaw + 360;
            else
                overlayState.uavYaw = yaw;
        }

        public void SetUavPosition(float lat, float lon, float alt)
        {
            overlayState.uavLat = lat;
            overlayState.uavLon = lon;
            overlayState.uavAlt = alt;
        }

        public OverlayState GetOverlayState()
        {
            return overlayState;
        }

        public void SetArspeed(float airspeed)
        {
            overlayState.uavAirspeed = airspeed;
        }

        public void SetBatteryStatus(float voltage)
        {
            overlayState.uavBatVoltage = voltage;
        }

        public void SetBatteryRemaining(float percentage)
        {
            overlayState.uavBatRemaining = percentage;
        }

        public void SetHomePosition(float lat, float lon, float alt)
        {
            // Divides latitude and longitude by 10^7 and altitude by 10^3, so 473977420 becomes
            // 47.397742. The distance uses the UAV position last stored by SetUavPosition, so that
            // must be called first to get a meaningful value.
            PLLA home = new PLLA() { Lat = (float)(lat / 10000000.0), Lng = (float)(lon / 10000000.0), Alt = (float)(alt / 1000.0) };
            PLLA uav = new PLLA() { Lat = overlayState.uavLat, Lng = overlayState.uavLon, Alt = overlayState.uavAlt };

            overlayState.uavDistanceToHome = (int)System.Math.Round(Helpers.GetDistance(home, uav));
        }

        public void SetCameraTargetPosition(float lat, float lon, float alt)
        {
            overlayState.targetLat = lat;
            overlayState.targetLon = lon;
            overlayState.targetAlt = alt;
        }

        public void SetCameraRollPitchFov(float roll, float pitch, float fov)
        {
            overlayState.roll = roll;
            overlayState.pitch = pitch;
            // A nonzero fov also keeps the overlay timer producing SVG when DrawOverlay is off.
            overlayState.fov = fov;
        }

        public void SetCameraMode(string mode)
        {
            if (mode is null)
                mode = "";

            // The comparison ignores case, so "local_position" is also shown as OBSERVATION. A
            // null mode is stored as an empty string.
            if (mode.ToUpper().Equals("LOCAL_POSITION"))
                mode = "OBSERVATION";

            overlayState.cameraMode = mode;
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // VideoControl
            // 
            this.Name = "VideoControl";
            this.Size = new System.Drawing.Size(214, 220);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
