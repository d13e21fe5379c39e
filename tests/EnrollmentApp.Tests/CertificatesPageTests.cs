/*
 * Tests the options page's certificate table on tokens where EnrollAsync has put a certificate:
 * listing, export to a file, install into the current user's store, switching to a token without
 * certificates, deleting after a warning and a PIN, and making a test CSR. Dialogs render into
 * context.Dialogs, so their inputs and buttons are looked up there rather than in the page.
 */
using System.Security.Cryptography.X509Certificates;
using Bunit;
using EnrollmentApp.Core.Certificates.Models;
using EnrollmentApp.Core.Pkcs;
using EnrollmentApp.Pages;
using EnrollmentApp.Tests.Helpers;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Org.BouncyCastle.Asn1.X509;

namespace EnrollmentApp.Tests;

public class CertificatesPageTests
{
    /// <summary>
    /// Makes a key pair on the token, a CSR for it with fixed subject, key usage and EKUs, has
    /// TestCertificateAuthority sign it, and imports the result under the user PIN; the returned
    /// certificate lets the tests compare bytes and thumbprints.
    /// </summary>
    private static async Task<X509Certificate2> EnrollAsync(AppPkcsTokenDevice device)
    {
        var keyPair = await device.GenerateTokenKeyPairAsync(StandInToken.UserPin, KeyPairType.RSA);
        var pem = await device.GenerateCsrPemAsync(StandInToken.UserPin, new CsrProperties
        {
            SubjectDN = new X509Name("CN=Erika Muster,C=DE"),
            KeyUsage = new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.NonRepudiation),
            EnhancedKeyUsageExtension = ["OID = 1.3.6.1.5.5.7.3.4", "OID = 1.3.6.1.5.5.7.3.2"],
        }, keyPair!);
        var certificate = TestCertificateAuthority.Sign(pem!);
        await device.ImportCertificateAsync(StandInToken.UserPin, certificate.RawData);
        return certificate;
    }

    /// <summary>
    /// Picks the first dialog button whose trimmed text matches; First throws if no button does.
    /// </summary>
    private static void ClickDialogButton(AppTestContext context, string text) =>
        context.Dialogs.FindAll("button").First(button => button.TextContent.Trim() == text).Click();

    [Fact]
    public async Task CertificatesPage_ListsExportsAndInstallsTheTokensCertificates()
    {
        // Two tokens: the second, reached with CreateDevice(1), is left without a certificate.
        using var token = new StandInToken(tokens: 2);
        var device = token.CreateDevice();
        var emptyDevice = token.CreateDevice(1);
        var certificate = await EnrollAsync(device);
        await using var context = new AppTestContext();
        var page = context.RenderPage<OptionsPage>(await context.StartWithDevicesAsync(device, emptyDevice));
        var snackbar = context.Services.GetRequiredService<ISnackbar>();

        await AppTestContext.SelectDeviceAsync(page, device);

        // The first row must show the subject, the issuer, and the key usage and EKU flags as
        // readable names.
        var row = page.Find("tbody tr").TextContent;
        Assert.Contains("Erika Muster", row);
        Assert.Contains("Test CA", row);
        Assert.Contains("Digital signature, Non-repudiation", row);
        Assert.Contains("Secure e-mail, Client authentication", row);

        // FileSaver.Default writes into the user's documents folder under the name it is given, so
        // the export is read back from there and then deleted.
        var exported = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Erika Muster.cer");
        await page.Find(".certificate-export").ClickAsync(new());
        Assert.Equal(certificate.RawData, await File.ReadAllBytesAsync(exported));
        File.Delete(exported);

        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate); // creates the store on a machine that has none yet
        store.Remove(certificate);
        await page.Find(".certificate-install").ClickAsync(new());
        // Install must put the certificate into the current user's personal store, found by
        // thumbprint; it is removed again afterwards.
        Assert.Contains(store.Certificates, c => c.Thumbprint == certificate.Thumbprint);
        store.Remove(certificate);

        // The snackbars appear in the order of the two actions.
        Assert.Equal(["The certificate was exported.", "The certificate was installed into your personal store."],
            snackbar.ShownSnackbars.Select(s => s.Message));

        // Another token shows none of the first token's certificates.
        await AppTestContext.SelectDeviceAsync(page, emptyDevice);
        Assert.DoesNotContain("Erika Muster", page.Markup);
        Assert.Contains("The token holds no certificates.", page.Markup);
        Assert.Empty(context.MissingTexts);
    }

    [Fact]
    public async Task CertificatesPage_DeletesACertificateAfterWarningAndPinAndMakesATestCsr()
    {
        using var token = new StandInToken();
        var device = token.CreateDevice();
        await EnrollAsync(device);
        await using var context = new AppTestContext();
        var page = context.RenderPage<OptionsPage>(await context.StartWithDevicesAsync(device));
        await AppTestContext.SelectDeviceAsync(page, device);

        // Deleting takes two dialogs: a warning to proceed, then one that asks for the token PIN.
        page.Find(".certificate-delete").Click();
        Assert.Contains("removed from the token for good", context.Dialogs.Markup);
        ClickDialogButton(context, "Proceed");
        context.Dialogs.Find("#TokenPin").Input(StandInToken.UserPin);
        ClickDialogButton(context, "OK");

        page.WaitForAssertion(() => Assert.Contains("The token holds no certificates.", page.Markup), TimeSpan.FromSeconds(10));
        // With its only certificate gone, the device reports null rather than an empty list.
        Assert.Null(await device.GetCertificatesAsync());

        page.Find(".debug-make-csr").Click();
        context.Dialogs.Find("#TokenPin").Input(StandInToken.UserPin);
        ClickDialogButton(context, "OK");

        // A read-only session opened without logging in only finds objects that are not marked
        // private, which public keys normally are.
        using var session = token.Slot.OpenSession(SessionType.ReadOnly);
        // The test waits until exactly one public key object is on the token.
        page.WaitForAssertion(() => Assert.Single(session.FindAllObjects(
            [session.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_PUBLIC_KEY)])), TimeSpan.FromSeconds(30));
    }
}
