// Stand-in for Syncfusion Blazor's progress button (not served by any registry here: paid licence).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.SplitButtons;

public enum SpinPosition
{
    Center,
}

public enum AnimationEffect
{
    SlideRight,
}

/// <summary>
/// A plain button; HtmlAttributes such as type="submit" land on it.
/// </summary>
public class SfProgressButton : ComponentBase
{
    [Parameter] public string? Content { get; set; }

    [Parameter] public bool EnableProgress { get; set; }

    [Parameter] public string? CssClass { get; set; }

    [Parameter] public bool IsPrimary { get; set; }

    [Parameter] public bool Disabled { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Parameter] public Dictionary<string, object>? HtmlAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddMultipleAttributes(1, HtmlAttributes);
        builder.AddAttribute(2, "class", $"btn {(IsPrimary ? "btn-primary" : "btn-secondary")} {CssClass}");
        builder.AddAttribute(3, "disabled", Disabled);
        builder.AddContent(4, Content);
        builder.CloseElement();
        builder.AddContent(5, ChildContent);
    }
}

/// <summary>Settings only; renders nothing.</summary>
public class ProgressButtonSpinSettings : ComponentBase
{
    [Parameter] public SpinPosition Position { get; set; }
}

/// <summary>Settings only; renders nothing.</summary>
public class ProgressButtonAnimationSettings : ComponentBase
{
    [Parameter] public AnimationEffect Effect { get; set; }
}
