using Microsoft.JSInterop;

namespace NoteStream.UI.Components
{
    // This class provides an example of how JavaScript functionality can be wrapped
    // in a .NET class for easy consumption. The associated JavaScript module is
    // loaded on demand when first needed.
    //
    // This class can be registered as scoped DI service and then injected into Blazor
    // components for use.

    public class KeyBoardEventsJSModule : IAsyncDisposable
    {
        private Lazy<Task<IJSObjectReference>> _moduleTask;

        public KeyBoardEventsJSModule(IJSRuntime jsRuntime)
        {
            // The import is deferred until the first PreventKeyBoardEvents call, and all later
            // calls share the same module instance.
            _moduleTask = new(() => jsRuntime.InvokeAsync<IJSObjectReference>(
                "import", "./_content/NoteStream.UI.Components/keyboardevents.js").AsTask());
        }

        public async Task PreventKeyBoardEvents(string elementId)
        {
            var module = await _moduleTask.Value;
            await module.InvokeAsync<string>("disableKeyBoardEventsForElement", elementId);
        }

        // It's important to externally dispose this module so the JS module does not
        // linger, thus blocking the JS runtime and JS interop for tooltips etc.
        public async ValueTask DisposeAsync()
        {
            // If no call was ever made, nothing was imported and nothing is disposed.
            if (_moduleTask != null && _moduleTask.IsValueCreated)
            {
                var module = await _moduleTask.Value;
                await module.DisposeAsync();
            }
        }
    }
}
