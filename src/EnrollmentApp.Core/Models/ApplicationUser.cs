namespace EnrollmentApp.Core.Models;

/// <summary>
/// The signed-in user, as AppUserManager reads it from the authentication state's claims.
/// </summary>
public class ApplicationUser
{
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public string? Email { get; set; }
    public string? AccessToken { get; set; }
    public string? UserSecret { get; set; }
    public bool IsUpc { get; set; }
}
