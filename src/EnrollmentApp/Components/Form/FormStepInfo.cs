/*
 * Shared current step number, starting at 1, compared by step components.
 */
namespace EnrollmentApp.Components.Form;

public class FormStepInfo
{
    public int CurrentStep { get; set; } = 1;
}
