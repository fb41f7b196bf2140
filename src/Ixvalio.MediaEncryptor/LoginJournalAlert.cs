using System.Globalization;
using Ixvalio.MediaEncryptor.Resources.Strings;

namespace Ixvalio.MediaEncryptor;

/// <summary>
/// Tells the user, once the library is open, about the wrong passwords <see cref="LoginJournal"/>
/// recorded since it was last opened.
/// </summary>
public static class LoginJournalAlert
{
    /// <summary>How many of the times are listed; the rest are counted.</summary>
    const int Listed = 10;

    /// <summary>
    /// Shows the failed attempts over the page, newest first; nothing when there were none.
    /// </summary>
    public static async void MaybeShow(Page page, IReadOnlyList<DateTimeOffset> missed)
    {
        if (missed.Count == 0) return;

        // Reversed so the latest attempt is on top; only the first ten after reversing are listed.
        var text = AppResources.Journal_Text + Environment.NewLine
            + string.Join(Environment.NewLine, missed.Reverse().Take(Listed)
                .Select(at => at.LocalDateTime.ToString("g", CultureInfo.CurrentCulture)));
        // The rest are only counted: with 13 attempts, ten are listed and 3 is passed to
        // Journal_Many.
        if (missed.Count > Listed)
            text += Environment.NewLine + string.Format(CultureInfo.CurrentCulture, AppResources.Journal_Many, missed.Count - Listed);

        // The method is async void, so an exception escaping here would go unobserved; the alert
        // is simply dropped.
        try { await page.DisplayAlertAsync(AppResources.Journal_Title, text, AppResources.Journal_Ok); }
        catch (Exception) { /* the page has gone */ }
    }
}
