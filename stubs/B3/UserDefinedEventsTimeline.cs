// Stand-in for the maker's B3.EventSourcing.UI.Components library (not served by any registry
// here): a plain timeline of an aggregate's user defined events.
using B3.Common.OtherExtensions;
using B3.CQRS.Core.Base;
using B3.CQRS.Core.EventStore;
using B3.Data.Core.Dictionaries;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace B3.EventSourcing.UI.Components.EventViews;

public class UserDefinedEventsTimeline : ComponentBase
{
    private UserDefinedEvent[]? _events;

    [Parameter] public string? ContentKeyName { get; set; }

    [Parameter] public Guid AggregateID { get; set; }

    [Parameter] public string? NoEventsText { get; set; }

    [Parameter] public int? MaxEventsCount { get; set; }

    [Parameter] public IEventStore EventStore { get; set; } = null!;

    [Parameter] public string? TenantCode { get; set; }

    [Parameter] public bool AreDetailsHidden { get; set; }

    [Parameter] public EventCallback<UserDefinedEvent[]> OnBeforeEventsRendering { get; set; }

    /// <summary>
    /// Accepted; this timeline loads only through RefreshEvents.
    /// </summary>
    [Parameter] public bool LoadEventsOnRender { get; set; }

    [Parameter] public bool ShowDateRangeFilter { get; set; }

    [Parameter] public int CollapseEventsAfterThisMany { get; set; }

    [Parameter] public string? DefinedListDataStoreName { get; set; }

    /// <summary>
    /// Reads the aggregate's events, newest first and at most MaxEventsCount, and hands them to
    /// OnBeforeEventsRendering before showing them.
    /// </summary>
    public async Task RefreshEvents(CancellationToken cancellationToken)
    {
        var events = (await EventStore.GetEventsFor<UserDefinedEvent>(AggregateID, TenantCode!, cancellationToken))
            .OrderByDescending(q => q.Created)
            .Take(MaxEventsCount ?? int.MaxValue)
            .ToArray();

        await OnBeforeEventsRendering.InvokeAsync(events);

        _events = events;
        await InvokeAsync(StateHasChanged);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "b3-events-timeline");

        if (_events is { Length: 0 })
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "text-muted");
            builder.AddContent(4, NoEventsText);
            builder.CloseElement();
        }

        foreach (var evt in _events ?? Array.Empty<UserDefinedEvent>())
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "b3-user-defined-event card mb-2 p-2");
            builder.OpenElement(7, "div");
            builder.OpenElement(8, "strong");
            builder.AddContent(9, evt.EventName);
            builder.CloseElement();
            builder.AddContent(10, $" {evt.Created:g} {evt.CreatedBy}");
            builder.CloseElement();

            var userData = evt.UserData ?? new Dictionary<string, object>();
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "b3-user-defined-event__content");
            builder.AddContent(13, userData.GetSafeStringValue(ContentKeyName ?? ""));
            builder.CloseElement();

            if (!AreDetailsHidden)
            {
                builder.OpenElement(14, "ul");
                builder.AddAttribute(15, "class", "b3-user-defined-event__details");
                foreach (var entry in userData.Where(q => q.Key != ContentKeyName))
                {
                    builder.OpenElement(16, "li");
                    if (entry.Key.StartsWith("AttachmentUrl-", StringComparison.OrdinalIgnoreCase))
                    {
                        builder.OpenElement(17, "a");
                        builder.AddAttribute(18, "href", entry.Value?.ToString());
                        builder.AddAttribute(19, "target", "_blank");
                        builder.AddContent(20, entry.Key);
                        builder.CloseElement();
                    }
                    else if (entry.Key.StartsWith("AttachmentThumbnailUrl-", StringComparison.OrdinalIgnoreCase))
                    {
                        builder.OpenElement(21, "img");
                        builder.AddAttribute(22, "src", entry.Value?.ToString());
                        builder.AddAttribute(23, "style", "max-height: 100px");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddContent(24, $"{entry.Key}: {(entry.Value is string text ? text : entry.Value?.ToJson())}");
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }
}
