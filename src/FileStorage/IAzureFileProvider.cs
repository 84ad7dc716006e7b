namespace NoteStream.FileStorage;

/// <summary>
/// Access to the stored note files. Registered by AddNoteStreamUIComponents; the components call
/// no member of it.
/// </summary>
public interface IAzureFileProvider
{
}
