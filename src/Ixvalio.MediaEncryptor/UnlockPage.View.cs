/*
 * Builds the unlock page's interface in code: a scrollable form above an open-file button pinned
 * to the bottom row. Many panels start hidden for other page code to show. Colors and styles are
 * looked up through FindStaticResource.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

using AppResources = Ixvalio.MediaEncryptor.Resources.Strings.AppResources;

namespace Ixvalio.MediaEncryptor;

public partial class UnlockPage : ContentPage
{
    /// <summary>
    /// Page resources take precedence over application resources. A key found in neither makes the
    /// application dictionary's indexer throw.
    /// </summary>
    private object FindStaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
        {
            return value;
        }
        return Application.Current!.Resources[key];
    }

#nullable disable
    /// <summary>
    /// Nullable checks are off here because these fields are only assigned inside
    /// InitializeComponent.
    /// </summary>
    private ScrollView svForm;
    private Button btBack, btGenerate, btSubmit, btHello, btTypePassword, btChangeFolder, btCancel, btOpenFile;
    private Border bdLogo, pnGenerator;
    private HorizontalStackLayout pnSteps;
    private BoxView bxStep2;
    private Label lbTitle, lbText, lbFolder, lbPassword, lbHint, lbStrength, lbRepeat, lbCopied, lbRemember, lbError, lbNote;
    private Grid pnInMemory, pnRemember;
    private Entry edPassword, edRepeat, edHint, edGenerated;
    private VerticalStackLayout pnFolder, pnStrength, pnRepeat, pnHint;
    private ProgressBar pbStrength;
    private CheckBox cbRemember;
    private ActivityIndicator aiBusy;
#nullable restore

    /// <summary>
    /// The star row lets the form scroll while the auto row keeps the open-file button visible.
    /// </summary>
    private void InitializeComponent()
    {
        var root = new Grid
        {
            RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)),
        };

        svForm = new ScrollView();

        var form = new VerticalStackLayout
        {
            MaximumWidthRequest = 420,
            Padding = new Thickness(16),
            Spacing = 16,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };

        // Back button
        btBack = new Button
        {
            Text = AppResources.Player_Back,
            ImageSource = ImageSource.FromFile("arrow_left.png"),
            ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 6),
            HorizontalOptions = LayoutOptions.Start,
            IsVisible = false,
            BackgroundColor = Colors.Transparent,
            BorderWidth = 0,
            Padding = new Thickness(4, 0),
        };
        btBack.Clicked += Back_Clicked;
        btBack.SetValue(Button.TextColorProperty, FindStaticResource("Primary"));
        form.Children.Add(btBack);

        // Logo
        bdLogo = new Border
        {
            WidthRequest = 64,
            HeightRequest = 64,
            StrokeThickness = 0,
            HorizontalOptions = LayoutOptions.Start,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16, 16, 16, 16) },
        };
        bdLogo.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("Primary"));
        SemanticProperties.SetDescription(bdLogo, AppResources.AppName);
        bdLogo.Content = new Image { Source = ImageSource.FromFile("logo.png") };
        form.Children.Add(bdLogo);

        // Step indicator
        pnSteps = new HorizontalStackLayout
        {
            Spacing = 6,
            HorizontalOptions = LayoutOptions.Center,
            IsVisible = false,
        };
        var stepOneBar = new BoxView
        {
            WidthRequest = 28,
            HeightRequest = 4,
            CornerRadius = new CornerRadius(2),
        };
        stepOneBar.SetValue(BoxView.ColorProperty, FindStaticResource("Primary"));
        pnSteps.Children.Add(stepOneBar);
        bxStep2 = new BoxView
        {
            WidthRequest = 28,
            HeightRequest = 4,
            CornerRadius = new CornerRadius(2),
        };
        bxStep2.SetValue(BoxView.ColorProperty, FindStaticResource("Outline"));
        pnSteps.Children.Add(bxStep2);
        form.Children.Add(pnSteps);

        // Title and body
        lbTitle = new Label
        {
            FontSize = 26,
            FontFamily = "OpenSansSemibold",
        };
        lbTitle.SetValue(Label.TextColorProperty, FindStaticResource("TextPrimary"));
        SemanticProperties.SetHeadingLevel(lbTitle, SemanticHeadingLevel.Level1);
        form.Children.Add(lbTitle);

        lbText = new Label
        {
            FontSize = 15,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        lbText.SetValue(Label.TextColorProperty, FindStaticResource("TextMuted"));
        form.Children.Add(lbText);

        // In-memory notice
        pnInMemory = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8,
            Margin = new Thickness(0, -6, 0, 0),
            IsVisible = false,
        };
        var shieldIcon = new Image
        {
            Source = ImageSource.FromFile("shield.png"),
            WidthRequest = 16,
            HeightRequest = 16,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 1, 0, 0),
        };
        pnInMemory.Children.Add(shieldIcon);
        var inMemoryLabel = new Label
        {
            Text = AppResources.Unlock_InMemory,
            FontSize = 13,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        Grid.SetColumn(inMemoryLabel, 1);
        inMemoryLabel.SetValue(Label.TextColorProperty, FindStaticResource("TextMuted"));
        pnInMemory.Children.Add(inMemoryLabel);
        form.Children.Add(pnInMemory);

        // Destination folder
        pnFolder = new VerticalStackLayout { Spacing = 4 };
        lbFolder = new Label
        {
            FontSize = 12,
            LineBreakMode = LineBreakMode.MiddleTruncation,
        };
        lbFolder.SetValue(Label.TextColorProperty, FindStaticResource("TextMuted"));
        pnFolder.Children.Add(lbFolder);

        btChangeFolder = new Button
        {
            Text = AppResources.Library_ChangeFolder,
            HorizontalOptions = LayoutOptions.Start,
            BackgroundColor = Colors.Transparent,
            BorderWidth = 0,
            Padding = new Thickness(0),
        };
        btChangeFolder.Clicked += ChangeFolder_Clicked;
        btChangeFolder.SetValue(Button.TextColorProperty, FindStaticResource("Primary"));
        pnFolder.Children.Add(btChangeFolder);
        form.Children.Add(pnFolder);

        // Password
        lbPassword = new Label
        {
            Text = AppResources.Unlock_Password,
            FontSize = 14,
        };
        lbPassword.SetValue(Label.TextColorProperty, FindStaticResource("TextPrimary"));
        form.Children.Add(lbPassword);

        edPassword = new Entry { IsPassword = true };
        edPassword.Completed += Submit_Clicked;
        edPassword.TextChanged += Password_TextChanged;
        SemanticProperties.SetDescription(edPassword, AppResources.Unlock_Password);
        form.Children.Add(edPassword);

        lbHint = new Label
        {
            FontSize = 13,
            LineBreakMode = LineBreakMode.WordWrap,
            IsVisible = false,
        };
        lbHint.SetValue(Label.TextColorProperty, FindStaticResource("TextMuted"));
        form.Children.Add(lbHint);

        // Strength meter
        pnStrength = new VerticalStackLayout
        {
            Spacing = 6,
            IsVisible = false,
        };
        pbStrength = new ProgressBar();
        pnStrength.Children.Add(pbStrength);
        lbStrength = new Label
        {
            FontSize = 13,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        pnStrength.Children.Add(lbStrength);
        form.Children.Add(pnStrength);

        // Repeat + hint
        pnRepeat = new VerticalStackLayout { Spacing = 8 };
        lbRepeat = new Label
        {
            Text = AppResources.Unlock_Repeat,
            FontSize = 14,
        };
        lbRepeat.SetValue(Label.TextColorProperty, FindStaticResource("TextPrimary"));
        pnRepeat.Children.Add(lbRepeat);

        edRepeat = new Entry { IsPassword = true };
        edRepeat.Completed += Submit_Clicked;
        SemanticProperties.SetDescription(edRepeat, AppResources.Unlock_Repeat);
        pnRepeat.Children.Add(edRepeat);

        pnHint = new VerticalStackLayout { Spacing = 8 };
        var hintLabel = new Label
        {
            Text = AppResources.Unlock_HintLabel,
            FontSize = 14,
        };
        hintLabel.SetValue(Label.TextColorProperty, FindStaticResource("TextPrimary"));
        pnHint.Children.Add(hintLabel);

        edHint = new Entry { MaxLength = 100 };
        edHint.Completed += Submit_Clicked;
        SemanticProperties.SetDescription(edHint, AppResources.Unlock_HintLabel);
        pnHint.Children.Add(edHint);

        var hintNote = new Label
        {
            Text = AppResources.Unlock_HintNote,
            FontSize = 12,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        hintNote.SetValue(Label.TextColorProperty, FindStaticResource("TextMuted"));
        pnHint.Children.Add(hintNote);
        pnRepeat.Children.Add(pnHint);
        form.Children.Add(pnRepeat);

        // Generator
        btGenerate = new Button
        {
            Text = AppResources.Unlock_Generate,
            HorizontalOptions = LayoutOptions.Start,
            BackgroundColor = Colors.Transparent,
            BorderWidth = 0,
            Padding = new Thickness(0),
        };
        btGenerate.Clicked += Generate_Clicked;
        btGenerate.SetValue(Button.TextColorProperty, FindStaticResource("Primary"));
        form.Children.Add(btGenerate);

        pnGenerator = new Border
        {
            IsVisible = false,
            Padding = new Thickness(16),
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12, 12, 12, 12) },
        };
        pnGenerator.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("Surface"));
        pnGenerator.SetValue(Border.StrokeProperty, FindStaticResource("Outline"));

        var generatorStack = new VerticalStackLayout { Spacing = 10 };

        var generatorTitle = new Label
        {
            Text = AppResources.Generator_Title,
            FontSize = 14,
            FontFamily = "OpenSansSemibold",
        };
        generatorTitle.SetValue(Label.TextColorProperty, FindStaticResource("TextPrimary"));
        generatorStack.Children.Add(generatorTitle);

        edGenerated = new Entry
        {
            IsReadOnly = true,
            FontSize = 18,
        };
        edGenerated.SetValue(Entry.TextColorProperty, FindStaticResource("TextPrimary"));
        SemanticProperties.SetDescription(edGenerated, AppResources.Generator_Title);
        generatorStack.Children.Add(edGenerated);

        var generatorHint = new Label
        {
            Text = AppResources.Generator_Hint,
            FontSize = 12,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        generatorHint.SetValue(Label.TextColorProperty, FindStaticResource("TextMuted"));
        generatorStack.Children.Add(generatorHint);

        var generatorButtons = new FlexLayout { Wrap = FlexWrap.Wrap };

        var newButton = new Button
        {
            Text = AppResources.Generator_New,
            Margin = new Thickness(0, 0, 8, 8),
            BackgroundColor = Colors.Transparent,
            BorderWidth = 1,
        };
        newButton.Clicked += Generate_Clicked;
        newButton.SetValue(Button.BorderColorProperty, FindStaticResource("Outline"));
        newButton.SetValue(Button.TextColorProperty, FindStaticResource("TextPrimary"));
        generatorButtons.Children.Add(newButton);

        var copyButton = new Button
        {
            Text = AppResources.Generator_Copy,
            Margin = new Thickness(0, 0, 8, 8),
            BackgroundColor = Colors.Transparent,
            BorderWidth = 1,
        };
        copyButton.Clicked += Copy_Clicked;
        copyButton.SetValue(Button.BorderColorProperty, FindStaticResource("Outline"));
        copyButton.SetValue(Button.TextColorProperty, FindStaticResource("TextPrimary"));
        generatorButtons.Children.Add(copyButton);

        var useButton = new Button
        {
            Text = AppResources.Generator_Use,
            Margin = new Thickness(0, 0, 8, 8),
        };
        useButton.Clicked += Use_Clicked;
        generatorButtons.Children.Add(useButton);
        generatorStack.Children.Add(generatorButtons);

        lbCopied = new Label
        {
            Text = AppResources.Generator_Copied,
            FontSize = 12,
            IsVisible = false,
        };
        lbCopied.SetValue(Label.TextColorProperty, FindStaticResource("Primary"));
        generatorStack.Children.Add(lbCopied);

        pnGenerator.Content = generatorStack;
        form.Children.Add(pnGenerator);

        // Remember option
        pnRemember = new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)),
            ColumnSpacing = 8,
            IsVisible = false,
        };
        cbRemember = new CheckBox
        {
            WidthRequest = DeviceInfo.Platform == DevicePlatform.WinUI ? 32 : -1,
        };
        cbRemember.SetValue(CheckBox.ColorProperty, FindStaticResource("Primary"));
        pnRemember.Children.Add(cbRemember);

        lbRemember = new Label
        {
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        Grid.SetColumn(lbRemember, 1);
        lbRemember.SetValue(Label.TextColorProperty, FindStaticResource("TextPrimary"));
        var rememberTap = new TapGestureRecognizer();
        rememberTap.Tapped += Remember_Tapped;
        lbRemember.GestureRecognizers.Add(rememberTap);
        pnRemember.Children.Add(lbRemember);
        form.Children.Add(pnRemember);

        // Error
        lbError = new Label
        {
            FontSize = 14,
            IsVisible = false,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        lbError.SetValue(Label.TextColorProperty, FindStaticResource("Warning"));
        form.Children.Add(lbError);

        // Actions
        btSubmit = new Button { MinimumHeightRequest = 48 };
        btSubmit.Clicked += Submit_Clicked;
        form.Children.Add(btSubmit);

        btHello = new Button
        {
            MinimumHeightRequest = 48,
            IsVisible = false,
            BackgroundColor = Colors.Transparent,
            BorderWidth = 1,
        };
        btHello.Clicked += Hello_Clicked;
        btHello.SetValue(Button.BorderColorProperty, FindStaticResource("Outline"));
        btHello.SetValue(Button.TextColorProperty, FindStaticResource("TextPrimary"));
        form.Children.Add(btHello);

        btTypePassword = new Button
        {
            Text = AppResources.Unlock_TypePassword,
            MinimumHeightRequest = 48,
            IsVisible = false,
            BackgroundColor = Colors.Transparent,
            BorderWidth = 1,
        };
        btTypePassword.Clicked += TypePassword_Clicked;
        btTypePassword.SetValue(Button.BorderColorProperty, FindStaticResource("Outline"));
        btTypePassword.SetValue(Button.TextColorProperty, FindStaticResource("TextPrimary"));
        form.Children.Add(btTypePassword);

        aiBusy = new ActivityIndicator
        {
            IsRunning = false,
            IsVisible = false,
        };
        aiBusy.SetValue(ActivityIndicator.ColorProperty, FindStaticResource("Primary"));
        form.Children.Add(aiBusy);

        btCancel = new Button
        {
            Text = AppResources.Unlock_Cancel,
            HorizontalOptions = LayoutOptions.Start,
            IsVisible = false,
            BackgroundColor = Colors.Transparent,
            BorderWidth = 0,
            Padding = new Thickness(0),
        };
        btCancel.Clicked += Cancel_Clicked;
        btCancel.SetValue(Button.TextColorProperty, FindStaticResource("Primary"));
        form.Children.Add(btCancel);

        lbNote = new Label
        {
            Text = AppResources.Unlock_OtherPasswords,
            FontSize = 13,
            LineBreakMode = LineBreakMode.WordWrap,
        };
        lbNote.SetValue(Label.TextColorProperty, FindStaticResource("TextMuted"));
        form.Children.Add(lbNote);

        svForm.Content = form;
        root.Children.Add(svForm);

        // Bottom button
        btOpenFile = new Button
        {
            Text = AppResources.Unlock_OpenFile,
        };
        Grid.SetRow(btOpenFile, 1);
        btOpenFile.Clicked += OpenFile_Clicked;
        btOpenFile.SetValue(VisualElement.StyleProperty, FindStaticResource("BottomButton"));
        btOpenFile.ImageSource = ImageSource.FromFile("file.png");
        btOpenFile.ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 8);
        root.Children.Add(btOpenFile);

        Content = root;
    }
}
