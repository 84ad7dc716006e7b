using B3.CRUD.DataAccess;
using B3.Data.Core.Dictionaries;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using NoteStream.UI.Components.Model;

namespace NoteStream.UI.Components
{
    /// <summary>
    /// A dropdown of the DefinedList entries of one DefinedListType in a data store. The
    /// placeholder comes first, and choosing it again raises SelectedItemChanged with null.
    /// </summary>
    public class DefinedListDropDown : ComponentBase
    {
        [Inject]
        private IDataListQuery DataListQuery { get; set; }

        [Parameter]
        public string ID { get; set; }

        [Parameter]
        public string DataStoreName { get; set; }

        [Parameter]
        public string DefinedListType { get; set; }

        [Parameter]
        public bool IsRequired { get; set; }

        [Parameter]
        public string ValidationCssClasses { get; set; }

        [Parameter]
        public string PlaceHolderText { get; set; }

        [Parameter]
        public EventCallback<DefinedListItem> SelectedItemChanged { get; set; }

        private DefinedListItem[] _items = Array.Empty<DefinedListItem>();

        /// <summary>
        /// The entry the dropdown shows as chosen, or null while it shows the placeholder.
        /// </summary>
        public DefinedListItem? SelectedItem => _items.FirstOrDefault(q => q.Selected);

        /// <summary>
        /// The entries are read once, so a type added later shows in the next dropdown created.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            var entries = await DataListQuery.GetAllByFieldValue(DataStoreName, "DefinedList", "DefinedListType", DefinedListType);

            _items = entries.Select(entry => new DefinedListItem
            {
                ID = entry.GetSafeStringValue("_id"),
                DefinedListType = entry.GetSafeStringValue("DefinedListType"),
                DefinedListValue = entry.GetSafeStringValue("DefinedListValue"),
                DefinedListDescription = entry.GetSafeStringValue("DefinedListDescription"),
            }).ToArray();
        }

        private async Task OnSelectionChanged(ChangeEventArgs args)
        {
            // Options carry the entry ID, since two entries may share a value.
            var selectedID = args.Value as string;

            foreach (var item in _items)
            {
                item.Selected = !string.IsNullOrEmpty(selectedID) && item.ID == selectedID;
            }

            await SelectedItemChanged.InvokeAsync(SelectedItem);
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "select");
            builder.AddAttribute(1, "id", ID);
            builder.AddAttribute(2, "class", $"form-select {ValidationCssClasses}");
            builder.AddAttribute(3, "aria-required", IsRequired ? "true" : null);
            builder.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSelectionChanged));

            builder.OpenElement(5, "option");
            builder.AddAttribute(6, "value", string.Empty);
            builder.AddContent(7, PlaceHolderText);
            builder.CloseElement();

            foreach (var item in _items)
            {
                builder.OpenElement(8, "option");
                builder.AddAttribute(9, "value", item.ID);
                builder.AddAttribute(10, "selected", item.Selected);
                builder.AddContent(11, item.DefinedListDescription ?? item.DefinedListValue);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
}
