/*
 * Sends a new note and its attachments to the notes service as one JSON POST to its
 * AddNote/ForLookup endpoint, and throws when the reply has a non-success status.
 */
using NoteStream.UI.Components.Model;
using System.Net.Http.Json;
using B3.Common.OtherExtensions;

namespace NoteStream.UI.Components.Services;

internal static class NoteStreamAPIService
{
    public static async Task UploadFiles(IHttpClientFactory httpClientFactory, string noteStreamApiUrl, 
        string tenantCode, string dataStoreName, string dataListName, string recordFriendlyID,
        string createdByUserFriendlyID, string noteType, string noteContent, DateTime noteDate, 
        Coordinates noteCoordinates, NoteAttachment[]? noteAttachments)
    {

        #region Request object
        // Attachments carry only name, content type and file bytes, so thumbnail bytes are not
        // sent; with no attachments the field is null. The position travels inside UserData under
        // GeoLocation.
        var request = new
        {
            TenantCode = tenantCode,
            DataStoreName = dataStoreName,
            NoteType = noteType,
            NoteContent = noteContent,
            RecordFriendlyID = recordFriendlyID,
            DataListName = dataListName,
            Attachments = noteAttachments?.Select(q => new { FileName = q.FileName, ContentType = q.ContentType, FileBytes = q.FileBytes }),
            UserData = new Dictionary<string, object>
            {
                ["GeoLocation"] = noteCoordinates
            },
            createdByUserFriendlyID = createdByUserFriendlyID,
            noteDate = noteDate,
        };
        #endregion

        using var httpClient = httpClientFactory.CreateClient("noteStreamApi");

        // The long timeout gives large attachment uploads time to finish before the client gives
        // up.
        httpClient.Timeout = TimeSpan.FromMinutes(10); // optional but recommended

        var response = await httpClient.PostAsJsonAsync(noteStreamApiUrl.EnsureLastSlash() + "AddNote/ForLookup", request);
        response.EnsureSuccessStatusCode();
    }
}
