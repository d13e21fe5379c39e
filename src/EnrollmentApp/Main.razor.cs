/*
 * Builds the app's root component tree by hand rather than from markup. Authentication state
 * cascades down to everything inside it, which wraps a Router that finds routable components in
 * this assembly. A matched route renders through RouteView inside MainLayout, and focus then moves
 * to the page's first h1 element. An unmatched address shows an alert paragraph inside the same
 * layout.
 */
using EnrollmentApp.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace EnrollmentApp;

public class Main : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Every component under the router, including the layout and pages, can receive the
        // cascaded authentication state. The sequence numbers are literal constants so the
        // renderer can match frames between renders; they must stay unique within each builder.
        builder.OpenComponent<CascadingAuthenticationState>(0);
        builder.AddAttribute(1, "ChildContent", new RenderFragment(routerBuilder =>
        {
            routerBuilder.OpenComponent<Router>(2);
            routerBuilder.AddComponentParameter(3, "AppAssembly", typeof(Main).Assembly);
            // The Found template runs once per navigation with that route's RouteData.
            routerBuilder.AddAttribute(4, "Found", new RenderFragment<RouteData>(routeData => foundBuilder =>
            {
                foundBuilder.OpenComponent<RouteView>(5);
                foundBuilder.AddComponentParameter(6, "RouteData", routeData);
                foundBuilder.AddComponentParameter(7, "DefaultLayout", typeof(MainLayout));
                foundBuilder.CloseComponent();
                foundBuilder.AddMarkupContent(8, "\r\n            ");
                foundBuilder.OpenComponent<FocusOnNavigate>(9);
                foundBuilder.AddComponentParameter(10, "RouteData", routeData);
                // After each navigation, focus moves to the first element matching this CSS
                // selector.
                foundBuilder.AddComponentParameter(11, "Selector", "h1");
                foundBuilder.CloseComponent();
            }));
            routerBuilder.AddAttribute(12, "NotFound", new RenderFragment(notFoundBuilder =>
            {
                notFoundBuilder.OpenComponent<LayoutView>(13);
                notFoundBuilder.AddComponentParameter(14, "Layout", typeof(MainLayout));
                notFoundBuilder.AddAttribute(15, "ChildContent", new RenderFragment(contentBuilder =>
                {
                    contentBuilder.AddMarkupContent(16, "<p role=\"alert\">Sorry, there's nothing at this address.</p>");
                }));
                notFoundBuilder.CloseComponent();
            }));
            routerBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
