/*
 * Collects the inputs of a note being written; Date defaults to the local time when the model is
 * created.
 */
using B3.Common.OtherExtensions;

namespace NoteStream.UI.Components.Model;

public class NoteModel
{

    public NoteType? NewNoteType {
        get
        {
            // Both parts must be present: subject "Site" and action "Visit" give value "SiteVisit"
            // and description "Site Visit"; otherwise the result is null.
            if (!StringFunctions.IsNullOrEmpty(NewAction) && !StringFunctions.IsNullOrEmpty(NewSubject))
            {
                return new NoteType(NewSubject + NewAction, NewSubject + " " + NewAction);
            }
            return null;
        }
    }

    public Coordinates? Coordinates { get; set; }

    public string? SelectedNoteType { get; set; }

    public string? NoteContent { get; set; }

    public NoteAttachment[]? NoteAttachments { get; set; }

    internal string? NewSubject { get; set; }

    internal string? NewAction { get; set; }

    public DateTime Date { get; set; } = DateTime.Now;

}
