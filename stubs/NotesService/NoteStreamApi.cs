// Stand-in for the notes service (a server of its own, not to be had here): its HTTP endpoints,
// mapped onto the host that uses the components. Files are kept under a folder on disk and notes
// are saved as events in the host's IEventStore.
using System.Text.Json;
using B3.CQRS.Core.Base;
using B3.CQRS.Core.EventStore;
using B3.CRUD.DataAccess;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Syncfusion.Blazor.FileManager;

namespace NotesService;

public record NoteAttachmentContent(string FileName, string ContentType, byte[] FileBytes);

public record AddNoteRequest(string TenantCode, string DataStoreName, string DataListName, string RecordFriendlyID,
    string NoteType, string? NoteContent, NoteAttachmentContent[]? Attachments, Dictionary<string, JsonElement>? UserData,
    string? CreatedByUserFriendlyID, DateTime NoteDate);

public record DownloadFilesRequest(List<FileManagerDirectoryContent> DownloadInput);

public static class NoteStreamApi
{
    /// <summary>
    /// Maps the notes service's endpoints; paths of files are relative to filesFolder.
    /// </summary>
    public static IEndpointRouteBuilder MapNoteStreamApi(this IEndpointRouteBuilder endpoints, string filesFolder)
    {
        var root = Path.GetFullPath(filesFolder);
        var contentTypes = new FileExtensionContentTypeProvider();

        IResult FileAt(string relativePath, string? contentType, string? downloadName)
        {
            var fullPath = Path.Combine(root, relativePath.TrimStart('/'));
            if (!File.Exists(fullPath))
            {
                return Results.NotFound();
            }
            if (contentType == null && !contentTypes.TryGetContentType(fullPath, out contentType))
            {
                contentType = "application/octet-stream";
            }
            return Results.File(fullPath, contentType, downloadName);
        }

        endpoints.MapPost("AddNote/ForLookup", async (AddNoteRequest request, IDataListQuery dataListQuery, IEventStore eventStore) =>
        {
            var record = await dataListQuery.GetFirstOneByFieldValue(request.DataStoreName, request.DataListName, "FriendlyID", request.RecordFriendlyID)
                ?? await dataListQuery.GetFirstOneByFieldValue(request.DataStoreName, request.DataListName, "_id", request.RecordFriendlyID);
            if (record == null)
            {
                return Results.NotFound();
            }

            var userData = new Dictionary<string, object> { ["Note"] = request.NoteContent ?? string.Empty };
            var recordFolder = $"{request.TenantCode}/{request.DataListName}/{request.RecordFriendlyID}";
            Directory.CreateDirectory(Path.Combine(root, recordFolder));

            foreach (var (attachment, index) in (request.Attachments ?? []).Select((item, index) => (item, index)))
            {
                var filePath = Path.Combine(root, $"{recordFolder}/{Path.GetFileName(attachment.FileName)}");
                await File.WriteAllBytesAsync(filePath, attachment.FileBytes);
                userData[$"AttachmentUrl-{index}"] = filePath;
                userData[$"AttachmentContentType-{index}"] = attachment.ContentType;
            }

            if (request.UserData != null && request.UserData.TryGetValue("GeoLocation", out var geoLocation))
            {
                userData["GeoLocation"] = geoLocation;
            }

            var recordID = Guid.Parse(record["_id"].ToString()!);
            await eventStore.SaveEventsFor(recordID, request.TenantCode, new[] { new UserDefinedEvent
            {
                AggregateID = recordID,
                EventName = request.NoteType,
                UserData = userData,
                CreatedBy = request.CreatedByUserFriendlyID,
                Created = request.NoteDate,
            } }, CancellationToken.None);

            return Results.Ok();
        });

        // The first path is the record's folder, the second the file manager's folder within it.
        endpoints.MapGet("NoteFileManager/filemanager-directory-content", (HttpRequest request) =>
        {
            var paths = request.Query["path"];
            var folder = string.Join('/', paths.Select(p => p?.Trim('/')).Where(p => !string.IsNullOrEmpty(p)));
            var directory = new DirectoryInfo(Path.Combine(root, folder));

            var files = directory.Exists
                ? directory.GetFiles().OrderBy(f => f.Name).Select(f => new FileManagerDirectoryContent
                {
                    Id = $"{folder}/{f.Name}",
                    Name = f.Name,
                    Size = f.Length,
                    DateModified = f.LastWriteTimeUtc,
                    IsFile = true,
                    Type = f.Extension,
                }).ToList()
                : new List<FileManagerDirectoryContent>();

            return Results.Json(new FileManagerResponse<FileManagerDirectoryContent>
            {
                CWD = new FileManagerDirectoryContent { Id = folder, Name = directory.Name, IsFile = false },
                Files = files,
            });
        });

        endpoints.MapPost("NoteFileManager/filemanager-download-files", (DownloadFilesRequest request) =>
            request.DownloadInput.FirstOrDefault() is { Id: not null } file ? FileAt(file.Id, null, file.Name) : Results.BadRequest());

        endpoints.MapGet("NoteFileManager/GetImage", (string path, string? useContentType) => FileAt(path, useContentType, null));

        endpoints.MapGet("NoteFileManager/Download", (string path) => FileAt(path, "application/octet-stream", Path.GetFileName(path)));

        return endpoints;
    }
}
