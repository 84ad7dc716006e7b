/*
 * Hosts the NoteStream components in an interactive server-rendered Blazor app backed by in-memory
 * stores, seeds the data list store before serving, and maps the notes endpoints onto the same
 * host.
 */
using B3.Common.Logging;
using B3.CQRS.Core.EventStore;
using B3.CRUD.DataAccess;
using Example;
using Example.Components;
using Microsoft.Extensions.FileProviders;
using NotesService;
using NoteStream.Core.Configuration;
using NoteStream.UI.Components.Extensions;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddHttpClient("noteStreamApi");

// One instance backs both interfaces, so rows written through IDataListWrite, as Seed does, are
// the ones the queries read.
var dataListStore = new InMemoryDataListStore();
builder.Services.AddSingleton<IDataListQuery>(dataListStore);
builder.Services.AddSingleton<IDataListWrite>(dataListStore);
builder.Services.AddSingleton<IEventLogger, EventLogger>();
builder.Services.AddNoteStreamUIComponents(new InMemoryEventStore(), new NoteFileConfiguration());

var app = builder.Build();

// Runs after Build and before Run, so the seed rows are in place before any request is served.
await Seed.Run(dataListStore);

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(app.Environment.ContentRootPath, "node_modules", "bootstrap", "dist")),
    RequestPath = "/lib/bootstrap",
});
app.UseAntiforgery();
app.MapStaticAssets();

// The notes service stand-in, on this host; NoteStreamApiUrl points the components at it.
app.MapNoteStreamApi(Path.Combine(app.Environment.ContentRootPath, app.Configuration["NoteFilesFolder"]!));

app.MapRazorComponents<App>().AddInteractiveServerRenderMode();

app.Run();

internal sealed class NoteFileConfiguration : INoteFileConfiguration
{
}
