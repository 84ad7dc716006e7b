/*
 * Renders a Blazor form for writing a note: the user either picks an existing note type from a
 * dropdown or enters a new subject and action, then sets a date, writes rich text and attaches
 * files. One NoteModel instance is bound to an EditContext. A FormState value decides which
 * note-type section is visible and which checks Validate applies. Validate runs on field changes,
 * dropdown changes, cancel and submit, and its IsFormValid result enables or disables the save
 * button. File picks are read into memory as they arrive, and on a valid submit the content,
 * attachments and any captured coordinates are copied into the model before OnSubmit receives it.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using NoteStream.UI.Components.Model;
using Syncfusion.Blazor.RichTextEditor;
using B3.UI.Components.Validators;
using B3.Common.OtherExtensions;
using NoteStream.Core.Domain.Services.ImageProcessing;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Calendars;
using Syncfusion.Blazor.Inputs;
using Syncfusion.Blazor.SplitButtons;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.ComponentModel.DataAnnotations;


namespace NoteStream.UI.Components
{
    /// <summary>
    /// Implements IAsyncDisposable so the injected geolocation module is released when the
    /// component is removed.
    /// </summary>
    public class AddNoteForm : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Only used when CaptureGeoLocation is true, and DisposeAsyncCore disposes it and sets it
        /// to null.
        /// </summary>
        [Inject]
        public GeoLocationJSModule GeoLocationJSModule { get; set; }

        /// <summary>
        /// Passed to the note-type dropdown as its DataStoreName.
        /// </summary>
        [Parameter]
        public string NoteTypeDataStoreName { get; set; }

        /// <summary>
        /// Receives the same _noteModel instance on every submit, not a copy.
        /// </summary>
        [Parameter]
        public EventCallback<NoteModel> OnSubmit { get; set; }

        private SfRichTextEditor _editor;

        private const string _validationCssClass = "note-validation";
        /// <summary>
        /// Stays false while a file pick is being read; GetAttachments polls it before a submit
        /// takes the attachments.
        /// </summary>
        private bool _areNoteAttachmentsReady;
        /// <summary>
        /// Becomes true on the first pick and is not reset in this class; while it is false,
        /// GetAttachments does not wait at all.
        /// </summary>
        private bool _haveAttachments;
        /// <summary>
        /// True only during HandleValidSubmit, and it keeps the save button disabled so a second
        /// submit cannot start meanwhile.
        /// </summary>
        private bool _isSaveNoteInProgress;
        /// <summary>
        /// Starts as SelectNoteType because that is the enum's first member, so the dropdown
        /// section is shown first.
        /// </summary>
        private FormState _formState;

        /// <summary>
        /// A subclass can override this to return false, and GetAttachments then returns the
        /// current attachments without polling.
        /// </summary>
        internal virtual bool WaitTillAttachmentsFullUpload
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Converted to bytes as MaxFileSizeInMB * 1024 * 1024 for OpenReadStream; the default 100
        /// gives 104,857,600. The product is an int, so it stays in range only up to 2047.
        /// </summary>
        [Parameter]
        public int MaxFileSizeInMB { get; set; } = 100;

        /// <summary>
        /// When true, the first OnAfterRenderAsync loads the module and stores coordinates, which
        /// HandleValidSubmit copies into the model.
        /// </summary>
        [Parameter]
        public bool CaptureGeoLocation { get; set; }

        /// <summary>
        /// Shows the button that switches the form to entering a new note type.
        /// </summary>
        [Parameter]
        public bool CanAddNoteTypes { get; set; }

        /// <summary>
        /// If left blank, OnAfterRenderAsync sets it to "Add Note Type" after the first render.
        /// </summary>
        [Parameter]
        public string AddNoteTypeButtonText { get; set; }

        /// <summary>
        /// If left blank, OnAfterRenderAsync sets it to "Save Note" after the first render.
        /// </summary>
        [Parameter]
        public string SaveNoteButtonText { get; set; }

        /// <summary>
        /// Is the content saved from editor is HTML or plain text
        /// </summary>
        [Parameter]
        public bool IsContentSavedAsHTML { get; set; }

        /// <summary>
        /// Set to a new Guid per instance in OnInitialized and appended to element ids, so two
        /// forms on one page do not share ids.
        /// </summary>
        public Guid ComponentID { get; private set; }

        /// <summary>
        /// Toolbar buttons for the rich text editor, in display order; the Separator entries split
        /// them into groups.
        /// </summary>
        private readonly List<ToolbarItemModel> _tools = new List<ToolbarItemModel>()
        {
            new ToolbarItemModel() { Command = ToolbarCommand.Bold },
            new ToolbarItemModel() { Command = ToolbarCommand.Italic },
            new ToolbarItemModel() { Command = ToolbarCommand.Underline },
            new ToolbarItemModel() { Command = ToolbarCommand.StrikeThrough },
            new ToolbarItemModel() { Command = ToolbarCommand.FontName },
            new ToolbarItemModel() { Command = ToolbarCommand.FontSize },
            new ToolbarItemModel() { Command = ToolbarCommand.FontColor },
            new ToolbarItemModel() { Command = ToolbarCommand.BackgroundColor },
            new ToolbarItemModel() { Command = ToolbarCommand.LowerCase },
            new ToolbarItemModel() { Command = ToolbarCommand.UpperCase },
            new ToolbarItemModel() { Command = ToolbarCommand.SuperScript },
            new ToolbarItemModel() { Command = ToolbarCommand.SubScript },
            new ToolbarItemModel() { Command = ToolbarCommand.Separator },
            new ToolbarItemModel() { Command = ToolbarCommand.Formats },
            new ToolbarItemModel() { Command = ToolbarCommand.Alignments },
            new ToolbarItemModel() { Command = ToolbarCommand.OrderedList },
            new ToolbarItemModel() { Command = ToolbarCommand.UnorderedList },
            new ToolbarItemModel() { Command = ToolbarCommand.Outdent },
            new ToolbarItemModel() { Command = ToolbarCommand.Indent },
            new ToolbarItemModel() { Command = ToolbarCommand.Separator },
            new ToolbarItemModel() { Command = ToolbarCommand.CreateLink },
            new ToolbarItemModel() { Command = ToolbarCommand.Image },
            new ToolbarItemModel() { Command = ToolbarCommand.CreateTable },
            new ToolbarItemModel() { Command = ToolbarCommand.Separator },
            new ToolbarItemModel() { Command = ToolbarCommand.ClearFormat },
            new ToolbarItemModel() { Command = ToolbarCommand.Print },
            new ToolbarItemModel() { Command = ToolbarCommand.SourceCode },
            new ToolbarItemModel() { Command = ToolbarCommand.FullScreen },
            new ToolbarItemModel() { Command = ToolbarCommand.Separator },
            new ToolbarItemModel() { Command = ToolbarCommand.Undo },
            new ToolbarItemModel() { Command = ToolbarCommand.Redo }
        };

        /// <summary>
        /// The model given to the EditContext; it is never replaced, so the EditContext and
        /// OnSubmit always refer to this object.
        /// </summary>
        private NoteModel _noteModel = new();
        /// <summary>
        /// Replaced with a new array after each pick; files picked later are added to the earlier
        /// ones, and an empty pick clears them.
        /// </summary>
        private NoteAttachment[] _noteAttachments = Array.Empty<NoteAttachment>();

        /// <summary>
        /// Captured at render time so CancelNoteType can read the dropdown's current selection.
        /// </summary>
        private DefinedListDropDown _noteTypeDropDown;
        /// <summary>
        /// Captured during the first render; Validate calls it unguarded, so Validate must not run
        /// before that render.
        /// </summary>
        protected CustomValidator CustomValidator;
        /// <summary>
        /// Starts false, so the save button is disabled until Validate finds no errors.
        /// </summary>
        protected bool IsFormValid;

        /// <summary>
        /// Emitted after the form container; it hides the raw file input behind its label and puts
        /// a file icon before each listed attachment.
        /// </summary>
        private const string FormStyles = @"<style>
    #div-b3-file-upload-ns input[type=""file""] {
        display: none;
    }

    .custom-file-upload-ns {
        border: 1px solid #ccc;
        display: inline-block;
        padding: 6px 12px;
        cursor: pointer;
    }

    .b3-save-button {
        font-size: large;
        padding: 4px 18px;
    }

    #div-b3-file-list ul {
        list-style-type: none;
        padding-left: 6px;
    }

    #div-b3-file-list li:before {
        content: url(./_content/NoteStream.UI.Components/file-16.png);
        padding-right: 5px;
        position: relative;
        top: 4px;
    }

</style>";

        /// <summary>
        /// Creates the EditContext once per instance, so later renders and validation keep working
        /// with the same context and model.
        /// </summary>
        protected override void OnInitialized()
        {
            this.ComponentID = Guid.NewGuid() ;

            _editContext = new EditContext(_noteModel);

            _editContext.SetFieldCssClassProvider(new MyFieldCssClassProvider());

            // Every field change reruns the whole custom validation, not just the check for the
            // field that changed.
            _editContext.OnFieldChanged += (sender, args) =>
            {
                Validate();
            };
        }

        /// <summary>
        /// Sequence numbers are fixed literals so Blazor can match elements between renders;
        /// renumbering them forces elements to be rebuilt.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "container");

            builder.OpenComponent<EditForm>(2);
            builder.AddAttribute(3, "EditContext", _editContext);
            builder.AddAttribute(4, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleValidSubmit));
            // The form's context argument is ignored, and BuildFormContent is used as the form's
            // child fragment.
            builder.AddAttribute(5, "ChildContent", (RenderFragment<EditContext>)(context => BuildFormContent));
            builder.CloseComponent();

            builder.CloseElement();

            builder.AddMarkupContent(6, FormStyles);
        }

        /// <summary>
        /// Both note-type sections are always rendered, and the one that does not match _formState
        /// only gets d-none. The hidden dropdown therefore keeps its selection, which
        /// CancelNoteType depends on.
        /// </summary>
        private void BuildFormContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<CustomValidator>(0);
            builder.AddComponentReferenceCapture(1, value => CustomValidator = (CustomValidator)value);
            builder.CloseComponent();

            // selecting an existing note type
            builder.OpenElement(2, "div");
            // For example, in the AddNoteType state the class becomes "row mb-3 d-none", which
            // hides the dropdown row.
            builder.AddAttribute(3, "class", "row mb-3 " + (_formState == FormState.AddNoteType ? "d-none" : ""));

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "col");
            builder.OpenComponent<DefinedListDropDown>(6);
            builder.AddAttribute(7, "ID", $"note-type-{ComponentID}");
            builder.AddAttribute(8, "DataStoreName", NoteTypeDataStoreName);
            builder.AddAttribute(9, "DefinedListType", "NoteType");
            builder.AddAttribute(10, "IsRequired", true);
            builder.AddAttribute(11, "ValidationCssClasses", _validationCssClass);
            builder.AddAttribute(12, "PlaceHolderText", "Please select a type..");
            // A cleared selection passes a null item, so the type becomes null and Validate
            // reports it as required.
            builder.AddAttribute(13, "SelectedItemChanged", EventCallback.Factory.Create<DefinedListItem>(this, (DefinedListItem newItem) =>
            {
                _noteModel.SelectedNoteType = newItem?.DefinedListValue;
                Validate();
            }));
            // CancelNoteType reads the type the dropdown still shows through _noteTypeDropDown.
            builder.AddComponentReferenceCapture(103, value => _noteTypeDropDown = (DefinedListDropDown)value);
            builder.CloseComponent();
            // Placed inside the column so the message appears right under the dropdown.
            AddValidationMessage(builder, 14, () => _noteModel.SelectedNoteType);
            builder.CloseElement();

            // The button is left out of the render tree completely, not just hidden, when adding
            // types is not allowed.
            if (CanAddNoteTypes)
            {
                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "class", "col");
                builder.OpenElement(17, "div");
                builder.AddAttribute(18, "class", "float-end");
                builder.OpenComponent<SfButton>(19);
                builder.AddAttribute(20, "IsPrimary", false);
                builder.AddAttribute(21, "IconCss", "e-btn-sb-icons e-add-icon");
                builder.AddAttribute(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddNoteTypeClicked));
                builder.AddAttribute(23, "Content", AddNoteTypeButtonText);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();

            // adding a new note type
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "mb-3 form-row row " + (_formState == FormState.SelectNoteType ? "d-none" : ""));

            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "col-4");
            builder.OpenComponent<SfTextBox>(28);
            builder.AddAttribute(29, "ID", $"Subject-{ComponentID}");
            builder.AddAttribute(30, "FloatLabelType", FloatLabelType.Always);
            builder.AddAttribute(31, "ValidateOnInput", true);
            builder.AddAttribute(32, "Placeholder", "Subject/Actor");
            builder.AddAttribute(33, "Value", _noteModel.NewSubject);
            // Writes the model directly. The Value attribute above reads it back on the next
            // render, so text typed in is kept across renders.
            builder.AddAttribute(34, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _noteModel.NewSubject = value));
            // ValueExpression names the model field this input is bound to, for the form's field
            // handling.
            builder.AddAttribute(35, "ValueExpression", (Expression<Func<string>>)(() => _noteModel.NewSubject));
            builder.CloseComponent();
            AddValidationMessage(builder, 36, () => _noteModel.NewSubject);
            builder.CloseElement();

            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "col-4");
            builder.OpenComponent<SfTextBox>(39);
            builder.AddAttribute(40, "ID", $"Action-{ComponentID}");
            builder.AddAttribute(41, "ValidateOnInput", true);
            builder.AddAttribute(42, "FloatLabelType", FloatLabelType.Always);
            builder.AddAttribute(43, "Placeholder", "What happened to the subject(in past tense)?");
            builder.AddAttribute(44, "Value", _noteModel.NewAction);
            builder.AddAttribute(45, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _noteModel.NewAction = value));
            builder.AddAttribute(46, "ValueExpression", (Expression<Func<string>>)(() => _noteModel.NewAction));
            builder.CloseComponent();
            AddValidationMessage(builder, 47, () => _noteModel.NewAction);
            builder.CloseElement();

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "col-4 pt-4");
            builder.OpenComponent<SfButton>(50);
            builder.AddAttribute(51, "IsPrimary", false);
            builder.AddAttribute(52, "IconCss", "e-btn-sb-icons e-remove-icon");
            builder.AddAttribute(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelNoteType));
            builder.AddAttribute(54, "Content", "Cancel");
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            // date of the note
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "mb-3");
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "style", "width: 250px");
            // The value type is non-nullable, so an unset date is default(DateTime), which
            // Validate treats as missing.
            builder.OpenComponent<SfDatePicker<DateTime>>(59);
            builder.AddAttribute(60, "Value", _noteModel.Date);
            builder.AddAttribute(61, "ValueChanged", EventCallback.Factory.Create<DateTime>(this, (DateTime value) => _noteModel.Date = value));
            builder.AddAttribute(62, "ValueExpression", (Expression<Func<DateTime>>)(() => _noteModel.Date));
            builder.CloseComponent();
            builder.CloseElement();
            AddValidationMessage(builder, 63, () => _noteModel.Date);
            builder.CloseElement();

            // note content
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "mb-4");
            // The editor is not bound to the model; its content is read through _editor only when
            // the form is submitted.
            builder.OpenComponent<SfRichTextEditor>(66);
            builder.AddAttribute(67, "ShowCharCount", true);
            builder.AddAttribute(68, "AutoSaveOnIdle", true);
            builder.AddAttribute(69, "ChildContent", (RenderFragment)(editorBuilder =>
            {
                editorBuilder.OpenComponent<RichTextEditorToolbarSettings>(0);
                editorBuilder.AddAttribute(1, "Items", _tools);
                editorBuilder.CloseComponent();
            }));
            // HandleValidSubmit and OnAfterRenderAsync both use this reference, so it must be
            // captured before they run.
            builder.AddComponentReferenceCapture(70, value => _editor = (SfRichTextEditor)value);
            builder.CloseComponent();
            builder.CloseElement();

            // attachments and save button
            builder.OpenElement(71, "div");
            builder.AddAttribute(72, "class", "row");

            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "col-10");

            builder.OpenElement(75, "div");
            builder.AddAttribute(76, "id", "div-b3-file-upload-ns");
            // The for attribute must match the id given to InputFile below, and ComponentID keeps
            // both unique when several forms are on one page. The styles hide the file input and
            // leave this label as the visible button.
            builder.AddMarkupContent(77, $"<label for=\"b3-file-upload-ns-{ComponentID}\" class=\"custom-file-upload-ns btn btn-secondary\"><i class=\"mr-2 fa fa-upload\"></i> Add files...</label>");
            builder.OpenComponent<InputFile>(78);
            builder.AddAttribute(79, "AdditionalAttributes", new Dictionary<string, object>() { { "id", $"b3-file-upload-ns-{ComponentID}" } });
            builder.AddAttribute(80, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, UserUploadedFiles));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "id", "div-b3-file-list");
            builder.AddAttribute(83, "class", "mt-3");
            builder.OpenElement(84, "ul");
            // Lists only file names; the list is redrawn after UserUploadedFiles finishes, because
            // it runs as an event callback.
            foreach (var attachment in _noteAttachments)
            {
                builder.OpenElement(85, "li");
                builder.AddAttribute(86, "style", "display: inline-block; margin-right: 15px");
                builder.OpenElement(87, "span");
                builder.AddAttribute(88, "style", "display: inline-block; vertical-align: middle;");
                builder.AddContent(89, attachment.FileName);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "col-2");
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "d-flex flex-row-reverse");
            builder.AddAttribute(94, "id", "save-note-btn-container");
            builder.OpenComponent<SfProgressButton>(95);
            builder.AddAttribute(96, "Content", SaveNoteButtonText);
            builder.AddAttribute(97, "EnableProgress", true);
            builder.AddAttribute(98, "CssClass", "b3-save-button");
            builder.AddAttribute(99, "IsPrimary", true);
            // For example, right after load IsFormValid is false, so the button is disabled until
            // a type and a date are set.
            builder.AddAttribute(100, "Disabled", _isSaveNoteInProgress || !IsFormValid);
            // Makes the button submit the surrounding EditForm, which runs EditContext validation
            // and then OnValidSubmit.
            builder.AddAttribute(101, "HtmlAttributes", new Dictionary<string, object>() { ["type"] = "submit" });
            builder.AddAttribute(102, "ChildContent", (RenderFragment)(buttonBuilder =>
            {
                buttonBuilder.OpenComponent<ProgressButtonSpinSettings>(0);
                buttonBuilder.AddAttribute(1, "Position", SpinPosition.Center);
                buttonBuilder.CloseComponent();
                buttonBuilder.OpenComponent<ProgressButtonAnimationSettings>(2);
                buttonBuilder.AddAttribute(3, "Effect", Syncfusion.Blazor.SplitButtons.AnimationEffect.SlideRight);
                buttonBuilder.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Wraps the message in a region so its inner sequence numbers 0 to 3 do not collide with
        /// the caller's. Each call gives its own outer sequence number.
        /// </summary>
        private static void AddValidationMessage<TValue>(RenderTreeBuilder builder, int sequence, Expression<Func<TValue>> field)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "invalid-feedback");
            builder.OpenComponent<ValidationMessage<TValue>>(2);
            builder.AddAttribute(3, "For", field);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseRegion();
        }

        /// <summary>
        /// Reads each picked file into memory and adds it to the attachments already held. Resized
        /// images are kept only when they are smaller. If reading throws, the exception propagates,
        /// _noteAttachments keeps its previous array, and the finally block still marks the pick as
        /// finished.
        /// </summary>
        private async Task UserUploadedFiles(InputFileChangeEventArgs args)
        {
            // Both flags are set before any await, so a submit made while files are still being
            // read waits for them in GetAttachments, also when earlier files were ready before.
            _haveAttachments = true;
            _areNoteAttachmentsReady = false;

            try
            {
                // Picking more than 10 files makes GetMultipleFiles throw, so none of that pick is
                // added. A null args goes to the branch that clears the list.
                var browserFiles = args?.GetMultipleFiles(10);

                if (browserFiles != null && browserFiles.Count > 0)
                {
                    // Starts from the existing array, so 2 earlier files plus 3 new ones give 5
                    // attachments.
                    var noteAttachments = new List<NoteAttachment>(_noteAttachments);

                    foreach (var file in browserFiles)
                    {
                        // Zero-byte files are skipped, so they never become attachments.
                        if (file.Size > 0)
                        {
                            var memStream = new MemoryStream();

                            // Resize if the file is an image
                            if (MimeTypeMapping.ImageContentTypes.Contains(file.ContentType, StringComparer.CurrentCultureIgnoreCase))
                            {
                                // Asks the browser for a copy that fits within 1440 by 1440
                                // pixels, in the same format.
                                var resizedImageFile = await file.RequestImageFileAsync(file.ContentType, 1440, 1440);

                                // Keeps the smaller version. A large photo that shrinks is stored
                                // resized, while a small image whose re-encoded copy grows is
                                // stored as it was.
                                if (resizedImageFile.Size < file.Size)
                                {
                                    // OpenReadStream throws if the file is larger than the limit,
                                    // which ends the whole pick.
                                    await using var readStream = resizedImageFile.OpenReadStream(MaxFileSizeInMB * 1024 * 1024);
                                    await readStream.CopyToAsync(memStream);
                                }
                                else
                                {
                                    await using var readStream = file.OpenReadStream(MaxFileSizeInMB * 1024 * 1024);
                                    await readStream.CopyToAsync(memStream);
                                }
                            }
                            else
                            {
                                await using var readStream = file.OpenReadStream(MaxFileSizeInMB * 1024 * 1024);
                                await readStream.CopyToAsync(memStream);
                            }

                            // Stores the copied bytes with the browser's file name and content
                            // type; the read stream has already been disposed by await using.
                            noteAttachments.Add(new NoteAttachment(memStream.ToArray(), file.Name, file.ContentType));
                        }
                    }

                    _noteAttachments = noteAttachments.ToArray();
                }
                else
                {
                    // Reached when args is null or no files are returned, and it drops every
                    // attachment held so far.
                    _noteAttachments = Array.Empty<NoteAttachment>();
                }
            }
            finally
            {
                // Set once every file has been copied, or once reading them failed, so a submit
                // never waits on a pick that has ended. GetAttachments polls this flag.
                _areNoteAttachmentsReady = true;
            }
        }

        /// <summary>
        /// Switches to entering a new type and clears the selected type, so a type picked earlier
        /// is not submitted along with the new subject and action.
        /// </summary>
        private void AddNoteTypeClicked()
        {
            _formState = FormState.AddNoteType;
     
            _noteModel.SelectedNoteType = null;
        }

        /// <summary>
        /// Clears the new subject and action, takes back the dropdown's selection and returns to
        /// the dropdown section.
        /// </summary>
        private void CancelNoteType()
        {
            _noteModel.NewAction = "";
            _noteModel.NewSubject = "";

            // AddNoteTypeClicked cleared the type, but the dropdown still shows the one picked
            // before, so the model takes that one back.
            _noteModel.SelectedNoteType = _noteTypeDropDown?.SelectedItem?.DefinedListValue;

            _formState = FormState.SelectNoteType;

            // The checks depend on the form state, so the save button and messages follow the
            // dropdown again.
            Validate();
        }

        /// <summary>
        /// EditForm calls this only after its own EditContext validation passes; the custom checks
        /// are then run again because they depend on _formState. The order matters: the editor
        /// content is read first, then attachments are awaited, then coordinates are copied, and
        /// only then is OnSubmit invoked.
        /// </summary>
        protected async Task HandleValidSubmit(EditContext context)
        {
            Validate();

            if (!IsFormValid)
                return;

            _isSaveNoteInProgress = true;

            // Stores XHTML when IsContentSavedAsHTML is true, and plain text otherwise.
            _noteModel.NoteContent = IsContentSavedAsHTML ? await _editor.GetXhtmlAsync() : await _editor.GetTextAsync();
            
            //required for attachments to attach from another task, for e.g. the FileUploader in SF
            _noteModel.NoteAttachments = await GetAttachments();

            // Null when geolocation was not requested or the coordinates have not been returned
            // yet.
            _noteModel.Coordinates = _coordinates;

            await OnSubmit.InvokeAsync(_noteModel);
           
            // Re-enables the save button once the callback has finished.
            _isSaveNoteInProgress = false;
        }

        /// <summary>
        /// Collects errors keyed by model property name and shows them all together. Old messages
        /// are cleared first, so fields that have been fixed lose their messages. For example, in
        /// AddNoteType with subject "Cat", an empty action and no date, it gives two errors
        /// (NewAction and Date), and IsFormValid becomes false.
        /// </summary>
        private void Validate()
        {
            CustomValidator.ClearErrors();

            var errors = new Dictionary<string, List<string>>();
           
            // Only the checks for the visible section apply, so an empty dropdown is no problem
            // while a new type is being entered.
            if(_formState == FormState.SelectNoteType)
            {
                if (_noteModel.SelectedNoteType.IsNullOrEmpty())
                {
                    errors.Add("SelectedNoteType", new List<string>() { "Note type is required" });
                }
            }
            else if(_formState == FormState.AddNoteType)
            {
                if (_noteModel.NewSubject.IsNullOrEmpty())
                {
                    errors.Add("NewSubject", new List<string>() { "Subject is required" });
                }
                
                if (_noteModel.NewAction.IsNullOrEmpty())
                {
                    errors.Add("NewAction", new List<string>() { "Action is required" });
                }
            }

            // default(DateTime) is DateTime.MinValue, which is what the date picker holds when no
            // date has been picked.
            if (_noteModel.Date == default(DateTime))
            {
                errors.Add("Date", new List<string>() { "The date is required" });
            }

            if (errors.Any())
            {
                CustomValidator.DisplayErrors(errors);
            }

            // Read by the save button's Disabled attribute at the next render.
            IsFormValid = !errors.Any();
        }

        /// <summary>
        /// Checks once a second, at most 60 times (about a minute), for the current pick to finish.
        /// If the pick finishes at 3.2 seconds, the loop ends after 4 delays. After 60 tries it
        /// returns whatever array is held at that moment, which may not yet include the newest
        /// files.
        /// </summary>
        private async Task<NoteAttachment[]> GetAttachments()
        {
            if(_haveAttachments && WaitTillAttachmentsFullUpload)
            {
                int tries = 0;

                while(!_areNoteAttachmentsReady && tries < 60)
                {
                    await Task.Delay(1000);
                    tries++;
                }
            }
            
            return _noteAttachments;
        }

        /// <summary>
        /// On the first render it fills in blank button texts, re-renders, and fetches coordinates
        /// if asked to. On every render it refreshes the editor.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                if(string.IsNullOrWhiteSpace(this.AddNoteTypeButtonText))
                {
                    // Changes the parameter value from inside the component, so a parent that
                    // passes blank text gets this default instead.
                    this.AddNoteTypeButtonText = "Add Note Type";
                }

                if (string.IsNullOrWhiteSpace(this.SaveNoteButtonText))
                {
                    this.SaveNoteButtonText = "Save Note";
                }

                // The default texts above were set after the first render, so render them.
                StateHasChanged();

                if (this.CaptureGeoLocation)
                {
                    // only loads the module if needed
                    this.GeoLocationJSModule.LoadJsModule();
                    // Kept only in the field and copied into the model on submit; it is not
                    // rendered.
                    this._coordinates = await GeoLocationJSModule.GetCoordinates();
                }
            }
            
            // required to make the editor show the first time (a weird bug with Syncfusion but this is the workaround)
            await _editor.RefreshUIAsync();
        }

        /// <summary>
        /// IsEmpty is true when either the action or the subject is null or empty.
        /// </summary>
        private class NoteTypeModel
        {
            public string Action { get; set; }

            public string Subject { get; set; }

            public bool IsEmpty()
            {
                return Action.IsNullOrEmpty() || Subject.IsNullOrEmpty();
            }
        }

        private EditContext _editContext;
        private Coordinates _coordinates;

        /// <summary>
        /// Selects which note-type section is visible and which checks Validate applies.
        /// </summary>
        private enum FormState
        {
            SelectNoteType,
            AddNoteType
        }
        
        /// <summary>
        /// Ignores a disconnected JS runtime, which occurs when the browser connection is already
        /// gone, but lets any other exception propagate.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try
            {
                await DisposeAsyncCore();
            }
            catch (Microsoft.JSInterop.JSDisconnectedException)
            {
                // ignore errors during dispose    
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sets the module to null after disposing it, so a second call does nothing.
        /// </summary>
        public async ValueTask DisposeAsyncCore()
        {
            if (GeoLocationJSModule != null)
            {
                await GeoLocationJSModule.DisposeAsync();
                GeoLocationJSModule = null;
            }
        }
    }
}
