using NoteStream.UI.Components.Model;

namespace NoteStream.UI.Components.Tests;

public class AddNoteFormTests : NoteStreamTestContext
{
    private NoteModel? _submitted;

    /// <summary>
    /// xUnit makes a new instance per test, so _submitted starts null in each and stays null while
    /// validation blocks a submit.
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
        // The date input takes the yyyy-MM-dd form that the picker reads with the invariant
        // culture.
        cut.Find("input[type=date]").Change("2026-12-01");
        await cut.Find("form").SubmitAsync();

        Assert.NotNull(_submitted);
        Assert.Equal("SiteVisit", _submitted.SelectedNoteType);
        Assert.Equal("Checked the gate", _submitted.NoteContent);
        Assert.Equal(new DateTime(2026, 12, 1), _submitted.Date);
        // No file was picked, so the attachment list is empty, not null.
        Assert.Empty(_submitted.NoteAttachments!);
    }

    [Fact]
    public async Task Without_a_type_Save_is_disabled_and_nothing_is_submitted()
    {
        var cut = RenderForm();
        // A function rather than a stored element, so each assertion sees the button of the latest
        // render.
        var save = () => cut.Find("button[type=submit]");
        Assert.Equal("Save Note", save().TextContent);
        Assert.True(save().HasAttribute("disabled"));

        PickNoteType(cut);
        Assert.False(save().HasAttribute("disabled"));

        // choosing the placeholder again clears the type
        cut.Find("select").Change("");
        Assert.True(save().HasAttribute("disabled"));
        Assert.Contains("Note type is required", cut.Markup);

        await cut.Find("form").SubmitAsync();
        Assert.Null(_submitted);
    }

    [Fact]
    public async Task A_new_type_needs_both_subject_and_action()
    {
        var cut = RenderForm();
        Button(cut, "Add Note Type").Click();

        cut.Find("#Subject").Input("Gate");
        // Subject alone fails validation, so nothing is submitted yet.
        await cut.Find("form").SubmitAsync();
        Assert.Null(_submitted);
        Assert.Contains("Action is required", cut.Markup);
        Assert.Contains("is-invalid", cut.Find("#Action").ClassName);

        cut.Find("#Action").Input("Repaired");
        await cut.Find("form").SubmitAsync();
        // With a new type the picked type is null; the parts join as "Gate" + "Repaired" =
        // "GateRepaired", and with a space for the description.
        Assert.Null(_submitted!.SelectedNoteType);
        Assert.Equal("GateRepaired", _submitted.NewNoteType!.Value);
        Assert.Equal("Gate Repaired", _submitted.NewNoteType.Description);
    }

    [Fact]
    public async Task Cancel_returns_to_the_list_and_drops_the_new_type()
    {
        var cut = RenderForm();
        Button(cut, "Add Note Type").Click();
        cut.Find("#Subject").Input("Gate");
        cut.Find("#Action").Input("Repaired");

        Button(cut, "Cancel").Click();
        // The new-type inputs are hidden by d-none on their grandparent, not removed, which is why
        // #Subject can still be found.
        Assert.Contains("d-none", cut.Find("#Subject").ParentElement!.ParentElement!.ClassName);
        Assert.DoesNotContain("d-none", cut.Find("select").ParentElement!.ParentElement!.ClassName);

        PickNoteType(cut);
        await cut.Find("form").SubmitAsync();
        Assert.Equal("SiteVisit", _submitted!.SelectedNoteType);
        // Cancel dropped Subject and Action, so no new type is built.
        Assert.Null(_submitted.NewNoteType);
    }

    [Fact]
    public void A_new_type_is_made_only_when_both_parts_are_filled()
    {
        // Either part alone gives no new type.
        Assert.Null(new NoteModel { NewSubject = "Gate" }.NewNoteType);
        Assert.Null(new NoteModel { NewAction = "Repaired" }.NewNoteType);
    }
}
