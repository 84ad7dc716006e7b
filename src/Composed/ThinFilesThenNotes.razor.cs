/*
 * Loads one record from a data list and drives a file viewer and an event timeline for it, with a
 * dialog for adding notes. A parent calls Load with a record ID, which fetches the record,
 * refreshes the files and timeline together and then raises OnLoaded. On note submit, a newly
 * defined note type is first stored as a defined-list entry. The note and its attachments are then
 * uploaded through the NoteStream API, and both views are refreshed. The record's FriendlyID,
 * falling back to the record ID, is the folder section used both for uploads and for the
 * attachments path.
 */
using B3.Common.OtherExtensions;
using B3.Data.Core.Dictionaries;
using Microsoft.AspNetCore.Components;
using NoteStream.UI.Components.Internal;
using NoteStream.UI.Components.Model;
using NoteStream.UI.Components.Services;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NoteStream.UI.Components.Composed;

public partial class ThinFilesThenNotes
{
    #region Field & Property Declarations

    private FileViewer _fileViewer;

    private bool _addNoteDialogVisible;

    private bool _isReadyToShowFiles;

    private APIBasedTimeline _timeline;

    private Guid _recordID;

    private bool _areDetailsVisible;

    /// <summary>
    /// Holds the last AreDetailsHidden value applied; being nullable, it differs on the first
    /// OnParametersSet, so visibility is always set once.
    /// </summary>
    private bool? _appliedAreDetailsHidden;

    private IDictionary<string, object> _record;

    [Parameter]
    public string TenantCode { get; set; }

    [Parameter]
    public string DataStoreName { get; set; }

    [Parameter]
    public string DataListName { get; set; }

    [Parameter]
    public string NoteStreamApiUrl { get; set; }

    [Parameter]
    public ICollection<string> FilterEvents { get; set; }

    [Parameter]
    public EventCallback OnLoaded { get; set; }

    [Parameter]
    public int MaxFileSizeInMB { get; set; } = 25;

    [Parameter]
    public int FileViewerHeightInPixels { get; set; } = 400;

    [Parameter]
    public string NewNoteButtonText { get; set; }

    [Parameter]
    public string AddNoteDialogHeaderText { get; set; }

    [Parameter]
    public string AddNoteTypeButtonText { get; set; }

    [Parameter]
    public string SaveNoteButtonText { get; set; }

    [Parameter]
    public string NoEventsText { get; set; }

    [Parameter]
    public bool CanAddNoteTypes { get; set; }

    [Parameter]
    public string CreatedByUserFriendlyID { get; set; }

    [Parameter]
    public int? MaxEventsCount { get; set; }

    [Parameter]
    public bool AreDetailsHidden { get; set; }

    [Inject]
    private B3.Common.Logging.IEventLogger EventLogger { get; set; }

    [Inject]
    private NoteStream.FileStorage.IAzureFileProvider FileProvider { get; set; }

    [Inject]
    private B3.CRUD.DataAccess.IDataListWrite DataListWrite { get; set; }

    [Inject]
    private B3.CRUD.DataAccess.IDataListQuery DataListQuery { get; set; }

    [Inject]
    private NoteStream.Core.Configuration.INoteFileConfiguration NoteFileConfiguration { get; set; }

    [Inject]
    private IHttpClientFactory HttpClientFactory { get; set; }

    /// <summary>
    /// For example, tenant "t1", list "Cases" and FriendlyID "C-7" give "t1/Cases/C-7"; the path
    /// starts with TenantCode, not DataStoreName.
    /// </summary>
    private string NoteAttachmentsDirectoryPath
    {
        get
        {
            return $"{TenantCode}/{DataListName}/{GetCurrentRecordDirectoryPathSection()}";
        }
    }
    #endregion

    #region Override Methods

    /// <summary>
    /// This runs every time the parent sets parameters. Blank labels fall back to defaults, and the
    /// details switch is set from AreDetailsHidden only when that parameter is new or changed, so
    /// whatever the user last toggled stays.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (string.IsNullOrWhiteSpace(this.NewNoteButtonText))
        {
            this.NewNoteButtonText = "New Note";
        }

        if (string.IsNullOrWhiteSpace(this.AddNoteTypeButtonText))
        {
            this.AddNoteTypeButtonText = "Add Note Type";
        }

        if (string.IsNullOrWhiteSpace(this.AddNoteDialogHeaderText))
        {
            this.AddNoteDialogHeaderText = "Add Note";
        }

        if (string.IsNullOrWhiteSpace(this.SaveNoteButtonText))
        {
            this.SaveNoteButtonText = "Save Note";
        }

        if (string.IsNullOrWhiteSpace(this.CreatedByUserFriendlyID))
        {
            this.CreatedByUserFriendlyID = "Unknown User";
        }

        if (this._appliedAreDetailsHidden != this.AreDetailsHidden)
        {
            this._appliedAreDetailsHidden = this.AreDetailsHidden;
            this._areDetailsVisible = !this.AreDetailsHidden;
        }

        base.OnParametersSet();
    }

    #endregion


    #region Event Methods

    public async Task Load(Guid recordID, CancellationToken cancellationToken)
    {
        // An empty ID is rejected before any query, and the exception message is just the
        // parameter name.
        if (recordID == Guid.Empty)
        {
            throw new ArgumentException(nameof(recordID));
        }

        this._recordID = recordID;
        // The record is looked up by matching its "_id" field to the ID's string form; a null
        // result is treated as not found.
        this._record = await this.DataListQuery.GetFirstOneByFieldValue(this.DataStoreName, this.DataListName, "_id", recordID.ToString());
        await this.UpdateUI();

        // For a missing record, the store, list and ID are logged as JSON under the tenant, and
        // the ready flag is set so the view renders without refreshing the timeline or files;
        // OnLoaded is still raised.
        if (this._record == null)
        {
            // add log entry
            this.EventLogger.AddToSystemLog(
                $"Unable to display files and notes: the redord does not exist ({new { DataStoreName = this.DataStoreName, DataListName = this.DataListName, RecordID = recordID }.ToJson()})",
                new B3.Common.Logging.LogMetaData() { TenantCode = this.TenantCode });

            // show an empty record message
            this._isReadyToShowFiles = true;
            await this.UpdateUI();
        }
        else
        {
            var tasks = new List<Task>();
            // On the first successful load the flag is false, so the view is switched to ready and
            // re-rendered instead of calling _fileViewer; on later loads the viewer is refreshed
            // directly alongside the timeline.
            if (this._isReadyToShowFiles)
            {
                // when ready to show then load inline
                tasks.Add(this._fileViewer.RefreshFilesAsync());
            }
            else
            {
                // when not ready to show then render the ready to show view
                this._isReadyToShowFiles = true;
                await this.UpdateUI();
            }

            // do not await the task start up just wait for them to complete so that the two load functions run in parallel for better perf
            tasks.Add(this._timeline.RefreshEvents(cancellationToken));

            // Both refreshes run together; if either throws, the exception leaves Load and
            // OnLoaded is not raised.
            await Task.WhenAll(tasks);
        }

        // invoke on load for any outter system that needs to know when the load is completed
        await this.OnLoaded.InvokeAsync();
    }

    private string GetCurrentRecordDirectoryPathSection()
    {
        // When no FriendlyID string comes back, the record ID is used instead, so uploads and the
        // attachments path share the same folder section.
        return SafeDictionaryValues.GetSafeStringValue(this._record, "FriendlyID") ?? this._recordID.ToString();
    }

    private void AddNoteButtonClicked()
    {
        this._addNoteDialogVisible = true;
    }

    public async Task OnNoteSubmit(NoteModel newNote)
    {
        // A non-null NewNoteType means the user defined a new type; it is stored under a fresh
        // Guid key in the DefinedList list of the same data store, tagged NoteType, before the
        // note itself is uploaded.
        if (newNote.NewNoteType != null)
        {
            await this.DataListWrite.Upsert(new B3.CRUD.DataAccess.DataListItemKey(this.DataStoreName, "DefinedList", Guid.NewGuid()), new Dictionary<string, object>
            {
                { "DefinedListType", "NoteType" },
                { "DefinedListValue", newNote.NewNoteType.Value },
                { "DefinedListDescription", newNote.NewNoteType.Description },
            });
        }

        // The note type sent is the selected type, else the new type's Value, else null; the
        // author is CreatedByUserFriendlyID, which OnParametersSet defaults to "Unknown User".
        await NoteStreamAPIService.UploadFiles(
            this.HttpClientFactory,
            this.NoteStreamApiUrl,
            this.TenantCode,
            this.DataStoreName,
            this.DataListName,
            this.GetCurrentRecordDirectoryPathSection(),
            CreatedByUserFriendlyID,
            newNote.SelectedNoteType ?? newNote.NewNoteType?.Value,
            newNote.NoteContent,
            newNote.Date,
            newNote.Coordinates,
            newNote.NoteAttachments);

        // The dialog closes only after the upload returns, so a failed upload leaves it open and
        // skips both refreshes.
        this._addNoteDialogVisible = false;

        // dont need to wait for timeline to finish before we refresh filesviewer
        await Task.WhenAll(
            this._timeline.RefreshEvents(CancellationToken.None),
            this._fileViewer.RefreshFilesAsync());
    }

    #endregion
}
