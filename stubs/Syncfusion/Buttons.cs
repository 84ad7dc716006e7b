// Stand-in for Syncfusion Blazor's buttons (not served by any registry here: paid licence).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Syncfusion.Blazor.Buttons;

/// <summary>
/// This stub has only Left and Right; Syncfusion's IconPosition also has Top and Bottom.
/// </summary>
public enum IconPosition
{
    Left,
    Right,
}

/// <summary>
/// A plain Bootstrap button; unmatched attributes such as onclick land on the button.
/// </summary>
public class SfButton : ComponentBase
{
    [Parameter] public string? Content { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Parameter] public bool IsPrimary { get; set; }

    [Parameter] public string? IconCss { get; set; }

    [Parameter] public IconPosition IconPosition { get; set; }

    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }

    [Parameter(CaptureUnmatchedValues = true)] public Dictionary<string, object>? HtmlAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        // Bootstrap classes here; Syncfusion styles its button with its own e-btn and e-primary
        // classes.
        builder.AddAttribute(2, "class", IsPrimary ? "btn btn-primary" : "btn btn-secondary");
        builder.AddAttribute(3, "onclick", OnClick);
        builder.AddMultipleAttributes(4, HtmlAttributes);
        if (IconPosition == IconPosition.Left)
        {
            AddIcon(builder, 5);
        }
        builder.AddContent(6, Content);
        builder.AddContent(7, ChildContent);
        if (IconPosition == IconPosition.Right)
        {
            AddIcon(builder, 8);
        }
        builder.CloseElement();
    }

    private void AddIcon(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", IconCss);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
