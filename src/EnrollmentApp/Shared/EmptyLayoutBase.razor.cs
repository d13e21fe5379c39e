/*
 * Layout base that exposes the injected state provider's shared app state to derived layouts.
 */
using EnrollmentApp.Shared;
using EnrollmentApp.State;
using Microsoft.AspNetCore.Components;

namespace EnrollmentApp.Shared;

public class EmptyLayoutBase : LayoutComponentBase
{
    [Inject] protected AppStateProvider StateProvider { get; init; } = default!;
    protected AppState State => StateProvider.State;
}
