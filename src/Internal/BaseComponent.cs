using Microsoft.AspNetCore.Components;

namespace NoteStream.UI.Components.Internal;

public class BaseComponent : ComponentBase
{
    /// <summary>
    /// Will call the StateHasChanged method of the underlying component.
    /// </summary>
    public async Task UpdateUI()
    {
        this.StateHasChanged();

        // Yielding hands control back so the queued render can run before the caller continues.
        await Task.Yield();
    }
}
