/*
 * Pairs a note type's stored value with its displayed description.
 */
namespace NoteStream.UI.Components.Model;

public class NoteType(string value, string description)
{
    public string Value { get; init; } = value;

    public string Description { get; init; } = description;
}
