// Stand-in for the Local Certificate API server: the contract of DESIGN 3, users from users.json, and a
// CA key made at start that really signs the CSRs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace CertificateApi;

public record CsrData(
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("key_usage")] string KeyUsage,
    [property: JsonPropertyName("enhanced_key_usage")] string[] EnhancedKeyUsage);

public class ApiUser
{
    public required string Reference { get; init; }
    public required string Password { get; init; }
    public required string FirstName { get; init; }
    public required string LastName { get; init; }
    public required string Email { get; init; }
    public bool Upc { get; init; }
    public required string Serial { get; set; }
    /// <summary>open, expired or done.</summary>
    public required string State { get; set; }
    public CsrData[] Csr { get; init; } = [];
}

public static class CertificateApiServer
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Builds the server. Settings: ApiKey (default YOUR_API_KEY) and UsersFile (default users.json
    /// beside the program).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var apiKey = app.Configuration["ApiKey"] ?? "YOUR_API_KEY";
        var usersFile = app.Configuration["UsersFile"] ?? Path.Combine(AppContext.BaseDirectory, "users.json");
        var users = JsonSerializer.Deserialize<List<ApiUser>>(File.ReadAllText(usersFile), JsonOptions)!;
        var sessions = new ConcurrentDictionary<string, (string Secret, ApiUser User)>();
        var ca = CreateAuthority(RSA.Create(2048));

        static IResult Answer(int status, string code, object? data = null) =>
            Results.Json(new { status, code, data });

        app.Use(async (context, next) =>
        {
            if (context.Request.Headers["ApiKey"] != apiKey || string.IsNullOrEmpty(context.Request.Headers.UserAgent))
            {
                await Answer(0, "INVALID_API_KEY").ExecuteAsync(context);
                return;
            }
            await next();
        });

        ApiUser? SignedIn(HttpRequest request) =>
            sessions.TryGetValue(request.Headers["UserAccessToken"].ToString(), out var session)
            && session.Secret == request.Headers["UserSecret"] ? session.User : null;

        // The enrollment calls answer only a signed-in user whose request is not done yet, as /login does.
        IResult ForOpenRequest(HttpRequest request, Func<ApiUser, IResult> answer) =>
            SignedIn(request) is not { } user ? Answer(0, "USER_NOT_AUTHENTICATED")
            : user.State == "done" ? Answer(0, "CERTIFICATE_ALREADY_CREATED")
            : answer(user);

        app.MapPost("/login", (JsonObject body) =>
        {
            var user = users.FirstOrDefault(u => u.Reference == (string?)body["reference"]);
            if (user is null)
                return Answer(0, "REQUEST_NOT_FOUND");
            if (user.Password != (string?)body["password"])
                return Answer(0, "WRONG_MAIL_OR_PW");
            if (user.State == "expired")
                return Answer(0, "REFERENCE_EXPIRED");
            if (user.State == "done")
                return Answer(0, "CERTIFICATE_ALREADY_CREATED");
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            sessions[token] = (secret, user);
            return Answer(1, "LOGGED_IN", new
            {
                email = user.Email, first_name = user.FirstName, last_name = user.LastName,
                userSecret = secret, userAccessToken = token, upc = user.Upc,
            });
        });

        app.MapPost("/checkSerial", (HttpRequest request, JsonObject body) =>
        {
            if (SignedIn(request) is not { } user)
                return Answer(0, "USER_NOT_AUTHENTICATED");
            return user.Serial == (string?)body["serial"]
                ? Answer(1, "DEVICE_FOUND", new { family_name = user.LastName, given_name = user.FirstName, request_info = new { request_state = user.State } })
                : Answer(0, "DEVICE_NOT_FOUND");
        });

        app.MapGet("/getCsrData", (HttpRequest request) =>
            ForOpenRequest(request, user => Answer(1, "CSR_DATA", user.Csr[0])));

        app.MapGet("/getCsrDataUPC", (HttpRequest request) => ForOpenRequest(request, user =>
            user.Upc ? Answer(1, "CSR_DATA", new { csr1 = user.Csr[0], csr2 = user.Csr[1] }) : Answer(0, "UPC_NOT_ENABLED")));

        app.MapPost("/generateCertificate", (HttpRequest request, JsonObject body) => ForOpenRequest(request, user =>
        {
            var certificate = Sign(ca, (string?)body["CSR"]);
            return certificate is null ? Answer(0, "INVALID_CSR") : Answer(1, "CERTIFICATE_CREATED", certificate);
        }));

        app.MapPost("/generateCertificateUPC", (HttpRequest request, JsonObject body) => ForOpenRequest(request, user =>
        {
            var certificate1 = Sign(ca, (string?)body["CSR1"]);
            var certificate2 = Sign(ca, (string?)body["CSR2"]);
            return certificate1 is null || certificate2 is null
                ? Answer(0, "INVALID_CSR")
                : Answer(1, "CERTIFICATE_CREATED", new { certificate1, certificate2 });
        }));

        app.MapGet("/updateDatabase", (HttpRequest request) => ForOpenRequest(request, user =>
        {
            user.State = "done";
            return Answer(1, "DATABASE_UPDATED", new { request_state = user.State });
        }));

        return app;
    }

    private static X509Certificate2 CreateAuthority(RSA key)
    {
        var request = new CertificateRequest("CN=Local Certificate API Stand-in CA", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
    }

    /// <summary>
    /// Issues a certificate with the CSR's subject and extensions, or null for a CSR that does not
    /// load or whose signature does not verify.
    /// </summary>
    private static string? Sign(X509Certificate2 ca, string? csrPem)
    {
        try
        {
            var request = CertificateRequest.LoadSigningRequestPem(csrPem!, HashAlgorithmName.SHA256,
                CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions, RSASignaturePadding.Pkcs1);
            if (!request.CertificateExtensions.OfType<X509SubjectKeyIdentifierExtension>().Any())
                request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
            using var certificate = request.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(2),
                RandomNumberGenerator.GetBytes(16));
            return certificate.ExportCertificatePem();
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException)
        {
            return null;
        }
    }
}
