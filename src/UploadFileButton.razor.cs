using B3.Common.Logging;
using B3.Common.OtherExtensions;
using B3.CRUD.DataAccess;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using NoteStream.Core.Domain.Services.ImageProcessing;
using NoteStream.UI.Components.Model;
using NoteStream.UI.Components.Services;
using System.Net.Http;

namespace NoteStream.UI.Components
{
    /// <summary>
    /// Upload button over an InputFile. After the first render it checks that NoteType exists in
    /// NoteTypeDataStoreName. Selected files are held in memory until the host calls
    /// UploadFilesToNoteStream.
    /// </summary>
    public class UploadFileButton : ComponentBase
    {
        #region Injected Services

        [Inject] private IEventLogger EventLogger { get; set; }

        [Inject] private IDataListQuery DataListQuery { get; set; }

        [Inject] private IHttpClientFactory HttpClientFactory { get; set; }

        #endregion

        #region Fields

        /// <summary>
        /// Flag used to track status (ie loading, in progress, etc) of the component.
        /// </summary>
        private bool _isLoading = true;

        /// <summary>
        /// Flag to signify that the specified note type, and the note type datastore name exist. 
        /// </summary>
        private bool _specifiedNoteTypeExists;

        /// <summary>
        /// The files that have been selected to upload ready to be uploaded.
        /// </summary>
        private readonly List<NoteAttachment> _noteAttachments = new();

        /// <summary>
        /// Unique id, used when file is selected and all the files are converted to byte array
        /// before being uploaded. The component uses this value to unique itself from other instances of inputfiles
        /// on a page
        /// </summary>
        private readonly Guid _uid = Guid.NewGuid();

        #endregion

        #region Public component parameters

        /// <summary>
        /// The text used on the button inviting the user to add files to the current request.
        /// </summary>
        [Parameter]
        public string ButtonText { get; set; } = "Add files...";

        /// <summary>
        /// The maximum permitted size in mb for a file to be uploaded.
        /// </summary>
        [Parameter]
        public int MaxFileSizeInMB { get; set; } = 100;

        /// <summary>
        /// The note type added to the uploaded files
        /// </summary>
        [Parameter]
        [EditorRequired]
        public string NoteType { get; set; }

        /// <summary>
        /// The name of the datastore in which the specified note type exists.
        /// </summary>
        [Parameter]
        [EditorRequired]
        public string NoteTypeDataStoreName { get; set; }

        /// <summary>
        /// Additional css class(es) applied to the upload button.
        /// </summary>
        [Parameter]
        public string ButtonAdditionalCssClass { get; set; }

        /// <summary>
        /// Usually provided by a host application that wants either gentle notification in a control, or more forceful notification through a
        /// navigation to a new page, when this component fails to be set-up successfuully.
        /// </summary>
        [Parameter]
        public EventCallback<string> SetupFailed { get; set; }

        #endregion

        #region Public properties

        /// <summary>
        /// The recently added files, ready to be uploaded to the note-stream.
        /// </summary>
        public NoteAttachment[] SelectedAttachments => _noteAttachments.ToArray();

        #endregion

        #region Methods

        /// <summary>
        /// Conducts additionaly validation, beyond the standard attribute validation provided by the framework. 
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public override Task SetParametersAsync(ParameterView parameters)
        {
            // Both values are checked on every parameter set, and an empty string is rejected the
            // same as a missing one.
            if (!parameters.TryGetValue(nameof(NoteTypeDataStoreName), out string noteTypeDataStoreName) ||
                noteTypeDataStoreName.IsNullOrEmpty())
                throw new ArgumentNullException(nameof(NoteTypeDataStoreName));

            if (!parameters.TryGetValue(nameof(NoteType), out string noteType) || noteType.IsNullOrEmpty())
                throw new ArgumentNullException(nameof(NoteType));

            return base.SetParametersAsync(parameters);
        }

        /// <summary>
        /// Tests that the specified note type exists in the specified datastore.
        /// </summary>
        /// <param name="firstRender"></param>
        /// <returns></returns>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // The check runs once, after the first render; until it finishes the button reads
            // "Please wait...".
            if (firstRender)
            {
                _specifiedNoteTypeExists = await TestIfSpecifiedNoteTypeExists();

                if (!_specifiedNoteTypeExists)
                {
                    var failureMessage =
                        $"Specified note type does not exist. {nameof(NoteTypeDataStoreName)}: {NoteTypeDataStoreName}, {nameof(NoteType)}: {NoteType}";
                    EventLogger.AddToErrorLog(new Exception(failureMessage), LogMetaData.None);
                    // The host gets the same message that was logged; if it bound no handler this
                    // does nothing.
                    await SetupFailed.InvokeAsync(failureMessage);
                }

                _isLoading = false;
                // Needed because the flags change after the render that triggered this call.
                StateHasChanged();
            }
        }

        /// <summary>
        /// Query the datastore to check that the specified note type exists.
        /// </summary>
        /// <returns></returns>
        private async Task<bool> TestIfSpecifiedNoteTypeExists()
        {
            // Doubling single quotes keeps a value such as O'Brien inside the quoted literal as
            // O''Brien.
            var escapedNoteType = NoteType?.Replace("'", "''");
            var query =
                $"-select count(*) -from DefinedList -where DefinedListType = 'NoteType' and DefinedListValue = '{escapedNoteType}'";
            // True only when at least one matching row is counted.
            return await DataListQuery.GetScalar<int>(NoteTypeDataStoreName, query) > 0;
        }

        /// <summary>
        /// Retrieves the files that have been selected for uploading. These files are stored in a private field because the InputFile control has an internal temp
        /// folder that takes care of the actual uploading to the server. The container then waits for the callback from the server.
        /// </summary>
        /// <param name="args"></param>
        private async Task OnFilesSelected(InputFileChangeEventArgs args)
        {
            // The input takes several files at once, so every file picked is read.
            var files = args?.GetMultipleFiles(args.FileCount);

            if (files != null && files.Count > 0)
            {
                // Ignore 0 byte files. This occurs when a user selects an item from One Drive, which is not downloaded, but represented as a file
                // in the file-on-demand system.
                var uploadedFiles = files.Where(f => f.Size > 0);

                // Each file is read fully into memory. Images are first requested at no more than
                // 1440 by 1440 pixels, and the smaller result is kept only if it is smaller than
                // the original. Every stream is capped at MaxFileSizeInMB.
                foreach (var file in uploadedFiles)
                {
                    // Tracks the in flight memory stream created to correctly format the file stream. This stream is used to create final array.
                    using var memStream = new MemoryStream();

                    // The list of file mime types that can be resized.
                    if (MimeTypeMapping.ImageContentTypes.Contains(file.ContentType,
                            StringComparer.CurrentCultureIgnoreCase))
                    {
                        // Resize the image.
                        var resizedImage =
                            await file.RequestImageFileAsync(file.ContentType, 1440, 1440);

                        // Is the resized image smaller than the original. If so, upload this instead.
                        if (resizedImage.Size < file.Size)
                            await using (var readStream = resizedImage.OpenReadStream(MaxFileSizeInMB * 1024 * 1024))
                                await readStream.CopyToAsync(memStream);
                        else
                            await using (var readStream = file.OpenReadStream(MaxFileSizeInMB * 1024 * 1024))
                                await readStream.CopyToAsync(memStream);
                    }
                    else
                    {
                        // The cap is MaxFileSizeInMB in bytes, for example 100 gives 104,857,600;
                        // a larger file throws when read.
                        await using var readStream = file.OpenReadStream(MaxFileSizeInMB * 1024 * 1024);
                        await readStream.CopyToAsync(memStream);
                    }

                    // Attachments are only appended, so a second selection adds to the first
                    // rather than replacing it.
                    _noteAttachments.Add(new NoteAttachment(memStream.ToArray(), file.Name, file.ContentType));
                }
            }
        }

        /// <summary>
        /// Pushes the captured file(s) to the note-stream.
        /// </summary>
        /// <param name="noteStreamApiUrl"></param>
        public async Task UploadFilesToNoteStream(string noteStreamApiUrl,
            string tenantCode,
            string dataStoreName,
            string dataListName, 
            string recordFriendlyID,
            string createdByUserFriendlyID,
            DateTime noteDate)
        {
            // Nothing is sent when no files were collected, and the collected list is kept after
            // the upload call.
            if (_noteAttachments.Any())
                await NoteStreamAPIService.UploadFiles(HttpClientFactory,
                     noteStreamApiUrl, tenantCode, dataStoreName, dataListName, recordFriendlyID, createdByUserFriendlyID, NoteType, string.Empty, noteDate, null, _noteAttachments.ToArray());
        }

        #endregion

        #region Markup

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "b3ns-file-upload-btn");

            builder.OpenElement(2, "div");

            builder.OpenElement(3, "label");
            // The label's for attribute must equal the InputFile id so that clicking the label
            // opens the file picker. _uid keeps that id distinct between instances on one page.
            builder.AddAttribute(4, "for", $"id{_uid}");
            // "disabled" is applied while the note type check is still running, and stays when it
            // found no matching note type.
            builder.AddAttribute(5, "class",
                $"btn btn-secondary {ButtonAdditionalCssClass} b3ns-file-upload-btn__button {(!_isLoading && _specifiedNoteTypeExists ? "" : "disabled")}");
            builder.AddMarkupContent(6, "<i class=\"mr-2 fa fa-upload\"></i> ");
            builder.AddContent(7, _isLoading ? "Please wait..." : ButtonText);
            builder.CloseElement();

            builder.OpenComponent<InputFile>(8);
            builder.AddComponentParameter(9, "multiple", true);
            builder.AddComponentParameter(10, "id", $"id{_uid}");
            builder.AddComponentParameter(11, "OnChange",
                EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnFilesSelected));
            builder.CloseComponent();

            builder.CloseElement();

            // Shown only once the check has finished and found no matching note type.
            if (!_isLoading && !_specifiedNoteTypeExists)
                builder.AddMarkupContent(12,
                    "<div class=\"text-warning\">There was a problem configuring the component.</div>");

            if (_noteAttachments.Any())
            {
                builder.OpenElement(13, "ul");
                builder.AddAttribute(14, "class", "b3ns-file-upload-btn__list");

                foreach (var attachment in _noteAttachments)
                {
                    // Sequence numbers repeat for each item and no key is set, so items are
                    // matched by position.
                    builder.OpenElement(15, "li");
                    builder.AddAttribute(16, "style", "display: inline-block; margin-right: 15px");
                    builder.AddAttribute(17, "class", "b3ns-file-upload-btn__listitem");

                    builder.OpenElement(18, "span");
                    builder.AddAttribute(19, "style", "display: inline-block; vertical-align: middle;");
                    builder.AddContent(20, attachment.FileName);
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        #endregion
    }
}
