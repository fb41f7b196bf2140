using System.Runtime;
using Microsoft.Maui.Controls;
using VisioForge.Core.Types;

namespace VisioForge.Core.UI.MAUI
{
    /// <summary>
    /// VideoView class.
    /// </summary>
    public class VideoView : VideoViewX
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VideoView" /> class.
        /// </summary>
        public VideoView()
        {

        }
    }
}
