using Microsoft.Maui.Hosting;

namespace VisioForge.Core.UI.MAUI
{
    /// <summary>
    /// Registers the VisioForge MAUI handlers.
    /// </summary>
    public static class VisioForgeHandlersExtensions
    {
        /// <summary>
        /// Adds the handler of <see cref="VideoViewX"/> (and the views derived from it).
        /// </summary>
        /// <param name="handlers">The app's handlers.</param>
        /// <returns>The same handlers.</returns>
        public static IMauiHandlersCollection AddVisioForgeHandlers(this IMauiHandlersCollection handlers)
        {
            // Only the base view type is registered here; the doc comment above relies on MAUI's
            // lookup to find this handler for views derived from it.
            handlers.AddHandler(typeof(VideoViewX), typeof(VideoViewXHandler));
            // The collection is returned so the call can be chained with other registrations.
            return handlers;
        }
    }
}
