namespace NoteStream.Core.Domain.Services.ImageProcessing;

/// <summary>
/// Content types of the files that are treated as images.
/// </summary>
public static class MimeTypeMapping
{
    /// <summary>
    /// The image types the product handles; attached files of these types are downsized before
    /// upload.
    /// </summary>
    public static readonly IReadOnlyList<string> ImageContentTypes = new[] { "image/png", "image/jpeg", "image/gif", "image/webp" };
}
