// Stand-in for Syncfusion Blazor's file manager (not served by any registry here: paid licence):
// a toolbar and a table of the files that OnRead answers, with an image preview.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace Syncfusion.Blazor.FileManager;

public enum ViewType
{
    Details,
}

public class ToolBarItemModel
{
    public string? Name { get; set; }
}

public class FileManagerDirectoryContent
{
    public string? Id { get; set; }

    public string? Name { get; set; }

    public long Size { get; set; }

    public DateTime DateModified { get; set; }

    public bool IsFile { get; set; }

    public string? Type { get; set; }
}

public class FileManagerResponse<T>
{
    public T? CWD { get; set; }

    public List<T>? Files { get; set; }
}

public class ReadEventArgs<T>
{
    public string? Path { get; set; }

    public FileManagerResponse<T>? Response { get; set; }
}

public class BeforeImageLoadEventArgs<T>
{
    public T FileDetails { get; set; } = default!;

    public string? ImageUrl { get; set; }
}

public class FileDownloadData<T>
{
    public List<T> DownloadFileDetails { get; set; } = new();
}

public class BeforeDownloadEventArgs<T>
{
    public FileDownloadData<T> DownloadData { get; set; } = new();

    public Stream? FileStream { get; set; }

    public string? DownloadFileName { get; set; }
}

public class BeforeSendEventArgs
{
}

public class FileDragEventArgs<T>
{
    public bool Cancel { get; set; }
}

/// <summary>
/// What the settings components hand to the file manager they sit in.
/// </summary>
internal sealed class FileManagerSettings
{
    public object? Events { get; set; }

    public List<ToolBarItemModel>? ToolbarItems { get; set; }

    public string[]? FileMenuItems { get; set; }
}

public class FileManagerEvents<TValue> : ComponentBase
{
    [CascadingParameter] private FileManagerSettings? Settings { get; set; }

    [Parameter] public EventCallback<object> Created { get; set; }

    [Parameter] public EventCallback<ReadEventArgs<TValue>> OnRead { get; set; }

    [Parameter] public EventCallback<BeforeImageLoadEventArgs<TValue>> BeforeImageLoad { get; set; }

    [Parameter] public EventCallback<BeforeDownloadEventArgs<TValue>> BeforeDownload { get; set; }

    /// <summary>
    /// OnSend, OnFileDragStart and OnFileDragStop are accepted but never raised in this stub, which
    /// sends no requests and has no dragging. Syncfusion's file manager raises them.
    /// </summary>
    [Parameter] public EventCallback<BeforeSendEventArgs> OnSend { get; set; }

    [Parameter] public EventCallback<FileDragEventArgs<TValue>> OnFileDragStart { get; set; }

    [Parameter] public EventCallback<FileDragEventArgs<TValue>> OnFileDragStop { get; set; }

    protected override void OnParametersSet() => Settings!.Events = this;
}

/// <summary>Accepted; no navigation pane is shown.</summary>
public class FileManagerNavigationPaneSettings : ComponentBase
{
    [Parameter] public bool Visible { get; set; }
}

public class FileManagerToolbarSettings : ComponentBase
{
    [CascadingParameter] private FileManagerSettings? Settings { get; set; }

    [Parameter] public List<ToolBarItemModel>? ToolbarItems { get; set; }

    protected override void OnParametersSet() => Settings!.ToolbarItems = ToolbarItems;
}

/// <summary>
/// The File items show as buttons on each file's row.
/// </summary>
public class FileManagerContextMenuSettings : ComponentBase
{
    [CascadingParameter] private FileManagerSettings? Settings { get; set; }

    [Parameter] public string[]? File { get; set; }

    /// <summary>
    /// Folder is accepted but ignored here, so folder rows get no buttons. In Syncfusion's
    /// component, these items form the folder context menu.
    /// </summary>
    [Parameter] public string[]? Folder { get; set; }

    protected override void OnParametersSet() => Settings!.FileMenuItems = File;
}

public class SfFileManager<TValue> : ComponentBase where TValue : FileManagerDirectoryContent
{
    private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp" };

    private readonly FileManagerSettings _settings = new();
    private List<TValue> _files = new();
    private TValue? _selected;
    private string? _imageUrl;

    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;

    [Parameter] public string? ID { get; set; }

    [Parameter] public string? Height { get; set; }

    /// <summary>
    /// View and AllowDragAndDrop are accepted but ignored. The list is always a table and rows
    /// cannot be dragged, whereas Syncfusion's component can switch to a large-icons view and move
    /// files by dragging.
    /// </summary>
    [Parameter] public ViewType View { get; set; }

    [Parameter] public bool ShowFileExtension { get; set; }

    [Parameter] public bool AllowDragAndDrop { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    private FileManagerEvents<TValue>? Events => _settings.Events as FileManagerEvents<TValue>;

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await (Events?.Created.InvokeAsync(null) ?? Task.CompletedTask);
            await RefreshFilesAsync();
        }
    }

    /// <summary>
    /// Reads the root folder again through OnRead.
    /// </summary>
    public async Task RefreshFilesAsync()
    {
        // Only the root is ever read, so folders cannot be opened in this stub. Syncfusion's file
        // manager navigates into folders and reads their paths.
        var args = new ReadEventArgs<TValue> { Path = "/" };
        await (Events?.OnRead.InvokeAsync(args) ?? Task.CompletedTask);

        _files = args.Response?.Files ?? new();
        _selected = null;
        _imageUrl = null;
        StateHasChanged();
    }

    private async Task Select(TValue file)
    {
        _selected = file;
        _imageUrl = null;

        if (file.IsFile && ImageExtensions.Contains(Path.GetExtension(file.Name), StringComparer.OrdinalIgnoreCase) && Events != null)
        {
            var args = new BeforeImageLoadEventArgs<TValue> { FileDetails = file };
            await Events.BeforeImageLoad.InvokeAsync(args);
            _imageUrl = args.ImageUrl;
        }
    }

    /// <summary>
    /// Raises BeforeDownload for the file and hands the stream it sets to the browser.
    /// </summary>
    private async Task Download(TValue file)
    {
        var args = new BeforeDownloadEventArgs<TValue>();
        args.DownloadData.DownloadFileDetails.Add(file);
        await (Events?.BeforeDownload.InvokeAsync(args) ?? Task.CompletedTask);

        if (args.FileStream != null)
        {
            await using var module = await JSRuntime.InvokeAsync<IJSObjectReference>("import", "./_content/Stubs/filemanager.js");
            using var streamReference = new DotNetStreamReference(args.FileStream);
            await module.InvokeVoidAsync("download", args.DownloadFileName, streamReference);
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", ID);
        builder.AddAttribute(2, "class", "e-filemanager border rounded");
        builder.AddAttribute(3, "style", $"height: {Height}; overflow: auto");

        builder.OpenComponent<CascadingValue<FileManagerSettings>>(4);
        builder.AddComponentParameter(5, "Value", _settings);
        builder.AddComponentParameter(6, "IsFixed", true);
        builder.AddComponentParameter(7, "ChildContent", ChildContent);
        builder.CloseComponent();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "p-2 border-bottom");
        foreach (var item in _settings.ToolbarItems ?? new())
        {
            if (item.Name == "Download" && _selected is { IsFile: true } selected)
            {
                AddButton(builder, 10, "Download", () => Download(selected));
            }
            else if (item.Name == "Refresh")
            {
                AddButton(builder, 11, "Refresh", RefreshFilesAsync);
            }
        }
        builder.CloseElement();

        builder.OpenElement(12, "table");
        builder.AddAttribute(13, "class", "table table-sm table-hover mb-0");
        builder.AddMarkupContent(14, "<thead><tr><th>Name</th><th>Date Modified</th><th>Size</th><th></th></tr></thead>");
        builder.OpenElement(15, "tbody");
        foreach (var file in _files)
        {
            builder.OpenElement(16, "tr");
            builder.AddAttribute(17, "class", file == _selected ? "table-active" : null);
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create(this, () => Select(file)));
            builder.OpenElement(19, "td");
            builder.AddContent(20, ShowFileExtension ? file.Name : Path.GetFileNameWithoutExtension(file.Name));
            builder.CloseElement();
            builder.OpenElement(21, "td");
            builder.AddContent(22, file.DateModified.ToString("g"));
            builder.CloseElement();
            builder.OpenElement(23, "td");
            builder.AddContent(24, file.IsFile ? $"{file.Size / 1024.0:0.#} KB" : null);
            builder.CloseElement();
            builder.OpenElement(25, "td");
            if (file.IsFile && (_settings.FileMenuItems ?? Array.Empty<string>()).Contains("Download"))
            {
                AddButton(builder, 26, "Download", () => Download(file));
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        if (_imageUrl != null)
        {
            builder.OpenElement(27, "img");
            builder.AddAttribute(28, "src", _imageUrl);
            builder.AddAttribute(29, "class", "img-fluid p-2");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void AddButton(RenderTreeBuilder builder, int sequence, string text, Func<Task> onClick)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "btn btn-sm btn-outline-secondary me-1");
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create(this, onClick));
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseRegion();
    }
}
