/*
 * Wraps the local certificate HTTP API. Each public method builds a fresh request message, adds
 * JSON content where needed and, for every call except login, the UserAccessToken and UserSecret
 * headers. It then passes the message to MakeRequestAsync. That method sends it on the instance's
 * HttpClient, reads the body as text and deserializes it, logging and returning null on an empty
 * body or any exception. Callers therefore get null for every failure and must check the status
 * fields of the returned models themselves.
 */
using EnrollmentApp.Core.Certificates.Api.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace EnrollmentApp.Core.Certificates.Api
{
    /// <summary>
    /// Cached LoggerMessage delegates with fixed event ids 1, 2, 3 and 255, exposed as extension
    /// methods on the client's logger.
    /// </summary>
    internal static class LocalCertificateClientLogging
    {
        public static readonly Action<ILogger, Exception?> Template_FailedToMakeRequest =
            LoggerMessage.Define(LogLevel.Error, 1, "Failed to make request");

        public static readonly Action<ILogger, Exception?> Template_FailedToDeserializeJson =
            LoggerMessage.Define(LogLevel.Error, 2, "Failed to deserialize response");

        public static readonly Action<ILogger, Exception?> Template_EmptyResponseBody =
            LoggerMessage.Define(LogLevel.Error, 3, "Received empty response body");

        public static readonly Action<ILogger, Exception?> Template_OtherError =
            LoggerMessage.Define(LogLevel.Error, 255, "An error occured while trying to access endpoint");

        public static void FailedToMakeRequest(this ILogger<LocalCertificateClient> logger, Exception ex) =>
            Template_FailedToMakeRequest(logger, ex);

        public static void FailedToDeserializeJson(this ILogger<LocalCertificateClient> logger, Exception ex) =>
            Template_FailedToDeserializeJson(logger, ex);

        public static void EmptyResponseBody(this ILogger<LocalCertificateClient> logger) =>
            Template_EmptyResponseBody(logger, null);

        public static void OtherError(this ILogger<LocalCertificateClient> logger, Exception ex) =>
            Template_OtherError(logger, ex);
    }

    public class LocalCertificateClient
    {
        private readonly ILogger<LocalCertificateClient> _logger;
        protected readonly IOptions<LocalCertificateApiOptions> Options;
        
        /// <summary>
        /// Static, so one handler and its connection pool serve every client instance. It is
        /// created in the static constructor before any instance exists.
        /// </summary>
        private static readonly HttpClientHandler RestHandler;
        protected readonly HttpClient RestClient = new HttpClient(RestHandler);
        
        protected string BaseQscdUrl { get; }

        private const string SignInEndpoint = "/login";
        /// <summary>
        /// Endpoints are built by plain string concatenation into absolute URLs, so a base of X
        /// gives X/login. A base that ends in a slash would give a double slash.
        /// </summary>
        private string GetSignInEndpoint() => BaseQscdUrl + SignInEndpoint;

        private const string CheckSerialEndpoint = "/checkSerial";
        private string GetCheckSerialEndpoint() => BaseQscdUrl + CheckSerialEndpoint;

        private const string CSRSettingsEndpoint = "/getCsrData";
        private const string CSRSettingsUpcEndpoint = "/getCsrDataUPC";
        /// <summary>
        /// true selects the UPC path and false the plain one; certificate generation below uses the
        /// same pattern.
        /// </summary>
        private string GetCSRSettingsEndpoint(bool upc) => BaseQscdUrl + (upc ? CSRSettingsUpcEndpoint : CSRSettingsEndpoint);

        private const string GenerateCertificateEndpoint = "/generateCertificate";
        private const string GenerateCertificateUpcEndpoint = "/generateCertificateUPC";
        private string GetGenerateCertificateEndpoint(bool upc) => BaseQscdUrl + (upc ? GenerateCertificateUpcEndpoint : GenerateCertificateEndpoint);

        private const string UpdateDatabaseEndpoint = "/updateDatabase";
        private string GetUpdateDatabaseEndpoint() => BaseQscdUrl + UpdateDatabaseEndpoint;

        public LocalCertificateClient(ILogger<LocalCertificateClient> logger, IOptions<LocalCertificateApiOptions> options)
        {
            _logger = logger;

            Options = options;

            // Fails construction early for a null, empty or whitespace base URL. new Uri below
            // still throws if the value is not an absolute URI.
            if(string.IsNullOrWhiteSpace(Options.Value.BaseQscdUrl))
            {
                throw new InvalidOperationException("Base QSCD url cannot be null");
            }

            BaseQscdUrl = Options.Value.BaseQscdUrl;

            RestClient = new HttpClient(RestHandler)
            {
                BaseAddress = new Uri(BaseQscdUrl)
            };

            // These default headers go on every request sent by this instance; only the two
            // per-user headers are added to each message.
            RestClient.DefaultRequestHeaders.Accept.Clear();
            RestClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
            // Falls back to a fixed agent string when none is configured.
            RestClient.DefaultRequestHeaders.Add("User-Agent", Options.Value.UserAgent ?? "CertificateInstaller");
            RestClient.DefaultRequestHeaders.Add("ApiKey", Options.Value.ApiKey);

            RestClient.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true
            };
            // false keeps connections open for reuse between calls.
            RestClient.DefaultRequestHeaders.ConnectionClose = false;
        }

        static LocalCertificateClient()
        {
            // Configure HttpClient and base request message for the API
            RestHandler = new HttpClientHandler();
            // With Manual, the handler sends no client certificate unless one is added to its
            // ClientCertificates collection.
            RestHandler.ClientCertificateOptions = ClientCertificateOption.Manual;
            // Gzip and deflate responses are decompressed before MakeRequestAsync reads the text.
            RestHandler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        }

        /// <summary>
        /// Uses the default JsonSerializer options, so property names come from each model's
        /// JsonPropertyName attributes. For example, GenerateCertificateRequest becomes an object
        /// with a single CSR key.
        /// </summary>
        private static HttpContent AsContent<T>(T @object) =>
            new StringContent(JsonSerializer.Serialize(@object), Encoding.UTF8, "application/json");

        protected async Task<T?> MakeRequestAsync<T>(HttpRequestMessage requestMessage) where T : class
        {
            try
            {
                var response = await RestClient.SendAsync(requestMessage);
                // The status code is not checked, so any non-empty body, including one from an
                // error response, goes on to deserialization.
                var rawResponse = await response.Content.ReadAsStringAsync();

                // An empty body returns null. A body holding the JSON literal null also ends as
                // null, from the deserializer.
                if (string.IsNullOrEmpty(rawResponse))
                {
                    _logger.EmptyResponseBody();
                    return default;
                }

                // Default options match property names case-sensitively, so the JSON keys must
                // match the models' names exactly.
                return JsonSerializer.Deserialize<T>(rawResponse);
            }
            
            catch (HttpRequestException ex)
            {
                _logger.FailedToMakeRequest(ex);
                return default;
            }

            catch (JsonException ex)
            {
                _logger.FailedToDeserializeJson(ex);
                return default;
            }

            catch (Exception ex)
            {
                // Also catches timeouts and cancellations, which HttpClient raises as
                // TaskCanceledException, so these return null too.
                _logger.OtherError(ex);
                return default;
            }
        }

        /// <summary>
        /// Posts the reference and password as JSON. This is the only call here that is sent
        /// without the per-user headers.
        /// </summary>
        public async Task<LoginResponse?> LoginAsync(string userReference, string userPassword)
        {
            var request = new LoginRequest
            {
                Reference = userReference,
                Password = userPassword
            };

            // Each call builds a new HttpRequestMessage because a message can be sent only once.
            var message = new HttpRequestMessage(HttpMethod.Post, GetSignInEndpoint())
            {
                Content = AsContent(request)
            };

            return await MakeRequestAsync<LoginResponse>(message);
        }

        public async Task<SerialResponse?> VerifySerialAsync(string serial, string userAccessToken, string userSecret)
        {
            var request = new SerialRequest
            {
                Serial = serial
            };

            var message = new HttpRequestMessage(HttpMethod.Post, GetCheckSerialEndpoint())
            {
                Content = AsContent(request)
            };

            message.Headers.Add("UserAccessToken", userAccessToken);
            message.Headers.Add("UserSecret", userSecret);

            return await MakeRequestAsync<SerialResponse>(message);
        }

        public async Task<CsrSettingsResponse?> GetCsrSettingsAsync(string userAccessToken, string userSecret)
        {
            // A GET with no body; only the two user headers identify the caller.
            var message = new HttpRequestMessage(HttpMethod.Get, GetCSRSettingsEndpoint(false));
            message.Headers.Add("UserAccessToken", userAccessToken);
            message.Headers.Add("UserSecret", userSecret);

            return await MakeRequestAsync<CsrSettingsResponse>(message);
        }

        public async Task<CsrUpcSettingsResponse?> GetCsrUpcSettingsAsync(string userAccessToken, string userSecret)
        {
            var message = new HttpRequestMessage(HttpMethod.Get, GetCSRSettingsEndpoint(true));
            message.Headers.Add("UserAccessToken", userAccessToken);
            message.Headers.Add("UserSecret", userSecret);

            return await MakeRequestAsync<CsrUpcSettingsResponse>(message);
        }

        /// <summary>
        /// The PEM text is sent unchanged under the CSR key.
        /// </summary>
        public async Task<GenerateCertificateResponse?> GenerateCertificateAsync(string pemEncodedCsr, string userAccessToken, string userSecret)
        {
            var request = new GenerateCertificateRequest
            {
                Csr = pemEncodedCsr
            };

            var message = new HttpRequestMessage(HttpMethod.Post, GetGenerateCertificateEndpoint(false))
            {
                Content = AsContent(request)
            };

            message.Headers.Add("UserAccessToken", userAccessToken);
            message.Headers.Add("UserSecret", userSecret);

            return await MakeRequestAsync<GenerateCertificateResponse>(message);
        }

        /// <summary>
        /// Sends both PEM requests in one body, under CSR1 and CSR2, to the UPC endpoint.
        /// </summary>
        public async Task<GenerateCertificateUpcResponse?> GenerateCertificateUpcAsync(string pemEncodedCsr, string pemEncodedUpcCsr, string userAccessToken, string userSecret)
        {
            var request = new GenerateCertificateUpcRequest
            {
                Csr1 = pemEncodedCsr,
                Csr2 = pemEncodedUpcCsr
            };

            var message = new HttpRequestMessage(HttpMethod.Post, GetGenerateCertificateEndpoint(true))
            {
                Content = AsContent(request)
            };

            message.Headers.Add("UserAccessToken", userAccessToken);
            message.Headers.Add("UserSecret", userSecret);

            return await MakeRequestAsync<GenerateCertificateUpcResponse>(message);
        }

        public async Task<UpdateDatabaseResponse?> UpdateDatabaseAsync(string userAccessToken, string userSecret)
        {
            // A GET carrying only the two user headers.
            var message = new HttpRequestMessage(HttpMethod.Get, GetUpdateDatabaseEndpoint());
            message.Headers.Add("UserAccessToken", userAccessToken);
            message.Headers.Add("UserSecret", userSecret);

            return await MakeRequestAsync<UpdateDatabaseResponse>(message);
        }
    }   
}
