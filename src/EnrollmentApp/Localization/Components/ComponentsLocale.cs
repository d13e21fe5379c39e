/*
 * Declares an empty abstract class with no members, which cannot itself be instantiated.
 */
namespace EnrollmentApp.Localization.Components;

public abstract class ComponentsLocale;
