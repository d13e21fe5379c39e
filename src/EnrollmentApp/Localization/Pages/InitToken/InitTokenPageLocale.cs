/*
 * Declares an empty abstract class with no members, which cannot be instantiated.
 */
namespace EnrollmentApp.Localization.Pages.InitToken;

public abstract class InitTokenPageLocale;
