using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.Diagnostics;

namespace VisioForge.Core.UI.WinUI;

/// <summary>
/// Shows the SDK's messages in a dialog over a view.
/// </summary>
public static class SdkMessageDialog
{
    /// <summary>
    /// Shows <paramref name="message"/> with an OK button over the window of <paramref name="element"/>; call it on the element's UI thread.
    /// </summary>
    /// <param name="element">The element whose window the dialog shows in.</param>
    /// <param name="message">The message to display.</param>
    /// <param name="tag">The tag a failure to show it is logged with.</param>
    public static async void Show(FrameworkElement element, string message, string tag)
    {
        // An async void method has no task to carry a failure, so anything ShowAsync throws is
        // caught and logged here.
        try
        {
            // A WinUI dialog needs the XamlRoot of a loaded element; without one, ShowAsync throws
            // and the failure goes to the catch below.
            var dialog = new ContentDialog
            {
                Title = "Message",
                Content = message,
                PrimaryButtonText = "OK",
                XamlRoot = element.XamlRoot
            };

            await dialog.ShowAsync();
        }
        catch (Exception exception)
        {
            Trace.TraceError($"[{tag}][ShowMessage] {exception}");
        }
    }
}
