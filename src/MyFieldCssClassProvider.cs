using Microsoft.AspNetCore.Components.Forms;

namespace NoteStream.UI.Components
{
    /// <summary>
    /// Marks a field that has validation messages with Bootstrap's "is-invalid" class, which also
    /// shows the "invalid-feedback" element placed after it.
    /// </summary>
    public class MyFieldCssClassProvider : FieldCssClassProvider
    {
        public override string GetFieldCssClass(EditContext editContext, in FieldIdentifier fieldIdentifier)
        {
            return editContext.GetValidationMessages(fieldIdentifier).Any() ? "is-invalid" : string.Empty;
        }
    }
}
