/*
 * Tests the composed components end to end: AddNoteWithDialog, ThinFilesThenNotes and
 * CompactTimelineWithAddNotes. Each test opens the "New Note" dialog, fills the embedded note
 * form, submits it and checks where the note landed. AddNoteWithDialog writes to the event store,
 * and the others post to /AddNote/ForLookup on a RecordingNotesServer. SaveEarlierNote seeds a
 * prior event so the timeline's content can be checked after Load. The dialog must close after a
 * successful save, leaving no form, and stay open when the post fails.
 */
using System.Net;
using System.Text.Json;
using B3.CQRS.Core.Base;
using Microsoft.AspNetCore.Components.Forms;
using NoteStream.UI.Components.Composed;

namespace NoteStream.UI.Components.Tests;

public class ComposedComponentTests : NoteStreamTestContext
{
    /// <summary>
    /// This saves one event on RecordID whose Note text, "Earlier visit", the tests later look for
    /// in the markup.
    /// </summary>
    private Task SaveEarlierNote() => EventStore.SaveEventsFor(RecordID, TenantCode, new[] { new UserDefinedEvent
    {
        AggregateID = RecordID,
        EventName = "SiteVisit",
        UserData = new Dictionary<string, object> { ["Note"] = "Earlier visit" },
        Created = new DateTime(2026, 11, 1),
    } }, CancellationToken.None);

    /// <summary>
    /// Single throws unless exactly one request went to /AddNote/ForLookup, so this also checks
    /// that the note was posted once.
    /// </summary>
    private static JsonElement PostedNote(RecordingNotesServer server) =>
        JsonDocument.Parse(server.Requests.Single(r => r.Path == "/AddNote/ForLookup").Body).RootElement;

    [Fact]
    public async Task AddNoteWithDialog_saves_the_note_as_an_event_on_the_record()
    {
        var cut = Render<AddNoteWithDialog>(p => p
            .Add(x => x.NoteTypeDataStoreName, DataStoreName)
            .Add(x => x.TenantCode, TenantCode)
            .Add(x => x.RecordID, RecordID));
        // The dialog starts closed, so no form is rendered until "New Note" is clicked.
        Assert.Empty(cut.FindAll("form"));

        Button(cut, "New Note").Click();
        PickNoteType(cut);
        cut.Find("textarea").Input("Gate fixed");
        cut.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("report", "report.txt", contentType: "text/plain"));
        // The submit waits until the file's name shows, which means the file has been read.
        cut.WaitForAssertion(() => Assert.Contains("report.txt", cut.Markup));
        await cut.Find("form").SubmitAsync();

        // The note is saved as a single UserDefinedEvent on the record. The note type becomes the
        // EventName, and the text and first attachment are stored under Note and the index-0 keys.
        var saved = Assert.Single(await EventStore.GetEventsFor<UserDefinedEvent>(RecordID, TenantCode, CancellationToken.None));
        Assert.Equal("SiteVisit", saved.EventName);
        Assert.Equal("Gate fixed", saved.UserData!["Note"]);
        Assert.Equal("report.txt", saved.UserData["AttachmentName-0"]);
        Assert.Equal("text/plain", saved.UserData["AttachmentContentType-0"]);
        Assert.Empty(cut.FindAll("form"));
    }

    [Fact]
    public async Task ThinFilesThenNotes_lists_the_timeline_and_posts_a_note_of_a_new_type()
    {
        await using var server = await RecordingNotesServer.StartAsync();
        await SaveEarlierNote();
        var cut = Render<ThinFilesThenNotes>(p => p
            .Add(x => x.TenantCode, TenantCode)
            .Add(x => x.DataStoreName, DataStoreName)
            .Add(x => x.DataListName, DataListName)
            .Add(x => x.NoteStreamApiUrl, server.Url)
            .Add(x => x.CanAddNoteTypes, true));

        // Load reads the record and its timeline, and the seeded note appears. The one request
        // that follows is the file viewer's first directory listing.
        await cut.InvokeAsync(() => cut.Instance.Load(RecordID, CancellationToken.None));
        Assert.Contains("Earlier visit", cut.Markup);
        cut.WaitForAssertion(() => Assert.Single(server.Requests));

        Button(cut, "New Note").Click();
        Button(cut, "Add Note Type").Click();
        cut.Find("[id^=Subject-]").Input("Gate");
        cut.Find("[id^=Action-]").Input("Repaired");
        cut.Find("textarea").Input("Hinge replaced");
        await cut.Find("form").SubmitAsync();

        // Submitting with a new type also adds it to the data store's DefinedList, with value
        // "GateRepaired" and description "Gate Repaired".
        Assert.Equal(1, await DataList.GetScalar<int>(DataStoreName,
            "-select count(*) -from DefinedList -where DefinedListType = 'NoteType' and DefinedListValue = 'GateRepaired' and DefinedListDescription = 'Gate Repaired'"));
        var note = PostedNote(server);
        Assert.Equal(FriendlyID, note.GetProperty("recordFriendlyID").GetString());
        Assert.Equal("GateRepaired", note.GetProperty("noteType").GetString());
        Assert.Equal("Hinge replaced", note.GetProperty("noteContent").GetString());
        // the file viewer reads its folder again
        Assert.Equal(2, server.Requests.Count(r => r.Path.EndsWith("filemanager-directory-content")));
        Assert.Empty(cut.FindAll("form"));
    }

    [Fact]
    public async Task ThinFilesThenNotes_shows_a_missing_record_and_rejects_an_empty_id()
    {
        var loaded = false;
        var cut = Render<ThinFilesThenNotes>(p => p
            .Add(x => x.DataStoreName, DataStoreName)
            .Add(x => x.DataListName, DataListName)
            .Add(x => x.OnLoaded, () => loaded = true));

        // An empty record id throws ArgumentException, which reaches the test through InvokeAsync.
        await Assert.ThrowsAsync<ArgumentException>(() => cut.InvokeAsync(() => cut.Instance.Load(Guid.Empty, CancellationToken.None)));

        // An id with no record still finishes loading: it shows "Record not found" and raises
        // OnLoaded.
        await cut.InvokeAsync(() => cut.Instance.Load(Guid.NewGuid(), CancellationToken.None));
        Assert.Contains("Record not found", cut.Markup);
        Assert.True(loaded);
    }

    [Fact]
    public async Task CompactTimelineWithAddNotes_shows_the_record_and_posts_a_note()
    {
        await using var server = await RecordingNotesServer.StartAsync();
        await SaveEarlierNote();
        var cut = RenderCompactTimeline(server);

        await cut.InvokeAsync(() => cut.Instance.Load(RecordID, CancellationToken.None));
        // The header names the data list and the record, both taken from the loaded record.
        Assert.Contains("Notes for Job Sites Record: J-100", cut.Find(".b3-notes-header").TextContent);
        Assert.Contains("Earlier visit", cut.Markup);

        Button(cut, "New Note").Click();
        PickNoteType(cut);
        cut.Find("textarea").Input("Fence checked");
        await cut.Find("form").SubmitAsync();

        var note = PostedNote(server);
        Assert.Equal(FriendlyID, note.GetProperty("recordFriendlyID").GetString());
        Assert.Equal("SiteVisit", note.GetProperty("noteType").GetString());
        Assert.Equal("Fence checked", note.GetProperty("noteContent").GetString());
        Assert.Empty(cut.FindAll("form"));
    }

    [Fact]
    public async Task A_failed_post_leaves_the_dialog_open()
    {
        await using var server = await RecordingNotesServer.StartAsync();
        // The server answers every request with status 500 from here on, so the note post fails.
        server.Status = HttpStatusCode.InternalServerError;
        var cut = RenderCompactTimeline(server);
        await cut.InvokeAsync(() => cut.Instance.Load(RecordID, CancellationToken.None));

        Button(cut, "New Note").Click();
        PickNoteType(cut);
        await cut.Find("form").SubmitAsync();

        // The post's HttpRequestException is left unhandled and reaches the bUnit renderer.
        Assert.IsType<HttpRequestException>(await Renderer.UnhandledException);

        // After the failure the dialog is still open with its form, so nothing typed is lost.
        Assert.Single(cut.FindAll("form"));
    }

    /// <summary>
    /// This renders the compact timeline against the given server with the context's tenant, store
    /// and list.
    /// </summary>
    private IRenderedComponent<CompactTimelineWithAddNotes> RenderCompactTimeline(RecordingNotesServer server) =>
        Render<CompactTimelineWithAddNotes>(p => p
            .Add(x => x.TenantCode, TenantCode)
            .Add(x => x.DataStoreName, DataStoreName)
            .Add(x => x.DataListName, DataListName)
            .Add(x => x.NoteStreamApiUrl, server.Url));
}
