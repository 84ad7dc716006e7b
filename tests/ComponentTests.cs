/*
 * Tests the smaller NoteStream components (FileViewer, UploadFileButton and APIBasedTimeline) and
 * the service registration, rendered with bUnit on the shared NoteStreamTestContext.
 * RecordingNotesServer runs as a real HTTP endpoint. Its Listing sets the directory content the
 * server returns, and its Requests record each call's path, query and body for the assertions. The
 * context's EventStore seeds events that the timeline then reads. ModuleRuntime replaces
 * IJSRuntime to count the calls made on imported JS modules and to fail any call made after a
 * module is disposed.
 */
using System.Text.Json;
using B3.CQRS.Core.Base;
using B3.CQRS.Core.EventStore;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using NoteStream.Core.Configuration;
using NoteStream.FileStorage;
using NoteStream.UI.Components.Internal;

namespace NoteStream.UI.Components.Tests;

public class ComponentTests : NoteStreamTestContext
{
    [Fact]
    public async Task FileViewer_lists_the_folder_and_previews_an_image_by_its_id()
    {
        await using var server = await RecordingNotesServer.StartAsync();
        // The listing is the JSON the server returns for the folder, and each entry's id is its
        // full path under the folder.
        server.Listing = """{"files":[{"id":"T1/JobSites/J-100/photo.png","name":"photo.png","size":2048,"isFile":true,"type":".png"}]}""";

        var cut = Render<FileViewer>(p => p
            .Add(x => x.BaseUrl, server.Url)
            .Add(x => x.PathToAllFiles, "T1/JobSites/J-100"));
        cut.WaitForAssertion(() => Assert.Contains("photo.png", cut.Markup));

        // Rendering makes exactly one request, for the directory content, with two path values:
        // the folder and "/".
        var listing = Assert.Single(server.Requests);
        Assert.Equal("/NoteFileManager/filemanager-directory-content", listing.Path);
        Assert.Equal(new[] { "T1/JobSites/J-100", "/" }, listing.Query["path"].ToArray());

        cut.Find("tbody tr").Click();
        // Clicking the row previews the image through GetImage, with the entry's id URL-encoded as
        // the path. server.Url already ends with a slash, because the expected text appends
        // "NoteFileManager" straight after it.
        Assert.Equal($"{server.Url}NoteFileManager/GetImage?path=T1%2fJobSites%2fJ-100%2fphoto.png", cut.Find("img").GetAttribute("src"));
    }

    [Fact]
    public async Task FileViewer_removed_leaves_the_shared_keyboard_module_to_later_viewers()
    {
        await using var server = await RecordingNotesServer.StartAsync();
        var jsRuntime = new ModuleRuntime();
        // Registering ModuleRuntime replaces the context's JS runtime for the viewers rendered
        // below.
        Services.AddSingleton<IJSRuntime>(jsRuntime);
        IRenderedComponent<FileViewer> RenderViewer() => Render<FileViewer>(p => p
            .Add(x => x.BaseUrl, server.Url)
            .Add(x => x.PathToAllFiles, "T1/JobSites/J-100"));

        // The first viewer makes one call on its imported module.
        RenderViewer().WaitForAssertion(() => Assert.Equal(1, jsRuntime.KeyBlockingCalls));
        // Disposing the components disposes the first viewer, and with it the module that viewer
        // used.
        await DisposeComponentsAsync();

        // A second call is counted only if the new viewer reaches a live module. Calling a module
        // the first viewer disposed would throw ObjectDisposedException, and the count would stay
        // at 1.
        RenderViewer().WaitForAssertion(() => Assert.Equal(2, jsRuntime.KeyBlockingCalls));
    }

    [Fact]
    public void FileViewer_requires_PathToAllFiles()
    {
        // Without PathToAllFiles, rendering the viewer throws ArgumentException.
        Assert.Throws<ArgumentException>(() => Render<FileViewer>(p => p.Add(x => x.BaseUrl, "http://localhost/")));
    }

    [Fact]
    public async Task UploadFileButton_posts_the_selected_files()
    {
        await using var server = await RecordingNotesServer.StartAsync();
        var cut = Render<UploadFileButton>(p => p
            .Add(x => x.NoteType, "SiteVisit")
            .Add(x => x.NoteTypeDataStoreName, DataStoreName));

        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("a,b", "data.csv", contentType: "text/csv"));
        // Waiting for the file name in the markup ensures the upload has been read before the
        // files are posted.
        cut.WaitForAssertion(() => Assert.Contains("data.csv", cut.Markup));
        // The upload runs on the renderer's dispatcher because it changes component state.
        await cut.InvokeAsync(() => cut.Instance.UploadFilesToNoteStream(server.Url, TenantCode, DataStoreName, DataListName, FriendlyID, "tester", new DateTime(2026, 12, 1)));

        // Exactly one request is made, and its JSON body names the note type and the record's
        // friendly ID and lists the attachments.
        var note = JsonDocument.Parse(Assert.Single(server.Requests).Body).RootElement;
        Assert.Equal("SiteVisit", note.GetProperty("noteType").GetString());
        Assert.Equal(FriendlyID, note.GetProperty("recordFriendlyID").GetString());
        var attachment = Assert.Single(note.GetProperty("attachments").EnumerateArray());
        Assert.Equal("data.csv", attachment.GetProperty("fileName").GetString());
        // The file's bytes travel as a base64 string, which is how System.Text.Json writes a byte
        // array.
        Assert.Equal("a,b"u8.ToArray(), attachment.GetProperty("fileBytes").GetBytesFromBase64());
        Assert.DoesNotContain("There was a problem", cut.Markup);
    }

    [Fact]
    public void UploadFileButton_takes_more_than_ten_files_at_once()
    {
        var cut = Render<UploadFileButton>(p => p
            .Add(x => x.NoteType, "SiteVisit")
            .Add(x => x.NoteTypeDataStoreName, DataStoreName));

        // Eleven files are passed because InputFileChangeEventArgs.GetMultipleFiles throws when it
        // gets more files than its maximum, which is ten by default. All eleven must still reach
        // SelectedAttachments.
        cut.FindComponent<InputFile>().UploadFiles(Enumerable.Range(1, 11)
            .Select(i => InputFileContent.CreateFromText($"row {i}", $"file-{i}.csv", contentType: "text/csv")).ToArray());

        cut.WaitForAssertion(() => Assert.Equal(11, cut.Instance.SelectedAttachments.Length));
    }

    [Fact]
    public void UploadFileButton_reports_a_missing_note_type()
    {
        string? failure = null;
        var cut = Render<UploadFileButton>(p => p
            .Add(x => x.NoteType, "Site'Visit")
            .Add(x => x.NoteTypeDataStoreName, DataStoreName)
            .Add(x => x.SetupFailed, (string message) => failure = message));

        // A note type missing from the data store shows a setup error in the markup.
        Assert.Contains("There was a problem configuring the component.", cut.Markup);
        // The same failure is passed to SetupFailed, with the store name and the note type written
        // out verbatim, apostrophe included.
        Assert.Equal($"Specified note type does not exist. NoteTypeDataStoreName: {DataStoreName}, NoteType: Site'Visit", failure);
    }

    [Fact]
    public void UploadFileButton_requires_its_note_type()
    {
        // Leaving out NoteType makes rendering throw ArgumentNullException.
        Assert.Throws<ArgumentNullException>(() => Render<UploadFileButton>(p => p.Add(x => x.NoteTypeDataStoreName, DataStoreName)));
    }

    [Fact]
    public async Task APIBasedTimeline_points_attachment_links_at_the_notes_service()
    {
        // The event carries stored attachment links, some relative and some absolute, with
        // optional content types and one thumbnail, all grouped by their numeric suffix.
        await EventStore.SaveEventsFor(RecordID, TenantCode, new[] { new UserDefinedEvent
        {
            AggregateID = RecordID,
            EventName = "SiteVisit",
            Created = DateTime.Now,
            UserData = new Dictionary<string, object>
            {
                ["Note"] = "Photos",
                ["AttachmentUrl-0"] = "/files/T1/JobSites/J-100/photo.png",
                ["AttachmentContentType-0"] = "image/png",
                ["AttachmentUrl-1"] = "/files/T1/JobSites/J-100/notes.txt",
                ["AttachmentContentType-1"] = "text/plain",
                ["AttachmentUrl-2"] = "https://elsewhere.test/other.pdf",
                ["AttachmentUrl-3"] = "/files/T1/JobSites/J-100/site.jpg",
                ["AttachmentThumbnailUrl-3"] = "https://thumbnails.test/store/T1/JobSites/J-100/site-thumb.jpg",
                ["AttachmentContentType-3"] = "image/jpeg",
            },
        } }, CancellationToken.None);
        // NoteAttachmentsDirectoryPath decides where each stored link is cut. The part from that
        // directory onward becomes the path sent to the notes service.
        var cut = Render<APIBasedTimeline>(p => p
            .Add(x => x.RecordID, RecordID)
            .Add(x => x.TenantCode, TenantCode)
            .Add(x => x.NoteStreamApiUrl, "http://notes.test")
            .Add(x => x.NoteAttachmentsDirectoryPath, "T1/JobSites/J-100"));

        await cut.InvokeAsync(() => cut.Instance.RefreshEvents(CancellationToken.None));

        // The links come in index order. Image content types go to GetImage with useContentType,
        // and text/plain goes to Download. Index 2 has no content type and does not contain the
        // directory, so it is kept exactly as stored. The base URL has no trailing slash, yet a
        // slash separates it from NoteFileManager.
        Assert.Equal(new[]
        {
            "http://notes.test/NoteFileManager/GetImage?path=T1/JobSites/J-100/photo.png&useContentType=image%2fpng",
            "http://notes.test/NoteFileManager/Download?path=T1/JobSites/J-100/notes.txt",
            "https://elsewhere.test/other.pdf",
            "http://notes.test/NoteFileManager/GetImage?path=T1/JobSites/J-100/site.jpg&useContentType=image%2fjpeg",
        }, cut.FindAll("a").Select(a => a.GetAttribute("href")));
        // the thumbnail is cut at the root directory within its own link
        Assert.Equal("http://notes.test/NoteFileManager/GetImage?path=T1/JobSites/J-100/site-thumb.jpg&useContentType=image%2fjpeg",
            cut.Find("img").GetAttribute("src"));
    }

    [Fact]
    public async Task APIBasedTimeline_without_a_directory_keeps_the_stored_links()
    {
        await EventStore.SaveEventsFor(RecordID, TenantCode, new[] { new UserDefinedEvent
        {
            AggregateID = RecordID,
            EventName = "SiteVisit",
            UserData = new Dictionary<string, object> { ["AttachmentUrl-0"] = "/files/T1/JobSites/J-100/notes.txt" },
        } }, CancellationToken.None);
        var cut = Render<APIBasedTimeline>(p => p
            .Add(x => x.RecordID, RecordID)
            .Add(x => x.TenantCode, TenantCode)
            .Add(x => x.NoteStreamApiUrl, "http://notes.test"));

        await cut.InvokeAsync(() => cut.Instance.RefreshEvents(CancellationToken.None));

        // Without a directory to cut at, the stored relative link is rendered unchanged.
        Assert.Equal("/files/T1/JobSites/J-100/notes.txt", cut.Find("a").GetAttribute("href"));
    }

    [Fact]
    public void AddNoteStreamUIComponents_registers_what_the_components_inject()
    {
        // These resolve from the context's services, which the test name attributes to
        // AddNoteStreamUIComponents.
        Assert.NotNull(Services.GetRequiredService<GeoLocationJSModule>());
        Assert.NotNull(Services.GetRequiredService<KeyBoardEventsJSModule>());
        Assert.IsType<AzureFileProvider>(Services.GetRequiredService<IAzureFileProvider>());
        // The event store and file configuration must be the very instances the context exposes,
        // so the components and the tests share state.
        Assert.Same(EventStore, Services.GetRequiredService<IEventStore>());
        Assert.Same(NoteFileConfiguration, Services.GetRequiredService<INoteFileConfiguration>());
    }

    /// <summary>
    /// A JS runtime whose imported modules refuse calls once disposed, as the framework's do; it
    /// counts the calls that block keys.
    /// </summary>
    private sealed class ModuleRuntime : IJSRuntime
    {
        /// <summary>
        /// This counts every call made on any module this runtime has handed out, whatever the
        /// identifier.
        /// </summary>
        public int KeyBlockingCalls { get; private set; }

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
            InvokeAsync<TValue>(identifier, CancellationToken.None, args);

        /// <summary>
        /// Every import gets a new Module. The cast works only when TValue can hold a Module, such
        /// as IJSObjectReference.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) =>
            ValueTask.FromResult((TValue)(object)new Module(this));

        private sealed class Module(ModuleRuntime runtime) : IJSObjectReference
        {
            private bool _disposed;

            public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args) =>
                InvokeAsync<TValue>(identifier, CancellationToken.None, args);

            public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args)
            {
                // Calls after DisposeAsync throw, which makes reuse of a disposed module visible
                // to the test.
                ObjectDisposedException.ThrowIf(_disposed, this);
                runtime.KeyBlockingCalls++;
                // Every module call completes at once with the default value of TValue.
                return ValueTask.FromResult(default(TValue)!);
            }

            public ValueTask DisposeAsync()
            {
                _disposed = true;
                return ValueTask.CompletedTask;
            }
        }
    }
}
