namespace EnrollmentApp;

/// <summary>
/// The MAUI application: one window holding the main page.
/// </summary>
public class App : Application
{
    protected override Window CreateWindow(IActivationState? activationState) =>
        new(new MainPage()) { Title = "EnrollmentApp" };
}
