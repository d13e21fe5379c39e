/*
 * Declares an empty abstract class with no members, which cannot be instantiated.
 */
namespace EnrollmentApp.Localization.Pages.Main;

public abstract class MainPageLocale;
