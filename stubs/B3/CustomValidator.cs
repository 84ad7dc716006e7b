// Stand-in for the maker's B3.UI.Components.Validators library (not served by any registry here).
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;

namespace B3.UI.Components.Validators;

/// <summary>
/// Puts messages, keyed by field name, on the fields of the cascading form's model.
/// </summary>
public class CustomValidator : ComponentBase
{
    private ValidationMessageStore? _messageStore;

    [CascadingParameter]
    private EditContext? CurrentEditContext { get; set; }

    protected override void OnInitialized()
    {
        if (CurrentEditContext == null)
        {
            throw new InvalidOperationException($"{nameof(CustomValidator)} must be placed inside an EditForm.");
        }

        _messageStore = new ValidationMessageStore(CurrentEditContext);
    }

    public void DisplayErrors(Dictionary<string, List<string>> errors)
    {
        foreach (var error in errors)
        {
            _messageStore!.Add(CurrentEditContext!.Field(error.Key), error.Value);
        }

        CurrentEditContext!.NotifyValidationStateChanged();
    }

    public void ClearErrors()
    {
        _messageStore?.Clear();
        CurrentEditContext?.NotifyValidationStateChanged();
    }
}
