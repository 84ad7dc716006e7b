/*
 * Blazor component that shows a record's note timeline, with a details switch and a modal dialog
 * for adding notes. A parent sets the parameters and then calls Load with a record ID. Until Load
 * finishes, a spinner takes the timeline's place and the add button is disabled. Load reads the
 * record through the data list query, builds the attachment folder path from it and asks the
 * timeline to fetch events. Submitting the dialog's form runs OnNoteSubmit, which may store a new
 * note type, uploads the note through NoteStreamAPIService and refreshes the same timeline.
 */
namespace NoteStream.UI.Components.Composed;

using B3.Common.OtherExtensions;
using Components.Internal;
using B3.CQRS.Core.EventStore;
using Humanizer;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Model;
using Services;
using B3.CRUD.DataAccess;
using B3.Data.Core.Dictionaries;
using Syncfusion.Blazor.Popups;
using Syncfusion.Blazor.Spinner;

public class CompactTimelineWithAddNotes : ComponentBase
{
    /// <summary>
    /// Scope attribute added to the HTML elements built below, and also written into the label,
    /// image and style markup strings. If this value changes, those literal strings must change
    /// with it.
    /// </summary>
    private const string CssScope = "b-uu9liqqbb7";

    /// <summary>
    /// Emitted as raw markup at the end of every render. It restyles the header, the primary
    /// button, the switch and the add button, and overrides the timeline's column and group layout.
    /// </summary>
    private const string ComponentStyles = "<style b-uu9liqqbb7>\n    .b3-notes-header {\n        background: #3F3F3F;\n        color: white;\n        padding: 0.5rem;\n        margin-bottom: 10px;\n    }\n\n    .btn-primary {\n        background-color: #108fc8;\n        border-color: #108fc8;\n    }\n\n    .form-check-input:checked {\n        background-color: #108fc8;\n        border-color: #108fc8;\n    }\n\n    /*OVERRIDES:    */\n    .b3-events-timeline__col1 {\n        width: 30px !important;\n        writing-mode: vertical-rl;\n        margin-right: 5px;\n        transform: rotate(180deg);\n        height: 150px;\n    }\n\n    .b3-events-timeline__col2 {\n        width: 30px !important;\n    }\n\n    .b3-events-timeline__group-date-year {\n        padding-bottom: 5px;\n    }\n\n    .b3-events-timeline__group-date {\n        display: flex !important;\n        justify-content: start !important;\n    }\n\n    .b3-user-defined-event__inner_noncompact {\n        width: auto !important;\n        min-width: auto !important;\n    }\n\n    .lead {\n        font-size: 1.0rem;\n    }\n\n    .b3-plus-button {\n        padding-right:16px;\n        display:inline-block;\n    }\n\n    .b3-add-button-icon {\n        vertical-align: middle;\n    }\n\n    .b3-add-button-text {\n        vertical-align: middle;\n    }\n</style>";

    [Inject] private IDataListWrite? DataListWrite { get; set; }

    [Inject] private IDataListQuery DataListQuery { get; set; } = default!;

    [Inject] private IEventStore? EventStore { get; set; }

    [Inject] private IHttpClientFactory? HttpClientFactory { get; set; }

    [Parameter] public string TenantCode { get; set; } = default!;

    [Parameter] public string DataStoreName { get; set; } = default!;

    [Parameter] public string DataListName { get; set; } = default!;

    [Parameter] public string NoteStreamApiUrl { get; set; } = default!;

    [Parameter] public ICollection<string>? FilterEvents { get; set; }

    [Parameter] public EventCallback OnLoaded { get; set; }

    [Parameter] public string NewNoteButtonText { get; set; } = default!;

    [Parameter] public string AddNoteDialogHeaderText { get; set; } = default!;

    [Parameter] public string AddNoteTypeButtonText { get; set; } = default!;

    [Parameter] public string SaveNoteButtonText { get; set; } = default!;

    [Parameter] public string NoEventsText { get; set; } = default!;

    [Parameter] public bool CanAddNoteTypes { get; set; } = default!;

    [Parameter] public string CreatedByUserFriendlyID { get; set; } = default!;
    /// <summary>
    /// Passed straight to the timeline. Null is forwarded unchanged.
    /// </summary>
    [Parameter] public int? MaxEventsCount { get; set; }

    [Parameter] public bool AreDetailsHidden { get; set; }

    /// <summary>
    /// Stays null until Load has filled _record, so the page title and header show no ID before the
    /// first load.
    /// </summary>
    public string? RecordFriendlyID => _record is not null
        ? _record.GetSafeStringValue("FriendlyID")
        : null;

    /// <summary>
    /// Forwarded to the add-note form as its file size limit. It is 25 unless the parent sets it.
    /// </summary>
    [Parameter] public int MaxFileSizeInMB { get; set; } = 25;

    private FileViewer _fileViewer = null!;

    private bool _addNoteDialogVisible = false;

    private bool _isLoading = true;

    /// <summary>
    /// Assigned only through the reference capture in the timeline branch of BuildRenderTree, which
    /// renders only once _isLoading is false.
    /// </summary>
    private APIBasedTimeline _timeline = null!;

    private Guid _recordID = Guid.Empty;

    private bool _areDetailsVisible;
    /// <summary>
    /// Stays null until the first OnParametersSet, so that first pass always copies
    /// AreDetailsHidden into the switch.
    /// </summary>
    private bool? _appliedAreDetailsHidden;
    private IDictionary<string, object> _record = null!;

    /// <summary>
    /// Built in Load as tenant/list/friendly ID. For example, TenantCode "t1", DataListName "Jobs"
    /// and FriendlyID "J-100" give "t1/Jobs/J-100".
    /// </summary>
    private string _noteAttachmentsDirectoryPath = null!;

    /// <summary>
    /// Runs on every parameter update. The details switch is set from AreDetailsHidden only when
    /// that parameter is new or changed, so a parent re-render keeps the user's choice.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Blank or whitespace parameters are replaced with fixed English defaults. This runs on
        // every parameter update, so a parent that later sends a blank value gets the default
        // again.
        if (string.IsNullOrWhiteSpace(NewNoteButtonText))
        {
            NewNoteButtonText = "New Note";
        }

        if (string.IsNullOrWhiteSpace(AddNoteTypeButtonText))
        {
            AddNoteTypeButtonText = "Add Note Type";
        }

        if (string.IsNullOrWhiteSpace(AddNoteDialogHeaderText))
        {
            AddNoteDialogHeaderText = "Add Note";
        }

        if (string.IsNullOrWhiteSpace(SaveNoteButtonText))
        {
            SaveNoteButtonText = "Save Note";
        }

        if (string.IsNullOrWhiteSpace(CreatedByUserFriendlyID))
        {
            CreatedByUserFriendlyID = "Unknown User";
        }

        // Example: on the first pass, null differs from false, so the switch turns on. A later
        // update with the same false leaves any change the user made to the switch in place.
        if (_appliedAreDetailsHidden != AreDetailsHidden)
        {
            _appliedAreDetailsHidden = AreDetailsHidden;
            _areDetailsVisible = !AreDetailsHidden;
        }

        base.OnParametersSet();
    }

    public async Task Load(Guid recordID, CancellationToken cancellationToken)
    {
        // Guid.Empty is rejected before any field changes, so a failed call leaves the previous
        // record shown.
        if (recordID == Guid.Empty)
        {
            throw new ArgumentException(nameof(recordID));
        }

        _recordID = recordID;

        // The whole record is loaded as a field dictionary. Its FriendlyID feeds the attachment
        // path, the header and the note upload.
        _record = await DataListQuery.GetDataList(new DataListItemKey(
            DataStoreName,
            DataListName,
            recordID));

        _noteAttachmentsDirectoryPath = $"{TenantCode}/{DataListName}/{_record.GetSafeStringValue("FriendlyID")}";

        // Clearing the flag enables the add button and swaps the spinner for the timeline on the
        // next render. StateHasChanged asks for that render before the timeline is told to
        // refresh.
        _isLoading = false;

        StateHasChanged();

        await _timeline.RefreshEvents(cancellationToken);

        // The parent is notified only after the record and the first event refresh have both
        // completed. An exception earlier in Load skips this call.
        await OnLoaded.InvokeAsync();
    }

    private void AddNoteButtonClicked()
    {
        _addNoteDialogVisible = true;
    }

    /// <summary>
    /// Runs when the add-note form submits. An exception from the upsert or the upload stops it
    /// before the dialog closes, so the dialog stays open and the timeline is not refreshed.
    /// </summary>
    public async Task OnNoteSubmit(NoteModel newNote)
    {
        if (newNote.NewNoteType is not null)
        {
            // Each new note type is stored as a DefinedList row of type NoteType under a fresh
            // Guid. Submitting the same new type twice therefore writes two rows.
            await DataListWrite!.Upsert(new DataListItemKey(DataStoreName, "DefinedList", Guid.NewGuid()),
                new Dictionary<string, object>
                {
                    { "DefinedListType", "NoteType" },
                    { "DefinedListValue", newNote.NewNoteType.Value },
                    { "DefinedListDescription", newNote.NewNoteType.Description }
                });
        }

        await NoteStreamAPIService.UploadFiles(
            HttpClientFactory!,
            NoteStreamApiUrl,
            TenantCode,
            DataStoreName,
            DataListName,
            RecordFriendlyID!,
            CreatedByUserFriendlyID,
            newNote.SelectedNoteType ?? newNote.NewNoteType?.Value!,
            newNote.NoteContent,
            newNote.Date,
            newNote.Coordinates,
            newNote.NoteAttachments);

        _addNoteDialogVisible = false;

        // Called with CancellationToken.None because submit has no token of its own.
        await _timeline.RefreshEvents(CancellationToken.None);
    }

    /// <summary>
    /// Hand-written render tree. The sequence numbers are constants tied to each source position,
    /// which Blazor's diffing relies on, so new calls need new unique numbers rather than
    /// renumbering existing ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "\n    Note Stream: ");
            title.AddContent(3, RecordFriendlyID);
        }));
        builder.CloseComponent();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "b3-notes-header");
        builder.AddAttribute(6, CssScope);
        builder.AddMarkupContent(7, "\n    Notes for ");
        builder.AddContent(8, DataListName?.HumanizeAndPreserveSpecialCharacters(LetterCasing.Title));
        builder.AddContent(9, " Record: ");
        builder.AddContent(10, RecordFriendlyID);
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "container");
        builder.AddAttribute(13, "style", "min-height:600px");
        builder.AddAttribute(14, CssScope);

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "d-flex justify-content-between");
        builder.AddAttribute(17, CssScope);

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "form-check form-switch mt-1");
        builder.AddAttribute(20, "style", "font-size: 16px");
        builder.AddAttribute(21, CssScope);
        builder.OpenElement(22, "input");
        builder.AddAttribute(23, "class", "form-check-input");
        builder.AddAttribute(24, "type", "checkbox");
        builder.AddAttribute(25, "role", "switch");
        builder.AddAttribute(26, "id", "flexSwitchCheckDefault");
        builder.AddAttribute(27, "checked", _areDetailsVisible);
        builder.AddAttribute(28, "value", BindConverter.FormatValue(_areDetailsVisible));
        // The binder writes the switch state back into _areDetailsVisible. The next render passes
        // its inverse to the timeline as AreDetailsHidden.
        builder.AddAttribute(29, "onchange", EventCallback.Factory.CreateBinder(
            this,
            value => { _areDetailsVisible = value; },
            _areDetailsVisible));
        // Marks checked as the attribute the onchange event updates, so the renderer keeps the
        // browser's checkbox state and the field in agreement.
        builder.SetUpdatesAttributeName("checked");
        builder.AddAttribute(30, CssScope);
        builder.CloseElement();
        builder.AddMarkupContent(31, "<label class=\"form-check-label\" for=\"flexSwitchCheckDefault\" b-uu9liqqbb7>View Details</label>");
        builder.CloseElement();

        builder.OpenElement(32, "div");
        builder.AddAttribute(33, "class", "ms-1 mb-2");
        builder.AddAttribute(34, CssScope);
        builder.OpenElement(35, "button");
        // The button stays disabled until Load has run, because submitting needs RecordFriendlyID.
        builder.AddAttribute(36, "disabled", _isLoading);
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNoteButtonClicked));
        builder.AddAttribute(38, "class", "btn btn-primary b3-plus-button");
        builder.AddAttribute(39, CssScope);
        builder.AddMarkupContent(40, "<img src=\"./_content/NoteStream.UI.Components/plus-18.png\" class=\"b3-add-button-icon\" b-uu9liqqbb7>\n                ");
        builder.OpenElement(41, "span");
        builder.AddAttribute(42, "class", "b3-add-button-text");
        builder.AddAttribute(43, CssScope);
        builder.AddContent(44, NewNoteButtonText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, CssScope);
        // The timeline is not created while loading, so no reference to it exists before the first
        // successful Load.
        if (_isLoading)
        {
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "style", "position: relative");
            builder.AddAttribute(49, CssScope);
            builder.OpenComponent<SfSpinner>(50);
            builder.AddComponentParameter(51, "Visible", true);
            builder.CloseComponent();
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<APIBasedTimeline>(52);
            builder.AddComponentParameter(53, "RecordID", _recordID);
            // Fixed settings: events collapse after 20, and the date range filter is hidden.
            builder.AddComponentParameter(54, "CollapseEventsAfterThisMany", 20);
            builder.AddComponentParameter(55, "NoteAttachmentsDirectoryPath", _noteAttachmentsDirectoryPath);
            builder.AddComponentParameter(56, "NoteStreamApiUrl", NoteStreamApiUrl);
            builder.AddComponentParameter(57, "ShowDateRangeFilter", false);
            builder.AddComponentParameter(58, "DataStoreName", DataStoreName);
            builder.AddComponentParameter(59, "TenantCode", TenantCode);
            builder.AddComponentParameter(60, "AreDetailsHidden", !_areDetailsVisible);
            builder.AddComponentParameter(61, "MaxEventsCount", MaxEventsCount);
            builder.AddComponentParameter(62, "NoEventsText", NoEventsText);
            // Keeps _timeline pointing at the current timeline instance so Load and OnNoteSubmit
            // can call RefreshEvents on it.
            builder.AddComponentReferenceCapture(63, value => _timeline = (APIBasedTimeline)value);
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();

        builder.OpenElement(64, "div");
        builder.AddAttribute(65, CssScope);
        builder.OpenComponent<SfDialog>(66);
        builder.AddComponentParameter(67, "Width", "800");
        builder.AddComponentParameter(68, "IsModal", true);
        builder.AddComponentParameter(69, "ShowCloseIcon", true);
        builder.AddComponentParameter(70, "Visible", _addNoteDialogVisible);
        // Closing through the close icon writes false back into the field. Without this the field
        // would stay true, and the next button click would not change Visible, so the dialog would
        // not reopen.
        builder.AddComponentParameter(71, "VisibleChanged", EventCallback.Factory.Create<bool>(
            this,
            value => { _addNoteDialogVisible = value; }));
        builder.AddAttribute(72, "ChildContent", (RenderFragment)(dialog =>
        {
            dialog.OpenComponent<DialogEvents>(73);
            dialog.CloseComponent();

            dialog.OpenComponent<DialogTemplates>(74);
            dialog.AddAttribute(75, "Header", (RenderFragment)(header =>
            {
                header.OpenElement(76, "div");
                header.AddAttribute(77, CssScope);
                header.AddContent(78, AddNoteDialogHeaderText);
                header.CloseElement();
            }));
            dialog.AddAttribute(79, "Content", (RenderFragment)(content =>
            {
                content.OpenComponent<AddNoteForm>(80);
                content.AddComponentParameter(81, "NoteTypeDataStoreName", DataStoreName);
                content.AddComponentParameter(82, "CaptureGeoLocation", true);
                content.AddComponentParameter(83, "MaxFileSizeInMB", MaxFileSizeInMB);
                content.AddComponentParameter(84, "CanAddNoteTypes", CanAddNoteTypes);
                content.AddComponentParameter(85, "AddNoteTypeButtonText", AddNoteTypeButtonText);
                content.AddComponentParameter(86, "SaveNoteButtonText", SaveNoteButtonText);
                // The form's submit goes to OnNoteSubmit, which closes the dialog after a
                // successful upload.
                content.AddComponentParameter(87, "OnSubmit", EventCallback.Factory.Create<NoteModel>(this, OnNoteSubmit));
                content.CloseComponent();
            }));
            dialog.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // Emitted last on every render, after all other content.
        builder.AddMarkupContent(88, ComponentStyles);
    }
}
