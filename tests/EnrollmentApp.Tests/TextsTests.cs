/*
 * Checks localization in two ways. One test compares the keys of every neutral .resx file with its
 * .de.resx counterpart. The other renders the layout and each page in German against a real token
 * and the in-process API, then asserts that known German texts appear and that no localizer lookup
 * missed.
 */
using System.Xml.Linq;
using Bunit;
using EnrollmentApp.Core.Authentication;
using EnrollmentApp.Pages;
using EnrollmentApp.Shared;
using EnrollmentApp.Tests.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;

namespace EnrollmentApp.Tests;

public class TextsTests
{
    [Fact]
    public void EveryTextHasAGermanTranslation()
    {
        var folder = Path.Combine(StandInToken.RepositoryRoot, "src", "EnrollmentApp", "Resources");
        // Keys are the sorted name attributes of the data elements, so order inside the files does
        // not matter.
        static string[] Keys(string file) => [.. XDocument.Load(file).Root!.Elements("data").Select(d => (string)d.Attribute("name")!).Order()];

        var neutral = Directory.GetFiles(folder, "*.resx").Where(f => !f.EndsWith(".de.resx")).ToList();

        // The neutral resource count is fixed at seven. Adding or removing a resource file means
        // changing this number.
        Assert.Equal(7, neutral.Count);
        // Each neutral file needs a German file with exactly the same keys. A missing .de.resx
        // file fails when XDocument.Load throws.
        Assert.All(neutral, file => Assert.Equal(Keys(file), Keys(Path.ChangeExtension(file, ".de.resx"))));
    }

    [Fact]
    public async Task EveryScreenRendersInGerman()
    {
        using var token = new StandInToken();
        var device = token.CreateDevice();
        await using var api = new StandInApi(device.SerialNumber!);
        await using var context = new AppTestContext(api, "de");
        var state = await context.StartWithDevicesAsync(device);
        // Signs in before any page renders, so the enrollment page shows the signed-in user's
        // name.
        await context.Services.GetRequiredService<ApiAuthenticationService>().AuthenticateAsync("REF-1001", "Secret-1001");

        // MainLayout needs a Body, so a plain text fragment is passed in.
        var layout = context.Render<MainLayout>(parameters => parameters.Add(p => p.Body, (RenderFragment)(b => b.AddContent(0, "body"))));
        Assert.Contains("Token initialisieren", layout.Markup);
        Assert.Contains("Voraussetzungen", context.RenderPage<EnrollmentApp.Pages.Index>(state).Markup);
        Assert.Contains("Anmeldung zur Ausstellung", context.RenderPage<LoginPage>(state).Markup);
        Assert.Contains("Neues Admin-Passwort", context.RenderPage<InitTokenPage>(state).Markup);
        Assert.Contains("Angemeldet als Erika Muster", context.RenderPage<EnrollCertificatePage>(state).Markup);
        Assert.Contains("Protokollordner öffnen", context.RenderPage<OptionsPage>(state).Markup);
        // Resolves to DictionaryMudLocalizer, the localizer registered in AppTestContext.
        Assert.Equal("Schließen", context.Services.GetRequiredService<MudLocalizer>()["MudSnackbar_Close"].Value);
        // Only meaningful after every render above, since MissingTexts collects the misses from
        // all of them.
        Assert.Empty(context.MissingTexts);
    }
}
