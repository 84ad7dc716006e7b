/*
 * Holds a geographic position as decimal longitude and latitude.
 */
namespace NoteStream.UI.Components.Model;

public record Coordinates(decimal Longitude, decimal Latitude);
