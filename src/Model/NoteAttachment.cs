namespace NoteStream.UI.Components.Model;


/// <summary>
/// <para>Represents a note attachment to be uploaded.</para>
/// <para>Note: This has a property where it optionally define a file which will act as a thumbnail.</para>
/// <para>If no thumbnail attachment is defined, the original file will act as the thumbnail.</para>
/// </summary>
public class NoteAttachment
{
    /// <summary>
    /// This overload leaves ThumbnailImageBytes and ThumbnailFileName null even though they are
    /// declared non-null.
    /// </summary>
    public NoteAttachment(byte[] fileBytes, string fileName, string contentType)
    {
        FileBytes = fileBytes;
        FileName = fileName;
        ContentType = contentType;
    }

    public NoteAttachment(byte[] fileBytes, string fileName, string contentType, byte[] thumbnailImageBytes)
    {
        FileBytes = fileBytes;
        ThumbnailImageBytes = thumbnailImageBytes;
        FileName = fileName;
        ContentType = contentType;
        // Inserts "-thumb" before the extension, e.g. "site.jpg" gives "site-thumb.jpg"; a name
        // with no extension simply gets "-thumb" appended.
        ThumbnailFileName = Path.GetFileNameWithoutExtension(fileName) + "-thumb" + Path.GetExtension(fileName);
    }

    /// <summary>
    /// The original full image file in bytes
    /// </summary>
    public byte[] FileBytes { get; init; } = null!;

    /// <summary>
    /// <para>A reduced size version of the original full bytes.</para>   
    /// <para>Note: this is generated from the original attachment</para>
    /// </summary>
    public byte[] ThumbnailImageBytes { get; init; } = null!;

    /// <summary>
    /// The file name of the original file.
    /// </summary>
    public string FileName { get; init; } = null!;

    /// <summary>
    /// The file name of the thumbnail file.
    /// </summary>
    public string ThumbnailFileName { get; init; } = null!;

    /// <summary>
    /// The content type of the original file.
    /// eg., image/png or image/jpeg or image/webp or image/gif
    /// </summary>
    public string ContentType { get; init; } = null!;
}
