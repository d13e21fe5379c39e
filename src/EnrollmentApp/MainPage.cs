using Microsoft.AspNetCore.Components.WebView.Maui;

namespace EnrollmentApp;

/// <summary>
/// Hosts the Blazor UI: the host page wwwroot/index.html with <see cref="Main"/> at #app.
/// </summary>
public class MainPage : ContentPage
{
    public MainPage()
    {
        var webView = new BlazorWebView { HostPage = "wwwroot/index.html" };
        webView.RootComponents.Add(new RootComponent { Selector = "#app", ComponentType = typeof(Main) });
        Content = webView;
    }
}
