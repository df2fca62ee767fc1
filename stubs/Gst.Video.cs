// Stand-in for gstreamer-sharp (namespace Gst.Video): the video overlay calls of Debian's
// libgstvideo-1.0 that PririTix makes.
using System;

namespace Gst.Video
{
    public static class Global
    {
        public static bool IsVideoOverlayPrepareWindowHandleMessage(Message msg)
        {
            return Native.gst_is_video_overlay_prepare_window_handle_message(msg.Handle);
        }
    }

    // The GstVideoOverlay interface of a sink; borrows the sink, takes no reference
    public class VideoOverlayAdapter
    {
        IntPtr handle;

        public VideoOverlayAdapter(IntPtr raw)
        {
            handle = raw;
        }

        public IntPtr WindowHandle
        {
            set { Native.gst_video_overlay_set_window_handle(handle, (UIntPtr)(ulong)value); }
        }

        public void HandleEvents(bool handleEvents)
        {
            Native.gst_video_overlay_handle_events(handle, handleEvents);
        }
    }
}
