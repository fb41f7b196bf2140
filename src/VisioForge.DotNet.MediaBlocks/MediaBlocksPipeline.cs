namespace VisioForge.DotNet.MediaBlocks;

/// <summary>
/// MediaBlocks pipeline for media playback and processing.
/// </summary>
public class MediaBlocksPipeline : VisioForge.Core.MediaBlocks.MediaBlocksPipeline
{
    /// <summary>
    /// Initalizes the MediaBlocksPipeline.
    /// </summary>
    /// <param name="context">GStreamer context.</param>
    public MediaBlocksPipeline(VisioForge.Core.GStreamer.ContextX? context = null)
        : base((string?)null, context)
    {
    }
}
