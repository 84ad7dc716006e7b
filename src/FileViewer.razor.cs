using B3.Common.OtherExtensions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.JSInterop;
using Syncfusion.Blazor.FileManager;
using System.Net.Http;
using System.Net.Http.Json;
using System.Web;

namespace NoteStream.UI.Components
{
    /// <summary>
    /// Read-only attachment browser built on the Syncfusion file manager. Listing, download and
    /// image preview all go to server endpoints under BaseUrl, and dragging, folder navigation and
    /// the address bar are all suppressed.
    /// </summary>
    public class FileViewer : ComponentBase, IAsyncDisposable
    {
        [Inject] public KeyBoardEventsJSModule KeyBoardEventsJSModule { get; set; }

        #region Syncfusion html element references

        private SfFileManager<FileManagerDirectoryContent> _fileManager;

        #endregion

        #region Syncfusion properties - Built in UI options -> Toolbar items -> Context menu options

        private bool _isFirstFileManagerNavigation = true;

        /// <summary>
        /// Toolbar is limited to these three commands, so no create, rename, delete or upload is
        /// offered.
        /// </summary>
        public List<ToolBarItemModel> ToolbarItems = new List<ToolBarItemModel>()
        {
            new ToolBarItemModel(){Name = "Download"},
            new ToolBarItemModel(){Name = "Refresh"},
            new ToolBarItemModel(){Name = "View"}
        };

        #endregion

        #region Component Parameters

        /// <summary>
        /// The height of this UI component in pixels.
        /// </summary>
        [Parameter]
        public int FileViewerHeightInPixels { get; set; } = 400;

        /// <summary>
        /// The base url for the api server where the endpoints for the file manager component will be looked for. If not provided - / is used which means that the endpoint will have to be on the host which hosts the component. 
        /// </summary>
        [Parameter]
        public string BaseUrl { get; set; }

        /// <summary>
        /// Path to the folder with the files. For example in Windows (or on the Server where it will have to be fixed
        /// to match the filesystem on the server): ./Content/Uploads/17355   <- where 17355 is what we could consider
        /// to be a unique identifier for the record to which the files belong. This folder would be located in the root
        /// of the application
        /// </summary>
        [Parameter]
        public string PathToAllFiles { get; set; }

        /// <summary>
        /// Relative url to the 'get requests' endpoint which returns the collection of file content in the folder
        /// </summary>
        [Parameter]
        public string RelativeOptionsUrl { get; set; }

        /// <summary>
        /// Relative url to the 'download' endpoint which is used when a 'download' request comes from the UI component
        /// </summary>
        [Parameter]
        public string RelativeDownloadUrl { get; set; }

        /// <summary>
        /// Relative url to the 'get image' endpoint which is used when an image is requested.
        /// </summary>
        [Parameter]
        public string RelativeGetImageUrl { get; set; }

        #endregion


        #region Syncfusion configuration

        /// <summary>
        /// Recomputed on every read, so each listing request carries a fresh window: read at 14:00
        /// UTC, dateFromUtc is 02:00 UTC the same day, in round-trip "o" format and URL-encoded.
        /// </summary>
        private string OptionsUrl =>
            $"{BaseUrl.EnsureLastSlash()}{RelativeOptionsUrl}?path={HttpUtility.UrlEncode(PathToAllFiles)}&dateFromUtc={HttpUtility.UrlEncode(DateTimeOffset.UtcNow.AddHours(-12).ToString("o"))}";

        private string GetUrl =>
            $"{BaseUrl.EnsureLastSlash()}{RelativeGetImageUrl}";

        private string DownloadUrl => $"{BaseUrl.EnsureLastSlash()}{RelativeDownloadUrl}";

        private string GetImageUrl =>
            $"{BaseUrl.EnsureLastSlash()}{RelativeGetImageUrl}";

        /// <summary>
        /// Runs after every parameter assignment, so an empty value passed by the parent is
        /// replaced with the default each time, not only on first render.
        /// </summary>
        protected override void OnParametersSet()
        {
            if (string.IsNullOrEmpty(BaseUrl))
                BaseUrl = "/";

            if (RelativeDownloadUrl.IsNullOrEmpty())
                RelativeDownloadUrl = "NoteFileManager/filemanager-download-files";

            if (RelativeGetImageUrl.IsNullOrEmpty())
                RelativeGetImageUrl = "NoteFileManager/GetImage";

            if (RelativeOptionsUrl.IsNullOrEmpty())
                RelativeOptionsUrl = "NoteFileManager/filemanager-directory-content";
        }

        /// <summary>
        /// PathToAllFiles must be present in every parameter set the parent supplies, including
        /// re-renders, or this throws before any parameter is applied.
        /// </summary>
        public override async Task SetParametersAsync(ParameterView parameters)
        {
            if (!parameters.TryGetValue(nameof(PathToAllFiles), out string pathToAllFiles))
                throw new ArgumentException($"Parameter {nameof(PathToAllFiles)} is required", nameof(PathToAllFiles));

            PathToAllFiles = pathToAllFiles;

            // The base call assigns all parameters and then triggers OnParametersSet, where the
            // URL defaults are filled in.
            await base.SetParametersAsync(parameters);
        }

        #region Syncfusion file viewer events

        /// <summary>
        /// The query then holds two "path" values: the encoded PathToAllFiles from OptionsUrl
        /// followed by the file manager's own args.Path. On a non-success status args.Response is
        /// left unset.
        /// </summary>
        private async Task OnReadAsync(ReadEventArgs<FileManagerDirectoryContent> args)
        {
            using var client = new HttpClient();
            var urlWithPath =
                QueryHelpers.AddQueryString(OptionsUrl, "path",
                    args.Path);
            using var response = await client.GetAsync(urlWithPath);

            if (response.IsSuccessStatusCode)
                args.Response =
                    await response.Content
                        .ReadFromJsonAsync<FileManagerResponse<FileManagerDirectoryContent>>();
        }


        /// <summary>
        /// Posts the selected file details wrapped as downloadInput. On success the response body
        /// becomes the download stream, and its name comes from Content-Disposition with quotes
        /// trimmed, so "report.pdf" in quotes becomes report.pdf.
        /// </summary>
        private async Task OnBeforeDownload(BeforeDownloadEventArgs<FileManagerDirectoryContent> args)
        {
            var response = await new HttpClient().PostAsJsonAsync(DownloadUrl,
                new { downloadInput = args.DownloadData.DownloadFileDetails });

            if (response.IsSuccessStatusCode)
            {
                args.FileStream = await response.Content.ReadAsStreamAsync();
                args.DownloadFileName = response.Content.Headers.ContentDisposition?.FileName?.Trim('\"');
            }
            else
            {
                var httpResponse = await response.Content.ReadAsStringAsync();
            }
        }

        /// <summary>
        /// Refresh the file viewer grid. For example after the upload component has been used and 
        /// added the files to the binary storage, we just have to refresh this component and it will load the files from the new location.
        /// </summary>
        public async Task RefreshFilesAsync()
        {
            // The reference is captured only once the file manager has rendered, so a call before
            // then does nothing.
            if (_fileManager != null)
                // Added await to remove CS4014 warning - caller will not wait til task completes and cause UI to hang.
                await _fileManager.RefreshFilesAsync();
        }

        /// <summary>
        /// Preview requests are sent to the image endpoint with the file's Id as the URL-encoded
        /// path value.
        /// </summary>
        private void OnBeforeImageLoad(BeforeImageLoadEventArgs<FileManagerDirectoryContent> args)
        {
            args.ImageUrl = BaseUrl.EnsureLastSlash() + RelativeGetImageUrl + "?path=" +
                            HttpUtility.UrlEncode(args.FileDetails.Id);
        }


        private void OnFileManagerRequestSend(BeforeSendEventArgs args)
        {
        }

        #endregion

        #region Syncfusion file manager events

        /// <summary>
        /// The element id must match the "file-viewer" ID set in BuildRenderTree, or the keyboard
        /// blocking targets nothing.
        /// </summary>
        private async Task OnCreated(object args)
        {
            if (KeyBoardEventsJSModule != null)
                await KeyBoardEventsJSModule.PreventKeyBoardEvents("file-viewer");
        }

        /// <summary>
        /// Cancelled as well as AllowDragAndDrop being false, so no file can be moved by dragging.
        /// </summary>
        public void DragStart(FileDragEventArgs<FileManagerDirectoryContent> args)
        {
            args.Cancel = true;
        }

        private void DragStop(FileDragEventArgs<FileManagerDirectoryContent> args)
        {
            args.Cancel = true;
        }

        #endregion

        #endregion

        #region Markup

        /// <summary>
        /// Hides the address bar, the overlay and the empty-folder placeholder. The
        /// #file-viewer_largeicons selector depends on the component ID staying "file-viewer".
        /// </summary>
        private const string FileViewerStyles = @"<style>
    .e-filemanager .e-address {
        display: none;
    }

    .e-fe-overlay {
        display: none !important;
    }

    .e-empty-inner-content {
        display: none !important;
    }

    .e-empty .e-view-container {
        margin-top: 30px !important;
    }

    #file-viewer_largeicons > div {
        margin-top: 30px !important;
    }

    .e-filemanager .e-large-icons .e-empty-content {
        font-size: 16px !important;
    }
</style>";

        /// <summary>
        /// Sequence numbers are fixed per position so the diff can match frames across renders;
        /// keep them unique and unchanged when editing.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SfFileManager<FileManagerDirectoryContent>>(0);
            builder.AddComponentParameter(1, "Height", $"{FileViewerHeightInPixels}px");
            builder.AddComponentParameter(2, "ID", "file-viewer");
            builder.AddComponentParameter(3, "View", ViewType.Details);
            builder.AddComponentParameter(4, "ShowFileExtension", true);
            builder.AddComponentParameter(5, "AllowDragAndDrop", false);
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<FileManagerEvents<FileManagerDirectoryContent>>(10);
                content.AddComponentParameter(11, "BeforeImageLoad",
                    EventCallback.Factory.Create<BeforeImageLoadEventArgs<FileManagerDirectoryContent>>(this, OnBeforeImageLoad));
                content.AddComponentParameter(12, "OnSend",
                    EventCallback.Factory.Create<BeforeSendEventArgs>(this, OnFileManagerRequestSend));
                content.AddComponentParameter(13, "Created",
                    EventCallback.Factory.Create<object>(this, OnCreated));
                content.AddComponentParameter(14, "OnFileDragStart",
                    EventCallback.Factory.Create<FileDragEventArgs<FileManagerDirectoryContent>>(this, DragStart));
                content.AddComponentParameter(15, "OnFileDragStop",
                    EventCallback.Factory.Create<FileDragEventArgs<FileManagerDirectoryContent>>(this, DragStop));
                content.AddComponentParameter(16, "OnRead",
                    EventCallback.Factory.Create<ReadEventArgs<FileManagerDirectoryContent>>(this, OnReadAsync));
                content.AddComponentParameter(17, "BeforeDownload",
                    EventCallback.Factory.Create<BeforeDownloadEventArgs<FileManagerDirectoryContent>>(this, OnBeforeDownload));
                content.CloseComponent();

                content.OpenComponent<FileManagerNavigationPaneSettings>(20);
                content.AddComponentParameter(21, "Visible", false);
                content.CloseComponent();

                content.OpenComponent<FileManagerToolbarSettings>(30);
                content.AddComponentParameter(31, "ToolbarItems", ToolbarItems);
                content.CloseComponent();

                content.OpenComponent<FileManagerContextMenuSettings>(40);
                content.AddComponentParameter(41, "File", new string[] { "Download" });
                content.AddComponentParameter(42, "Folder", Array.Empty<string>());
                content.CloseComponent();
            }));
            // Supplies _fileManager for RefreshFilesAsync.
            builder.AddComponentReferenceCapture(50,
                reference => _fileManager = (SfFileManager<FileManagerDirectoryContent>)reference);
            builder.CloseComponent();

            // The style block is emitted after the component on every render.
            builder.AddMarkupContent(60, FileViewerStyles);
        }

        #endregion

        #region Dispose strategies

        // See: https://learn.microsoft.com/en-us/dotnet/standard/garbage-collection/implementing-disposeasync
        // And https://docs.microsoft.com/en-gb/dotnet/standard/garbage-collection/implementing-disposeasync#implement-both-dispose-and-async-dispose-patterns

        // This also solves the issue https://github.com/dotnet/aspnetcore/issues/39448

        public async ValueTask DisposeAsync()
        {
            // DisposeAsyncCore makes no JS call, since the scope releases the shared module. A
            // JSDisconnectedException, thrown by JS calls once the circuit is gone, is ignored
            // so disposal still completes.
            try
            {
                await DisposeAsyncCore();
            }
            catch (JSDisconnectedException)
            {
            }

            GC.SuppressFinalize(this);
        }

        public ValueTask DisposeAsyncCore()
        {
            // The module is a scoped service shared by every component in the user's scope, so
            // the scope disposes it when it ends. This viewer only lets go of it.
            KeyBoardEventsJSModule = null;

            return ValueTask.CompletedTask;
        }

        #endregion
    }
}
