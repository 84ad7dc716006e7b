namespace NoteStream.Core.Configuration;

/// <summary>
/// Configuration of where note files are kept. The host hands an instance to
/// AddNoteStreamUIComponents; the components read no member of it.
/// </summary>
public interface INoteFileConfiguration
{
}
