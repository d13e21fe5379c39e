/*
 * Renders one MudTimelineItem for a step, styled by comparing its Step with the cascading
 * StepInfo.CurrentStep. The item's dot shows Icon, and its content shows Title above Text on a
 * flat paper. StepInfo is read only while rendering, so the highlight changes only when this
 * component re-renders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace EnrollmentApp.Components.Form;

public class StepDescriptor : ComponentBase
{
    [CascadingParameter]
    public StepperForm? Form { get; set; }
    [CascadingParameter]
    public FormStepInfo StepInfo { get; set; } = null!;

    [Parameter]
    public string Icon { get; set; } = default!;
    [Parameter]
    public int Step { get; set; }

    [Parameter]
    public string Title { get; set; } = default!;

    [Parameter]
    public string Text { get; set; } = default!;

    /// <summary>
    /// With CurrentStep 2, step 1 is past (medium, primary), step 2 is active (large, primary) and
    /// step 3 is neither (medium, default color).
    /// </summary>
    protected bool IsActivated => Step == StepInfo.CurrentStep;
    protected bool IsPastStep => Step < StepInfo.CurrentStep;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudTimelineItem>(0);
        builder.AddComponentParameter(1, "Variant", Variant.Outlined);
        builder.AddComponentParameter(2, "Size", IsActivated ? Size.Large : Size.Medium);
        builder.AddComponentParameter(3, "Color", IsActivated || IsPastStep ? Color.Primary : Color.Default);
        builder.AddAttribute(4, "ItemDot", (RenderFragment)(dot =>
        {
            dot.OpenComponent<MudIcon>(5);
            dot.AddComponentParameter(6, "Icon", Icon);
            dot.CloseComponent();
        }));
        builder.AddAttribute(7, "ItemContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudPaper>(8);
            content.AddComponentParameter(9, "Elevation", 0);
            // mt-n1 applies a negative top margin to the paper.
            content.AddComponentParameter(10, "Class", "mt-n1");
            content.AddAttribute(11, "ChildContent", (RenderFragment)(paper =>
            {
                paper.OpenComponent<MudText>(12);
                paper.AddComponentParameter(13, "Typo", Typo.h6);
                paper.AddComponentParameter(14, "GutterBottom", true);
                paper.AddAttribute(15, "ChildContent", (RenderFragment)(title => title.AddContent(16, Title)));
                paper.CloseComponent();
                // Whitespace-only markup between title and body; it adds no visible element.
                paper.AddMarkupContent(17, "\r\n            ");
                paper.OpenComponent<MudText>(18);
                paper.AddComponentParameter(19, "Typo", Typo.body1);
                paper.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, Text)));
                paper.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
