/*
 * Event-handler objects for the unlock page that hold page references in fields: PageContext
 * focuses the password box and scrolls the page after delays, while ErrorContext, through
 * OnceContext, shows a stored exception's message when the page appears.
 */
using Ixvalio.MediaEncryptor.Core;

namespace Ixvalio.MediaEncryptor;

public partial class UnlockPage : ContentPage
{
    private sealed class PageContext
    {
        public UnlockPage page;
        public bool prompt;

        internal void FocusPassword(object sender, EventArgs e)
        {
            // Focus is set only on desktop platforms.
            if (LibraryFolder.IsDesktop)
                page.edPassword.Focus();
        }

        internal async void ScrollAfterLayout(object sender, EventArgs e)
        {
            await Task.Delay(250);
            await page.ScrollToBottomAsync();
        }

        internal async void ScrollAfterFocus(object sender, FocusEventArgs e)
        {
            await Task.Delay(300);
            await page.ScrollToBottomAsync();
        }
    }

    private sealed class OnceContext
    {
        public EventHandler once;
        public UnlockPage.PageContext context;
    }

    private sealed class ErrorContext
    {
        public Exception ex;
        public UnlockPage.OnceContext owner;

        internal void ShowFailure(object sender, EventArgs e)
        {
            // Detaching owner.once first keeps later appearances from repeating the error, and the
            // submit button then stays disabled.
            this.owner.context.page.Appearing -= this.owner.once;
            this.owner.context.page.ShowError(this.ex.Message);
            this.owner.context.page.btSubmit.IsEnabled = false;
        }
    }
}
