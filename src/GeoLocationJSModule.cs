using Microsoft.JSInterop;
using NoteStream.UI.Components.Model;

namespace NoteStream.UI.Components
{
    // This class provides an example of how JavaScript functionality can be wrapped
    // in a .NET class for easy consumption. The associated JavaScript module is
    // loaded on demand when first needed.
    //
    // This class can be registered as scoped DI service and then injected into Blazor
    // components for use.

    public class GeoLocationJSModule : IAsyncDisposable
    {
        /// <summary>
        /// Null until LoadJsModule is called, either by a component or by the first
        /// GetCoordinates.
        /// </summary>
        private Lazy<Task<IJSObjectReference>> _moduleTask;
        private readonly IJSRuntime _jsRuntime;

        public GeoLocationJSModule(IJSRuntime jsRuntime)
        {
            _jsRuntime = jsRuntime;
        }

        public void LoadJsModule()
        {
            // Only sets up the import; the script is fetched on the first GetCoordinates call, not
            // here.
            _moduleTask = new(() => _jsRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/NoteStream.UI.Components/geolocation.js").AsTask());
        }

        public async ValueTask<Coordinates> GetCoordinates()
        {
            if (_moduleTask == null)
                LoadJsModule();

            var module = await _moduleTask.Value;
            return await module.InvokeAsync<Coordinates>("GetCoordinates");
        }

        // It's important to externally dispose this module so the JS module does not
        // linger, thus blocking the JS runtime and JS interop for tooltips etc.
        public async ValueTask DisposeAsync()
        {
            // The module is disposed only if the import was ever started; otherwise there is
            // nothing to release.
            if (_moduleTask != null && _moduleTask.IsValueCreated)
            {
                var module = await _moduleTask.Value;
                await module.DisposeAsync();
            }
        }
    }
}
