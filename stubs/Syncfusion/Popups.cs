// Stand-in for Syncfusion Blazor's dialog (not served by any registry here: paid licence).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.Popups;

/// <summary>
/// A Bootstrap modal whose content is in the page only while it is visible.
/// </summary>
public class SfDialog : ComponentBase
{
    [Parameter] public string? Width { get; set; }

    [Parameter] public bool IsModal { get; set; }

    [Parameter] public bool ShowCloseIcon { get; set; }

    [Parameter] public bool Visible { get; set; }

    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    private async Task Close()
    {
        // Only the close button closes this stub. Syncfusion's dialog also closes on Escape by
        // default.
        Visible = false;
        await VisibleChanged.InvokeAsync(false);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!Visible)
        {
            return;
        }

        if (IsModal)
        {
            builder.AddMarkupContent(0, "<div class=\"modal-backdrop show\"></div>");
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "modal d-block");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal-dialog");
        builder.AddAttribute(5, "style", $"max-width: {(int.TryParse(Width, out _) ? Width + "px" : Width)}");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-content position-relative");
        if (ShowCloseIcon)
        {
            builder.OpenElement(8, "button");
            builder.AddAttribute(9, "type", "button");
            builder.AddAttribute(10, "class", "btn-close position-absolute top-0 end-0 m-3");
            builder.AddAttribute(11, "aria-label", "Close");
            builder.AddAttribute(12, "onclick", EventCallback.Factory.Create(this, Close));
            builder.CloseElement();
        }
        builder.AddContent(13, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}

/// <summary>Renders the dialog's header and body.</summary>
public class DialogTemplates : ComponentBase
{
    [Parameter] public RenderFragment? Header { get; set; }

    [Parameter] public RenderFragment? Content { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-header");
        builder.AddContent(2, Header);
        builder.CloseElement();
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "modal-body");
        builder.AddContent(5, Content);
        builder.CloseElement();
    }
}

/// <summary>No dialog events are handled; renders nothing.</summary>
public class DialogEvents : ComponentBase
{
}

/// <summary>No dialog buttons are set; renders nothing.</summary>
public class DialogButtons : ComponentBase
{
}
