namespace Ixvalio.MediaEncryptor;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
        Telemetry.Start(this);
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var window = new Window(new SplashPage());
        // On start and each return to the app; Purchases asks at most every ten minutes.
        window.Activated += (_, _) => Purchases.RefreshIfEnding();
        // Every window created gets the idle and minimise lock.
        AppLock.Watch(window);
        return window;
    }
}
