using System;
using System.Threading;
using Gst;
using PririTix.Common;
using System.IO;
using System.Reflection;

namespace PririTix.gst_player
{
    /// <summary>
    /// Wraps one GStreamer pipeline built from a text description. Data goes in through an appsrc
    /// named "source". Decoded frames come back through an optional appsink named "sink". An
    /// optional element named "overlay" takes the SVG properties, and recording needs an element
    /// named "t" to branch from.
    /// </summary>
    public class GstDecoder
    {
        //members
        Gst.App.AppSrc AppSource;           //input point of pipeline
        Gst.App.AppSink AppSink;            //output point of pipeline
        Gst.Base.BaseSink VideoSink;
        int width = 1280, height = 720;     //video resolution
        Gst.Element Pipeline;               //Gstreamer pipeline
        IntPtr WindowHandle;                //Handle of panel where image from pipeline is rendered
        Gst.Bus GstBus;                     //Gstreamer bus allows to receive signals from pipeline ex. errors or EOS
        /// <summary>
        /// Held whenever RGB_output_buffer is replaced, filled or copied. The fill runs on the
        /// thread that delivers samples and the copy runs on the caller's thread.
        /// </summary>
        Mutex RGB_mutex = new Mutex();      //Synchronisation element for drwaing output image (mutex)
        /// <summary>
        /// Stays false if GStreamer could not be initialised, so PushBuffer never feeds data in
        /// that case.
        /// </summary>
        bool IsInitialized = false;         //Informs if decoder is initialised properly (has proper dimmensions)

        byte[] RGB_output_buffer;           //Buffer for decoded image in RGB (packed) format
        
        //Addds resizable overlay
        Gst.Element mSvgOverlay;

        // recording
        Gst.Element recordingQueue;
        Gst.Element recordingBranch;
        bool isRecordingBranchAdded = false;

        // overlay
        string svgData = "";
        int svgWidth = 1280;
        int svgHeight = 720;


        // events
        public event EventHandler ResolutionChanged;
        /// <summary>
        /// Raised from PushImage after the output buffer has been resized, so handlers already see
        /// the new width and height. It runs on the thread that delivers samples, not on the UI
        /// thread.
        /// </summary>
        protected void onResolutionChanged(EventArgs e)
        {
            if (ResolutionChanged != null)
                ResolutionChanged(this, e);
        }

        /// <summary>
        /// Changes Gstreamer pipeline state
        /// </summary>
        /// <param name="state">State name</param>
        /// <returns>State result</returns>
        public Gst.StateChangeReturn SetPipelineState(State state)
        {
            // Also returns Failure after Release, or after a description that did not parse,
            // because both leave Pipeline null.
            if (Pipeline != null)
                return Pipeline.SetState(state);
            else
                return Gst.StateChangeReturn.Failure;
        }

        public ulong frame_buffer_size { get; set; }
        public string frame_format_type { get; set; }
        /// <summary>
        /// Reports 1280x720 until the first sample whose caps give a different size.
        /// </summary>
        public int get_frame_height 
        {
            get
            {
                return height;
            }
        }
        public int get_frame_width
        {
            get
            {
                return width;
            }
        }

        /// <summary>
        /// Locks output buffer before extraction
        /// </summary>
        private void LockRGBBuffer()
        {
            RGB_mutex.WaitOne();
        }

        /// <summary>
        /// Unlocks output buffer after extraction (releases)
        /// </summary>
        private void UnLockRGBBuffer()
        {
            RGB_mutex.ReleaseMutex();
        }

        /// <summary>
        /// Gets output decoded and processed frame.
        /// </summary>
        /// <returns>Output frame buffer</returns>
        public Byte[] GetOutputFrame()
        {
            //copied under the mutex: the pipeline fills the output buffer in place
            LockRGBBuffer();
            // The clone gives the caller a copy that the next frame cannot overwrite. It is null
            // until a buffer has been allocated.
            Byte[] frame = (Byte[])RGB_output_buffer?.Clone();
            UnLockRGBBuffer();
            return frame;
        }


        /// <summary>
        /// Initializes output buffer size (depends on resolution)
        /// </summary>
        private void InitializeOutputBuffer()
        {
            //8 bits per pixel, 3 channels: R,G,B
            SetOutputBufferSize((ulong)(width * height * 3));
        }

        /// <summary>
        /// Sets output bufer size (mutex guarded)
        /// </summary>
        /// <param name="size"></param>
        private void SetOutputBufferSize(ulong size)
        {
            LockRGBBuffer();
            // A new array is all zero, so a reader between this resize and the next Extract gets
            // an all-zero frame of the new size.
            RGB_output_buffer = new byte[size];
            UnLockRGBBuffer();
        }

        public string SvgData
        {
            get { return svgData; }
            set
            {
                // Without an overlay element the value is only stored. It reaches the pipeline on
                // the first assignment made after an overlay exists.
                if (mSvgOverlay != null)
                    mSvgOverlay["data"] = value;
                svgData = value;
            }
        }
        public int SvgWidth
        {
            get { return svgWidth; }
            set
            {
                if (mSvgOverlay != null)
                    mSvgOverlay["width"] = value;
                svgWidth = value;
            }
        }

        public int SvgHeight
        {
            get { return svgHeight; }
            set
            {
                if (mSvgOverlay != null)
                    mSvgOverlay["height"] = value;
                svgHeight = value;
            }
        }


        //constructor
        public GstDecoder(string gstPipeline, IntPtr renderSurfaceHandler)
        {

            try
            {
                // If this fails the object is still constructed, but it has no pipeline and
                // IsInitialized stays false.
                Gst.Application.Init();
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("Necessary Gstreamer libraries are missing. " +
                                                     "Please install gstreamer runtime.");
                return;
            }

            // Must be set before SetPipeline. The pipeline goes to Playing inside that call, and
            // the sink can ask for the window handle through Bus_SyncMessage during that change.
            WindowHandle = renderSurfaceHandler;

            SetPipeline(gstPipeline, true);

            // 1280 x 720 x 3 = 2,764,800 bytes.
            InitializeOutputBuffer(); // default for 1280x720

            IsInitialized = true;
        }

        /// <summary>
        /// Replaces any current pipeline. If the description does not parse, a message is shown and
        /// the decoder is left released with Pipeline null.
        /// </summary>
        public void SetPipeline(string gstPipeline, bool initialInit)
        {
            //stop and release the pipeline set before
            if (Pipeline != null)
                Release();

            //create new pipeline
            try
            {
                // Throws GLib.GException for bad syntax or unknown elements.
                Pipeline = Parse.Launch(gstPipeline);
            } 
            catch(GLib.GException e)
            {
                System.Windows.Forms.MessageBox.Show("Gstreamer pipeline faillure, or missing plugins.\n\"" + e.Message + "\"");
                return;
            }
            catch (Exception)
            {
                System.Windows.Forms.MessageBox.Show("Gstreamer pipeline faillure, or missing plugins. Please reinstall gstreamer runtime.");
                return;
            }

            //setup AppSource - element where we feed data from c#
            try
            {
                // With no element named "source", the null result throws here. AppSource then
                // stays null and PushBuffer returns false.
                AppSource = new Gst.App.AppSrc(((Bin)Pipeline).GetByName("source").Handle);
                AppSource.Blocksize = 4096;
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Wrong pipeline definition. Missing 'appsrc name=source' as input.");
            }

            //setup AppSink - element where we get data from gstreamer pipeline to c#
            try
            {
                Bin outputBin = (Bin)Pipeline;
                Element outputElement = outputBin.GetByName("sink");

                // A missing "sink" is not treated as an error. The output buffer is then never
                // filled from the pipeline.
                if (outputElement != null)
                {
                    AppSink = new Gst.App.AppSink(outputElement.Handle);
                    // appsink emits new-sample only when emit-signals is set; without it
                    // Sink_NewSample never runs.
                    AppSink.EmitSignals = true;
                    AppSink.NewSample += Sink_NewSample;
                }
            }
            catch
            {
                System.Windows.Forms.MessageBox.Show("Wrong pipeline definition. Missing 'appsink name=sink' as output.");
            }

            try
            {
                // Null when the description has no element named "overlay". The Svg properties
                // then only store their values.
                mSvgOverlay = ((Bin)Pipeline).GetByName("overlay");
            }
            catch
            {

            }

            //get gstreamer bus - required for signals
            GstBus = Pipeline.Bus;

            //add watches
            GstBus.AddSignalWatch();
            // The signal watch delivers bus messages asynchronously to Bus_Message. Release
            // removes it again.
            GstBus.Message += Bus_Message;
            // Sync emission calls Bus_SyncMessage on the thread that posts the message. This lets
            // the window handle be set before the sink picks its own window.
            GstBus.EnableSyncMessageEmission();
            GstBus.SyncMessage += Bus_SyncMessage;

            //Set pipeline to null state
            Pipeline.SetState(State.Null);
            //Set pipeline to ready, nothing is runing yet
            Pipeline.SetState(State.Ready);
            //starts pipeline - video output starts
            Pipeline.SetState(State.Playing);

            // pipeline was restarted, no recording
            isRecordingBranchAdded = false;
            // A restarted pipeline has no recording branch, so listeners are told recording is off
            // even when it already was.
            IsRecording = false;
            if (RecordStateChanged != null)
                RecordStateChanged(this, IsRecording);
        } // SetPipeline

        /// <summary>
        /// Leaves every field null, so a second call and PushBuffer find nothing to act on.
        /// </summary>
        public void Release()
        {
            // Going to Null first stops the streaming threads before the references they use are
            // dropped.
            if (Pipeline != null) Pipeline.SetState(State.Null);
            if (AppSource != null) AppSource.Unref();
            if (AppSink != null) AppSink.Unref();            
            if (Pipeline != null) Pipeline.Unref();
            if (GstBus != null)
            {
                GstBus.RemoveSignalWatch();
                GstBus.Message -= Bus_Message;
                GstBus.SyncMessage -= Bus_SyncMessage;
                GstBus.Unref();
            }
            if (mSvgOverlay != null) mSvgOverlay.Unref();
            // released: nothing is left to push to or to release again
            AppSource = null; AppSink = null; Pipeline = null; GstBus = null; mSvgOverlay = null;
            // clean up any resources being used.
            GC.Collect();
        }

        // video recording
        public event EventHandler<bool> RecordStateChanged;

        // STATES
        public bool IsRecording { get; set; }

        /// <summary>
        /// Names use local time to the second, so two recordings started within one second get the
        /// same file name.
        /// </summary>
        private string GetRecordingPath()
        {
            // scrap path info
            DateTime now = DateTime.Now;
            string datetimestring = now.ToString("yyyy-MM-dd-HH_mm_ss");
            string name = $"rec_{datetimestring}.ts";
            return Path.Combine(ConnectionManager.GetRecordingsPath, name);
        }

        /// <summary>
        /// Adds a queue ! filesink branch behind the tee "t" while the pipeline is paused. Returns
        /// true only when the branch was added and linked. Returns false when there is no tee, when
        /// a branch is already added, or on any exception, including a null Pipeline.
        /// </summary>
        public bool RecordEnable()
        {
            try
            {
                Element teeElement = ((Bin)Pipeline).GetByName("t");
                if (teeElement != null && !isRecordingBranchAdded)
                {
                    // pause pipeline, do adjustments, resume pipeline..
                    Pipeline.SetState(State.Paused);

                    // create recording branch: queue -> filesink
                    recordingBranch = Parse.Launch("queue name=queue_record ! filesink name=filesink sync=false");
                    // set path in filesink
                    ((Bin)recordingBranch).GetByName("filesink").SetProperty("location", new GLib.Value(GetRecordingPath()));
                    recordingQueue = ((Bin)recordingBranch).GetByName("queue_record");
                    // add recording branch
                    isRecordingBranchAdded = ((Bin)Pipeline).Add(recordingBranch);
                    // link to tee
                    bool isLinking = false;
                    if (isRecordingBranchAdded)
                    {
                        // If the link fails, the branch is taken out of the pipeline again.
                        isLinking = teeElement.Link(recordingQueue);
                        if (isLinking)
                        {
                            // start the branch itself: it does not always follow the pipeline's state change
                            recordingBranch.SetState(State.Playing);
                            IsRecording = isLinking;
                            if (RecordStateChanged != null)
                                RecordStateChanged(this, IsRecording);
                        }
                        else
                            ((Bin)Pipeline).Remove(recordingBranch);
                    }
                    // The pipeline is resumed on every path through this block, linked or not.
                    Pipeline.SetState(State.Playing);
                    return isLinking;
                }
            }
            catch
            {
                return false;
            }
            return false;
        } // RecordEnable

        /// <summary>
        /// Unlinks and removes the branch while paused, then resumes. If Remove reports failure,
        /// isRecordingBranchAdded stays true and true is still returned. Returns false when no
        /// branch was added or on an exception.
        /// </summary>
        public bool RecordDisable()
        {
            try
            {
                Element teeElement = ((Bin)Pipeline).GetByName("t");
                if (teeElement != null && isRecordingBranchAdded)
                {
                    // pause pipeline, do adjustments, resume pipeline..
                    Pipeline.SetState(State.Paused);

                    // deassemble recording branch: queue -> filesink
                    teeElement.Unlink(recordingQueue);
                    // remove recording branch from pipeline
                    isRecordingBranchAdded = !((Bin)Pipeline).Remove(recordingBranch);
                    // stop the removed branch: filesink writes out and closes the recording
                    recordingBranch.SetState(State.Null);
                    // mark recording was disabled
                    IsRecording = false;
                    if (RecordStateChanged != null)
                        RecordStateChanged(this, IsRecording);
                    // wake the pipeline up
                    Pipeline.SetState(State.Playing);
                    return true;
                }
            }
            catch
            {
                return false;
            }
            return false;
        } // RecordDisable

        /// <summary>
        /// Pushes data buffer from C# to GStreamer pipeline through AppSrc
        /// This creates Gst.Buffer and feeds it to an AppSource elemnt of GStreamer pipeline
        /// If feed is successful (FlowReturn.Ok) data should be then provided (in proper format)
        /// by "AppSink" element to which our pipeline is terminated.
        /// Data from AppSink is pulled (pulled to GstDecoder class) by event handle setup in constructor
        /// </summary>
        /// <param name="dataBuffer"></param>
        /// <returns>Status of buffer feed to GStreamer pipeline</returns>
        public bool PushBuffer(byte[] dataBuffer)
        {
            // Data is dropped with false when GStreamer did not initialise, when the array is
            // null, or when there is no appsrc (missing from the description or released).
            if (!IsInitialized)
                return false;

            if (dataBuffer == null)
                return false;

            if (AppSource == null)
                return false;

            // An empty array pushes nothing and still counts as success.
            if (dataBuffer.Length > 0)
            {
                using (Gst.Buffer buffer = new Gst.Buffer(dataBuffer))
                {
                    Gst.MapInfo mapInfo;
                    //allocata and ge mappign for buffer
                    buffer.Map(out mapInfo, Gst.MapFlags.Write);
                    //put data into gstreamer buffer
                    mapInfo.Data = dataBuffer;
                    buffer.Unmap(mapInfo);
                    //push staream to gstreamer pipeline
                    if (AppSource.PushBuffer(buffer) != Gst.FlowReturn.Ok)
                        return false; //error
                }
            }

            return true; //no need to push data, or all data is pushed
        } // PushBuffer

        /// <summary>
        /// Extracts image from sample (component of pipeline output), checks if any resolution change occured
        /// and then extracts buffer content (picture) to local output buffer in a safe way.
        /// Mutex is used to prevent rading buffer while filling it with new frame from pipeline.
        /// </summary>
        /// <param name="o"></param>
        /// <param name="args"></param>
        private void Sink_NewSample(object o, Gst.App.NewSampleArgs args) //called each time new sample is pulled from pipeline
        {
            // Runs on the appsink's streaming thread for every frame. PullSample can return null,
            // which PushImage ignores.
            using (Sample sample = AppSink.PullSample())
            {
                PushImage(sample);
            }
        } //Sink_NewSample

        /// <summary>
        /// Extracts image from new sample, checks if any resolution change occured
        /// and then extracts buffer content (picture) to local output buffer in a safe way.
        /// Mutex is used to prevent rading buffer while filling it with new frame from pipeline.
        /// </summary>
        /// <param name="sample">New sample from pipeline (output of pipeline class)</param>
        void PushImage(Gst.Sample sample)
        {
            if (sample != null)
            {
                using (Gst.Caps caps = sample.Caps)
                {
                    // Only the first caps structure is read.
                    using (Structure s = caps.GetStructure(0))
                    {                       
                        //get witdh and height from sample
                        int new_width, new_height;
                        s.GetInt("width", out new_width);
                        s.GetInt("height", out new_height);

                        //check for resolution differences
                        if (new_width != width || new_height != height)
                        {
                            width = new_width;
                            height = new_height;
                            //new image frame resolution - recreate output buffer with new size
                            InitializeOutputBuffer();
                            onResolutionChanged(EventArgs.Empty);
                        }

                        try
                        {
                            var s_str = s.ToString();
                            // Keeps the text after the first "format=" up to the next ";". If
                            // "format=" is absent, IndexOf gives -1 and the cut starts at index 6
                            // (-1 + 7). If no ";" follows, Remove throws and the previous format
                            // is kept.
                            s_str = s_str.Substring(s_str.IndexOf("format=") + ("format=".Length));
                            s_str = s_str.Remove(s_str.IndexOf(";"));
                            frame_format_type = s_str;
                        }
                        catch { }
                    }
                }//using caps

                //extract buffer contents
                using (Gst.Buffer buffer = sample.Buffer)
                {
                    //get buffer size for allocation purposes
                    frame_buffer_size = buffer.Size;
                    
                    //check if size is not ok for buffer allocation - reinit buffer
                    if (RGB_output_buffer.Length != (int)frame_buffer_size)
                    {
                        // The sample's own byte count wins over width x height x 3. For example, a
                        // 4-byte-per-pixel 1280x720 frame needs 3,686,400 bytes instead of
                        // 2,764,800.
                        SetOutputBufferSize(frame_buffer_size);
                    }

                    //extracting data is locked and synchronized with mutex
                    //this avoids reading buffer in the middle of extraction process with fast pipelines.
                    LockRGBBuffer();
                    // Extract copies into the existing array, which is why the size check above
                    // runs first.
                    buffer.Extract(0, ref RGB_output_buffer);
                    UnLockRGBBuffer();
                }
            }//sample not null
        } //PushImage

        /// <summary>
        /// Bus for Gstreamer signal controll. Handles stream status and state change messages.
        /// </summary>
        /// <param name="o"></param>
        /// <param name="args"></param>
        void Bus_Message(object o, Gst.MessageArgs args)
        {
            Gst.Message msg = args.Message;
            // Only stream status and state change messages are inspected; all others pass straight
            // through.
            switch (msg.Type)
            {                
                case MessageType.StreamStatus:
                    StreamStatusType type;
                    Gst.Element owner;
                    
                    msg.ParseStreamStatus(out type, out owner);
                    
                    break;
                case MessageType.StateChanged:
                    State oldstate;
                    State newstate;
                    State pending;
                    
                    msg.ParseStateChanged(out oldstate, out newstate, out pending);

                    //state changed to PAUSED - pipeline 
                    if (newstate == State.Paused)
                    {
                        args.RetVal = false;
                    }                       
                    break;
            }
            args.RetVal = true;
        } //Bus_Message

        //handling only per element sync messages
        /// <summary>
        /// Synchronises events (also per element) that happens on Gstreamer bus/pipeline
        /// Setups output sink to overwrite video output panel. Without this, gstreamer would
        /// create separate window to output image.
        /// </summary>
        /// <param name="o"></param>
        /// <param name="args"></param>
        void Bus_SyncMessage(object o, Gst.SyncMessageArgs args)
        {
            //Gtreamer is trying to render the video.
            //Output needs to be redirected to proper panel.
            if (Gst.Video.Global.IsVideoOverlayPrepareWindowHandleMessage(args.Message))
            {
                //source exists for this message
                if (args.Message.Src != null)
                {
                    //Marking that window handle required for this source (sink) is this pointer
                    try
                    {
                        // Not every sink has force-aspect-ratio, so a missing property is ignored.
                        args.Message.Src["force-aspect-ratio"] = true;
                    }
                    catch (Gst.PropertyNotFoundException) //no aspect-ration property available
                    {
                        //ignored
                    }

                    // Any failure here is ignored, and the sink is then left without this window
                    // handle.
                    try
                    {
                        //replaces parent with VideoOverlayAdapter. Tells Gstreamer what window to use for rendering.
                        Gst.Video.VideoOverlayAdapter overlay = new Gst.Video.VideoOverlayAdapter(args.Message.Src.Handle);

                        //passes handle of window (render output surface) to Gstreamer sink element.
                        overlay.WindowHandle = WindowHandle;

                        //same as told to pipline - tells gstreamer that sink elements wants window handle
                        overlay.HandleEvents(true);
                    }
                    catch (System.Exception)
                    {
                        //ignore
                    }
                }//src not null                
            } //isPrepareWindowHandleMessage
        } //Bus_SyncMessage        

    } //class GstDecoder
}
