/*
 * Wraps a MudAutocomplete for picking a token device. The device list comes from the Devices
 * parameter, or from the cascading AppState's TokenDevices when Devices is null. Typed text goes
 * through SearchDevices, and each entry is displayed through DeviceToString. A pick goes through
 * OnValueChanged, which stores it and raises SelectedDeviceChanged so a parent can bind
 * SelectedDevice two-way. The adornment button asks the injected AppStateProvider to reload
 * devices, and each later search reads InternalDevices afresh.
 */
using EnrollmentApp.Core.Pkcs;
using EnrollmentApp.Localization.Components;
using EnrollmentApp.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace EnrollmentApp.Components;

public class DeviceSelector : ComponentBase
{
    /// <summary>
    /// SVG path markup handed to AdornmentIcon; clicking that adornment runs OnRefreshClick.
    /// </summary>
    private const string RefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17.65 6.35C16.2 4.9 14.21 4 12 4c-4.42 0-7.99 3.58-7.99 8s3.57 8 7.99 8c3.73 0 6.84-2.55 7.73-6h-2.08c-.82 2.33-3.04 4-5.65 4-3.31 0-6-2.69-6-6s2.69-6 6-6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35z\"/>";

    [CascadingParameter]
    public AppState? State { get; init; }

    [Parameter]
    public IList<AppPkcsTokenDevice>? Devices { get; set; }

    [Parameter]
    public AppPkcsTokenDevice? SelectedDevice { get; set; }

    [Parameter]
    public string? HelperText { get; set; }

    [Parameter]
    public EventCallback<AppPkcsTokenDevice?> SelectedDeviceChanged { get; set; }

    /// <summary>
    /// The localized default is used only when HelperText is null, so an empty string is kept and
    /// shows no helper text.
    /// </summary>
    protected string RealHelperText => HelperText ?? Localizer["DeviceSelector_Helper"];

    [Inject]
    protected AppStateProvider StateProvider { get; init; } = null!;
    [Inject]
    protected IStringLocalizer<ComponentsLocale> Localizer { get; init; } = null!;

    /// <summary>
    /// When Devices is null this dereferences State, so a cascading AppState must then be supplied.
    /// </summary>
    protected IList<AppPkcsTokenDevice>? InternalDevices => Devices ?? State!.TokenDevices;

    /// <summary>
    /// Matches on Name only, case-insensitively, although entries display as "TokenName (Name)".
    /// For example, input "usb" matches a device named "Reader USB", but text found only in
    /// TokenName matches nothing.
    /// </summary>
    protected Task<IEnumerable<AppPkcsTokenDevice>> SearchDevices(string? input, CancellationToken cancellationToken)
    {
        if (InternalDevices is null)
        {
            return Task.FromResult(Enumerable.Empty<AppPkcsTokenDevice>());
        }
        // Blank or whitespace-only input returns the whole list, so an empty box lists every
        // device.
        if (string.IsNullOrWhiteSpace(input))
        {
            return Task.FromResult((IEnumerable<AppPkcsTokenDevice>)InternalDevices);
        }
        return Task.FromResult(InternalDevices.Where(x => x.Name.Contains(input, StringComparison.InvariantCultureIgnoreCase)));
    }

    /// <summary>
    /// TokenName "Card" and Name "Slot 0" give "Card (Slot 0)"; a null device gives an empty
    /// string.
    /// </summary>
    protected string? DeviceToString(AppPkcsTokenDevice device) =>
        device is not null ? $"{device.TokenName} ({device.Name})" : string.Empty;

    /// <summary>
    /// The pick is stored locally before notifying, so this component renders the new value even
    /// when no parent handles SelectedDeviceChanged.
    /// </summary>
    protected async Task OnValueChanged(AppPkcsTokenDevice device)
    {
        SelectedDevice = device;
        await SelectedDeviceChanged.InvokeAsync(device);
    }

    protected async Task OnRefreshClick()
    {
        await StateProvider.ReloadDevicesAsync();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudAutocomplete<AppPkcsTokenDevice>>(0);
        builder.AddComponentParameter(1, "id", "TokenDevice");
        builder.AddComponentParameter(2, "Label", (string)Localizer["DeviceSelector_Label"]);
        builder.AddComponentParameter(3, "ToStringFunc", new Func<AppPkcsTokenDevice, string?>(DeviceToString));
        builder.AddComponentParameter(4, "Variant", Variant.Text);
        builder.AddComponentParameter(5, "SearchFunc", new Func<string?, CancellationToken, Task<IEnumerable<AppPkcsTokenDevice>>>(SearchDevices));
        builder.AddComponentParameter(6, "Strict", false);
        // Clearing the typed text resets the selected value.
        builder.AddComponentParameter(7, "ResetValueOnEmptyText", true);
        builder.AddComponentParameter(8, "Value", SelectedDevice);
        builder.AddComponentParameter(9, "ValueChanged", EventCallback.Factory.Create<AppPkcsTokenDevice>(this, OnValueChanged));
        builder.AddComponentParameter(10, "HelperText", RealHelperText);
        builder.AddComponentParameter(11, "HelperTextOnFocus", false);
        builder.AddComponentParameter(12, "Required", true);
        builder.AddComponentParameter(13, "RequiredError", (string)Localizer["DeviceSelector_RequiredError"]);
        builder.AddComponentParameter(14, "AdornmentIcon", RefreshIcon);
        builder.AddComponentParameter(15, "OnAdornmentClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRefreshClick));
        builder.AddComponentParameter(16, "spellcheck", "false");
        builder.AddComponentParameter(17, "autocomplete", "off");
        builder.AddComponentParameter(18, "aria-autocomplete", "none");
        // Shown instead of the list when SearchDevices returns nothing, such as when
        // InternalDevices is null or no Name contains the input.
        builder.AddAttribute(19, "NoItemsTemplate", (RenderFragment)(noItems =>
        {
            noItems.OpenComponent<MudText>(20);
            noItems.AddComponentParameter(21, "Typo", Typo.subtitle1);
            noItems.AddComponentParameter(22, "Class", "pa-2");
            noItems.AddAttribute(23, "ChildContent", (RenderFragment)(text =>
            {
                text.AddContent(24, (string)Localizer["DeviceSelector_NoDevices"]);
            }));
            noItems.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
