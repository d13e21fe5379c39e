/*
 * Carries a proceed flag that is true unless set otherwise.
 */
namespace EnrollmentApp.Components.Form;

public class FormStepProceedingContext
{
    public bool CanProceed { get; set; } = true;
}
