/*
 * Builds the item template for library cards as a fixed view tree. Each card has a preview grid
 * that layers a glyph, a thumbnail, a badge and a selection checkbox, and a caption row with a
 * second checkbox, the description and a menu button. Every view binds to a LibraryCard property
 * by name. Tap, pointer, load and menu events go to page-level handlers, so per-card behaviour
 * lives in those handlers, not in the template.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Ixvalio.MediaEncryptor.Core;
using Ixvalio.MediaEncryptor.Resources.Strings;

namespace Ixvalio.MediaEncryptor;

public partial class LibraryPage : ContentPage
{
    private DataTemplate CreateLibraryCardTemplate()
    {
        // The factory runs for each card the list creates, so every card gets its own views and
        // handler subscriptions, and the bindings resolve against that card's binding context.
        return new DataTemplate(() =>
        {
            var description = new Label();
            description.SetBinding(Label.TextProperty, nameof(LibraryCard.Description));

            var thumbnail = new Image { Aspect = Aspect.AspectFill };
            thumbnail.SetBinding(Image.SourceProperty, nameof(LibraryCard.Thumbnail));
            // The thumbnail is hidden when HasThumbnail is false, which leaves the glyph beneath
            // it visible.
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

            // InputTransparent lets taps on the checkbox pass through to the card's tap
            // recognizer, and the two-way binding keeps it in step with IsSelected, as the caption
            // checkbox is.
            var overlaySelection = new CheckBox
            {
                InputTransparent = true,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };
            overlaySelection.SetBinding(CheckBox.IsCheckedProperty, nameof(LibraryCard.IsSelected), BindingMode.TwoWay);

            var captionSelection = new CheckBox { InputTransparent = true };
            captionSelection.SetBinding(CheckBox.IsCheckedProperty, nameof(LibraryCard.IsSelected), BindingMode.TwoWay);

            var preview = new Grid { HeightRequest = 150 };
            // Grid children without a row or column share one cell, and later children draw on
            // top, so this order puts the thumbnail over the glyph and the badge and checkbox
            // above both.
            preview.Children.Add(glyph);
            preview.Children.Add(thumbnail);
            preview.Children.Add(badge);
            preview.Children.Add(overlaySelection);

            var caption = new HorizontalStackLayout();
            caption.Children.Add(captionSelection);
            caption.Children.Add(description);

            var more = new Button { Text = "⋯" };
            SemanticProperties.SetDescription(more, AppResources.Library_FileMenu);
            more.Clicked += More_Clicked;
            caption.Children.Add(more);

            var layout = new VerticalStackLayout();
            layout.Children.Add(preview);
            layout.Children.Add(caption);

            // The recognizers sit on the whole card layout, so they cover both the preview and the
            // caption.
            var tap = new TapGestureRecognizer();
            tap.Tapped += Card_Tapped;
            layout.GestureRecognizers.Add(tap);
            var pointer = new PointerGestureRecognizer();
            pointer.PointerEntered += Card_PointerEntered;
            pointer.PointerExited += Card_PointerExited;
            layout.GestureRecognizers.Add(pointer);
            layout.Loaded += Card_Loaded;
            layout.Unloaded += Card_Unloaded;

            return layout;
        });
    }
}
