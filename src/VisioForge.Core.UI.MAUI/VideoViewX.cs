using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using VisioForge.Core.Types;

namespace VisioForge.Core.UI.MAUI
{
    /// <summary>
    /// Class VideoViewX.
    /// </summary>
    public class VideoViewX : View
    {
        /// <summary>
        /// Gets the video view.
        /// </summary>
        /// <returns>IVideoView.</returns>
        public IVideoView GetVideoView()
        {
            // Null until a handler is attached.
            if (this.Handler == null)
            {
                return null;
            }

            // Uses the handler's own VideoView when it is a VideoViewXHandler, otherwise the
            // platform view; null if neither is an IVideoView.
            var handler = this.Handler as VideoViewXHandler;

            if (handler != null)
            {
                return handler.VideoView;
            }

            return this.Handler.PlatformView as IVideoView;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VideoViewX"/> class.
        /// </summary>
        public VideoViewX()
        {

        }
    }
}
