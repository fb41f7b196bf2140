namespace Ixvalio.MediaEncryptor.WinUI;

/// <summary>The Windows entry point; it starts the MAUI app.</summary>
public partial class App : MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// MauiProgram builds the app; this class only hosts it on Windows.
    /// </summary>
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
