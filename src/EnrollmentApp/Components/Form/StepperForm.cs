/*
 * The form passes itself to descendants as a cascading value, and they call RegisterStep with a
 * step number. Steps are kept sorted by that number, so Back and Next move to the nearest
 * registered number below or above, not by exactly one. FormStepInfo cascades separately, so steps
 * can see which one is current, and Update lets a step trigger a re-render. The render tree puts
 * the Steps fragment in a MudTimeline beside the ChildContent and its buttons.
 */
using EnrollmentApp.Localization.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace EnrollmentApp.Components.Form;

/// <summary>
/// A form in steps: the step descriptors in a timeline beside the current step, with Back, Next and
/// Finish. Next and Finish validate the current step and ask its OnProceed first.
/// </summary>
public class StepperForm : ComponentBase
{
    [Parameter]
    public RenderFragment? Steps { get; set; }
    [Parameter]
    public RenderFragment? ChildContent { get; set; }
    [Parameter]
    public EventCallback OnFinish { get; set; }
    [Parameter]
    public bool Disabled { get; set; }

    [Inject]
    protected IStringLocalizer<ComponentsLocale> Localizer { get; init; } = null!;

    protected FormStepInfo StepInfo { get; } = new();
    /// <summary>
    /// Keyed by step number in ascending order, which IsFirstStep, IsLastStep and the navigation
    /// lookups rely on.
    /// </summary>
    protected SortedDictionary<int, FormStep> FormSteps { get; } = new();

    /// <summary>
    /// With no steps registered, both properties are true, so Back is disabled and Finish is shown.
    /// </summary>
    protected bool IsFirstStep => FormSteps.Count == 0 || StepInfo.CurrentStep <= FormSteps.Keys.First();
    protected bool IsLastStep => FormSteps.Count == 0 || StepInfo.CurrentStep >= FormSteps.Keys.Last();

    public void RegisterStep(int step, FormStep formStep)
    {
        // Registering the same number again replaces the earlier step.
        FormSteps[step] = formStep;
        formStep.SetStep(step);
    }

    public Task Update(FormStep formStep)
    {
        StateHasChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns true when the current number has no registered step; otherwise the step must pass
    /// validation, and then its OnProceed handler must leave the context's CanProceed true.
    /// </summary>
    protected async Task<bool> ProceedAsync()
    {
        if (!FormSteps.TryGetValue(StepInfo.CurrentStep, out var step))
            return true;

        await step.Validate();
        if (!step.IsValid)
            return false;

        var context = new FormStepProceedingContext();
        await step.OnProceed.InvokeAsync(context);
        return context.CanProceed;
    }

    protected async Task OnNextClick()
    {
        // Jumps to the smallest registered number above the current one, so steps 1, 2 and 5 go
        // from 2 to 5; Next is rendered only off the last step, where such a number exists.
        if (await ProceedAsync())
            StepInfo.CurrentStep = FormSteps.Keys.First(step => step > StepInfo.CurrentStep);
    }

    protected void OnBackClick()
    {
        // Moves to the largest registered number below the current one; Back is disabled on the
        // first step, where Last would find no match and throw.
        StepInfo.CurrentStep = FormSteps.Keys.Last(step => step < StepInfo.CurrentStep);
    }

    protected async Task OnFinishClick()
    {
        // OnFinish fires only after the last step passes the same checks that Next applies.
        if (await ProceedAsync())
            await OnFinish.InvokeAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<StepperForm>>(0);
        builder.AddComponentParameter(1, "Value", this);
        // The form instance never changes, so descendants need not be notified when this value is
        // supplied again.
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(form =>
        {
            form.OpenComponent<CascadingValue<FormStepInfo>>(4);
            form.AddComponentParameter(5, "Value", StepInfo);
            form.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(7, "div");
                content.AddAttribute(8, "class", "d-flex gap-4");
                content.OpenComponent<MudTimeline>(9);
                content.AddComponentParameter(10, "TimelinePosition", TimelinePosition.Start);
                content.AddAttribute(11, "ChildContent", Steps);
                content.CloseComponent();
                content.OpenElement(12, "div");
                content.AddAttribute(13, "class", "flex-grow-1");
                content.AddContent(14, ChildContent);
                content.OpenElement(15, "div");
                content.AddAttribute(16, "class", "d-flex justify-end gap-2 mt-4");
                AddButton(content, 17, "StepperForm_Back", "stepper-back", IsFirstStep, Variant.Text, EventCallback.Factory.Create<MouseEventArgs>(this, OnBackClick));
                // Finish replaces Next on the last step, and the two use different sequence
                // numbers, so Blazor treats them as separate buttons instead of turning one into
                // the other.
                if (IsLastStep)
                    AddButton(content, 18, "StepperForm_Finish", "stepper-finish", false, Variant.Filled, EventCallback.Factory.Create<MouseEventArgs>(this, OnFinishClick));
                else
                    AddButton(content, 19, "StepperForm_Next", "stepper-next", false, Variant.Filled, EventCallback.Factory.Create<MouseEventArgs>(this, OnNextClick));
                content.CloseElement();
                content.CloseElement();
                content.CloseElement();
            }));
            form.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The region gives the button its own numbering from 0, which cannot clash with the caller's
    /// sequence numbers.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string textKey, string cssClass, bool disabled, Variant variant, EventCallback<MouseEventArgs> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "Class", cssClass);
        builder.AddComponentParameter(2, "Variant", variant);
        builder.AddComponentParameter(3, "Color", Color.Primary);
        // The form-wide Disabled flag disables every button on top of each button's own state.
        builder.AddComponentParameter(4, "Disabled", disabled || Disabled);
        builder.AddComponentParameter(5, "OnClick", onClick);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(text => text.AddContent(7, Localizer[textKey])));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
