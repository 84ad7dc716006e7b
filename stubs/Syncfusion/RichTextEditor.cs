// Stand-in for Syncfusion Blazor's rich text editor (not served by any registry here: paid
// licence): a plain text area.
using System.Net;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.RichTextEditor;

public enum ToolbarCommand
{
    Bold, Italic, Underline, StrikeThrough, FontName, FontSize, FontColor, BackgroundColor,
    LowerCase, UpperCase, SuperScript, SubScript, Separator, Formats, Alignments, OrderedList,
    UnorderedList, Outdent, Indent, CreateLink, Image, CreateTable, ClearFormat, Print,
    SourceCode, FullScreen, Undo, Redo,
}

public class ToolbarItemModel
{
    public ToolbarCommand Command { get; set; }
}

/// <summary>Settings only; a text area has no toolbar.</summary>
public class RichTextEditorToolbarSettings : ComponentBase
{
    [Parameter] public List<ToolbarItemModel>? Items { get; set; }
}

public class SfRichTextEditor : ComponentBase
{
    private string _text = string.Empty;

    [Parameter] public bool ShowCharCount { get; set; }

    /// <summary>
    /// AutoSaveOnIdle is accepted but ignored; nothing is saved when idle.
    /// </summary>
    [Parameter] public bool AutoSaveOnIdle { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    public Task<string> GetTextAsync() => Task.FromResult(_text);

    /// <summary>
    /// The text as one XHTML paragraph, line breaks kept.
    /// </summary>
    public Task<string> GetXhtmlAsync() =>
        Task.FromResult($"<p>{WebUtility.HtmlEncode(_text).ReplaceLineEndings("<br />")}</p>");

    /// <summary>
    /// Does nothing in this stub, whereas Syncfusion's editor recalculates its layout here.
    /// </summary>
    public Task RefreshUIAsync() => Task.CompletedTask;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddContent(0, ChildContent);
        builder.OpenElement(1, "textarea");
        builder.AddAttribute(2, "class", "form-control");
        builder.AddAttribute(3, "rows", 6);
        builder.AddAttribute(4, "value", _text);
        builder.AddAttribute(5, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, args => _text = args.Value as string ?? string.Empty));
        builder.CloseElement();

        if (ShowCharCount)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "form-text text-end");
            builder.AddContent(8, _text.Length);
            builder.CloseElement();
        }
    }
}
