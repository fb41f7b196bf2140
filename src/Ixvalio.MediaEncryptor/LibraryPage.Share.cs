/*
 * Handles a share tap on a library card by opening a modal share page for the card's item.
 */
namespace Ixvalio.MediaEncryptor;

public partial class LibraryPage : ContentPage
{
    async void Share_Clicked(object sender, EventArgs e)
    {
        if (Busy) return;
        // A sender without a card binding context yields null, so the next check returns.
        var card = (sender as BindableObject)?.BindingContext as LibraryCard;
        var info = card?.Item?.Info;
        if (info is null) return;
        // Expired items only get a status message.
        if (info.IsExpired) { ShowStatus(OpenFilePage.Expired(info)); return; }
        await Navigation.PushModalAsync(new SharePage(card!.Item.Path, _password, info));
    }
}
