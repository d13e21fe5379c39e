/*
 * Holds settings for default credentials and the admin password policy. Members marked required
 * must be set when the object is created.
 */
using EnrollmentApp.Core.Pkcs.Settings;

namespace EnrollmentApp.Options;

public class AppOptions
{
    public required string DefaultAdminPassword { get; set; }
    public required string DefaultDigitalSignaturePUK { get; set; }
    public required TokenPinPolicy AdminPasswordPolicy { get; set; }

    public bool InitializeInLinkedMode { get; set; } = false;
}
