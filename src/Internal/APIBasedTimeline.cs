/*
 * Wraps a UserDefinedEventsTimeline for one record, passes its parameters through, and captures
 * the rendered timeline so RefreshEvents can reach it. Before the timeline draws its events, it
 * calls OnBeforeTimelineEventsRendering with them, and that callback rewrites the attachment links
 * in each event's user data. Links that contain the configured attachments directory become
 * GetImage or Download addresses on the notes API, so files are fetched through that service.
 */
using B3.Common.OtherExtensions;
using B3.CQRS.Core.Base;
using B3.CQRS.Core.EventStore;
using B3.Data.Core.Dictionaries;
using B3.EventSourcing.UI.Components.EventViews;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using NoteStream.Core.Domain.Services.ImageProcessing;
using System.Web;

namespace NoteStream.UI.Components.Internal;

public class APIBasedTimeline : ComponentBase
{
    /// <summary>
    /// Set only by the reference capture during rendering, so it stays unset until this component
    /// has rendered once.
    /// </summary>
    private UserDefinedEventsTimeline _timeline = null!;

    #region properties
    [Parameter]
    public Guid RecordID { get; set; }

    [Parameter]
    public string? NoEventsText { get; set; }

    [Parameter]
    public int? MaxEventsCount { get; set; }

    [Parameter]
    public string? DataStoreName { get; set; }

    [Parameter]
    public string? TenantCode { get; set; }

    [Parameter]
    public string? NoteStreamApiUrl { get; set; }

    [Parameter]
    public string? NoteAttachmentsDirectoryPath { get; set; }

    [Parameter]
    public bool ShowDateRangeFilter { get; set; }

    [Parameter]
    public int CollapseEventsAfterThisMany { get; set; }

    [Parameter]
    public bool AreDetailsHidden { get; set; }

    [Inject]
    private B3.CQRS.Core.EventStore.IEventStore EventStore { get; set; } = null!;

    #endregion

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<UserDefinedEventsTimeline>(0);
        builder.AddComponentParameter(1, "ContentKeyName", "Note");
        builder.AddComponentParameter(2, "AggregateID", RecordID);
        builder.AddComponentParameter(3, "NoEventsText", NoEventsText);
        builder.AddComponentParameter(4, "MaxEventsCount", MaxEventsCount);
        builder.AddComponentParameter(5, "ShowDateRangeFilter", ShowDateRangeFilter);
        builder.AddComponentParameter(6, "EventStore", EventStore);
        builder.AddComponentParameter(7, "AreDetailsHidden", AreDetailsHidden);
        builder.AddComponentParameter(8, "OnBeforeEventsRendering", EventCallback.Factory.Create<UserDefinedEvent[]>(this, OnBeforeTimelineEventsRendering));
        builder.AddComponentParameter(9, "LoadEventsOnRender", false);
        builder.AddComponentParameter(10, "CollapseEventsAfterThisMany", CollapseEventsAfterThisMany);
        builder.AddComponentParameter(11, "DefinedListDataStoreName", DataStoreName);
        builder.AddComponentParameter(12, "TenantCode", TenantCode);
        builder.AddComponentReferenceCapture(13, value => _timeline = (UserDefinedEventsTimeline)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Delegates to the captured timeline, so it may only be called after the first render; before
    /// that _timeline is null and the call throws NullReferenceException.
    /// </summary>
    public async Task RefreshEvents(CancellationToken cancellationToken)
    {
        await _timeline.RefreshEvents(cancellationToken);
    }

    /// <summary>
    /// Changes each event's UserData dictionary instead of returning anything; events without user
    /// data are skipped, and an empty array leaves nothing to do.
    /// </summary>
    private void OnBeforeTimelineEventsRendering(UserDefinedEvent[] events)
    {
        // Get events with user data and regenerate the attachment urls
        var eventsWithUserData = events.Where(q => q.UserData is not null);
        if (eventsWithUserData.Any())
        {
            var containerRootDir = NoteAttachmentsDirectoryPath;

            foreach (var evt in eventsWithUserData)
            {
                // Matches keys such as AttachmentUrl-0 regardless of case; the matching thumbnail
                // and content type entries share the same suffix.
                var attachmentUrlKeys = ((IDictionary<string, object>)evt.UserData!).Where(q => q.Key.StartsWith("AttachmentUrl-", StringComparison.OrdinalIgnoreCase));

                foreach (var attachmentUrl in attachmentUrlKeys)
                {
                    // Strips the prefix to get the suffix that ties the entries together, so
                    // "attachmenturl-2" gives "2".
                    var attachmentIndex = attachmentUrl.Key.Replace("AttachmentUrl-", "", StringComparison.OrdinalIgnoreCase);

                    var attachmentUrlValue = (string)attachmentUrl.Value;

                    // Get thumbnail url 
                    var hasAttachmentThumbnailValue = ((IDictionary<string, object>)evt.UserData!).Keys.Contains("AttachmentThumbnailUrl-" + attachmentIndex);
                    // Without its own thumbnail entry, the attachment falls back to its main link,
                    // which is then rewritten but never stored back.
                    var attachmentThumbnailUrlValue = hasAttachmentThumbnailValue ?
                            ((IDictionary<string, object>)evt.UserData!).GetSafeStringValue("AttachmentThumbnailUrl-" + attachmentIndex) : attachmentUrlValue;

                    // Get content type
                    string? contentType = null;
                    // A missing entry, or a value that is not a string, leaves contentType null,
                    // which makes the attachment count as a non-image below.
                    if (((IDictionary<string, object>)evt.UserData!).ContainsKey("AttachmentContentType-" + attachmentIndex))
                    {
                        contentType = ((IDictionary<string, object>)evt.UserData!)["AttachmentContentType-" + attachmentIndex] as string;
                    }

                    // A link that contains the root directory points at a stored note file, so it is
                    // rewritten to the notes service's endpoints from that directory onward. Without a
                    // root directory no link is rewritten.
                    if (!string.IsNullOrEmpty(containerRootDir) && attachmentUrlValue.Contains(containerRootDir))
                    {
                        var isImage = MimeTypeMapping.ImageContentTypes.Any(q => q.Equals(contentType, StringComparison.OrdinalIgnoreCase));

                        #region Initialize relative paths
                        var relativeAttachmentUrlValue = attachmentUrlValue.Substring(attachmentUrlValue.IndexOf(containerRootDir));

                        // Thumbnail
                        var relativeThumbnailPath = attachmentThumbnailUrlValue.Substring(attachmentThumbnailUrlValue.IndexOf(containerRootDir));
                        #endregion

                        // Images go to GetImage with the content type URL-encoded, so image/png is
                        // sent as image%2fpng; anything else goes to Download. A non-image's
                        // thumbnail link also points at the main file's download.
                        attachmentUrlValue = isImage ?
                            $"{NoteStreamApiUrl.EnsureLastSlash()}NoteFileManager/GetImage?path={relativeAttachmentUrlValue}&useContentType={HttpUtility.UrlEncode(contentType)}" :
                            $"{NoteStreamApiUrl.EnsureLastSlash()}NoteFileManager/Download?path={relativeAttachmentUrlValue}";
                        attachmentThumbnailUrlValue = isImage ?
                            $"{NoteStreamApiUrl.EnsureLastSlash()}NoteFileManager/GetImage?path={relativeThumbnailPath}&useContentType={HttpUtility.UrlEncode(contentType)}" :
                            $"{NoteStreamApiUrl.EnsureLastSlash()}NoteFileManager/Download?path={relativeAttachmentUrlValue}";
                    }

                    ((IDictionary<string, object>)evt.UserData!)[attachmentUrl.Key] = attachmentUrlValue;
                    // Thumbnail entries are only overwritten, never added, so the key set of
                    // UserData stays as it was.
                    if (hasAttachmentThumbnailValue)
                    {
                        ((IDictionary<string, object>)evt.UserData!)["AttachmentThumbnailUrl-" + attachmentIndex] = attachmentThumbnailUrlValue;
                    }
                }
            }
        }

    }
}
