// Stand-in for gstreamer-sharp (namespace Gst): a thin P/Invoke binding onto Debian's
// GStreamer 1.x libraries, with only the members that PririTix calls.
using System;
using System.Runtime.InteropServices;

namespace Gst
{
    public enum State
    {
        VoidPending = 0,
        Null = 1,
        Ready = 2,
        Paused = 3,
        Playing = 4
    }

    public enum StateChangeReturn
    {
        Failure = 0,
        Success = 1,
        Async = 2,
        NoPreroll = 3
    }

    public enum FlowReturn
    {
        Ok = 0,
        NotLinked = -1,
        Flushing = -2,
        Eos = -3,
        NotNegotiated = -4,
        Error = -5
    }

    [Flags]
    public enum MapFlags
    {
        Read = 1,
        Write = 2
    }

    [Flags]
    public enum MessageType
    {
        Unknown = 0,
        StateChanged = 64,
        StreamStatus = 8192
    }

    public enum StreamStatusType
    {
        Create = 0,
        Enter = 1,
        Leave = 2,
        Destroy = 3,
        Start = 8,
        Pause = 9,
        Stop = 10
    }

    public class PropertyNotFoundException : Exception
    {
        public PropertyNotFoundException(string property) : base("No property '" + property + "'")
        {
        }
    }

    public static class Application
    {
        public static void Init()
        {
            Native.gst_init(IntPtr.Zero, IntPtr.Zero);
        }
    }

    public static class Parse
    {
        public static Element Launch(string description)
        {
            IntPtr error;
            IntPtr raw = Native.gst_parse_launch(description, out error);
            if (error != IntPtr.Zero)
            {
                if (raw != IntPtr.Zero)
                    Native.gst_object_unref(Native.gst_object_ref_sink(raw));
                throw new GLib.GException(error);
            }
            return Element.Wrap(Native.gst_object_ref_sink(raw), true);
        }
    }

    // A GstObject; holds one reference of its own when owned, given back by Unref
    public class Object
    {
        IntPtr handle;
        bool owned;

        protected Object(IntPtr raw, bool owned)
        {
            handle = raw;
            this.owned = owned;
        }

        ~Object()
        {
            Unref();
        }

        public IntPtr Handle
        {
            get { return handle; }
        }

        public void Unref()
        {
            if (owned)
                Native.gst_object_unref(handle);
            owned = false;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This stub has only a setter; gstreamer-sharp's indexer also has a getter that reads the
        /// property back.
        /// </summary>
        public object this[string property]
        {
            set
            {
                using (GLib.Value v = new GLib.Value(value))
                    SetProperty(property, v);
            }
        }

        public void SetProperty(string property, GLib.Value value)
        {
            // G_OBJECT_GET_CLASS: the class pointer is the instance's first field
            if (Native.g_object_class_find_property(Marshal.ReadIntPtr(handle), property) == IntPtr.Zero)
                throw new PropertyNotFoundException(property);
            Native.g_object_set_property(handle, property, ref value);
        }
    }

    public class Element : Object
    {
        internal Element(IntPtr raw, bool owned) : base(raw, owned)
        {
        }

        /// <summary>
        /// Only two wrapper types come out of this stub, Bin for anything that is a GstBin and
        /// Element for the rest. gstreamer-sharp instead wraps each native object as the managed
        /// class registered for its GType, so a parsed pipeline comes back there as a Pipeline but
        /// here as a Bin.
        /// </summary>
        internal static Element Wrap(IntPtr raw, bool owned)
        {
            if (raw == IntPtr.Zero)
                return null;
            if (Native.g_type_check_instance_is_a(raw, Native.gst_bin_get_type()))
                return new Bin(raw, owned);
            return new Element(raw, owned);
        }

        public StateChangeReturn SetState(State state)
        {
            return Native.gst_element_set_state(Handle, state);
        }

        public Bus Bus
        {
            get { return new Bus(Native.gst_element_get_bus(Handle)); }
        }

        public bool Link(Element dest)
        {
            return Native.gst_element_link(Handle, dest.Handle);
        }

        public void Unlink(Element dest)
        {
            Native.gst_element_unlink(Handle, dest.Handle);
        }
    }

    public class Bin : Element
    {
        internal Bin(IntPtr raw, bool owned) : base(raw, owned)
        {
        }

        public Element GetByName(string name)
        {
            return Wrap(Native.gst_bin_get_by_name(Handle, name), true);
        }

        public bool Add(Element element)
        {
            return Native.gst_bin_add(Handle, element.Handle);
        }

        public bool Remove(Element element)
        {
            return Native.gst_bin_remove(Handle, element.Handle);
        }
    }

    public class MessageArgs : EventArgs
    {
        public Message Message { get; internal set; }
        public object RetVal { get; set; }
    }

    public class SyncMessageArgs : EventArgs
    {
        public Message Message { get; internal set; }
    }

    public class Bus : Object
    {
        static readonly Native.MessageCallback onMessage = (raw, msg, data) =>
        {
            Bus bus = Native.Target<Bus>(data);
            bus.message?.Invoke(bus, new MessageArgs() { Message = new Message(msg) });
        };
        static readonly Native.MessageCallback onSyncMessage = (raw, msg, data) =>
        {
            Bus bus = Native.Target<Bus>(data);
            bus.syncMessage?.Invoke(bus, new SyncMessageArgs() { Message = new Message(msg) });
        };

        EventHandler<MessageArgs> message;
        EventHandler<SyncMessageArgs> syncMessage;

        internal Bus(IntPtr raw) : base(raw, true)
        {
        }

        public event EventHandler<MessageArgs> Message
        {
            add
            {
                if (message == null)
                    Native.Connect(Handle, "message", onMessage, this);
                message += value;
            }
            remove { message -= value; }
        }

        public event EventHandler<SyncMessageArgs> SyncMessage
        {
            add
            {
                if (syncMessage == null)
                    Native.Connect(Handle, "sync-message", onSyncMessage, this);
                syncMessage += value;
            }
            remove { syncMessage -= value; }
        }

        public void AddSignalWatch()
        {
            Native.gst_bus_add_signal_watch(Handle);
        }

        public void RemoveSignalWatch()
        {
            Native.gst_bus_remove_signal_watch(Handle);
        }

        public void EnableSyncMessageEmission()
        {
            Native.gst_bus_enable_sync_message_emission(Handle);
        }
    }

    // A GstMiniObject; Dispose gives back the reference only when the wrapper took it
    public class MiniObject : IDisposable
    {
        internal IntPtr Handle;
        bool owned;

        internal MiniObject(IntPtr raw, bool owned)
        {
            Handle = raw;
            this.owned = owned;
        }

        public void Dispose()
        {
            if (owned)
                Native.gst_mini_object_unref(Handle);
            owned = false;
        }
    }

    public class Message : MiniObject
    {
        internal Message(IntPtr raw) : base(raw, false)
        {
        }

        // GstMessage fields after the GstMiniObject header (64-bit layout): type at 64, src at 80
        public MessageType Type
        {
            get { return (MessageType)Marshal.ReadInt32(Handle, 64); }
        }

        public Object Src
        {
            get { return Element.Wrap(Marshal.ReadIntPtr(Handle, 80), false); }
        }

        public void ParseStreamStatus(out StreamStatusType type, out Element owner)
        {
            IntPtr raw;
            Native.gst_message_parse_stream_status(Handle, out type, out raw);
            owner = Element.Wrap(raw, false);
        }

        public void ParseStateChanged(out State oldstate, out State newstate, out State pending)
        {
            Native.gst_message_parse_state_changed(Handle, out oldstate, out newstate, out pending);
        }
    }

    [StructLayout(LayoutKind.Sequential, Size = 104)]
    public struct MapInfo
    {
        IntPtr memory;
        MapFlags flags;
        IntPtr data;
        UIntPtr size;

        // copies into the mapped memory
        public byte[] Data
        {
            set { Marshal.Copy(value, 0, data, Math.Min(value.Length, (int)size)); }
        }
    }

    public class Buffer : MiniObject
    {
        internal Buffer(IntPtr raw) : base(raw, false)
        {
        }

        public Buffer(byte[] data) : base(Native.gst_buffer_new_allocate(IntPtr.Zero, (UIntPtr)data.Length, IntPtr.Zero), true)
        {
            Native.gst_buffer_fill(Handle, UIntPtr.Zero, data, (UIntPtr)data.Length);
        }

        public ulong Size
        {
            get { return (ulong)Native.gst_buffer_get_size(Handle); }
        }

        public bool Map(out MapInfo info, MapFlags flags)
        {
            return Native.gst_buffer_map(Handle, out info, flags);
        }

        public void Unmap(MapInfo info)
        {
            Native.gst_buffer_unmap(Handle, ref info);
        }

        public ulong Extract(ulong offset, ref byte[] dest)
        {
            return (ulong)Native.gst_buffer_extract(Handle, (UIntPtr)offset, dest, (UIntPtr)dest.Length);
        }
    }

    public class Sample : MiniObject
    {
        internal Sample(IntPtr raw) : base(raw, true)
        {
        }

        public Caps Caps
        {
            get { return new Caps(Native.gst_sample_get_caps(Handle)); }
        }

        public Buffer Buffer
        {
            get { return new Buffer(Native.gst_sample_get_buffer(Handle)); }
        }
    }

    public class Caps : MiniObject
    {
        internal Caps(IntPtr raw) : base(raw, false)
        {
        }

        public Structure GetStructure(uint index)
        {
            return new Structure(Native.gst_caps_get_structure(Handle, index));
        }
    }

    // Belongs to its caps: nothing to give back
    public class Structure : IDisposable
    {
        IntPtr handle;

        internal Structure(IntPtr raw)
        {
            handle = raw;
        }

        public bool GetInt(string fieldname, out int value)
        {
            return Native.gst_structure_get_int(handle, fieldname, out value);
        }

        public override string ToString()
        {
            IntPtr raw = Native.gst_structure_to_string(handle);
            string text = Marshal.PtrToStringAnsi(raw);
            Native.g_free(raw);
            return text;
        }

        public void Dispose()
        {
        }
    }

    internal static class Native
    {
        const string Gst = "libgstreamer-1.0.so.0";
        const string GObject = "libgobject-2.0.so.0";

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void MessageCallback(IntPtr bus, IntPtr message, IntPtr data);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void ClosureNotify(IntPtr data, IntPtr closure);

        // frees the handle that kept the wrapper reachable from the signal
        static readonly ClosureNotify release = (data, closure) => GCHandle.FromIntPtr(data).Free();

        // callbacks are static delegates; the wrapper reaches them through a GCHandle as user data
        public static void Connect(IntPtr instance, string signal, Delegate callback, object target)
        {
            g_signal_connect_data(instance, signal, Marshal.GetFunctionPointerForDelegate(callback), GCHandle.ToIntPtr(GCHandle.Alloc(target)), release, 0);
        }

        public static T Target<T>(IntPtr data)
        {
            return (T)GCHandle.FromIntPtr(data).Target;
        }

        [DllImport(GObject)]
        static extern ulong g_signal_connect_data(IntPtr instance, string signal, IntPtr handler, IntPtr data, ClosureNotify destroy, int flags);
        [DllImport(GObject)]
        public static extern bool g_type_check_instance_is_a(IntPtr instance, IntPtr type);
        [DllImport(GObject)]
        public static extern IntPtr g_object_class_find_property(IntPtr klass, string name);
        [DllImport(GObject)]
        public static extern void g_object_set_property(IntPtr obj, string name, ref GLib.Value value);
        [DllImport("libglib-2.0.so.0")]
        public static extern void g_free(IntPtr mem);

        [DllImport(Gst)]
        public static extern void gst_init(IntPtr argc, IntPtr argv);
        [DllImport(Gst)]
        public static extern IntPtr gst_parse_launch(string description, out IntPtr error);
        [DllImport(Gst)]
        public static extern IntPtr gst_object_ref_sink(IntPtr obj);
        [DllImport(Gst)]
        public static extern IntPtr gst_object_ref(IntPtr obj);
        [DllImport(Gst)]
        public static extern void gst_object_unref(IntPtr obj);
        [DllImport(Gst)]
        public static extern StateChangeReturn gst_element_set_state(IntPtr element, State state);
        [DllImport(Gst)]
        public static extern IntPtr gst_element_get_bus(IntPtr element);
        [DllImport(Gst)]
        public static extern bool gst_element_link(IntPtr src, IntPtr dest);
        [DllImport(Gst)]
        public static extern void gst_element_unlink(IntPtr src, IntPtr dest);
        [DllImport(Gst)]
        public static extern IntPtr gst_bin_get_type();
        [DllImport(Gst)]
        public static extern IntPtr gst_bin_get_by_name(IntPtr bin, string name);
        [DllImport(Gst)]
        public static extern bool gst_bin_add(IntPtr bin, IntPtr element);
        [DllImport(Gst)]
        public static extern bool gst_bin_remove(IntPtr bin, IntPtr element);
        [DllImport(Gst)]
        public static extern void gst_bus_add_signal_watch(IntPtr bus);
        [DllImport(Gst)]
        public static extern void gst_bus_remove_signal_watch(IntPtr bus);
        [DllImport(Gst)]
        public static extern void gst_bus_enable_sync_message_emission(IntPtr bus);
        [DllImport(Gst)]
        public static extern void gst_message_parse_stream_status(IntPtr message, out StreamStatusType type, out IntPtr owner);
        [DllImport(Gst)]
        public static extern void gst_message_parse_state_changed(IntPtr message, out State oldstate, out State newstate, out State pending);
        [DllImport(Gst)]
        public static extern IntPtr gst_mini_object_ref(IntPtr obj);
        [DllImport(Gst)]
        public static extern void gst_mini_object_unref(IntPtr obj);
        [DllImport(Gst)]
        public static extern IntPtr gst_buffer_new_allocate(IntPtr allocator, UIntPtr size, IntPtr parameters);
        [DllImport(Gst)]
        public static extern UIntPtr gst_buffer_fill(IntPtr buffer, UIntPtr offset, byte[] src, UIntPtr size);
        [DllImport(Gst)]
        public static extern UIntPtr gst_buffer_get_size(IntPtr buffer);
        [DllImport(Gst)]
        public static extern bool gst_buffer_map(IntPtr buffer, out MapInfo info, MapFlags flags);
        [DllImport(Gst)]
        public static extern void gst_buffer_unmap(IntPtr buffer, ref MapInfo info);
        [DllImport(Gst)]
        public static extern UIntPtr gst_buffer_extract(IntPtr buffer, UIntPtr offset, [Out] byte[] dest, UIntPtr size);
        [DllImport(Gst)]
        public static extern IntPtr gst_sample_get_caps(IntPtr sample);
        [DllImport(Gst)]
        public static extern IntPtr gst_sample_get_buffer(IntPtr sample);
        [DllImport(Gst)]
        public static extern IntPtr gst_caps_get_structure(IntPtr caps, uint index);
        [DllImport(Gst)]
        public static extern bool gst_structure_get_int(IntPtr structure, string fieldname, out int value);
        [DllImport(Gst)]
        public static extern IntPtr gst_structure_to_string(IntPtr structure);

        [DllImport("libgstapp-1.0.so.0")]
        public static extern FlowReturn gst_app_src_push_buffer(IntPtr appsrc, IntPtr buffer);
        [DllImport("libgstapp-1.0.so.0")]
        public static extern void gst_app_sink_set_emit_signals(IntPtr appsink, bool emit);
        [DllImport("libgstapp-1.0.so.0")]
        public static extern IntPtr gst_app_sink_pull_sample(IntPtr appsink);
        [DllImport("libgstvideo-1.0.so.0")]
        public static extern bool gst_is_video_overlay_prepare_window_handle_message(IntPtr message);
        [DllImport("libgstvideo-1.0.so.0")]
        public static extern void gst_video_overlay_set_window_handle(IntPtr overlay, UIntPtr handle);
        [DllImport("libgstvideo-1.0.so.0")]
        public static extern void gst_video_overlay_handle_events(IntPtr overlay, bool handleEvents);
    }
}
