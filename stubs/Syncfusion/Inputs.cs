// Stand-in for Syncfusion Blazor's inputs (not served by any registry here: paid licence).
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.Inputs;

public enum FloatLabelType
{
    Always,
}

/// <summary>
/// Value binding shared by the input stand-ins. Like Blazor's own inputs, a change raises
/// ValueChanged and then tells the cascading EditContext that ValueExpression's field changed.
/// </summary>
public abstract class SfInputBase<TValue> : ComponentBase
{
    [CascadingParameter] private EditContext? EditContext { get; set; }

    [Parameter] public TValue? Value { get; set; }

    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }

    [Parameter] public Expression<Func<TValue>>? ValueExpression { get; set; }

    /// <summary>
    /// The form's class for the field, e.g. "is-invalid" while it has validation messages.
    /// </summary>
    protected string FieldCssClass =>
        EditContext != null && ValueExpression != null ? EditContext.FieldCssClass(FieldIdentifier.Create(ValueExpression)) : string.Empty;

    protected async Task ChangeValue(TValue? value)
    {
        Value = value;
        await ValueChanged.InvokeAsync(value!);

        if (EditContext != null && ValueExpression != null)
        {
            EditContext.NotifyFieldChanged(FieldIdentifier.Create(ValueExpression));
        }
    }
}

/// <summary>
/// A labelled text input.
/// </summary>
public class SfTextBox : SfInputBase<string>
{
    [Parameter] public string? ID { get; set; }

    [Parameter] public string? Placeholder { get; set; }

    [Parameter] public FloatLabelType FloatLabelType { get; set; }

    /// <summary>
    /// Takes the value on each keystroke rather than when the input loses focus.
    /// </summary>
    [Parameter] public bool ValidateOnInput { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "label");
        builder.AddAttribute(1, "for", ID);
        builder.AddAttribute(2, "class", "form-label");
        builder.AddContent(3, Placeholder);
        builder.CloseElement();

        builder.OpenElement(4, "input");
        builder.AddAttribute(5, "id", ID);
        builder.AddAttribute(6, "class", $"form-control {FieldCssClass}");
        builder.AddAttribute(7, "value", Value);
        builder.AddAttribute(8, ValidateOnInput ? "oninput" : "onchange",
            EventCallback.Factory.Create<ChangeEventArgs>(this, args => ChangeValue(args.Value as string)));
        builder.CloseElement();
    }
}
