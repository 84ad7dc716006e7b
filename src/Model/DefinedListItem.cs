/*
 * A mutable entry of a defined list with its type, value, description and a selection flag.
 */
namespace NoteStream.UI.Components.Model;

public class DefinedListItem
{
    public string? ID { get; set; }

    public string? DefinedListType { get; set; }

    public string? DefinedListValue { get; set; }

    public string? DefinedListDescription { get; set; }

    public bool Selected { get; set; }
}
