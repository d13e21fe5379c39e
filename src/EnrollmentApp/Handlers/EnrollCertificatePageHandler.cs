/*
 * EnrollAsync runs its steps in a fixed order and stops at the first failure with a localized
 * message: serial check, CSR settings, one or two CSRs, then certificate creation. Each CSR comes
 * from a fresh RSA key pair generated on the device with the same PIN. Import failures do not stop
 * the run; instead they turn the result into a success with warnings.
 */
using EnrollmentApp.Core.Certificates;
using EnrollmentApp.Core.Certificates.Models;
using EnrollmentApp.Core.Pkcs;
using EnrollmentApp.Handlers.Results;
using EnrollmentApp.Localization.Pages.EnrollCertificate;
using Microsoft.Extensions.Localization;

namespace EnrollmentApp.Handlers;

/// <summary>
/// Enrolls the signed-in user's certificate(s) onto a device: checks the device's serial, makes key
/// pairs and CSRs on the token, has the certificates created and imports them into the token.
/// </summary>
public class EnrollCertificatePageHandler(
    LocalCertificateService certificateService,
    IStringLocalizer<EnrollCertificatePageLocale> localizer,
    ILogger<EnrollCertificatePageHandler> logger)
{
    public async Task<PageHandlerResult> EnrollAsync(AppPkcsTokenDevice device, string pin)
    {
        // An empty or null serial fails the same way as one the service rejects, without calling
        // the service.
        if (string.IsNullOrEmpty(device.SerialNumber) || !await certificateService.VerifySerialAsync(device.SerialNumber))
            return PageHandlerResult.Failed(localizer["Error_DeviceNotRegistered"]);

        var settings = await certificateService.GetCsrSettingsAsync();
        if (settings is null)
            return PageHandlerResult.Failed(localizer["Error_CsrSettings"]);

        var csr = await CreateCsrAsync(device, pin, settings.Csr);
        // A second CSR is made only when the settings have IsUpc set, and its key pair is
        // generated after the first CSR's.
        var upcCsr = settings.IsUpc ? await CreateCsrAsync(device, pin, settings.UpcCsr) : null;
        if (csr is null || (settings.IsUpc && upcCsr is null))
            return PageHandlerResult.Failed(localizer["Error_Csr"]);

        var result = await certificateService.CreateCertificateAsync(new CertificateCreationOptions { Csr = csr, UpcCsr = upcCsr });
        if (result is null)
            return PageHandlerResult.Failed(localizer["Error_Certificate"]);

        var warnings = new List<string>();
        // Null certificates, such as an absent UpcCertificate, are skipped; each failed import
        // adds one warning, so two failed imports give two identical warnings.
        foreach (var certificate in new[] { result.Certificate, result.UpcCertificate })
        {
            if (certificate is not null && await device.ImportCertificateAsync(pin, PemEncoder.DecodeCombined(certificate)) is null)
                warnings.Add(localizer["Warning_Import"]);
        }

        // Logs 2 when the result has IsUpc set and 1 otherwise, whether or not imports raised
        // warnings.
        logger.LogInformation("Enrolled {Count} certificate(s) onto {Device}", result.IsUpc ? 2 : 1, device.Name);
        return warnings.Count == 0 ? PageHandlerResult.Success : PageHandlerResult.WithWarnings(warnings);
    }

    private static async Task<string?> CreateCsrAsync(AppPkcsTokenDevice device, string pin, CsrProperties properties)
    {
        // A null key pair short-circuits to null, which EnrollAsync reports as a CSR error.
        var keyPair = await device.GenerateTokenKeyPairAsync(pin, KeyPairType.RSA);
        return keyPair is null ? null : await device.GenerateCsrPemAsync(pin, properties, keyPair);
    }
}
