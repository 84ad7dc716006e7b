namespace NoteStream.FileStorage;

/// <summary>
/// The file provider registered by AddNoteStreamUIComponents.
/// </summary>
public class AzureFileProvider : IAzureFileProvider
{
}
