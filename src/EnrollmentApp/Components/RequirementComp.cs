/*
 * Renders a flat MudCard describing one requirement. The card has a heading made of an icon and
 * the title, a body line of Text, and an actions row filled from the Actions fragment. Parameters
 * pass straight into MudBlazor components, and the component keeps no state or logic of its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace EnrollmentApp.Components;

public class RequirementComp : ComponentBase
{
    [Parameter]
    public string Title { get; set; } = default!;
    [Parameter]
    public string? Text { get; set; }
    [Parameter]
    public string? Icon { get; set; }
    [Parameter]
    public Color Color { get; set; }
    [Parameter]
    public RenderFragment? Actions { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudCard>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "m-n1");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(card =>
        {
            card.OpenComponent<MudCardContent>(4);
            card.AddAttribute(5, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudText>(6);
                content.AddComponentParameter(7, "Typo", Typo.h6);
                content.AddAttribute(8, "ChildContent", (RenderFragment)(heading =>
                {
                    heading.OpenComponent<MudIcon>(9);
                    heading.AddComponentParameter(10, "Icon", Icon);
                    // Color tints only the icon; the title and body text keep their default color.
                    heading.AddComponentParameter(11, "Color", Color);
                    heading.CloseComponent();
                    // A literal space separates the icon from the title text.
                    heading.AddContent(12, " ");
                    heading.AddContent(13, Title);
                }));
                content.CloseComponent();
                content.AddMarkupContent(14, "\r\n        ");
                content.OpenComponent<MudText>(15);
                content.AddComponentParameter(16, "Typo", Typo.body1);
                content.AddAttribute(17, "ChildContent", (RenderFragment)(text => text.AddContent(18, Text)));
                content.CloseComponent();
            }));
            card.CloseComponent();
            card.AddMarkupContent(19, "\r\n    ");
            card.OpenComponent<MudCardActions>(20);
            // The actions row is always emitted and stays empty when Actions is null.
            card.AddAttribute(21, "ChildContent", (RenderFragment)(actions => actions.AddContent(22, Actions)));
            card.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
