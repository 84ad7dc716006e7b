/*
 * Registers the UI components' services in one call at startup and returns the same collection so
 * further registrations can be chained.
 */
using B3.CQRS.Core.EventStore;
using Microsoft.Extensions.DependencyInjection;
using NoteStream.Core.Configuration;
using NoteStream.FileStorage;

namespace NoteStream.UI.Components.Extensions;

public static class ServiceExtensions
{

    /// <summary>
    /// Adds all Note Stream UI components services.
    /// </summary>
    public static IServiceCollection AddNoteStreamUIComponents(this IServiceCollection services, IEventStore eventStore, INoteFileConfiguration noteFileConfiguration)
    {

        services.AddScoped<GeoLocationJSModule>();

        services.AddScoped<KeyBoardEventsJSModule>();

        services.AddSingleton<IAzureFileProvider, AzureFileProvider>();

        // The caller's own instances are registered here, so every resolve yields those same
        // objects.
        services.AddSingleton(eventStore);

        services.AddSingleton(noteFileConfiguration);

        return services;
    }

}
