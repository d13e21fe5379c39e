/*
 * Wraps step content in a MudForm and, on initialization, registers itself with the cascading
 * StepperForm under its Step number, so that form must be present. Every validity change of the
 * inner form is reported back through Form.Update. IsValid, Validate and ResetAsync all delegate
 * to the captured MudForm.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace EnrollmentApp.Components.Form;

public class FormStep : ComponentBase
{
    [CascadingParameter]
    public StepperForm? Form { get; set; }
    [CascadingParameter]
    public FormStepInfo StepInfo { get; set; } = null!;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }
    [Parameter]
    public int Step { get; set; }
    [Parameter]
    public EventCallback<FormStepProceedingContext> OnProceed { get; set; } = default!;

    public bool IsValid => InternalForm.IsValid;

    protected MudForm InternalForm { get; set; } = null!;
    protected int AssignedStep { get; set; }
    protected bool ShouldBeVisible => AssignedStep == StepInfo.CurrentStep;

    protected override void OnInitialized()
    {
        Form!.RegisterStep(Step, this);
    }
    protected async Task OnIsValidChanged(bool isValid)
    {
        await Form!.Update(this);
    }

    public void SetStep(int step)
    {
        AssignedStep = step;
    }

    public Task Validate() => InternalForm.Validate();

    public Task ResetAsync() => InternalForm.ResetAsync();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudForm>(0);
        builder.AddComponentParameter(1, "IsValidChanged", EventCallback.Factory.Create<bool>(this, OnIsValidChanged));
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(3, "div");
            // Content is hidden rather than removed, so fields keep their values while another
            // step is active. For example, AssignedStep 2 with CurrentStep 1 sets hidden; with
            // CurrentStep 2 the false value drops the attribute.
            content.AddAttribute(4, "hidden", !ShouldBeVisible);
            content.AddContent(5, ChildContent);
            content.CloseElement();
        }));
        // InternalForm is set only after this renders, so IsValid, Validate and ResetAsync need a
        // rendered step.
        builder.AddComponentReferenceCapture(6, form => InternalForm = (MudForm)form);
        builder.CloseComponent();
    }
}
