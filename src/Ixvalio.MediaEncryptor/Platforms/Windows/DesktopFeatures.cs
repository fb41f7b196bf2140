using Windows.ApplicationModel.DataTransfer;

namespace Ixvalio.MediaEncryptor;

/// <summary>
/// What only the desktop window has: files and folders dropped on it from Explorer, and Ctrl+F.
/// </summary>
public static class DesktopFeatures
{
    /// <summary>
    /// Hands the paths of the files and folders dropped on the page to <paramref name="dropped"/>.
    /// Attaching again (the page loads again) changes nothing.
    /// </summary>
    public static void AttachDrop(Page page, Func<List<string>, Task> dropped)
    {
        // Only a ContentPage with content can take drops. An existing FileDrop means it is already
        // attached.
        if (page is not ContentPage { Content: { } view } || view.GestureRecognizers.OfType<FileDrop>().Any())
            return;

        var drop = new FileDrop();
        // Without accepting an operation here, Windows does not allow the drop.
        drop.DragOver += (_, e) => e.AcceptedOperation = Microsoft.Maui.Controls.DataPackageOperation.Copy;
        drop.Drop += async (_, e) =>
        {
            // The page's own drop target may have taken it already.
            var data = e.PlatformArgs?.DragEventArgs.DataView;
            if (e.Handled || data == null || !data.Contains(StandardDataFormats.StorageItems))
                return;

            // Marked before the first await, so other handlers still see it as taken.
            e.Handled = true;
            var paths = new List<string>();
            foreach (var item in await data.GetStorageItemsAsync())
                paths.Add(item.Path);
            if (paths.Count > 0)
                await dropped(paths);
        };
        view.GestureRecognizers.Add(drop);
    }

    /// <summary>
    /// Releases the Ctrl+F key from the search button, so the button's view can go.
    /// </summary>
    public static void DetachCtrlF(Button button)
    {
        if (button.Handler?.PlatformView is not Microsoft.UI.Xaml.UIElement element)
            return;

        // Copied to a list first, because the collection is changed while looping.
        foreach (var key in element.KeyboardAccelerators
                     .Where(key => key.Key == Windows.System.VirtualKey.F
                         && key.Modifiers == Windows.System.VirtualKeyModifiers.Control).ToList())
            element.KeyboardAccelerators.Remove(key);
    }

    /// <summary>The drop target <see cref="AttachDrop"/> adds.</summary>
    sealed class FileDrop : DropGestureRecognizer
    {
    }
}
