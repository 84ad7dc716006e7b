// Stand-in for Syncfusion Blazor's date picker (not served by any registry here: paid licence).
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Syncfusion.Blazor.Inputs;

namespace Syncfusion.Blazor.Calendars;

/// <summary>
/// A browser date input; a cleared or unreadable date gives default(TValue).
/// </summary>
public class SfDatePicker<TValue> : SfInputBase<TValue>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "input");
        builder.AddAttribute(1, "type", "date");
        builder.AddAttribute(2, "class", $"form-control {FieldCssClass}");
        builder.AddAttribute(3, "value", Value is IFormattable date ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null);
        builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args =>
            ChangeValue(BindConverter.TryConvertTo<TValue>(args.Value, CultureInfo.InvariantCulture, out var value) ? value : default)));
        builder.CloseElement();
    }
}
