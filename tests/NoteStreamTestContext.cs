/*
 * Gives component tests a bUnit context whose services hold in-memory data list and event stores
 * and the NoteStream UI components, seeded with one record keyed by the constants and one
 * defined-list entry of type NoteType. Tests derive from NoteStreamTestContext and drive rendered
 * markup with PickNoteType and Button. RecordingNotesServer is started with StartAsync and
 * disposed by the test. Its handler reads Listing and Status on each request, so a test can change
 * them between calls.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using AngleSharp.Dom;
using B3.Common.Logging;
using B3.CQRS.Core.EventStore;
using B3.CRUD.DataAccess;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using NoteStream.Core.Configuration;
using NoteStream.UI.Components.Extensions;

namespace NoteStream.UI.Components.Tests;

/// <summary>
/// Registers what a host registers (as the example does) and seeds one record and one note type.
/// </summary>
public abstract class NoteStreamTestContext : BunitContext, IAsyncLifetime
{
    protected const string TenantCode = "T1";
    protected const string DataStoreName = "Main";
    protected const string DataListName = "JobSites";
    protected const string FriendlyID = "J-100";

    protected readonly Guid RecordID = Guid.NewGuid();
    protected readonly InMemoryDataListStore DataList = new();
    protected readonly InMemoryEventStore EventStore = new();
    protected readonly INoteFileConfiguration NoteFileConfiguration = new TestNoteFileConfiguration();

    protected NoteStreamTestContext()
    {
        // Loose mode makes JS interop calls that no test has planned return default values instead
        // of throwing.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddLogging();
        Services.AddHttpClient();
        Services.AddSingleton<IDataListQuery>(DataList);
        Services.AddSingleton<IDataListWrite>(DataList);
        Services.AddSingleton<IEventLogger, EventLogger>();
        Services.AddNoteStreamUIComponents(EventStore, NoteFileConfiguration);

        // The record is keyed by store, list and RecordID, so a lookup with those members finds
        // FriendlyID.
        DataList.Upsert(new DataListItemKey(DataStoreName, DataListName, RecordID), new Dictionary<string, object> { ["FriendlyID"] = FriendlyID });
        DataList.Upsert(new DataListItemKey(DataStoreName, "DefinedList", Guid.NewGuid()), new Dictionary<string, object>
        {
            ["DefinedListType"] = "NoteType",
            ["DefinedListValue"] = "SiteVisit",
            ["DefinedListDescription"] = "Site Visit",
        });
    }

    /// <summary>
    /// Nothing is left to set up here, because the constructor does all the seeding.
    /// </summary>
    Task IAsyncLifetime.InitializeAsync() => Task.CompletedTask;

    /// <summary>
    /// base.DisposeAsync returns a ValueTask, and AsTask adapts it to the Task that the interface
    /// requires.
    /// </summary>
    Task IAsyncLifetime.DisposeAsync() => base.DisposeAsync().AsTask();

    /// <summary>Picks the seeded note type in the form's dropdown.</summary>
    protected static void PickNoteType<T>(IRenderedComponent<T> cut) where T : Microsoft.AspNetCore.Components.IComponent =>
        cut.Find("select").Change(cut.FindAll("option")[1].GetAttribute("value"));

    /// <summary>
    /// Matches the trimmed text exactly and takes the first match. First throws
    /// InvalidOperationException when no button matches, which fails the test.
    /// </summary>
    protected static IElement Button<T>(IRenderedComponent<T> cut, string text) where T : Microsoft.AspNetCore.Components.IComponent =>
        cut.FindAll("button").First(b => b.TextContent.Trim() == text);

    /// <summary>
    /// It has no members of its own and only gives AddNoteStreamUIComponents an
    /// INoteFileConfiguration to register.
    /// </summary>
    private sealed class TestNoteFileConfiguration : INoteFileConfiguration
    {
    }
}

/// <summary>
/// A notes service on this machine's loopback that records each request; it answers listings with
/// Listing and every other request with Status.
/// </summary>
public sealed class RecordingNotesServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private RecordingNotesServer(WebApplication app) => _app = app;

    /// <summary>
    /// A concurrent queue, because the handler may run on a server thread while a test reads the
    /// queue. Each entry keeps the path, the query and the whole body read as UTF-8.
    /// </summary>
    public ConcurrentQueue<(string Path, IQueryCollection Query, string Body)> Requests { get; } = new();

    public string Listing { get; set; } = "{\"files\":[]}";

    public HttpStatusCode Status { get; set; } = HttpStatusCode.OK;

    /// <summary>
    /// After StartAsync, Urls holds the bound address with its chosen port, and the trailing slash
    /// makes it usable as a base for relative paths.
    /// </summary>
    public string Url => _app.Urls.First() + "/";

    public static async Task<RecordingNotesServer> StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the OS pick a free port, so servers in parallel tests do not clash.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        var server = new RecordingNotesServer(builder.Build());
        server._app.Run(async context =>
        {
            using var reader = new StreamReader(context.Request.Body, Encoding.UTF8);
            server.Requests.Enqueue((context.Request.Path, context.Request.Query, await reader.ReadToEndAsync()));

            // A path ending in filemanager-directory-content gets Listing as JSON with status 200.
            // Any other path gets Status and an empty body.
            if (context.Request.Path.Value!.EndsWith("filemanager-directory-content"))
            {
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(server.Listing);
            }
            else
            {
                context.Response.StatusCode = (int)server.Status;
            }
        });
        await server._app.StartAsync();
        return server;
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
