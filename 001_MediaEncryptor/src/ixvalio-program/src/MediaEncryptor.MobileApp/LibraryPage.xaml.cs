using System.ComponentModel;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Ixvalio.MediaEncryptor.Core;
using Ixvalio.MediaEncryptor.Mobile.Media;
using Ixvalio.MediaEncryptor.Mobile.Thumbnails;
using VisioForge.Core.Types.Events;
using VisioForge.Core.VideoEdit;
using VisioForge.Core.VideoThumbnailer;

namespace Ixvalio.MediaEncryptor;

public partial class LibraryPage : ContentPage
{
    private static DataTemplate CreateLibraryCardTemplate()
    {
        return new DataTemplate(() =>
        {
            var description = new Label();
            description.SetBinding(Label.TextProperty, nameof(LibraryCard.Description));

            var thumbnail = new Image { Aspect = Aspect.AspectFill };
            thumbnail.SetBinding(Image.SourceProperty, nameof(LibraryCard.Thumbnail));
            thumbnail.SetBinding(VisualElement.IsVisibleProperty, nameof(LibraryCard.HasThumbnail));

            var glyph = new Label
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            glyph.SetBinding(Label.TextProperty, nameof(LibraryCard.Glyph));

            var badge = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Start
            };
            badge.SetBinding(VisualElement.IsVisibleProperty, nameof(LibraryCard.HasBadge));
            badge.SetBinding(Label.TextProperty, nameof(LibraryCard.Badge));

            var overlaySelection = new CheckBox
            {
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };
            overlaySelection.SetBinding(CheckBox.IsCheckedProperty, nameof(LibraryCard.IsSelected), BindingMode.TwoWay);

            var captionSelection = new CheckBox();
            captionSelection.SetBinding(CheckBox.IsCheckedProperty, nameof(LibraryCard.IsSelected), BindingMode.TwoWay);

            var preview = new Grid();
            preview.Children.Add(glyph);
            preview.Children.Add(thumbnail);
            preview.Children.Add(badge);
            preview.Children.Add(overlaySelection);

            var caption = new HorizontalStackLayout();
            caption.Children.Add(captionSelection);
            caption.Children.Add(description);

            var layout = new VerticalStackLayout();
            layout.Children.Add(preview);
            layout.Children.Add(caption);

            return layout;
        });
    }
}
