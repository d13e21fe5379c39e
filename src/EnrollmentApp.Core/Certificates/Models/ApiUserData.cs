using System.Text.Json.Serialization;

namespace EnrollmentApp.Core.Certificates.Models;

/// <summary>
/// Data which is returned from the Certificate Web API when retrieving user data.
/// </summary>
public class ApiUserData
{
    /// <summary>
    /// The e-mail address associated with the user.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("email")]
    public required string Email { get; set; }

    /// <summary>
    /// The first name of the user.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("first_name")]
    public required string FirstName { get; set; }

    /// <summary>
    /// The last name of the user.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("last_name")]
    public required string LastName { get; set; }

    /// <summary>
    /// The user secret.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("userSecret")]
    public required string UserSecret { get; set; }

    /// <summary>
    /// The user's access token.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("userAccessToken")]
    public required string UserAccessToken { get; set; }

    /// <summary>
    /// Gets a value indicating whether UPC is enabled for the user account.
    /// </summary>
    [JsonRequired]
    [JsonPropertyName("upc")]
    public required bool Upc { get; set; }
}
