using EnrollmentApp.Core.Authentication;
using EnrollmentApp.Core.Certificates.Api;
using EnrollmentApp.Core.Certificates.Api.Models;
using EnrollmentApp.Core.Certificates.Models;
using EnrollmentApp.Core.Models;

using Microsoft.Extensions.Logging;

using Org.BouncyCastle.Asn1.X509;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace EnrollmentApp.Core.Certificates;

/// <summary>
/// Options for creating a certificate.
/// </summary>
public record CertificateCreationOptions
{
    /// <summary>
    /// IsUpc is derived from UpcCsr, so assigning UpcCsr is what requests the second certificate.
    /// </summary>
    private string _csr;
    private string? _upcCsr;
    
    /// <summary>
    /// Gets a value indicating whether a UPC certificate should be created.
    /// </summary>
    [MemberNotNullWhen(true, nameof(UpcCsr))]
    public bool IsUpc => UpcCsr is not null;

    /// <summary>
    /// CSR for the certificate. Required.
    /// </summary>
    public required string Csr { get => _csr; set => _csr = value; }

    /// <summary>
    /// CSR for the UPC certificate. Required when creating a UPC certificate.
    /// </summary>
    public string? UpcCsr { get => _upcCsr; set => _upcCsr = value; }
}

/// <summary>
/// The result of creating a certificate.
/// This may or may not include a UPC certificate.
/// </summary>
public class CertificateResult
{
    /// <summary>
    /// Gets the default certificate.
    /// </summary>
    public required string Certificate { get; init; }

    /// <summary>
    /// Gets the UPC certificate - if UPC is enabled in <see cref="CertificateCreationOptions"/>.
    /// </summary>
    public string? UpcCertificate { get; init; }

    /// <summary>
    /// Gets a value indicating whether the result includes a UPC certificate.
    /// </summary>
    [MemberNotNullWhen(true, nameof(UpcCertificate))]
    public bool IsUpc => UpcCertificate is not null;
}

/// <summary>
/// Converts <c>separator</c> tokenized strings to <see cref="KeyUsage"/> instances.
/// </summary>
public static class KeyUsageConverter
{
    /// <summary>
    /// Converts <c>separator</c> tokenized strings to <see cref="KeyUsage"/> instances.
    /// </summary>
    public static KeyUsage FromSeparatedString(char separator, string keyUsages)
    {
        // Null or empty input throws. Tokens are trimmed, unknown ones are ignored, and repeats
        // are harmless because flags are OR-ed. For example, "CERT_DIGITAL_SIGNATURE_KEY_USAGE |
        // CERT_KEY_ENCIPHERMENT_KEY_USAGE" gives DigitalSignature | KeyEncipherment.
        ArgumentException.ThrowIfNullOrEmpty(keyUsages);

        int keyUsageInt = 0;
        foreach (string keyUsage in keyUsages.Split(separator))
        {
            switch (keyUsage.Trim())
            {
                case "CERT_DIGITAL_SIGNATURE_KEY_USAGE":
                    keyUsageInt |= KeyUsage.DigitalSignature;
                    break;
                case "CERT_NON_REPUDIATION_KEY_USAGE":
                    keyUsageInt |= KeyUsage.NonRepudiation;
                    break;
                case "CERT_KEY_ENCIPHERMENT_KEY_USAGE":
                    keyUsageInt |= KeyUsage.KeyEncipherment;
                    break;
                case "CERT_DATA_ENCIPHERMENT_KEY_USAGE":
                    keyUsageInt |= KeyUsage.DataEncipherment;
                    break;
                case "CERT_KEY_AGREEMENT_KEY_USAGE":
                    keyUsageInt |= KeyUsage.KeyAgreement;
                    break;
                case "CERT_KEY_CERT_SIGN_KEY_USAGE":
                    keyUsageInt |= KeyUsage.KeyCertSign;
                    break;
                case "CERT_CRL_SIGN_KEY_USAGE":
                // KeyUsage has a single CRL signing bit, so both names map to it.
                case "CERT_OFFLINE_CRL_SIGN_KEY_USAGE":
                    keyUsageInt |= KeyUsage.CrlSign;
                    break;
                case "CERT_ENCIPHER_ONLY_KEY_USAGE":
                    keyUsageInt |= KeyUsage.EncipherOnly;
                    break;
                case "CERT_DECIPHER_ONLY_KEY_USAGE":
                    keyUsageInt |= KeyUsage.DecipherOnly;
                    break;
            }
        }

        // If no token matched, this is a key usage with no bits set.
        return new KeyUsage(keyUsageInt);
    }
}

/// <summary>
/// The central service for creating and managing certificates.
/// </summary>
public class LocalCertificateService
{
    /// <summary>
    /// The logger instance.
    /// </summary>
    private readonly ILogger<LocalCertificateService> _logger;

    /// <summary>
    /// The user manager instance.
    /// </summary>
    private readonly AppUserManager _userManager;

    /// <summary>
    /// The API client instance.
    /// </summary>
    private readonly LocalCertificateClient _client;

    /// <summary>
    /// Initializes a new instance of the <see cref="LocalCertificateService"/> class.
    /// </summary>
    /// <param name="logger">The logger instance to use.</param>
    /// <param name="userManager">An <see cref="EnrollmentApp.Core.Authentication.AppUserManager"/> instance.</param>
    /// <param name="client">An <see cref="EnrollmentApp.Core.Certificates.Api.LocalCertificateClient"/> instance.</param>
    public LocalCertificateService(ILogger<LocalCertificateService> logger, AppUserManager userManager, LocalCertificateClient client)
    {
        _logger = logger;
        _userManager = userManager;
        _client = client;
    }
    
    /// <summary>
    /// Creates <see cref="CsrProperties"/> from <see cref="CsrSettingsResponseData"/> .
    /// </summary>
    /// <returns>A <see cref="CsrProperties"/> instance.</returns>
    private static CsrProperties GetCsrPropertiesFromResponse(CsrSettingsResponseData data)
    {
        // Only a null KeyUsage becomes an empty usage; an empty string reaches the converter and
        // throws.
        return new CsrProperties
        {
            SubjectDN = new X509Name(data.Subject),
            EmailSAN = data.Email,
            KeyUsage = data.KeyUsage is null ? new(0) : KeyUsageConverter.FromSeparatedString('|', data.KeyUsage),
            EnhancedKeyUsageExtension = data.EnhancedKeyUsageExtension
        };
    }

    /// <summary>
    /// Retrieves the authenticated user or throws if <see langword="null"/> is being returned.
    /// </summary>
    /// <returns>The authenticated user.</returns>
    /// <exception cref="InvalidOperationException" />
    private async Task<ApplicationUser> GetUserOrThrowAsync()
    {
        var user = await _userManager.GetUserAsync();
        // Both the access token and the user secret are passed to every client call, so a user
        // missing either is treated as not signed in.
        if (user is null || !IsAuthenticated(user))
        {
            throw new InvalidOperationException("An authenticated user is required");
        }

        return user;
    }

    /// <summary>
    /// Returns a value indicating whether the specified <paramref name="user"/> is authenticated.
    /// </summary>
    private bool IsAuthenticated(ApplicationUser user)
    {
        return user.AccessToken is not null && user.UserSecret is not null;
    }

    /// <summary>
    /// Retrieves certificates from the <c>Personal</c> certificate store.
    /// </summary>
    public Task<X509Certificate2Collection> GetCertificatesAsync()
    {
        using X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        // Exceptions are logged and returned as a faulted task instead of being thrown from the
        // call. OpenExistingOnly prevents the store from being created if it does not exist.
        try
        {
            store.Open(OpenFlags.OpenExistingOnly);
            return Task.FromResult(store.Certificates);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to read certificate store");
            return Task.FromException<X509Certificate2Collection>(ex);
        }
        finally
        {
            store.Close();
        }
    }

    /// <summary>
    /// Stores a certificate in the <c>Personal</c> certificate store.
    /// </summary>
    public Task<bool> StoreCertificateAsync(X509Certificate2 certificate)
    {
        using X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        // Only CryptographicException becomes false; any other exception is thrown from the call
        // itself, not through the task.
        try
        {
            store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
            store.Add(certificate);
            return Task.FromResult(true);
        }
        catch (CryptographicException ex)
        {
            _logger.LogError(ex, "Failed to store certificate");
            return Task.FromResult(false);
        }
        finally
        {
            store.Close();
        }
    }
    
    /// <summary>
    /// Retrieves CSR settings for the authenticated user's profile.
    /// </summary>
    /// <returns>An <see cref="CsrSettings"/> instance or <see langword="null"/> on failure.</returns>
    public async Task<CsrSettings?> GetCsrSettingsAsync()
    {
        var user = await GetUserOrThrowAsync();
        
        IApiResponse? response;
        // UPC users get their settings from a separate endpoint that returns two CSR definitions.
        if (!user.IsUpc)
        {
            response = await _client.GetCsrSettingsAsync(user.AccessToken, user.UserSecret);
        }
        else
        {
            response = await _client.GetCsrUpcSettingsAsync(user.AccessToken, user.UserSecret);
        }

        if (response is null)
        {
            _logger.LogError("Couldn't retrieve CSR settings");
            return null;
        }

        // Status 1 means success; any other value is logged together with the service's code.
        if (response.Status != 1)
        {
            _logger.LogError("Received error from CSR endpoint - Upc: {IsUpc}, Code: {Code}", user.IsUpc, response.Code);
            return null;
        }

        if (!user.IsUpc)
        {
            // The cast relies on the client returning this concrete type for the chosen endpoint;
            // any other type throws InvalidCastException.
            var regularResponse = (CsrSettingsResponse)response;
            if (regularResponse.Data is null)
            {
                _logger.LogError("Couldn't retrieve CSR settings - empty data");
                return null;
            }

            return new CsrSettings { Csr = GetCsrPropertiesFromResponse(regularResponse.Data) };
        }
        else
        {
            var upcResponse = (CsrUpcSettingsResponse)response;
            // A UPC user needs both CSR definitions, so a partial answer counts as failure.
            if (upcResponse.Data is null || upcResponse.Data.Csr1 is null || upcResponse.Data.Csr2 is null)
            {
                _logger.LogError("Couldn't retrieve CSR settings - empty data or missing CSR");
                return null;
            }

            return new CsrSettings
            {
                Csr = GetCsrPropertiesFromResponse(upcResponse.Data.Csr1),
                UpcCsr = GetCsrPropertiesFromResponse(upcResponse.Data.Csr2)
            };
        }
    }

    /// <summary>
    /// Verifies the specified serial number.
    /// This should be called after <see cref="EnrollmentApp.Core.Services.EnvManager.SetSerialAsync(string)"/>.
    /// </summary>
    /// <param name="serial">The serial number.</param>
    /// <returns><see langword="true"/> on success - <see langword="false"/> otherwise.</returns>
    public async Task<bool> VerifySerialAsync(string serial)
    {
        ArgumentException.ThrowIfNullOrEmpty(serial);

        var user = await GetUserOrThrowAsync();
        
        var response = await _client.VerifySerialAsync(serial, user.AccessToken, user.UserSecret);

        // Only the code "DEVICE_FOUND" counts as success; a null response or any other code gives
        // false. Status is not checked here.
        return response?.Code == "DEVICE_FOUND";
    }

    /// <summary>
    /// Creates a certificate for the authenticated user's profile.
    /// </summary>
    /// <param name="options">Options describing the certificate which should be created.</param>
    /// <returns>A <see cref="CertificateResult"/> instance.</returns>
    /// <remarks>A serial number should be set prior to creating a certificate ( <see cref="EnrollmentApp.Core.Services.EnvManager.SetSerialAsync(string)"/> ).</remarks>
    public async Task<CertificateResult?> CreateCertificateAsync(CertificateCreationOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Csr is null || (options.IsUpc && options.UpcCsr is null))
        {
            throw new ArgumentException("Invalid CertificateCreationOptions - CSR must not be null");
        }
        
        ApplicationUser user = await GetUserOrThrowAsync();
        
        // There are always two slots. Without UPC the second is null and skipped, so responseData
        // holds the default certificate at index 0 and, for UPC, the UPC certificate at index 1.
        string[] signingRequests = [options.Csr, options.UpcCsr!];
        List<string> responseData = new(2);
        
        for (int i = 0; i < signingRequests.Length; i++)
        {
            var csr = signingRequests[i];
            if (csr is not null)
            {
                // Requests are sent one after the other. If the second fails, the first
                // certificate has already been issued, yet null is returned and the database
                // update below is skipped.
                GenerateCertificateResponse? response = await _client.GenerateCertificateAsync(csr, user.AccessToken, user.UserSecret);
                if (response is null)
                {
                    _logger.LogError("Failed to create certificate [{Index}]", i);
                    return null;
                }

                if (response.Status != 1)
                {
                    _logger.LogError("Received error when creating certificate [{Index}] - Code: {Code}", i, response.Code);
                    return null;
                }

                if (response.Data is null)
                {
                    _logger.LogError("Failed to create certificate - empty data");
                    return null;
                }

                responseData.Add(response.Data);
            }
        }
        
        // Runs once, only after every request has succeeded. Success also requires RequestState
        // "done".
        UpdateDatabaseResponse? updateDbResponse = await _client.UpdateDatabaseAsync(user.AccessToken, user.UserSecret);
        if (updateDbResponse is null)
        {
            _logger.LogError("Failed to update database after creating the certificate");
            return null;
        }

        if (updateDbResponse.Status != 1 || updateDbResponse.Data?.RequestState != LocalCertificateRequestStates.Done)
        {
            _logger.LogError("Failed to update database after creating the certificate - Code: {Code}", updateDbResponse.Code);
            return null;
        }

        // IsUpc means both CSRs were sent, and each either added an entry or returned early, so
        // index 1 exists.
        if (options.IsUpc)
        {
            return new CertificateResult
            {
                Certificate = responseData[0],
                UpcCertificate = responseData[1]
            };
        }

        return new CertificateResult
        {
            Certificate = responseData[0]
        };
    }
}
