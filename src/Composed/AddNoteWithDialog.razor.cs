/*
 * Saves a submitted note as one user-defined event in the event store, keyed by the record ID and
 * tenant code. The add-note button opens the dialog and clears the spinner flag. OnNoteSubmit
 * turns the spinner on, builds the event's user data from the note text and each attachment's name
 * and content type, saves the event and then hides the dialog. A cancellation source is shared
 * with the save and is cancelled on Dispose.
 */
using B3.CQRS.Core.Base;
using B3.CQRS.Core.EventStore;
using Microsoft.AspNetCore.Components;
using NoteStream.UI.Components.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NoteStream.UI.Components.Composed;

public partial class AddNoteWithDialog
{
    #region Field & Property Declarations

    private AddNoteForm _addNoteForm;

    private bool _addNoteDialogVisible;

    private bool _isSaveNoteInProgress;

    private CancellationTokenSource _cts = new();

    [Parameter]
    public string NoteTypeDataStoreName { get; set; }

    [Parameter]
    public string DataStoreName { get; set; }

    [Parameter]
    public string DataListName { get; set; }

    [Parameter]
    public string TenantCode { get; set; }

    [Parameter]
    public Guid RecordID { get; set; }

    [Inject]
    private IEventStore EventStore { get; set; }

    #endregion

    #region Event Methods

    private void AddNoteButtonClicked()
    {
        // show a dialog to add notes
        // init the view back to the new note create view
        this._addNoteDialogVisible = true;

        // make sure the spinner is off
        this._isSaveNoteInProgress = false;
    }

    public async Task OnNoteSubmit(NoteModel newNoteData)
    {
        this._isSaveNoteInProgress = true;
        // Each attachment adds two keys suffixed with its zero-based position, so two attachments
        // give AttachmentName-0, AttachmentContentType-0, AttachmentName-1 and
        // AttachmentContentType-1, and the index keeps Dictionary.Add free of duplicate keys.
        var metaData = new Dictionary<string, object>
        {
            { "Note", newNoteData.NoteContent },
        };

        foreach (var (attachment, attachmentIndex) in newNoteData.NoteAttachments.Select((item, index) => (item, index)))
        {
            metaData.Add($"AttachmentName-{attachmentIndex}", attachment.FileName);
            metaData.Add($"AttachmentContentType-{attachmentIndex}", attachment.ContentType);
        }

        // The event name is the selected note type, or the new type's Value when none is selected;
        // if both are null, reading NewNoteType.Value throws before anything is saved.
        await this.EventStore.SaveEventsFor<UserDefinedEvent>(this.RecordID, this.TenantCode, new[] { new UserDefinedEvent
        {
            AggregateID = this.RecordID,
            EventName = newNoteData.SelectedNoteType ?? newNoteData.NewNoteType.Value,
            UserData = metaData,
            CreatedBy = "note.author@example.com",
            Created = newNoteData.Date,
        } }, this._cts.Token);

        // The dialog closes only after the save completes; if the save throws, the dialog stays
        // open and _isSaveNoteInProgress stays true.
        this._addNoteDialogVisible = false;
    }

    private string BuildNoteAttachmentRelativePath(Guid attachmentId)
    {
        return $"{this.BuildNoteAttachmentsDirectoryPath()}/{attachmentId}";
    }

    private string BuildNoteAttachmentsDirectoryPath()
    {
        // The path joins the data store, list name and record ID with forward slashes.
        return $"{this.DataStoreName}/{this.DataListName}/{this.RecordID}";
    }
    #endregion

    public void Dispose()
    {
        // Cancelling before disposing lets a save still in flight observe the cancellation through
        // its token.
        this._cts.Cancel();
        this._cts.Dispose();
    }
}
