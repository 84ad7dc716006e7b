/*
 * Drives AddNoteForm through bUnit. Every test renders the form with RenderForm, whose OnSubmit
 * handler stores the submitted NoteModel in _submitted, then works on the rendered markup and
 * checks that field or the markup. A _submitted that is still null after a submit means the form
 * withheld the submission. The tests cover several behaviours: picking an existing type against
 * defining a new one from a subject and an action, cancelling such a definition, and a submit that
 * waits for file reads still running. They also check per-instance file-input ids, lazy loading of
 * the geolocation module, and NoteModel's rule for building a new type.
 */
using System.IO.Pipelines;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using NoteStream.UI.Components.Model;

namespace NoteStream.UI.Components.Tests;

public class AddNoteFormTests : NoteStreamTestContext
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so this starts as null in every test and
    /// only the form's OnSubmit sets it.
    /// </summary>
    private NoteModel? _submitted;

    /// <summary>
    /// CanAddNoteTypes is true so the "Add Note Type" button is rendered, and its text is fixed
    /// here because the tests find that button by its text.
    /// </summary>
    private IRenderedComponent<AddNoteForm> RenderForm() => Render<AddNoteForm>(p => p
        .Add(x => x.NoteTypeDataStoreName, DataStoreName)
        .Add(x => x.CanAddNoteTypes, true)
        .Add(x => x.AddNoteTypeButtonText, "Add Note Type")
        .Add(x => x.OnSubmit, (NoteModel note) => _submitted = note));

    [Fact]
    public async Task Submits_the_picked_type_text_and_date()
    {
        var cut = RenderForm();

        PickNoteType(cut);
        cut.Find("textarea").Input("Checked the gate");
        cut.Find("input[type=date]").Change("2026-12-01");
        await cut.Find("form").SubmitAsync();

        // The picked type arrives in SelectedNoteType ("SiteVisit"), and the date input's
        // yyyy-MM-dd value arrives as a DateTime at midnight.
        Assert.NotNull(_submitted);
        Assert.Equal("SiteVisit", _submitted.SelectedNoteType);
        Assert.Equal("Checked the gate", _submitted.NoteContent);
        Assert.Equal(new DateTime(2026, 12, 1), _submitted.Date);
        // With no file picked, NoteAttachments is an empty collection rather than null.
        Assert.Empty(_submitted.NoteAttachments!);
    }

    [Fact]
    public async Task Without_a_type_Save_is_disabled_and_nothing_is_submitted()
    {
        var cut = RenderForm();
        // The button is found again on every call because each re-render replaces the element, so
        // an element found before a change would show the old state.
        var save = () => cut.Find("button[type=submit]");
        Assert.Equal("Save Note", save().TextContent);
        Assert.True(save().HasAttribute("disabled"));

        PickNoteType(cut);
        Assert.False(save().HasAttribute("disabled"));

        // choosing the placeholder again clears the type
        cut.Find("select").Change("");
        Assert.True(save().HasAttribute("disabled"));
        Assert.Contains("Note type is required", cut.Markup);

        // Submitting while the type is missing must not reach OnSubmit, so _submitted stays null.
        await cut.Find("form").SubmitAsync();
        Assert.Null(_submitted);
    }

    [Fact]
    public async Task A_new_type_needs_both_subject_and_action()
    {
        var cut = RenderForm();
        Button(cut, "Add Note Type").Click();

        // The subject and action inputs are matched by id prefix only.
        cut.Find("[id^=Subject-]").Input("Gate");
        await cut.Find("form").SubmitAsync();
        Assert.Null(_submitted);
        Assert.Contains("Action is required", cut.Markup);
        // With only the subject filled, the submit is rejected and the action input is marked
        // invalid.
        Assert.Contains("is-invalid", cut.Find("[id^=Action-]").ClassName);

        cut.Find("[id^=Action-]").Input("Repaired");
        await cut.Find("form").SubmitAsync();
        // Defining a new type leaves SelectedNoteType null. The new type's Value joins subject and
        // action as "Gate" + "Repaired" = "GateRepaired", and its Description puts a space between
        // them: "Gate Repaired".
        Assert.Null(_submitted!.SelectedNoteType);
        Assert.Equal("GateRepaired", _submitted.NewNoteType!.Value);
        Assert.Equal("Gate Repaired", _submitted.NewNoteType.Description);
    }

    [Fact]
    public async Task Cancel_returns_to_the_picked_type_and_drops_the_new_type()
    {
        var cut = RenderForm();
        PickNoteType(cut);
        Button(cut, "Add Note Type").Click();
        cut.Find("[id^=Subject-]").Input("Gate");

        // a half-defined type is left: the form is valid again for the picked type
        Button(cut, "Cancel").Click();
        // Cancel hides the new-type inputs by putting d-none on the wrapper two levels above the
        // subject input, and it shows the dropdown's wrapper again.
        Assert.Contains("d-none", cut.Find("[id^=Subject-]").ParentElement!.ParentElement!.ClassName);
        Assert.DoesNotContain("d-none", cut.Find("select").ParentElement!.ParentElement!.ClassName);
        Assert.False(cut.Find("button[type=submit]").HasAttribute("disabled"));

        // A second round fills both parts of the new type before cancelling, to show that Cancel
        // drops even a complete new type.
        Button(cut, "Add Note Type").Click();
        cut.Find("[id^=Subject-]").Input("Gate");
        cut.Find("[id^=Action-]").Input("Repaired");
        Button(cut, "Cancel").Click();

        // the dropdown still shows the picked type, so it is saved without picking it again
        await cut.Find("form").SubmitAsync();
        Assert.Equal("SiteVisit", _submitted!.SelectedNoteType);
        Assert.Null(_submitted.NewNoteType);
    }

    [Fact]
    public async Task A_submit_waits_for_files_picked_after_earlier_ones()
    {
        // The first file is uploaded whole. The second is fed through a Pipe, so its read blocks
        // until the test writes the bytes, and the submit is started while that read is still
        // pending.
        var cut = RenderForm();
        PickNoteType(cut);
        var input = cut.FindComponent<InputFile>();
        input.UploadFiles(InputFileContent.CreateFromText("first", "first.txt"));

        var secondFile = new Pipe();
        // OnChange is invoked directly, on the renderer's dispatcher, because UploadFiles would
        // hand over the content at once.
        var picking = cut.InvokeAsync(() => input.Instance.OnChange.InvokeAsync(new InputFileChangeEventArgs(new[] { new PipedBrowserFile("second.txt", secondFile) })));
        var submitting = cut.Find("form").SubmitAsync();
        await secondFile.Writer.WriteAsync("second"u8.ToArray());
        // Completing the writer ends the stream, so the form's read of the second file can finish.
        await secondFile.Writer.CompleteAsync();
        await picking;
        await submitting;

        // Both files appear in the order they were picked, which proves the submit waited for the
        // second read.
        Assert.Equal(new[] { "first.txt", "second.txt" }, _submitted!.NoteAttachments!.Select(a => a.FileName));
    }

    [Fact]
    public void Two_forms_on_a_page_each_label_their_own_file_input()
    {
        string FileInputOf(IRenderedComponent<AddNoteForm> cut)
        {
            // The label's for attribute must match the file input's id, or clicking the label
            // would not open this form's picker.
            var id = cut.Find("label.custom-file-upload-ns").GetAttribute("for");
            Assert.Equal(id, cut.Find("input[type=file]").Id);
            return id!;
        }

        // Two separately rendered forms must give their file inputs different ids.
        Assert.NotEqual(FileInputOf(RenderForm()), FileInputOf(RenderForm()));
    }

    [Fact]
    public async Task GeoLocation_loads_its_module_when_first_asked()
    {
        var coordinates = new Coordinates(4.35m, 50.85m);
        // This registers the module import by its path and a GetCoordinates call on it returning
        // the coordinates. The service resolved below returns those coordinates on its first call.
        JSInterop.SetupModule("./_content/NoteStream.UI.Components/geolocation.js")
            .Setup<Coordinates>("GetCoordinates").SetResult(coordinates);

        Assert.Equal(coordinates, await Services.GetRequiredService<GeoLocationJSModule>().GetCoordinates());
    }

    [Fact]
    public void A_new_type_is_made_only_when_both_parts_are_filled()
    {
        // NewNoteType is null unless both NewSubject and NewAction are set.
        Assert.Null(new NoteModel { NewSubject = "Gate" }.NewNoteType);
        Assert.Null(new NoteModel { NewAction = "Repaired" }.NewNoteType);
    }

    /// <summary>A picked file whose bytes arrive only when the test writes them to the pipe.</summary>
    private sealed class PipedBrowserFile(string name, Pipe content) : IBrowserFile
    {
        public string Name => name;

        public DateTimeOffset LastModified => DateTimeOffset.Now;

        public long Size => 1;

        public string ContentType => "text/plain";

        /// <summary>
        /// Reads come straight from the pipe's reader, so they block until the test writes and end
        /// when the writer completes.
        /// </summary>
        public Stream OpenReadStream(long maxAllowedSize, CancellationToken cancellationToken) => content.Reader.AsStream();
    }
}
