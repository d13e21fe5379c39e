namespace EnrollmentApp.WinUI;

/// <summary>
/// The Windows head: starts the MAUI app that MauiProgram builds.
/// </summary>
public partial class App : MauiWinUIApplication
{
    public App()
    {
        InitializeComponent();
    }

    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
