// Stand-in for Syncfusion Blazor's spinner (not served by any registry here: paid licence).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.Spinner;

public class SfSpinner : ComponentBase
{
    [Parameter] public bool Visible { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Visible)
        {
            builder.AddMarkupContent(0, "<div class=\"spinner-border text-secondary\" role=\"status\"></div>");
        }
    }
}
