/*
 * Declares an empty abstract class with no members, which cannot be instantiated.
 */
namespace EnrollmentApp.Localization.Pages.EnrollCertificate;

public abstract class EnrollCertificatePageLocale;
