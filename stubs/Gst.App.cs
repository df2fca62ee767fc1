// Stand-in for gstreamer-sharp (namespaces Gst.App and Gst.Base): appsrc and appsink through
// Debian's libgstapp-1.0, with only the members that PririTix calls.
using System;
using System.Runtime.InteropServices;

namespace Gst.Base
{
    public class BaseSink : Element
    {
        BaseSink(IntPtr raw) : base(raw, false)
        {
        }
    }
}

namespace Gst.App
{
    public class AppSrc : Element
    {
        // takes a reference of its own, given back by Unref
        public AppSrc(IntPtr raw) : base(Native.gst_object_ref(raw), true)
        {
        }

        public uint Blocksize
        {
            set { this["blocksize"] = value; }
        }

        public FlowReturn PushBuffer(Buffer buffer)
        {
            // the push takes a reference; the caller keeps its own
            return Native.gst_app_src_push_buffer(Handle, Native.gst_mini_object_ref(buffer.Handle));
        }
    }

    public class NewSampleArgs : EventArgs
    {
    }

    public class AppSink : Element
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate FlowReturn NewSampleCallback(IntPtr sink, IntPtr data);

        static readonly NewSampleCallback onNewSample = (raw, data) =>
        {
            AppSink sink = Native.Target<AppSink>(data);
            sink.newSample?.Invoke(sink, new NewSampleArgs());
            return FlowReturn.Ok;
        };

        EventHandler<NewSampleArgs> newSample;

        // takes a reference of its own, given back by Unref
        public AppSink(IntPtr raw) : base(Native.gst_object_ref(raw), true)
        {
        }

        public bool EmitSignals
        {
            set { Native.gst_app_sink_set_emit_signals(Handle, value); }
        }

        public event EventHandler<NewSampleArgs> NewSample
        {
            add
            {
                if (newSample == null)
                    Native.Connect(Handle, "new-sample", onNewSample, this);
                newSample += value;
            }
            remove { newSample -= value; }
        }

        public Sample PullSample()
        {
            IntPtr raw = Native.gst_app_sink_pull_sample(Handle);
            return raw == IntPtr.Zero ? null : new Sample(raw);
        }
    }
}
