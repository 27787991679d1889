/*
 * Renders a file field for workflow web forms that keeps the current file in a folder named after
 * the control ID, under the hosting page's storage path, and records that file's relative path in
 * the form's Table1 dataset. A StateBag held in control state carries the file name, size, display
 * mode, instance XML path and flags across postbacks. On first binding initStateBag fills it,
 * copying any file referenced in context.xml into the folder; on postback LoadControlState
 * rebuilds it from that folder. CreateChildControls builds the picker, file label and four action
 * controls, inside a reflected UpdatePanel when one is available, and setControlsVisibility
 * switches them between edit and display layouts before rendering. OnUnload then writes the file
 * path, or a DELETE marker, into the instance XML.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using System.Reflection;
using System.Configuration;
using System.IO;
using System.Data;
using System.Security.Cryptography;
using System.Resources;
using System.Threading;
using System.Globalization;
using System.Web.Configuration;
using System.Xml;
using System.Drawing.Design;
using System.Web.UI.Design;
using System.Web.UI.Design.WebControls;
using System.ComponentModel.Design;
using System.Data.SqlClient;
using DalviVio.My.Web.UI.WebControls.Security;
using DalviVio.My.Web.UI.WebControls.Utils;
using System.Text.RegularExpressions;
namespace DalviVio.My.Web.UI.WebControls
{
    /// <summary>
    /// ValidationProperty sends validators to ValidationValue, so a required-field validator sees a
    /// file name only in display or read-only mode. INamingContainer gives child IDs such as
    /// FileUpload, upload and download a per-instance prefix, which the UpdatePanel triggers and
    /// the client script depend on.
    /// </summary>
    [ToolboxData("<{0}:WorkflowFileUpload runat=server></{0}:WorkflowFileUpload>")]
    [System.Drawing.ToolboxBitmap(typeof(WorkflowFileUpload.WorkflowFileUploadDesigner), "FileUpload.ico")]
    [ValidationProperty("ValidationValue")]
    [Designer(typeof(WorkflowFileUpload.WorkflowFileUploadDesigner))]
    public class WorkflowFileUpload : WebControl, INamingContainer
    {
        /// <summary>
        /// Returned whole by SaveControlState and cast back in LoadControlState, so it must stay
        /// serializable. Because it is a struct, every assignment copies it, and handlers therefore
        /// change this.stateBag's fields in place rather than through a local copy.
        /// </summary>
        [Serializable]
        internal struct StateBag
        {
            /// <summary>
            /// Bare file name without folder, for example report.pdf. The full location is always
            /// rebuilt as storage path + upload + control ID + this name.
            /// </summary>
            public string fileName;
            /// <summary>
            /// Formatted size shown in the size label. setControlsVisibility shows that label only
            /// when its Size text parses to a number above zero.
            /// </summary>
            public FileSizeInfo fileSizeInfo;
            /// <summary>
            /// Edit shows the picker and the add control; Display shows the file label with modify
            /// and delete. Update and Cancel flip this value, AddFile and AttachFile set Display,
            /// and RemoveFile sets Edit.
            /// </summary>
            public DisplayModes displayMode;
            /// <summary>
            /// Absolute path of the instance XML that FormData loads and OnUnload rewrites. It is
            /// empty when the request posted no WFGEN_INSTANCE_PATH, and OnUnload then writes
            /// nothing.
            /// </summary>
            public string wfgenInstancePath;
            /// <summary>
            /// False only in a default bag, because the constructor always sets it. OnDataBinding
            /// and SaveControlState test it to decide whether initStateBag still has to run, and
            /// the visibility logic does nothing while it is false.
            /// </summary>
            public bool HasBeenInitialized;
            public bool HasBeenRead;
            /// <summary>
            /// Held in the bag rather than a plain field so the flag set in markup or by
            /// ChangeToFormArchiveLayout survives postbacks through control state.
            /// </summary>
            public bool ReadOnly;

            /// <summary>
            /// Every bag built here is initialized and unread. Callers pass the previous ReadOnly
            /// value so that rebuilding the bag never clears that flag.
            /// </summary>
            public StateBag(string fileName, DisplayModes displayMode, string wfgenInstancePath, FileSizeInfo fileSizeInfo, bool readOnly)
            {
                this.fileName = fileName;
                this.displayMode = displayMode;
                this.wfgenInstancePath = wfgenInstancePath;
                this.HasBeenInitialized = true;
                this.HasBeenRead = false;
                this.fileSizeInfo = fileSizeInfo;
                this.ReadOnly = readOnly;
            }
        }

        /// <summary>
        /// Assigned in OnInit only when the companion assembly resolves. All reflective reads of
        /// IsSimpleMode, FormData and StoragePath go through this reference.
        /// </summary>
        private Page workflowPage;
        /// <summary>
        /// Cache for the dataset loaded from the instance XML outside simple mode. It lives only
        /// for the current request, because a new control instance is created for each request.
        /// </summary>
        private DataSet formData;
        private StateBag stateBag;

        private static string PATH_PATTERN_UPLOAD = "upload";
                
        /// <summary>
        /// Key used to look the field up in context.xml and column name in Table1. OnInit sets it
        /// to the control ID, prefixed by the upper-cased user control ID and a dot when the
        /// control sits in a user control.
        /// </summary>
        private string contextEntryID;
        /// <summary>
        /// Limit in kilobytes; 0 disables the size check. Each check compares bytes / 1024, rounded
        /// down by integer division, with a strict less-than.
        /// </summary>
        private long fileSizeLimit;
        private bool autoPostBack,
                     downloadLink,
                     showSize,
                     showPreviewImage,
                     AjaxAvailable;
        private bool isFormArchiveLayoutRendered = false;
        /// <summary>
        /// Full display name of System.Web.Extensions, or null. CreateChildControls builds "Type,
        /// assembly" strings from it to reach ScriptManager, UpdatePanel and PostBackTrigger
        /// without a compile-time reference.
        /// </summary>
        private string assembly;
        /// <summary>
        /// Full name of the assembly holding the context types. When it is null, OnInit and OnLoad
        /// skip their reflection, so no page reference, context types or storage path are set up.
        /// </summary>
        private string dalviVioAssembly;
        /// <summary>
        /// Absolute folder of the current form instance. OnLoad reads it from the page, and
        /// LoadControlState or initStateBag fill it earlier when they run before Load.
        /// </summary>
        private string workflowPageStoragePath;
        
        private PreviewImagePosition previewImagePosition;
        private string previewImageWidth;
        private string previewImageHeight;

        //Images
        private string submitImageUrl,
                       modifyImageUrl,
                       deleteImageUrl,
                       cancelImageUrl;

        //Default strings
        private string submitText,
                       modifyText,
                       deleteText,
                       cancelText,
                       overwriteText,
                       emptyFileErrorMessage,
                       extensionRestrictionErrorMessage,
                       sizeRestrictionErrorMessage,
                       allowedExtensions,
                       forbiddenExtensions;

        //Buttons type
        private DisplayType displayType;

        /// <summary>
        /// Runtime types resolved by name: UpdatePanel from the extensions assembly, and the
        /// context parameter, collection and file-reference types from the companion assembly.
        /// </summary>
        private Type updatePanelType,
                     contextParameter,
                     contextParameters,
                     contextFileRef;
        //Styles
        private Style uploadStyle,
                      downloadStyle,
                      submitStyle,
                      modifyStyle,
                      deleteStyle,
                      separatorStyle,
                      fileSizeStyle,
                      previewImageStyle;

        //Controls
        private Control control, container;
        private FileUpload fileUpload;
        private LinkButton refresh;
        private WebControl fileLabel;
        private Label fileSizeLabel,
                      separator,
                      bracket1,
                      bracket2;
        private Image previewImage;

        private CultureInfo culture;
        private ResourceManager LocRM = null;
        /// <summary>
        /// Hidden but still posted text box. In display mode its Text is the file name, so
        /// client-side validators that target it see a value only when a file is shown.
        /// </summary>
        private TextBox clientValidationField = new TextBox();
        /// <summary>
        /// Slots follow the argument order of the setControls methods: 3 add/overwrite, 2 modify, 1
        /// delete, 0 wired to Cancel.
        /// </summary>
        private WebControl[] fileControls = new WebControl[4];

        /// <summary>
        /// Get the name of an uploaded file
        /// </summary>
        public string FileName
        {
            // A file posted in the current request takes precedence over the stored name, so
            // between upload and AddFile the two may differ.
            get
            {
                if (this.fileUpload != null && this.fileUpload.HasFile)
                {
                    return fileUpload.FileName;
                }
                else
                {
                    return this.stateBag.fileName;
                }
            }
        }

        /// <summary>
        /// In simple mode, maps each form table name to the GridView of the same ID found on the
        /// page, skipping Table1 and any name with a dot, and builds the map once per request.
        /// Outside simple mode it returns a fresh empty map on each call, so the trailing-row
        /// cleanup in OnUnload has nothing to visit.
        /// </summary>
        private Dictionary<string, GridView> AllGridViewsInPage
        {
            get
            {
                bool isSimpleMode = false;
                // A page type without a readable IsSimpleMode property is treated as not simple.
                PropertyInfo isSimpleModePropertyInfo = this.workflowPage.GetType().GetProperty("IsSimpleMode");
                if (isSimpleModePropertyInfo != null)
                {
                    MethodInfo isSimpleModePropertyGetMethodInfo = isSimpleModePropertyInfo.GetGetMethod();
                    if (isSimpleModePropertyGetMethodInfo != null)
                    {
                        isSimpleMode = (bool)isSimpleModePropertyGetMethodInfo.Invoke(this.workflowPage, new object[] { });
                    }
                }
                if (isSimpleMode)
                {
                    if (this.allGridViewsInPage == null)
                    {
                        this.allGridViewsInPage = new Dictionary<string, GridView>();
                        foreach (DataTable dataTable in this.FormData.Tables)
                        {
                            GridView gridViewControl = null;
                            // Table1 is the single-row table of plain field values used by
                            // OnUnload, not grid data, so it gets no GridView entry.
                            if (dataTable.TableName != "Table1")
                            {
                                if (!dataTable.TableName.Contains("."))
                                {
                                    // Page.FindControl searches only the page's own naming scope,
                                    // so a grid inside another naming container is not found and
                                    // gets no entry.
                                    gridViewControl = this.Page.FindControl(dataTable.TableName) as GridView;
                                }
                                if (gridViewControl != null)
                                {
                                    this.allGridViewsInPage.Add(dataTable.TableName, gridViewControl);
                                }
                            }
                        }
                    }
                }
                else
                {
                    this.allGridViewsInPage = new Dictionary<string, GridView>();
                }

                return this.allGridViewsInPage;
            }
        }

        private Dictionary<string, GridView> allGridViewsInPage;

        public event UploadedFileEventHandler OnFileUploaded;
        public event DeletedFileEventHandler OnFileDeleted;

        /// <summary>
        /// Culture of the control.
        /// <para>It applies the culture to all the labels of the control.</para>
        /// </summary>
        [Category("Appearance"),
         Description("Control Culture")]
        public CultureInfo Culture
        {
            get { return culture; }
            set { culture = value; }
        }
        #region Properties

        [Category("Behavior"),
         Description("Auto PostBack")]
        public bool AutoPostBack
        {
            get { return autoPostBack; }
            set { autoPostBack = value; }
        }

        [Description("Download Link")]
        public bool DownloadLink
        {
            get { return downloadLink; }
            set { downloadLink = value; }
        }

        /// <summary>
        /// Define the read only state of the control.
        /// </summary>
        [Description("Read only")]
        public bool ReadOnly
        {
            // Reads and writes the bag directly, so the value persists through control state even
            // when view state is off.
            get
            {
                return stateBag.ReadOnly;
            }
            set
            {
                stateBag.ReadOnly = value;
            }
        }

        [Description("Show file size")]
        public bool ShowFileSize
        {
            get { return showSize; }
            set { showSize = value; }
        }

        [Category("File preview"),
        Description("Show a preview if the file type is image, nothing otherwise. The supported image extensions are: .bmp, .gif, .jpg, .jpeg, .png")]
        public bool ShowPreviewImage
        {
            get { return showPreviewImage; }
            set { showPreviewImage = value; }
        }

        [Category("File preview"),
        Description("Set the preview image position relative to the file upload control")]
        public PreviewImagePosition PreviewImagePosition
        {
            get { return previewImagePosition; }
            set { previewImagePosition = value; }
        }

        [Category("File preview"),
        Description("Set the CSS width value for the preview image")]
        public string PreviewImageWidth
        {
            get { return previewImageWidth; }
            set { previewImageWidth = value; }
        }

        [Category("File preview"),
        Description("Set the CSS height value for the preview image")]
        public string PreviewImageHeight
        {
            get { return previewImageHeight; }
            set { previewImageHeight = value; }
        }

        /// <summary>
        /// Define how the preview image source will be stored in the form archive
        /// </summary>
        [Category("File preview"),
        Description("Source of the image preview in the form archive. If True, the whole image will be embedded in the form archive. If false, the image source will come from a URL to WFGen.")]
        public bool EmbedImagePreview { get; set; }
        /// <summary>
        /// Get or set the Add button label.
        /// </summary>
        [Category("Literals"),
        Description("Add Button Label"),
        Localizable(true)]
        public string AddText
        {
            get { return submitText; }
            set { submitText = value; }
        }
        /// <summary>
        /// Get or set the update button label 
        /// </summary>
        [Category("Literals"),
        Description("Update Button Label"),
        Localizable(true)]
        public string UpdateText
        {
            get { return modifyText; }
            set { modifyText = value; }
        }
        /// <summary>
        /// Get or set the delete button label.
        /// </summary>
        [Category("Literals"),
        Description("Delete Button Label"),
        Localizable(true)]
        public string DeleteText
        {
            get { return deleteText; }
            set { deleteText = value; }
        }
        /// <summary>
        /// Get or set the cancel button label.
        /// </summary>
        [Category("Literals"),
        Description("Cancel Button Label"),
        Localizable(true)]
        public string CancelText
        {
            get { return cancelText; }
            set { cancelText = value; }
        }
        /// <summary>
        /// Get or set the overwrite button label.
        /// </summary>
        [Category("Literals"),
        Description("Overwrite Button Label"),
        Localizable(true)]
        public string OverwriteText
        {
            get { return overwriteText; }
            set { overwriteText = value; }
        }
        /// <summary>
        /// Get or set the FileSizeLimit.
        /// </summary>
        [Category("Limits"),
        Description("File Size limit (KB)")]
        public long FileSizeLimit
        {
            get { return fileSizeLimit; }
            set { fileSizeLimit = value; }
        }
        /// <summary>
        /// Get or set the allowed extensions.
        /// </summary>
        [Category("Limits"),
        Description("Allowed extensions")]
        public string AllowedExtensions
        {
            get { return allowedExtensions; }
            set { allowedExtensions = value; }
        }
        /// <summary>
        /// Get or set the forbidden extensions.
        /// </summary>
        [Category("Limits"),
        Description("Forbidden extensions")]
        public string ForbiddenExtensions
        {
            get { return forbiddenExtensions; }
            set { forbiddenExtensions = value; }
        }
        /// <summary>
        /// Get or set all error messages.
        /// </summary>
        [Category("ErrorMessages"),
        Description("Forbidden File extension Error Message"),
        Localizable(true)]
        public string ExtensionRestrictionErrorMessage
        {
            get { return extensionRestrictionErrorMessage; }
            set { extensionRestrictionErrorMessage = value; }
        }
        [Category("ErrorMessages"),
        Description("Forbidden File size Error Message"),
        Localizable(true)]
        public string SizeRestrictionErrorMessage
        {
            get { return sizeRestrictionErrorMessage; }
            set { sizeRestrictionErrorMessage = value; }
        }
        [Category("ErrorMessages"),
        Description("Empty File Error Message"),
        Localizable(true)]
        public string EmptyFileErrorMessage
        {
            get { return emptyFileErrorMessage; }
            set { emptyFileErrorMessage = value; }
        }
        /// <summary>
        /// Get or set the display mode.
        /// </summary>
        [Category("Behavior"),
        Description("Display mode")]
        public DisplayModes DisplayMode
        {
            get { return this.stateBag.displayMode; }
            set { this.stateBag.displayMode = value; }
        }
        /// <summary>
        /// Get or set the controls style.
        /// </summary>
        [Category("Appearance"),
        Description("How the control is displayed to the user using the DisplayType enumeration")]
        public DisplayType ControlsStyle
        {
            get { return this.displayType; }
            set { this.displayType = value; }
        }
        /// <summary>
        /// Get or set the image url for add and replace.
        /// </summary>
        [Category("Appearance"),
        Description("The image url for Add and Replace."),
        UrlPropertyAttribute,
        DefaultValue(""),
        EditorAttribute(typeof(System.Web.UI.Design.ImageUrlEditor), typeof(System.Drawing.Design.UITypeEditor))
        ]
        public virtual string AddImageUrl
        {
            get { return this.submitImageUrl; }
            set { this.submitImageUrl = value; }
        }
        /// <summary>
        /// Get or set the image url for delete.
        /// </summary>
        [Category("Appearance"),
        Description("The image url for Delete."),
        UrlPropertyAttribute,
        DefaultValue(""),
        EditorAttribute(typeof(System.Web.UI.Design.ImageUrlEditor), typeof(System.Drawing.Design.UITypeEditor))
        ]
        public virtual string DeleteImageUrl
        {
            get { return this.deleteImageUrl; }
            set { this.deleteImageUrl = value; }
        }
        /// <summary>
        /// Get or set the image url for cancel.
        /// </summary>
        [Category("Appearance"),
        Description("The image url for Cancel Replace."),
        UrlPropertyAttribute,
        DefaultValue(""),
        EditorAttribute(typeof(System.Web.UI.Design.ImageUrlEditor), typeof(System.Drawing.Design.UITypeEditor))
        ]
        public virtual string CancelImageUrl
        {
            get { return this.cancelImageUrl; }
            set { this.cancelImageUrl = value; }
        }
        /// <summary>
        /// Get or set the image url for modify.
        /// </summary>
        [Category("Appearance"),
        Description("The image url for Modify."),
        UrlPropertyAttribute,
        DefaultValue(""),
        EditorAttribute(typeof(System.Web.UI.Design.ImageUrlEditor), typeof(System.Drawing.Design.UITypeEditor))
        ]
        public virtual string ModifyImageUrl
        {
            get { return this.modifyImageUrl; }
            set { this.modifyImageUrl = value; }
        }
        #region Styles

        [PersistenceMode(PersistenceMode.InnerProperty),
        Category("Styles"),
        NotifyParentProperty(true),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
        Description("Upload Button style")]
        public Style UploadStyle
        {
            // The style is created on first read and starts tracking view state if tracking has
            // begun, so changes made after Init persist. The other style properties follow the
            // same pattern. OnPreRender mostly passes the private fields, which stay null until
            // their getter runs, and WebControl.ApplyStyle ignores a null style.
            get
            {
                if (uploadStyle == null)
                {
                    uploadStyle = new Style();
                    //If the app is in TrackViewState mode, turn on state tracking to persist the style
                    if (IsTrackingViewState)
                        ((IStateManager)uploadStyle).TrackViewState();
                }
                return uploadStyle;
            }
            set { uploadStyle = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty),
        Category("Styles"),
        NotifyParentProperty(true),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
        Description("Download Button style")]
        public Style DownloadStyle
        {
            get
            {
                if (downloadStyle == null)
                {
                    downloadStyle = new Style();
                    //If the app is in TrackViewState mode, turn on state tracking to persist the style
                    if (IsTrackingViewState)
                        ((IStateManager)downloadStyle).TrackViewState();
                }
                return downloadStyle;
            }
            set { downloadStyle = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty),
        Category("Styles"),
        NotifyParentProperty(true),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
        Description("Add Button style")]
        public Style AddStyle
        {
            get
            {
                if (submitStyle == null)
                {
                    submitStyle = new Style();
                    //If the app is in TrackViewState mode, turn on state tracking to persist the style
                    if (IsTrackingViewState)
                        ((IStateManager)submitStyle).TrackViewState();
                }
                return submitStyle;
            }
            set { submitStyle = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty),
        Category("Styles"),
        NotifyParentProperty(true),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
        Description("Modify Button style")]
        public Style ModifyStyle
        {
            get
            {
                if (modifyStyle == null)
                {
                    modifyStyle = new Style();
                    //If the app is in TrackViewState mode, turn on state tracking to persist the style
                    if (IsTrackingViewState)
                        ((IStateManager)modifyStyle).TrackViewState();
                }
                return modifyStyle;
            }
            set { modifyStyle = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty),
        Category("Styles"),
        NotifyParentProperty(true),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
        Description("Delete Button style")]
        public Style DeleteStyle
        {
            get
            {
                if (deleteStyle == null)
                {
                    deleteStyle = new Style();
                    //If the app is in TrackViewState mode, turn on state tracking to persist the style
                    if (IsTrackingViewState)
                        ((IStateManager)deleteStyle).TrackViewState();
                }
                return deleteStyle;
            }
            set { deleteStyle = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty),
        Category("Styles"),
        NotifyParentProperty(true),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
        Description("Separator style")]
        public Style SeparatorStyle
        {
            get
            {
                if (separatorStyle == null)
                {
                    separatorStyle = new Style();
                    //If the app is in TrackViewState mode, turn on state tracking to persist the style
                    if (IsTrackingViewState)
                        ((IStateManager)separatorStyle).TrackViewState();
                }
                return separatorStyle;
            }
            set { separatorStyle = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty),
        Category("Styles"),
        NotifyParentProperty(true),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
        Description("FileSize label style")]
        public Style FileSizeStyle
        {
            get
            {
                if (fileSizeStyle == null)
                {
                    fileSizeStyle = new Style();
                    //If the app is in TrackViewState mode, turn on state tracking to persist the style
                    if (IsTrackingViewState)
                        ((IStateManager)fileSizeStyle).TrackViewState();
                }
                return fileSizeStyle;
            }
            set { fileSizeStyle = value; }
        }

        [PersistenceMode(PersistenceMode.InnerProperty),
        Category("Styles"),
        NotifyParentProperty(true),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Content),
        Description("Image preview style")]
        public Style PreviewImageStyle
        {
            get
            {
                if (previewImageStyle == null)
                {
                    previewImageStyle = new Style();
                    //If the app is in TrackViewState mode, turn on state tracking to persist the style
                    if (IsTrackingViewState)
                        ((IStateManager)previewImageStyle).TrackViewState();
                }
                return previewImageStyle;
            }
            set { previewImageStyle = value; }
        }
        #endregion

        /// <summary>
        /// FileUpload Width
        /// </summary>
        [Category("Disposition"),
        Description("FileUpload Width")]
        public new Unit Width 
        {
            // Hides WebControl.Width so the width goes into UploadStyle and reaches the inner
            // FileUpload when OnPreRender applies that style, rather than the outer span.
            get
            {
                return this.UploadStyle.Width;
            }
            set
            {
                this.UploadStyle.Width = value;
            }
        }

        /// <summary>
        /// Value used by the validators: the file name when a file is displayed, empty otherwise
        /// </summary>
        public string ValidationValue
        {
            // Example: in Display mode with report.pdf stored this returns report.pdf. In Edit
            // mode it returns an empty string even when a file is stored, so a required validator
            // fails until the user leaves edit mode.
            get
            {
                if (this.stateBag.displayMode == DisplayModes.Display || this.ReadOnly)
                {
                    return this.stateBag.fileName;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns a FileInfo object associated with the uploaded file
        /// </summary>
        public FileInfo FileInfo
        {
            get
            {
                // Returns null when no name is stored or the file is no longer on disk, for
                // example after RemoveFile. Callers such as LoadFileIntoImagePreview check for
                // null before reading.
                if (!string.IsNullOrEmpty(stateBag.fileName))
                {
                    // Concatenate the storage path ("My/items/test/form.0/upload") with the field/control's identifier ("wfu") and the file name ("smiley.gif")
                    string filePath = this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD + "\\" + this.ID + "\\" + stateBag.fileName;
                    if (System.IO.File.Exists(filePath))
                    {
                        return new FileInfo(filePath);
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns TRUE if a file is currently uploaded/assigned to this control
        /// </summary>
        public bool HasFile
        {
            get
            {
                // True for a file posted in this request or for a name kept in the bag. OnUnload
                // relies on this to choose between writing a path and writing DELETE.
                if (this.fileUpload != null && this.fileUpload.HasFile)
                {
                    return true;
                }
                else if (!string.IsNullOrEmpty(this.stateBag.fileName))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The inner web control that receives the required field style
        /// </summary>
        public WebControl RequiredStyleWebControl
        {
            get
            {
                // Exposed so page code can apply a required-field style to the picker rather than
                // to the outer span.
                return this.fileUpload;
            }
        }

        /// <summary>
        /// In simple mode the dataset is read from the page's FormData property on every access,
        /// with no caching, and is null when that property is absent. Otherwise the instance XML
        /// named in the bag is loaded once into formData. OnUnload checks that this file exists
        /// before the first access.
        /// </summary>
        private DataSet FormData
        {
            get
            {
                bool isSimpleMode = false;
                PropertyInfo isSimpleModePropertyInfo = this.workflowPage.GetType().GetProperty("IsSimpleMode");
                if (isSimpleModePropertyInfo != null)
                {
                    MethodInfo isSimpleModePropertyGetMethodInfo = isSimpleModePropertyInfo.GetGetMethod();
                    if (isSimpleModePropertyGetMethodInfo != null)
                    {
                        isSimpleMode = (bool)isSimpleModePropertyGetMethodInfo.Invoke(this.workflowPage, new object[] { });
                    }
                }
                if (isSimpleMode)
                {
                    DataSet dataSet = null;
                    System.Reflection.PropertyInfo formDataPropertyInfo = this.workflowPage.GetType().GetProperty("FormData");
                    if (formDataPropertyInfo != null)
                    {
                        MethodInfo formDataPropertyGetMethodInfo = formDataPropertyInfo.GetGetMethod();
                        if (formDataPropertyGetMethodInfo != null)
                        {
                            dataSet = (DataSet)formDataPropertyGetMethodInfo.Invoke(this.workflowPage, new object[] { });
                        }
                    }
                    return dataSet;
                }
                else
                {
                    if (this.formData == null)
                    {
                        this.formData = new DataSet();
                        this.formData.ReadXml(this.stateBag.wfgenInstancePath);
                    }
                    return this.formData;
                }
            }
        }

        /// <summary>
        /// Null both when the picker has not been created and when nothing was posted in this
        /// request; a name kept from an earlier postback does not count.
        /// </summary>
        public HttpPostedFile PostedFile
        {
            get
            {
                if (this.fileUpload != null)
                {
                    if (this.fileUpload.HasFile)
                    {
                        return this.fileUpload.PostedFile;
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns TRUE if a file has been posted (file system or file reference) on this control, FALSE otherwise.
        /// </summary>
        public bool HasPostedFile
        {
            get
            {
                return this.fileUpload != null && this.fileUpload.HasFile;
            }
        }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Resolves two assembly names in the same way: first Assembly.Load by simple name, keeping
        /// the full display name; if that fails, scanning system.web/compilation/assemblies for an
        /// entry that matches. It then sets the defaults that the markup may override.
        /// </summary>
        public WorkflowFileUpload()
        {
            // Load httpModules section from the web.config of the site
            System.Web.Configuration.WebConfigurationManager.GetWebApplicationSection("httpModules");

            // Find Extension assembly in the web.config, must happen once per application (AppDomain).
            // The assembly must not be loaded before the entry on httpModules below, else will break.
            try
            {
                // Only FileNotFoundException is caught, so a missing assembly falls through to the
                // configuration scan, while other load errors propagate from the constructor.
                System.Reflection.Assembly extensionAssembly = System.Reflection.Assembly.Load("System.Web.Extensions");
                if (extensionAssembly != null)
                {
                    System.Web.Configuration.AssemblyInfo extensionAssemblyInfo = new System.Web.Configuration.AssemblyInfo(extensionAssembly.FullName);
                    this.assembly = extensionAssemblyInfo.Assembly;
                }
            }
            catch (System.IO.FileNotFoundException)
            {
            }

            System.Web.Configuration.CompilationSection compilationSection = (CompilationSection)WebConfigurationManager.GetSection("system.web/compilation");
            if (this.assembly == null && compilationSection != null && compilationSection.Assemblies != null)
            {
                foreach (System.Web.Configuration.AssemblyInfo assemblyInfo in compilationSection.Assemblies)
                {
                    // The pattern needs a comma after the name, allowing optional spaces, and
                    // ignores case. An entry such as "System.Web.Extensions , Culture=neutral"
                    // matches, while System.Web.Extensions.Design does not, because a dot follows
                    // the name rather than a comma.
                    if (System.Text.RegularExpressions.Regex.IsMatch(assemblyInfo.Assembly, @"System.Web.Extensions[\s]*,", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        this.assembly = assemblyInfo.Assembly;
                        break;
                    }
                }
            }

            // Find DalviVio assembly in the web.config, must happen once per application (AppDomain).
            try
            {
                System.Reflection.Assembly dalviVioAssembly = System.Reflection.Assembly.Load("DalviVio.My");
                if (dalviVioAssembly != null)
                {
                    System.Web.Configuration.AssemblyInfo dalviVioAssemblyInfo = new System.Web.Configuration.AssemblyInfo(dalviVioAssembly.FullName);
                    this.dalviVioAssembly = dalviVioAssemblyInfo.Assembly;
                }
            }
            catch (System.IO.FileNotFoundException)
            {
            }
            if (this.dalviVioAssembly == null && compilationSection != null && compilationSection.Assemblies != null)
            {
                foreach (System.Web.Configuration.AssemblyInfo assemblyInfo in compilationSection.Assemblies)
                {
                    if (System.Text.RegularExpressions.Regex.IsMatch(assemblyInfo.Assembly, @"DalviVio.My[\s]*,", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        this.dalviVioAssembly = assemblyInfo.Assembly;
                        break;
                    }
                }
            }

            // Defaults: postback on file selection, download link, size shown, preview above,
            // plain buttons, Edit mode. The extension lists start empty rather than null because
            // fileValid calls ToLower on them.
            this.autoPostBack = true;
            this.downloadLink = true;
            this.showSize = true;
            this.previewImagePosition = PreviewImagePosition.Top;
            this.displayType = DisplayType.Button;
            this.stateBag.displayMode = DisplayModes.Edit;
            this.allowedExtensions = string.Empty;
            this.forbiddenExtensions = string.Empty;
        }

        #endregion

        #region Private functions

        protected override void OnDataBinding(EventArgs e)
        {
            base.OnDataBinding(e);
            // Trigger OnDataBinding after PostBack
            if (!this.stateBag.HasBeenInitialized && Page.Request.QueryString["uid"] == null)
            {
                initStateBag();
            }
        }

        protected override void OnInit(EventArgs e)
        {
            if (this.dalviVioAssembly != null)
            {
                this.workflowPage = Page;
                // throwOnError is false, so a missing type yields null rather than an exception at
                // this point.
                this.contextParameter = Type.GetType("DalviVio.My.Data.ContextParameter, " + this.dalviVioAssembly, false);
                this.contextParameters = Type.GetType("DalviVio.My.Data.ContextParameters, " + this.dalviVioAssembly, false);
                this.contextFileRef = Type.GetType("DalviVio.My.Data.ContextFileReference, " + this.dalviVioAssembly, false);

                // A culture left unset or set to the invariant culture is replaced by the thread
                // culture, which every resource lookup then uses.
                if (this.culture == null || this.culture.Equals(CultureInfo.InvariantCulture))
                {
                    this.culture = Thread.CurrentThread.CurrentCulture;
                }
            }

            // This is for the control to detect the postback on the file upload sub control. So the state can be saved properly
            this.Page.RegisterRequiresControlState(this);

            // Created before base.OnInit and EnsureChildControls because CreateChildControls adds
            // this instance and sets its attributes. The fixed ID is what javaScriptOnSubmitClick
            // reaches through ClientID.
            this.fileUpload = new FileUpload();
            this.fileUpload.ID = "FileUpload";

            base.OnInit(e);

            // Building the children during Init means the action controls and their Click handlers
            // exist before the postback events are raised, and LoadControlState can rely on
            // fileControls.
            this.EnsureChildControls();

            string prefix = "";
            // Example: a control wfu1 inside user control uc1 gets the entry ID UC1.wfu1; placed
            // directly on the page it stays wfu1.
            if (this.NamingContainer != this.Page && this.NamingContainer is UserControl)
            {
                prefix = this.NamingContainer.ID.ToUpper() + ".";
            }
            this.contextEntryID = prefix + this.ID;
        }

        protected override void CreateChildControls()
        {
            if (!string.IsNullOrEmpty(assembly))
            {
                // ScriptManager stores itself in Page.Items under its own Type as the key. AJAX is
                // therefore enabled only when the extensions assembly resolved and a ScriptManager
                // is present on this page.
                if (Type.GetType("System.Web.UI.ScriptManager, " + assembly, false) != null && this.Page.Items[Type.GetType("System.Web.UI.ScriptManager, " + assembly, false)] != null)
                {
                    this.updatePanelType = Type.GetType("System.Web.UI.UpdatePanel, " + assembly, false);
                    this.AjaxAvailable = true;
                }
            }

            if (AjaxAvailable)
            {
                // The UpdatePanel is created by reflection, and its ContentTemplateContainer
                // becomes the parent of all the children. If that container cannot be read, the
                // fallback below puts the children directly in this control.
                this.control = (Control)Activator.CreateInstance(updatePanelType);
                PropertyInfo controlUpdateContainerPropertyInfo = this.updatePanelType.GetProperty("ContentTemplateContainer");
                if (controlUpdateContainerPropertyInfo != null)
                {
                    MethodInfo controlUpdateContainerPropertyGetMethodInfo = controlUpdateContainerPropertyInfo.GetGetMethod();
                    if (controlUpdateContainerPropertyGetMethodInfo != null)
                    {
                        this.container = (Control)controlUpdateContainerPropertyGetMethodInfo.Invoke(this.control, new object[] { });
                        if (this.container != null)
                        {
                            AjaxAvailable = true;
                        }
                    }
                }
            }
            if (this.container == null)
            {
                this.container = this;
            }

            // Init resources
            LocRM = new ResourceManager(typeof(DalviVio.My.Web.UI.WebControls.Resources.Labels));
            //Prerenders
            if (string.IsNullOrEmpty(this.emptyFileErrorMessage))
            {
                this.emptyFileErrorMessage = LocRM.GetString("errorMsg_EmptyFile", this.culture);
            }

            if (string.IsNullOrEmpty(this.extensionRestrictionErrorMessage))
            {
                this.extensionRestrictionErrorMessage = LocRM.GetString("errorMsg_ForbiddenFile", this.culture);
            }

            if (string.IsNullOrEmpty(this.sizeRestrictionErrorMessage))
            {
                this.sizeRestrictionErrorMessage = LocRM.GetString("errorMsg_ForbiddenFileSize", this.culture);
            }

            if (string.IsNullOrEmpty(this.submitText))
            {
                this.submitText = LocRM.GetString("add", this.culture);
            }

            if (string.IsNullOrEmpty(this.cancelText))
            {
                this.cancelText = LocRM.GetString("cancel", this.culture);
            }

            if (string.IsNullOrEmpty(this.modifyText))
            {
                this.modifyText = LocRM.GetString("modify", this.culture);
            }

            if (string.IsNullOrEmpty(this.deleteText))
            {
                this.deleteText = LocRM.GetString("delete", this.culture);
            }

            if (string.IsNullOrEmpty(this.overwriteText))
            {
                this.overwriteText = LocRM.GetString("overwrite", this.culture);
            }

            // The label type follows DownloadLink. OnLoad later casts it to LinkButton to attach
            // printfile, and ChangeToFormArchiveLayout checks its exact type before setting an
            // href.
            if (this.downloadLink)
            {
                this.fileLabel = new LinkButton();
            }
            else
            {
                this.fileLabel = new Label();
            }
            this.fileSizeLabel = new Label();
            this.separator = new Label();
            this.bracket1 = new Label();
            this.bracket2 = new Label();
            this.bracket1.Text = " [ ";
            this.bracket2.Text = " ] ";
            this.separator.Text = " | ";

            string style = "margin-left:6px;font-size:inherit;font-family:inherit;";

            // Each branch creates four controls of the chosen kind and passes them as submit =
            // slot 3, modify = slot 2, delete = slot 1, cancel = slot 0.
            switch (this.displayType)
            {
                case DisplayType.Button:
                    Button fubButton = new Button();
                    fubButton.Attributes.Add("style", style);
                    this.fileControls[0] = fubButton;
                    fubButton = new Button();
                    fubButton.Attributes.Add("style", style);
                    this.fileControls[1] = fubButton;
                    fubButton = new Button();
                    fubButton.Attributes.Add("style", style);
                    this.fileControls[2] = fubButton;
                    fubButton = new Button();
                    fubButton.Attributes.Add("style", style);
                    this.fileControls[3] = fubButton;
                    // setControlsButton starts all four buttons hidden; setControlsVisibility
                    // later shows the ones the current mode needs.
                    this.setControlsButton((Button)this.fileControls[3], (Button)this.fileControls[2], (Button)this.fileControls[1], (Button)this.fileControls[0]);
                    break;
                case DisplayType.ImageButton:
                    this.fileControls[0] = new ImageButton();
                    this.fileControls[1] = new ImageButton();
                    this.fileControls[2] = new ImageButton();
                    this.fileControls[3] = new ImageButton();
                    this.setControlsImages((ImageButton)this.fileControls[3], (ImageButton)this.fileControls[2], (ImageButton)this.fileControls[1], (ImageButton)this.fileControls[0]);
                    break;
                default://DisplayType.LinkButton
                    this.fileControls[0] = new LinkButton();
                    this.fileControls[1] = new LinkButton();
                    this.fileControls[2] = new LinkButton();
                    this.fileControls[3] = new LinkButton();
                    this.setControlsLinkButton((LinkButton)this.fileControls[3], (LinkButton)this.fileControls[2], (LinkButton)this.fileControls[1], (LinkButton)this.fileControls[0]);
                    break;
            }

            // OnPreRender hides it with display:none. Its Click handler has an empty body, so a
            // postback from it only runs the normal page cycle.
            this.refresh = new LinkButton();

            this.fileUpload.Attributes.Add("style", "font-size:inherit;font-family:inherit;");
            this.refresh.Text = "refresh";
            this.refresh.ID = "refresh";
            this.refresh.Click += new EventHandler(RefreshEvent);

            this.clientValidationField.ID = "ClientValidation";
            // Hidden with visibility rather than Visible=false so it is still rendered and posted,
            // which keeps it reachable for client-side validation.
            this.clientValidationField.Style["visibility"] = "hidden";
            this.clientValidationField.Style["width"] = "1px";
            this.clientValidationField.Style["position"] = "absolute";

            // Child order gives the LinkButton layout "name (size) picker [ add modify | cancel
            // delete ]". setControlsVisibility then hides the parts that do not belong to the
            // current mode.
            this.container.Controls.Add(this.fileLabel);
            this.container.Controls.Add(this.fileSizeLabel);
            this.container.Controls.Add(this.fileUpload);
            if (this.displayType == DisplayType.LinkButton)
            {
                this.container.Controls.Add(this.bracket1);
            }
            else if (this.displayType == DisplayType.ImageButton)
            {
                this.separator.Text = " ";
                this.container.Controls.Add(this.separator);
            }
            container.Controls.Add(this.fileControls[3]);
            container.Controls.Add(this.fileControls[2]);
            if (this.displayType == DisplayType.LinkButton)
            {
                this.container.Controls.Add(this.separator);
            }
            else if (this.displayType == DisplayType.ImageButton)
            {
                this.container.Controls.Add(this.separator);
            }
            container.Controls.Add(this.fileControls[0]);
            container.Controls.Add(this.fileControls[1]);
            if (this.displayType == DisplayType.LinkButton)
            {
                this.container.Controls.Add(this.bracket2);
            }

            Type postBackTriggerType = null;
            PropertyInfo updatePanelTriggersPropertyInfo = null;
            PropertyInfo triggerControlIDPropertyInfo = null;

            Object updatePanelTriggers = null;
            MethodInfo updatePanelTriggersAddMethodInfo = null;
                       
            this.container.Controls.Add(refresh);
            this.container.Controls.Add(this.clientValidationField);
            // The preview is inserted just before the file label for Top or appended last for
            // Bottom. It starts hidden, and setControlsVisibility or ChangeToFormArchiveLayout
            // reveal it.
            if (this.ShowPreviewImage)
            {
                this.previewImage = new Image();
                this.previewImage.Style["display"] = "block";
                this.previewImage.Visible = false;
                if (this.PreviewImagePosition == PreviewImagePosition.Top)
                {
                    this.previewImage.Style["margin-bottom"] = "4px";
                    this.container.Controls.AddAt(this.container.Controls.IndexOf(this.fileLabel), this.previewImage);
                }
                else if (this.PreviewImagePosition == PreviewImagePosition.Bottom)
                {
                    this.previewImage.Style["margin-top"] = "4px";
                    this.container.Controls.Add(this.previewImage);
                }

                // Examples: width "200px" sets width; width empty or "auto" with no height gives
                // max-width 100%; height "150px" sets height, and setting only a height leaves the
                // width to scale.
                if (!string.IsNullOrEmpty(this.PreviewImageWidth) && this.PreviewImageWidth != "auto")
                {
                    this.previewImage.Style["width"] = this.PreviewImageWidth;
                }
                else if (string.IsNullOrEmpty(this.PreviewImageHeight))
                {
                    this.previewImage.Style["max-width"] = "100%";
                }

                if (!string.IsNullOrEmpty(this.PreviewImageHeight) && this.PreviewImageHeight != "auto")
                {
                    this.previewImage.Style["height"] = this.PreviewImageHeight;
                }
            }

            if (AjaxAvailable)
            {
                // Triggers, its Add method, PostBackTrigger and ControlID are all reached by
                // reflection, and each step is skipped when its member is missing.
                updatePanelTriggersPropertyInfo = this.updatePanelType.GetProperty("Triggers");
                if (updatePanelTriggersPropertyInfo != null)
                {
                    MethodInfo updatePanelTriggersPropertyGetMethodInfo = updatePanelTriggersPropertyInfo.GetGetMethod();
                    if (updatePanelTriggersPropertyGetMethodInfo != null)
                    {
                        updatePanelTriggers = updatePanelTriggersPropertyGetMethodInfo.Invoke(this.control, new object[] { });
                        if (updatePanelTriggers != null)
                        {
                            updatePanelTriggersAddMethodInfo = updatePanelTriggers.GetType().GetMethod("Add");
                        }
                    }
                }

                postBackTriggerType = Type.GetType("System.Web.UI.PostBackTrigger, " + assembly);
                // Fixed IDs are given here so the triggers can name them. A postback trigger makes
                // the control do a full postback, which a file upload needs and which the
                // download's TransmitFile response needs.
                this.fileLabel.ID = "download";
                this.fileControls[3].ID = "upload";
                if (this.downloadLink)
                {
                    object postBackTrigger = Activator.CreateInstance(postBackTriggerType);
                    if (postBackTrigger != null)
                    {
                        triggerControlIDPropertyInfo = postBackTriggerType.GetProperty("ControlID");
                        if (triggerControlIDPropertyInfo != null)
                        {
                            MethodInfo triggerControlIDPropertySetMethodInfo = triggerControlIDPropertyInfo.GetSetMethod();
                            if (triggerControlIDPropertySetMethodInfo != null)
                            {
                                triggerControlIDPropertySetMethodInfo.Invoke(postBackTrigger, new object[] { this.fileLabel.ID });
                            }
                        }
                    }
                    if (updatePanelTriggersAddMethodInfo != null)
                    {
                        updatePanelTriggersAddMethodInfo.Invoke(updatePanelTriggers, new object[] { postBackTrigger });
                    }
                }
                {
                    // Unlike the download trigger, the trigger for the upload control is added
                    // whether or not a download link is shown.
                    object postBackTrigger = Activator.CreateInstance(postBackTriggerType);
                    if (postBackTrigger != null)
                    {
                        triggerControlIDPropertyInfo = postBackTriggerType.GetProperty("ControlID");
                        if (triggerControlIDPropertyInfo != null)
                        {
                            MethodInfo triggerControlIDPropertySetMethodInfo = triggerControlIDPropertyInfo.GetSetMethod();
                            if (triggerControlIDPropertySetMethodInfo != null)
                            {
                                triggerControlIDPropertySetMethodInfo.Invoke(postBackTrigger, new object[] { this.fileControls[3].ID });
                            }
                        }
                    }
                    if (updatePanelTriggersAddMethodInfo != null)
                    {
                        updatePanelTriggersAddMethodInfo.Invoke(updatePanelTriggers, new object[] { postBackTrigger });
                    }
                }
                // The panel is added to this control only after it has been filled; without AJAX
                // the children already sit directly in this control.
                this.Controls.Add(this.control);
            }

            // The add control gets the empty-file check as OnClientClick. With AutoPostBack, the
            // picker's onchange runs the same check followed by "else { __doPostBack(...) }". That
            // else attaches to the final UploadHandlerSubmit test, so choosing a file posts back
            // as the add control unless a page-defined UploadHandlerSubmit function decides.
            switch (this.displayType)
            {
                case DisplayType.Button:
                    ((Button)this.fileControls[3]).OnClientClick = this.javaScriptOnSubmitClick();
                    if (this.autoPostBack)
                    {
                        fileUpload.Attributes["OnChange"] = ((Button)this.fileControls[3]).OnClientClick + "  else { __doPostBack('" + this.fileControls[3].UniqueID + "','') }";
                    }
                    break;
                case DisplayType.ImageButton:
                    ((ImageButton)this.fileControls[3]).OnClientClick = this.javaScriptOnSubmitClick();
                    if (this.autoPostBack)
                    {
                        fileUpload.Attributes["OnChange"] = ((ImageButton)this.fileControls[3]).OnClientClick + "  else { __doPostBack('" + this.fileControls[3].UniqueID + "','') }";
                    }
                    break;
                default://DisplayType.LinkButton
                    ((LinkButton)this.fileControls[3]).OnClientClick = this.javaScriptOnSubmitClick();
                    if (this.autoPostBack)
                    {
                        fileUpload.Attributes["OnChange"] = ((LinkButton)this.fileControls[3]).OnClientClick + "  else { __doPostBack('" + this.fileControls[3].UniqueID + "','') }";
                    }
                    break;
            }

            base.CreateChildControls();
        }

        protected override void OnLoad(EventArgs e)
        {
            // Attached in Load, after the children exist and before postback events are raised, so
            // a click on the file name streams the stored file.
            if (this.downloadLink)
            {
                ((LinkButton)this.fileLabel).Click += new EventHandler(printfile);
            }

            // Storage path lookup is skipped when the companion assembly did not resolve, because
            // workflowPage is then never set.
            if (this.dalviVioAssembly != null)
            {
                // Get the storage path of the workflow page containing the control
                PropertyInfo workflowPageStoragePathPropertyInfo = this.workflowPage.GetType().GetProperty("StoragePath");
                if (workflowPageStoragePathPropertyInfo != null)
                {
                    MethodInfo workflowPageStoragePathPropertyGetMethodInfo = workflowPageStoragePathPropertyInfo.GetGetMethod();
                    if (workflowPageStoragePathPropertyGetMethodInfo != null)
                    {
                        this.workflowPageStoragePath = (string)workflowPageStoragePathPropertyGetMethodInfo.Invoke(this.workflowPage, new object[] { });
                    }
                }
            }

            base.OnLoad(e);
        }

        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);

            // The dataset is touched only when a page, a storage path and an existing instance XML
            // are all present. The file test matters because FormData would otherwise try to read
            // a missing path.
            if (this.workflowPage != null && !string.IsNullOrEmpty(this.workflowPageStoragePath) && !string.IsNullOrEmpty(this.stateBag.wfgenInstancePath) && File.Exists(this.stateBag.wfgenInstancePath))
            {
                if (this.HasFile)
                {
                    // Add entry in context dataset
                    if (!this.FormData.Tables["Table1"].Columns.Contains(this.contextEntryID))
                    {
                        this.FormData.Tables["Table1"].Columns.Add(contextEntryID);
                    }
                    this.FormData.Tables["Table1"].Rows[0][contextEntryID] = WorkflowFileUpload.PATH_PATTERN_UPLOAD + "\\" + this.ID + "\\" + stateBag.fileName;

                    // Delete extra rows in grid views
                    bool areFieldsNull = true;
                    foreach (KeyValuePair<string, GridView> gridView in this.AllGridViewsInPage)
                    {
                        areFieldsNull = true;
                        DataTable dataTable = this.FormData.Tables[gridView.Key];
                        if (dataTable != null)
                        {
                            if (dataTable.Rows.Count > 0)
                            {
                                foreach (DataColumn column in dataTable.Columns)
                                {
                                    if (dataTable.Rows[dataTable.Rows.Count - 1][column] != DBNull.Value)
                                    {
                                        areFieldsNull = false;
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                areFieldsNull = false;
                            }
                            if (areFieldsNull)
                            {
                                dataTable.Rows[dataTable.Rows.Count - 1].Delete();
                            }
                        }
                    }

                    // Writing the schema with the data lets a later ReadXml restore the column
                    // types along with the new column.
                    this.FormData.WriteXml(this.stateBag.wfgenInstancePath, XmlWriteMode.WriteSchema);
                }
                else
                {
                    // With no file, DELETE is written only when context.xml still holds a file
                    // reference with a non-empty OriginalPath for this entry; otherwise the
                    // instance XML is left unchanged.
                    object contextParameters = null;
                    if (!string.IsNullOrEmpty(this.workflowPageStoragePath))
                    {
                        // The context parameters collection is built from the raw text of
                        // context.xml in the storage folder, then queried through its Contains
                        // method and string indexer.
                        contextParameters = Activator.CreateInstance(this.contextParameters, new object[] { File.ReadAllText(this.workflowPageStoragePath + "\\context.xml") });
                    }

                    MethodInfo containsMethodInfo = this.contextParameters.GetMethod("Contains");
                    if (contextParameters != null && (bool)containsMethodInfo.Invoke(contextParameters, new object[] { contextEntryID }))
                    {
                        MethodInfo itemPropertyGetMethodInfo = this.contextParameters.GetMethod("get_Item", new Type[] { typeof(string) });
                        object contextParameter = itemPropertyGetMethodInfo.Invoke(contextParameters, new object[] { this.contextEntryID });
                        PropertyInfo propertyInfoValue = this.contextParameter.GetProperty("Value");
                        MethodInfo propertyInfoValueGetMethodInfo = propertyInfoValue.GetGetMethod();
                        object objectValue = propertyInfoValueGetMethodInfo.Invoke(contextParameter, new object[] { });
                        // The value counts as a file reference only when its runtime type is
                        // exactly the resolved ContextFileReference type.
                        bool isFileReference = objectValue != null && objectValue.GetType() == this.contextFileRef;

                        PropertyInfo OriginalPathPropertyInfo = this.contextFileRef.GetProperty("OriginalPath");
                        MethodInfo OriginalPathMethodGetPropertyInfo = OriginalPathPropertyInfo.GetGetMethod();
                        string originalPath = isFileReference ? (string)OriginalPathMethodGetPropertyInfo.Invoke(objectValue, new object[] { }) : null;
                        if (isFileReference && !string.IsNullOrEmpty(originalPath))
                        {
                            // Add entry in context dataset
                            if (!this.FormData.Tables["Table1"].Columns.Contains(this.contextEntryID))
                            {
                                this.FormData.Tables["Table1"].Columns.Add(this.contextEntryID);
                            }
                            this.FormData.Tables["Table1"].Rows[0][contextEntryID] = "DELETE";

                            bool areFieldsNull = true;
                            foreach (KeyValuePair<string, GridView> gridView in this.AllGridViewsInPage)
                            {
                                areFieldsNull = true;
                                DataTable dataTable = this.FormData.Tables[gridView.Key];
                                if (dataTable != null)
                                {
                                    if (dataTable.Rows.Count > 0)
                                    {
                                        foreach (DataColumn column in dataTable.Columns)
                                        {
                                            if (dataTable.Rows[dataTable.Rows.Count - 1][column] != DBNull.Value)
                                            {
                                                areFieldsNull = false;
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        areFieldsNull = false;
                                    }
                                    if (areFieldsNull)
                                    {
                                        dataTable.Rows[dataTable.Rows.Count - 1].Delete();
                                    }
                                }
                            }

                            this.FormData.WriteXml(this.stateBag.wfgenInstancePath, XmlWriteMode.WriteSchema);
                        }
                    }
                }
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            // Styles are applied here rather than at creation so that style values set after
            // CreateChildControls still take effect. bracket1 reads the SeparatorStyle getter,
            // which creates the style if needed, while the others read the fields.
            this.fileControls[3].ApplyStyle(this.submitStyle);
            this.fileControls[2].ApplyStyle(this.modifyStyle);
            this.fileControls[1].ApplyStyle(this.deleteStyle);
            this.fileControls[0].ApplyStyle(this.deleteStyle);
            this.fileUpload.ApplyStyle(this.uploadStyle);
            this.fileLabel.ApplyStyle(this.downloadStyle);
            this.fileSizeLabel.ApplyStyle(this.fileSizeStyle);
            this.separator.ApplyStyle(this.separatorStyle);
            this.bracket1.ApplyStyle(this.SeparatorStyle);
            this.bracket2.ApplyStyle(this.separatorStyle);
            this.refresh.Style.Add("display", "none");
            if (this.previewImage != null)
            {
                this.previewImage.ApplyStyle(this.previewImageStyle);
            }

            // Visibility is computed here and again in Render, so state changed by Click handlers
            // such as AddFile or RemoveFile is reflected in the output.
            if (this.stateBag.HasBeenInitialized)
            {
                this.setControlsVisibility();
            }
        }

        protected override void LoadControlState(object state)
        {
            // The bag restored from the previous response is overwritten below only when the
            // upload folder holds files; otherwise it stays as restored.
            this.stateBag = (StateBag)state;
            // false condition to call initStateBag() in the OnDataBinding event since the Event is also fired in a PostBack case
            if (this.Page.IsPostBack && Page.Request.QueryString["uid"] == null)
            {
                string fileName = null;
                FileSizeInfo fileSizeInfo = new FileSizeInfo();
                DisplayModes displayMode = DisplayModes.Edit;

                // Control state is loaded before OnLoad, so the storage path is normally still
                // empty here and is taken from the posted WFGEN_STORAGE_PATH field.
                if (string.IsNullOrEmpty(this.workflowPageStoragePath) && this.Page.Request.Form["WFGEN_STORAGE_PATH"] != null)
                {
                    this.workflowPageStoragePath = this.Page.Request.Form["WFGEN_STORAGE_PATH"].ToString();
                    // In secure mode the posted value is decoded with the key from appSettings,
                    // then appended to the application data path with slashes turned into
                    // backslashes; for example /items/x becomes appData\items\x.
                    if (ConfigurationManager.AppSettings["ApplicationSecurityEnableWebAppsSecureMode"] == "Y")
                    {
                        this.workflowPageStoragePath = CryptographyHelper.Decode(workflowPageStoragePath, ConfigurationManager.AppSettings.Get("ApplicationSecurityEncryptionKey"));
                        this.workflowPageStoragePath = this.GetApplicationDataPath() + this.workflowPageStoragePath.Replace("/", "\\");
                    }
                    // Throws UnauthorizedAccessException when the resulting path is not inside the
                    // application data path, before any directory is listed or file read.
                    this.workflowPageStoragePath = this.GetPathInApplicationData(this.workflowPageStoragePath);
                }
                if (!string.IsNullOrEmpty(this.workflowPageStoragePath) && Directory.Exists(this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD + "\\" + this.ID))
                {
                    string[] files = Directory.GetFiles(this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD + "\\" + this.ID);
                    List<FileInfo> filesInfos = new List<FileInfo>();
                    // An existing but empty upload folder also leaves the restored bag untouched.
                    if (files.Length > 0)
                    {
                        foreach (string file in files)
                        {
                            filesInfos.Add(new FileInfo(file));
                        }

                        // Sort the list to preserve only the most up to date file
                        filesInfos.Sort(new CreationDateComparerDesc());
                        FileInfo currentFile = filesInfos[0];
                        FileInfo previousFile = null;

                        // When the current file has the same name as the context reference's
                        // original file, it is the file copied in by initStateBag and is accepted
                        // without checks.
                        bool isTheCurrentFileTheSameAsTheOldOne = false;

                        object contextParameters = null;
                        if (!string.IsNullOrEmpty(this.workflowPageStoragePath))
                        {
                            contextParameters = Activator.CreateInstance(this.contextParameters, new object[] { File.ReadAllText(this.workflowPageStoragePath + "\\context.xml") });
                        }
                        MethodInfo containsMethodInfo = this.contextParameters.GetMethod("Contains");
                        if (contextParameters != null && (bool)containsMethodInfo.Invoke(contextParameters, new object[] { this.contextEntryID }))
                        {
                            MethodInfo itemPropertyGetMethodInfo = this.contextParameters.GetMethod("get_Item", new Type[] { typeof(string) });
                            object contextParameter = itemPropertyGetMethodInfo.Invoke(contextParameters, new object[] { this.contextEntryID });
                            PropertyInfo propertyInfoValue = this.contextParameter.GetProperty("Value");
                            MethodInfo propertyInfoValueGetMethodInfo = propertyInfoValue.GetGetMethod();
                            object objectValue = propertyInfoValueGetMethodInfo.Invoke(contextParameter, new object[] { });
                            bool isFileReference = objectValue != null && objectValue.GetType() == this.contextFileRef;

                            PropertyInfo OriginalPathPropertyInfo = this.contextFileRef.GetProperty("OriginalPath");
                            MethodInfo OriginalPathMethodGetPropertyInfo = OriginalPathPropertyInfo.GetGetMethod();
                            string originalPath = isFileReference ? (string)OriginalPathMethodGetPropertyInfo.Invoke(objectValue, new object[] { }) : null;
                            PropertyInfo PathPropertyInfo = this.contextFileRef.GetProperty("Path");
                            MethodInfo PathMethodGetPropertyInfo = PathPropertyInfo.GetGetMethod();
                            string path = isFileReference ? (string)PathMethodGetPropertyInfo.Invoke(objectValue, new object[] { }) : null;
                            if (isFileReference && !string.IsNullOrEmpty(originalPath) && File.Exists(path) && new FileInfo(path).Length > 0)
                            {
                                previousFile = new FileInfo(originalPath);
                                isTheCurrentFileTheSameAsTheOldOne = currentFile.Name == previousFile.Name;
                            }
                        }
                        // A new file is validated: an accepted file becomes the displayed file; a
                        // rejected one is deleted and the name from the restored bag is shown
                        // again. That previous file takes precedence over the one found through
                        // context.xml.
                        if (!isTheCurrentFileTheSameAsTheOldOne)
                        {
                            if (!string.IsNullOrEmpty(stateBag.fileName))
                            {
                                previousFile = new FileInfo(this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD + "\\" + this.ID + "\\" + this.stateBag.fileName);
                            }
                            if (this.fileValid(currentFile))
                            {
                                // Example with a 100 KB limit: 102399 bytes / 1024 = 99, which is
                                // accepted; 102400 bytes gives 100, which is not less than 100 and
                                // is rejected.
                                if (this.fileSizeLimit == 0 || currentFile.Length / 1024 < this.fileSizeLimit)
                                {
                                    fileName = currentFile.Name;
                                    fileSizeInfo = IOUtils.FormatFileSize(Convert.ToDouble(currentFile.Length));
                                    displayMode = DisplayModes.Display;

                                    //Suppress unwanted files
                                    if (filesInfos.Count > 1)
                                    {
                                        for (int i = 1; i < filesInfos.Count; i++)// If there is more than one file, delete the older ones
                                        {
                                            try
                                            {
                                                filesInfos[i].Delete();
                                            }
                                            catch
                                            {
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Error message
                                    if (string.IsNullOrEmpty(this.sizeRestrictionErrorMessage))
                                    {
                                        if (this.LocRM == null)
                                        {
                                            this.LocRM = new ResourceManager(typeof(DalviVio.My.Web.UI.WebControls.Resources.Labels));
                                        }
                                        this.sizeRestrictionErrorMessage = LocRM.GetString("errorMsg_ForbiddenFileSize", this.culture);
                                    }
                                    // RegisterStartupScript registers one script per type and key
                                    // on a page, so repeated size errors in one request raise a
                                    // single alert.
                                    this.Page.ClientScript.RegisterStartupScript(typeof(string), "forbiddenSize", "alert('" + StringUtils.FormatUnicodeStringToHexa(this.sizeRestrictionErrorMessage) + "');", true);

                                    currentFile.Delete();
                                    if (previousFile != null)
                                    {
                                        fileName = previousFile.Name;
                                        fileSizeInfo = IOUtils.FormatFileSize(Convert.ToDouble(previousFile.Length));
                                        displayMode = DisplayModes.Display;
                                    }
                                }
                            }
                            else
                            {
                                // Error message
                                if (string.IsNullOrEmpty(this.extensionRestrictionErrorMessage))
                                {
                                    if (this.LocRM == null)
                                    {
                                        this.LocRM = new ResourceManager(typeof(DalviVio.My.Web.UI.WebControls.Resources.Labels));
                                    }
                                    this.extensionRestrictionErrorMessage = LocRM.GetString("errorMsg_ForbiddenFile", this.culture);
                                }
                                // The message is a format string: {0} receives the allowed list
                                // and {1} the forbidden list, so "Only {0} allowed" with pdf,doc
                                // reads "Only pdf,doc allowed".
                                this.Page.ClientScript.RegisterStartupScript(typeof(string), "forbiddenExtension", "alert('" + StringUtils.FormatUnicodeStringToHexa(string.Format(this.extensionRestrictionErrorMessage, this.allowedExtensions, this.forbiddenExtensions)) + "');", true);

                                // Deleting a rejected file may fail with an IOException, which is
                                // ignored here, so the file can remain in the folder until a later
                                // postback.
                                try
                                {
                                    currentFile.Delete();
                                }
                                catch (IOException)
                                {
                                }

                                if (previousFile != null)
                                {
                                    fileName = previousFile.Name;
                                    fileSizeInfo = IOUtils.FormatFileSize(Convert.ToDouble(previousFile.Length));
                                    displayMode = DisplayModes.Display;
                                }
                            }
                        }
                        else
                        {
                            // The file already known from the context is kept as it is. Only extra
                            // files are removed, and their delete failures are ignored.
                            fileName = currentFile.Name;
                            fileSizeInfo = IOUtils.FormatFileSize(Convert.ToDouble(currentFile.Length));
                            displayMode = DisplayModes.Display;

                            if (filesInfos.Count > 1)
                            {
                                for (int i = 1; i < filesInfos.Count; i++)
                                {
                                    try
                                    {
                                        filesInfos[i].Delete();
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        // The instance path goes through the same decoding and containment check
                        // as the storage path. ReadOnly is copied from the restored bag so that
                        // rebuilding does not lose it.
                        string wfgenInstancePath = this.Page.Request.Form["WFGEN_INSTANCE_PATH"];
                        if (!string.IsNullOrEmpty(wfgenInstancePath))
                        {
                            if (ConfigurationManager.AppSettings["ApplicationSecurityEnableWebAppsSecureMode"] == "Y")
                            {
                                wfgenInstancePath = CryptographyHelper.Decode(wfgenInstancePath, ConfigurationManager.AppSettings.Get("ApplicationSecurityEncryptionKey"));
                                wfgenInstancePath = this.GetApplicationDataPath() + wfgenInstancePath.Replace("/", "\\");
                            }
                            wfgenInstancePath = this.GetPathInApplicationData(wfgenInstancePath);
                            stateBag = new StateBag(fileName, displayMode, wfgenInstancePath, fileSizeInfo, this.stateBag.ReadOnly);
                        }
                        else
                        {
                            stateBag = new StateBag(fileName, displayMode, string.Empty, fileSizeInfo, this.stateBag.ReadOnly);
                        }
                    }
                }
            }
        }

        protected override object SaveControlState()
        {
            // Covers requests where the control was never data-bound, so the bag saved for the
            // next postback is always initialized.
            if (!stateBag.HasBeenInitialized)
            {
                initStateBag();
            }

            return this.stateBag;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // ChangeToFormArchiveLayout sets this flag after fixing its own layout, and skipping
            // the recomputation here keeps that layout as it was left.
            if (!isFormArchiveLayoutRendered)
            {
                this.setControlsVisibility();
            }
            
            base.Render(writer);
        }

        #endregion Private functions

        /// <summary>
        /// Builds the first bag of the form's life. When context.xml holds a file reference for
        /// this entry, with a non-empty OriginalPath and a non-empty file at Path, the stored file
        /// is copied into the upload folder under its original name and the control starts in
        /// Display mode; otherwise it starts in Edit mode with no file.
        /// </summary>
        private void initStateBag()
        {
            string fileName = null;
            FileSizeInfo fileSizeInfo = new FileSizeInfo();
            DisplayModes displayMode = DisplayModes.Edit;

            object contextParameters = null;
            // OnDataBinding can run before OnLoad, so the storage path may not be known yet and is
            // read from the page's StoragePath property here.
            if (string.IsNullOrEmpty(this.workflowPageStoragePath))
            {
                // Get the storage path of the workflow page containing the control
                PropertyInfo workflowPageStoragePathPropertyInfo = this.workflowPage.GetType().GetProperty("StoragePath");
                MethodInfo workflowPageStoragePathPropertyGetMethodInfo = workflowPageStoragePathPropertyInfo.GetGetMethod();
                this.workflowPageStoragePath = (string)workflowPageStoragePathPropertyGetMethodInfo.Invoke(this.workflowPage, new object[] { });
            }
            if (!string.IsNullOrEmpty(this.workflowPageStoragePath))
            {
                // Copy the current file into the upload folder if the context reference to the file exists
                try
                {
                    contextParameters = Activator.CreateInstance(this.contextParameters, new object[] { File.ReadAllText(this.workflowPageStoragePath + "\\context.xml") });
                }
                catch
                {
                    // Any failure to read or parse context.xml, including a missing file, is
                    // replaced by this one exception, so the inner error is not passed on.
                    throw new Exception("WorkflowFileUpload is unable to read the context XML file.");
                }
            }
            MethodInfo containsMethodInfo = this.contextParameters.GetMethod("Contains");
            if (contextParameters != null && (bool)containsMethodInfo.Invoke(contextParameters, new object[] { contextEntryID }))
            {
                MethodInfo itemPropertyGetMethodInfo = this.contextParameters.GetMethod("get_Item", new Type[] { typeof(string) });
                if (itemPropertyGetMethodInfo != null)
                {
                    object contextParameter = itemPropertyGetMethodInfo.Invoke(contextParameters, new object[] { contextEntryID });
                    PropertyInfo propertyInfoValue = this.contextParameter.GetProperty("Value");
                    MethodInfo propertyInfoValueGetMethodInfo = propertyInfoValue.GetGetMethod();
                    object objectValue = propertyInfoValueGetMethodInfo.Invoke(contextParameter, new object[] { });
                    bool isFileReference = objectValue != null && objectValue.GetType() == this.contextFileRef;

                    PropertyInfo OriginalPathPropertyInfo = this.contextFileRef.GetProperty("OriginalPath");
                    MethodInfo OriginalPathMethodGetPropertyInfo = OriginalPathPropertyInfo.GetGetMethod();
                    string originalPath = isFileReference ? (string)OriginalPathMethodGetPropertyInfo.Invoke(objectValue, new object[] { }) : null;
                    PropertyInfo PathPropertyInfo = this.contextFileRef.GetProperty("Path");
                    MethodInfo PathMethodGetPropertyInfo = PathPropertyInfo.GetGetMethod();
                    string path = isFileReference ? (string)PathMethodGetPropertyInfo.Invoke(objectValue, new object[] { }) : null;
                    if (isFileReference && !string.IsNullOrEmpty(originalPath) && File.Exists(path) && new FileInfo(path).Length > 0)
                    {
                        fileName = new FileInfo(originalPath).Name;
                        fileSizeInfo = IOUtils.FormatFileSize(Convert.ToDouble(new FileInfo(path).Length));

                        if (!Directory.Exists(this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD))
                        {
                            Directory.CreateDirectory(this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD);
                        }

                        if (!Directory.Exists(this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD + "\\" + this.ID))
                        {
                            Directory.CreateDirectory(this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD + "\\" + this.ID);
                        }
                        File.Copy(path, this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD + "\\" + this.ID + "\\" + fileName, true);

                        displayMode = DisplayModes.Display;
                    }
                }
            }
            // The instance path is handled as in LoadControlState: decoded in secure mode, checked
            // to be inside the application data path, then kept in the bag for OnUnload.
            string wfgenInstancePath = this.Page.Request.Form["WFGEN_INSTANCE_PATH"];
            if (!string.IsNullOrEmpty(wfgenInstancePath))
            {
                if (ConfigurationManager.AppSettings["ApplicationSecurityEnableWebAppsSecureMode"] == "Y")
                {
                    wfgenInstancePath = CryptographyHelper.Decode(wfgenInstancePath, ConfigurationManager.AppSettings.Get("ApplicationSecurityEncryptionKey"));
                    wfgenInstancePath = this.GetApplicationDataPath() + wfgenInstancePath.Replace("/", "\\");
                }
                wfgenInstancePath = this.GetPathInApplicationData(wfgenInstancePath);
                stateBag = new StateBag(fileName, displayMode, wfgenInstancePath, fileSizeInfo, this.ReadOnly);
            }
            else
            {
                stateBag = new StateBag(fileName, displayMode, string.Empty, fileSizeInfo, this.ReadOnly);
            }
        }

        /// <summary>
        /// Change the layout of the control to the one suited for the form archive page. All the file upload controls are hidden and the file is displayed.
        /// </summary>
        public void ChangeToFormArchiveLayout()
        {
            // Read-only display of the stored file for the archived form. The picker is hidden
            // after setControlsVisibility, which would otherwise only disable it when no file is
            // stored.
            this.isFormArchiveLayoutRendered = true;
            this.ReadOnly = true;
            this.setControlsVisibility();
            this.fileUpload.Visible = false;

            // Check the file, generally get in query string "Download.aspx?ID_PROCESS_INST=70&ID_ACTIVITY_INST=1049&PARAM_NAME=wfu1"
            bool isDisplayModeDownloadLink = this.downloadLink && this.fileLabel != null && this.fileLabel.GetType() == typeof(LinkButton);
            // True only when EmbedImagePreview is false, in which case the preview gets a download
            // URL instead of inline base64 data.
            bool isPreviewImageSourceToBeEmbedded = this.previewImage != null && this.ShowPreviewImage && !this.EmbedImagePreview && this.IsValidImageFile();

            if (!isDisplayModeDownloadLink && !isPreviewImageSourceToBeEmbedded)
            {
                return;
            }

            string WFGenUrl = null;
            string downloadUrl = null;
            string processInstId = null;
            string activityInstId = null;
            string referer = null;            

            // A non-empty ApplicationUrl setting wins, with trailing slashes removed. Otherwise
            // the Referer header is used and cut just before /wfapps/webforms/ when that text is
            // present.
            WFGenUrl = ConfigurationManager.AppSettings["ApplicationUrl"];

            if (!string.IsNullOrEmpty(WFGenUrl))
            {
                //appSettings settings override
                WFGenUrl = WFGenUrl.TrimEnd('/');
            }
            else
            {
                //http header
                WFGenUrl = HttpContext.Current.Request.ServerVariables["HTTP_REFERER"];
                if (!string.IsNullOrEmpty(WFGenUrl))
                {
                    int i = WFGenUrl.IndexOf("/wfapps/webforms/");
                    if (i > -1)
                    {
                        WFGenUrl = WFGenUrl.Substring(0, i);
                    }
                }
            }

            XmlDocument document = new XmlDocument();
            // session.xml in the storage folder must exist and be well-formed XML, or Load throws.
            // The process and activity instance IDs come from the query string stored in its
            // /Session/ReplyTo node.
            document.Load(this.workflowPageStoragePath + "\\session.xml");
            XmlNode element = document.SelectSingleNode("/Session/ReplyTo");
            if (element != null)
            {
                referer = element.InnerText;

                if (processInstId == null)
                {
                    processInstId = this.getQueryParameterValue(referer, "ID_PROCESS_INST");
                }
                if (activityInstId == null)
                {
                    activityInstId = this.getQueryParameterValue(referer, "ID_ACTIVITY_INST");
                }
            }
            // The link and preview are changed only when the base URL and both IDs were found. The
            // URL adds show.aspx with QUERY=DOWNLOAD, both IDs, PARAM_NAME set to the control ID
            // and ATTACHMENT=N.
            if (WFGenUrl != null && processInstId != null && activityInstId != null)
            {
                downloadUrl = WFGenUrl + "/show.aspx?QUERY=DOWNLOAD&ID_PROCESS_INST=" + processInstId + "&ID_ACTIVITY_INST=" + activityInstId + "&PARAM_NAME=" + this.ID + "&ATTACHMENT=N";
                if (isDisplayModeDownloadLink)
                {
                    LinkButton downloadLinkButtton = (LinkButton)this.fileLabel;
                    // The href goes straight onto the LinkButton's attributes and target opens it
                    // in a new window, so the link leads to the download URL.
                    if (downloadLinkButtton.Attributes["href"] != null)
                    {
                        downloadLinkButtton.Attributes["href"] = downloadUrl;
                    }
                    else
                    {
                        downloadLinkButtton.Attributes.Add("href", downloadUrl);
                    }
                    downloadLinkButtton.Attributes.Add("target", "_blank");
                }
                if (isPreviewImageSourceToBeEmbedded)
                {
                    this.previewImage.ImageUrl = downloadUrl;
                    this.previewImage.Visible = true;
                }
            }
        }

        /// <summary>
        /// Looks for "&amp;name=" first and then "?name=", and returns the text up to the next
        /// &amp; or the end of the string, or null when the name is absent. Example: in
        /// form.aspx?ID_PROCESS_INST=5&amp;ID_ACTIVITY_INST=9, ID_ACTIVITY_INST gives 9 through the
        /// &amp; form and ID_PROCESS_INST gives 5 through the ? form. Values are not URL-decoded.
        /// </summary>
        private string getQueryParameterValue(string query, string queryParameter)
        {
            string lookFor = "&" + queryParameter + "=";
            string currentQueryParameter = null;

            int startPos = query.IndexOf(lookFor);
            if (startPos == -1)
            {
                lookFor = "?" + queryParameter + "=";
                startPos = query.IndexOf(lookFor);
            }
            if (startPos > -1)
            {
                string val = query.Substring(startPos + lookFor.Length);
                if (val.IndexOf("&") > -1)
                {
                    currentQueryParameter = val.Substring(0, val.IndexOf("&"));
                }
                else
                {
                    currentQueryParameter = val;
                }
            }

            return currentQueryParameter;
        }

        private void setControlsVisibility()
        {
            // Cleared first so that in Edit mode the hidden field posts an empty value to
            // client-side validators.
            this.clientValidationField.Text = string.Empty;
            if (this.stateBag.HasBeenInitialized)
            {
                if (this.stateBag.displayMode == DisplayModes.Display || this.ReadOnly)
                {// Display
                    this.clientValidationField.Text = this.stateBag.fileName;
                    // With a stored file the picker disappears. With none, as in a read-only empty
                    // field, it stays visible but disabled, so the empty field is still shown.
                    if (!string.IsNullOrEmpty(this.stateBag.fileName))
                    {
                        this.fileUpload.Visible = false;
                    }
                    else
                    {
                        this.fileUpload.Enabled = false;
                    }
                    this.fileControls[0].Visible = false;
                    this.fileControls[3].Visible = false;
                    // Read-only hides the modify and delete controls and their brackets, leaving
                    // only the file name and size.
                    this.bracket1.Visible = !this.ReadOnly;
                    this.bracket2.Visible = !this.ReadOnly;
                    this.separator.Visible = !this.ReadOnly;
                    this.fileControls[2].Visible = !this.ReadOnly;
                    this.fileControls[1].Visible = !this.ReadOnly;
                    this.fileLabel.Visible = true;                    

                    // ShowPreviewImage is tested first, which matters because previewImage is only
                    // created when that flag was set during CreateChildControls.
                    if (this.ShowPreviewImage && this.IsValidImageFile() && isBrowserAbleToEmbedImage())
                    {
                        this.LoadFileIntoImagePreview(previewImage, FileInfo);
                        this.previewImage.Visible = true;
                    }
                    else if (this.previewImage != null)
                    {
                        this.previewImage.Visible = false;
                    }

                    // Examples: Size "54" shows the label when ShowFileSize is set; "0", an empty
                    // value or non-numeric text hides it.
                    if (!string.IsNullOrEmpty(this.stateBag.fileSizeInfo.Size))
                    {
                        double size = 0;
                        if (double.TryParse(this.stateBag.fileSizeInfo.Size, out size) && size > 0)
                        {
                            this.fileSizeLabel.Visible = this.showSize;
                        }
                        else
                        {
                            this.fileSizeLabel.Visible = false;
                        }
                    }
                    else
                    {
                        this.fileSizeLabel.Visible = false;
                    }

                    if (this.downloadLink)
                    {
                        ((LinkButton)this.fileLabel).Text = this.stateBag.fileName;
                    }            
                    else if (this.fileLabel.GetType() == typeof(Label))
                    {
                        ((Label)this.fileLabel).Text = this.stateBag.fileName;
                    }
                    else if (this.fileLabel.GetType() == typeof(LinkButton))
                    {
                        ((LinkButton)this.fileLabel).Text = this.stateBag.fileName;
                    }

                    // The unit's enum name is the resource key for its label, so each Units member
                    // needs a matching resource entry for the suffix to appear.
                    this.fileSizeLabel.Text = " (" + this.stateBag.fileSizeInfo.Size + " " + LocRM.GetString(Enum.GetName(typeof(Units), this.stateBag.fileSizeInfo.Unit), this.culture) + ")";
                }
                else
                {// Edit
                    this.fileLabel.Visible = false;
                    this.fileControls[2].Visible = false;
                    this.fileControls[1].Visible = false;
                    this.fileSizeLabel.Visible = false;
                    this.fileUpload.Visible = true;
                    this.fileUpload.Enabled = true;

                    // With AutoPostBack, choosing a file already submits it, so the add/overwrite
                    // control and separator are hidden. Otherwise the add control shows the
                    // overwrite text, except for image buttons, which keep their image.
                    if (!string.IsNullOrEmpty(this.stateBag.fileName))
                    {
                        if (this.AutoPostBack)
                        {
                            this.fileControls[3].Visible = false; // submit
                            this.separator.Visible = false;
                        }
                        else
                        {
                            this.fileControls[3].Visible = true;
                            this.separator.Visible = !this.ReadOnly;
                        }
                        
                        this.fileControls[0].Visible = true; // delete
                        if (this.displayType == DisplayType.Button)
                        {
                            ((Button)this.fileControls[3]).Text = this.overwriteText;
                        }
                        else if (this.displayType == DisplayType.LinkButton)
                        {
                            ((LinkButton)this.fileControls[3]).Text = this.overwriteText;
                        }
                        
                        if (this.ShowPreviewImage && this.IsValidImageFile() && isBrowserAbleToEmbedImage())
                        {
                            this.LoadFileIntoImagePreview(previewImage, this.FileInfo);
                            this.previewImage.Visible = true;
                        }
                        else if (this.previewImage != null)
                        {
                            this.previewImage.Visible = false;
                        }
                    }
                    else
                    {
                        // Edit mode with no file: the picker alone, plus the add control when
                        // AutoPostBack is off; brackets are hidden only when that control is
                        // hidden too.
                        this.separator.Visible = false;
                        this.fileControls[0].Visible = false; // delete
                        if (this.AutoPostBack)
                        {
                            this.fileControls[3].Visible = false; // submit
                            this.bracket1.Visible = false;
                            this.bracket2.Visible = false;
                        }
                        else
                        {
                            this.fileControls[3].Visible = true; // submit
                        }
                        
                        if (this.previewImage != null)
                        {
                            this.previewImage.Visible = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Labels the four link buttons and wires their Click handlers. When a name is stored at
        /// creation time, the add control gets DeleteFile before AddFile; handlers run in
        /// subscription order, so the old file is removed before the new one is saved. This reads
        /// stateBag.fileName when the children are created during Init.
        /// </summary>
        private void setControlsLinkButton(LinkButton submit, LinkButton modify, LinkButton delete, LinkButton cancel)
        {
            submit.Text = this.submitText;
            modify.Text = this.modifyText;
            delete.Text = this.deleteText;
            cancel.Text = this.cancelText;

            if (!string.IsNullOrEmpty(this.stateBag.fileName))
            { /* overwrite */
                submit.Click += new EventHandler(DeleteFile);
            }
            submit.Click += new EventHandler(AddFile);
            modify.Click += new EventHandler(Update);
            delete.Click += new EventHandler(DeleteFile);
            cancel.Click += new EventHandler(Cancel);
        }
        /// <summary>
        /// Same wiring as the link-button version. The buttons also start hidden, and
        /// setControlsVisibility decides which ones to show.
        /// </summary>
        private void setControlsButton(Button submit, Button modify, Button delete, Button cancel)
        {
            submit.Text = this.submitText;
            modify.Text = this.modifyText;
            delete.Text = this.deleteText;
            cancel.Text = this.cancelText;
            submit.Visible = false;
            modify.Visible = false;
            delete.Visible = false;
            cancel.Visible = false;

            if (!string.IsNullOrEmpty(this.stateBag.fileName))
            { /* overwrite */
                submit.Click += new EventHandler(DeleteFile);
            }
            submit.Click += new EventHandler(AddFile);
            modify.Click += new EventHandler(Update);
            delete.Click += new EventHandler(DeleteFile);
            cancel.Click += new EventHandler(Cancel);
        }
        /// <summary>
        /// Images are set only when a URL was given, so an empty property keeps the ImageButton
        /// default. The labels become AlternateText instead of visible text.
        /// </summary>
        private void setControlsImages(ImageButton submit, ImageButton modify, ImageButton delete, ImageButton cancel)
        {
            if (!string.IsNullOrEmpty(submitImageUrl))
            {
                submit.ImageUrl = this.submitImageUrl;
            }
            if (!string.IsNullOrEmpty(this.modifyImageUrl))
            {
                modify.ImageUrl = this.modifyImageUrl;
            }
            if (!string.IsNullOrEmpty(this.deleteImageUrl))
            {
                delete.ImageUrl = this.deleteImageUrl;
            }
            if (!string.IsNullOrEmpty(this.cancelImageUrl))
            {
                cancel.ImageUrl = this.cancelImageUrl;
            }

            submit.AlternateText = this.submitText;
            modify.AlternateText = this.modifyText;
            delete.AlternateText = this.deleteText;
            cancel.AlternateText = this.cancelText;


            submit.Style.Add("vertical-align", "middle");
            modify.Style.Add("vertical-align", "middle");
            delete.Style.Add("vertical-align", "middle");
            cancel.Style.Add("vertical-align", "middle");

            if (!string.IsNullOrEmpty(this.stateBag.fileName))
            { /* overwrite */
                submit.Click += new ImageClickEventHandler(DeleteFile);
            }
            submit.Click += new ImageClickEventHandler(AddFile);
            modify.Click += new ImageClickEventHandler(Update);
            delete.Click += new ImageClickEventHandler(DeleteFile);
            cancel.Click += new ImageClickEventHandler(Cancel);
        }

        /// <summary>
        /// Produces client script such as: if
        /// (document.getElementById('ctl00_wfu1_FileUpload').value == '') { alert(...); return
        /// false;} if (typeof(UploadHandlerSubmit) != 'undefined') { return UploadHandlerSubmit();
        /// }. The message goes through StringUtils.FormatUnicodeStringToHexa before it is embedded,
        /// and the fixed English text is used when no message is set.
        /// </summary>
        private string javaScriptOnSubmitClick()
        {
            if (this.emptyFileErrorMessage == null || this.emptyFileErrorMessage.Length == 0)
            {
                this.emptyFileErrorMessage = "Cannot add an empty file";
            }

            string script = string.Empty;
            script = string.Format("if (document.getElementById('{0}').value == '') ", this.fileUpload.ClientID);
            script += "{";
            script += string.Format("alert('{0}'); return false;", StringUtils.FormatUnicodeStringToHexa(this.emptyFileErrorMessage));
            script += "}";
            script += " if (typeof(UploadHandlerSubmit) != 'undefined') { return UploadHandlerSubmit(); }";

            return script;
        }

        #region Events

        /// <summary>
        /// The handler for add event.
        /// </summary>
        private void AddFile(object sender, EventArgs e)
        {
            // Runs when the add control is clicked, after DeleteFile when the handlers were wired
            // for an overwrite. A file that passes the checks is saved into the upload folder,
            // stored in the bag, switches the control to Display and raises OnFileUploaded; a
            // rejected file leaves the bag unchanged and registers an alert instead.
            EnsureChildControls();
            this.fileUpload.DataBind();

            if (this.fileUpload.HasFile)
            {
                // copy file to target directory if extension matching is successful
                string extension = null;
                extension = new FileInfo(this.fileUpload.FileName).Extension;

                // Only the extension of the posted name is checked. The size test uses the posted
                // ContentLength in whole kilobytes, as in LoadControlState.
                if (this.fileValid(new FileInfo(this.fileUpload.PostedFile.FileName)))
                {
                    if (this.fileSizeLimit == 0 || this.fileUpload.PostedFile.ContentLength / 1024 < this.fileSizeLimit)
                    {
                        string path = this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD + "\\" + this.ID;
                        FileInfo fileInfo = null;

                        this.stateBag.fileName = this.fileUpload.FileName;

                        if (!Directory.Exists(this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD))
                        {
                            Directory.CreateDirectory(this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD);
                        }
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        // The upload and per-control folders are created on demand above, so the
                        // first upload of a form instance works without setup.
                        this.fileUpload.SaveAs(path + "\\" + this.stateBag.fileName);
                        fileInfo = new FileInfo(path + "\\" + this.stateBag.fileName);
                        this.stateBag.fileSizeInfo = IOUtils.FormatFileSize(Convert.ToDouble(fileInfo.Length));

                        this.stateBag.displayMode = DisplayModes.Display;

                        if (this.OnFileUploaded != null)
                        {
                            // Subscribers receive a FileInfo for the saved copy in the upload
                            // folder, not for the client's original path.
                            this.OnFileUploaded(this, new UploadedFileEventArgs(fileInfo));
                        }
                    }
                    else
                    {
                        // error message
                        if (string.IsNullOrEmpty(this.sizeRestrictionErrorMessage))
                        {
                            this.sizeRestrictionErrorMessage = LocRM.GetString("errorMsg_ForbiddenFileSize", this.culture);
                        }
                        this.Page.ClientScript.RegisterStartupScript(typeof(string), "forbiddenSize", "alert('" + StringUtils.FormatUnicodeStringToHexa(this.sizeRestrictionErrorMessage) + "');", true);
                    }
                }
                else
                {
                    if (!this.fileValid(new FileInfo(this.fileUpload.PostedFile.FileName)))
                    {
                        // error message
                        if (string.IsNullOrEmpty(this.extensionRestrictionErrorMessage))
                        {
                            this.extensionRestrictionErrorMessage = LocRM.GetString("errorMsg_ForbiddenFile", this.culture);
                        }
                        this.Page.ClientScript.RegisterStartupScript(typeof(string), "forbiddenExtension", "alert('" + StringUtils.FormatUnicodeStringToHexa(string.Format(this.extensionRestrictionErrorMessage, this.allowedExtensions, this.forbiddenExtensions)) + "');", true);
                    }
                    else
                    {
                        // error message
                        if (string.IsNullOrEmpty(this.sizeRestrictionErrorMessage))
                        {
                            this.sizeRestrictionErrorMessage = LocRM.GetString("errorMsg_ForbiddenFileSize", this.culture);
                        }
                        this.Page.ClientScript.RegisterStartupScript(typeof(string), "forbiddenSize", "alert('" + StringUtils.FormatUnicodeStringToHexa(this.sizeRestrictionErrorMessage) + "');", true);
                    }
                }
            }
        }

        /// <summary>
        /// Server-side counterpart to AddFile: copies an existing file into the upload folder and
        /// shows it. Rule violations throw exceptions carrying the same messages instead of
        /// registering alerts; a missing source file throws FileNotFoundException, and
        /// OnFileUploaded is not raised.
        /// </summary>
        public void AttachFile(string fileName)
        {
            EnsureChildControls();
            if (File.Exists(fileName))
            {
                FileInfo file = new FileInfo(fileName);
                if (this.fileValid(file))
                {
                    if (this.fileSizeLimit == 0 || file.Length / 1024 < this.fileSizeLimit)
                    {
                        string path = this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD + "\\" + this.ID;

                        this.stateBag.fileName = file.Name;

                        if (!Directory.Exists(this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD))
                        {
                            Directory.CreateDirectory(this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD);
                        }
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        // CopyTo with overwrite true replaces a same-named file already in the
                        // folder, and the bag is switched to Display once the copy has succeeded.
                        file.CopyTo(path + "\\" + this.stateBag.fileName, true);
                        var savedFileInfo = new FileInfo(path + "\\" + this.stateBag.fileName);
                        this.stateBag.fileSizeInfo = IOUtils.FormatFileSize(Convert.ToDouble(savedFileInfo.Length));

                        this.stateBag.displayMode = DisplayModes.Display;
                    }
                    else
                    {
                        // error message
                        if (string.IsNullOrEmpty(this.sizeRestrictionErrorMessage))
                        {
                            this.sizeRestrictionErrorMessage = LocRM.GetString("errorMsg_ForbiddenFileSize", this.culture);
                        }
                        throw (new Exception(this.sizeRestrictionErrorMessage));
                    }
                }
                else
                {
                    if (!this.fileValid(file))
                    {
                        // error message
                        if (string.IsNullOrEmpty(this.extensionRestrictionErrorMessage))
                        {
                            this.extensionRestrictionErrorMessage = LocRM.GetString("errorMsg_ForbiddenFile", this.culture);
                        }
                        throw (new Exception(string.Format(this.extensionRestrictionErrorMessage, this.allowedExtensions, this.forbiddenExtensions)));
                    }
                    else
                    {
                        // error message
                        if (string.IsNullOrEmpty(this.sizeRestrictionErrorMessage))
                        {
                            this.sizeRestrictionErrorMessage = LocRM.GetString("errorMsg_ForbiddenFileSize", this.culture);
                        }
                        throw (new Exception(this.sizeRestrictionErrorMessage));
                    }
                }
            }
            else
            {
                throw new FileNotFoundException(string.Format("Could not find file {0}", fileName));
            }
        }

        /// <summary>
        /// Returns false for IE below version 8, and for IE 8 when the stored file is 32768 bytes
        /// or larger; for example, a 40000-byte image on IE 8 gets no inline preview.
        /// </summary>
        private bool isBrowserAbleToEmbedImage()
        {
            if (HttpContext.Current.Request.Browser.Browser == "IE")
            {
                if (HttpContext.Current.Request.Browser.MajorVersion < 8)
                {
                    // IE 7 doesn't manage images embedded in HTML (more than 5kb) within the CSS attribute (data:image/png;base64)
                    return false;
                }
                else if (HttpContext.Current.Request.Browser.MajorVersion == 8 &&
                         this.FileInfo.Length >= 32768)
                {
                    // IE 8 doesn't manage images embedded in HTML (more than 32kb) within the CSS attribute (data:image/png;base64)
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the whole stored file from this.FileInfo, while fi is only checked for null, and
        /// sets a base64 data URL labelled image/png whatever the real image type. Any read error
        /// is swallowed and leaves the earlier ImageUrl in place.
        /// </summary>
        private void LoadFileIntoImagePreview(Image image, FileInfo fi)
        {
            if (fi != null)
            {
                try
                {
                    FileInfo fileInfo = this.FileInfo;
                    using (Stream stream = fileInfo.OpenRead())
                    {
                        BinaryReader reader = new BinaryReader(stream);
                        byte[] buffer = reader.ReadBytes((int)stream.Length);
                        string data = Convert.ToBase64String(buffer, 0, buffer.Length);

                        image.ImageUrl = "data:image/png;base64," + data;

                        reader.Close();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The extension runs from the last dot and is lower-cased with the invariant culture. For
        /// example, Photo.JPG gives .jpg and is accepted, while archive.png.zip gives .zip and is
        /// refused.
        /// </summary>
        private bool IsValidImageFile()
        {
            if (!string.IsNullOrEmpty(this.stateBag.fileName) && this.stateBag.fileName.IndexOf('.') > -1)
            {
                string fileExtension = this.stateBag.fileName.Substring(this.stateBag.fileName.LastIndexOf('.')).ToLower(CultureInfo.InvariantCulture);
                if (fileExtension == ".bmp" || fileExtension == ".gif" || fileExtension == ".jpg" || fileExtension == ".jpeg" || fileExtension == ".png")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The handler for delete event.
        /// </summary>
        private void DeleteFile(object sender, EventArgs e)
        {
            this.RemoveFile();
        }

        /// <summary>
        /// The stored file is removed only when nothing is posted or the posted file would pass the
        /// extension and size rules, so during an overwrite an invalid new upload leaves the old
        /// file in place. Afterwards the bag is cleared, the mode returns to Edit, the add control
        /// is reset, and OnFileDeleted receives a FileInfo built from the bare name rather than the
        /// stored path.
        /// </summary>
        public void RemoveFile()
        {
            if (!this.fileUpload.HasFile || (this.fileUpload.HasFile && this.fileValid(new FileInfo(this.fileUpload.PostedFile.FileName)) && (this.fileSizeLimit == 0 || this.fileUpload.PostedFile.ContentLength / 1024 < this.fileSizeLimit)))
            {
                FileInfo file = new FileInfo(this.stateBag.fileName);
                string extension = file.Extension;
                string path = this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD + "\\" + this.ID;
                if (!Directory.Exists(this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD))
                {
                    Directory.CreateDirectory(this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD);
                }
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                if (File.Exists(this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD + "\\" + this.ID + "\\" + this.stateBag.fileName))
                {
                    File.Delete(this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD + "\\" + this.ID + "\\" + this.stateBag.fileName);
                }
                this.stateBag.fileName = string.Empty;
                this.stateBag.fileSizeInfo = new FileSizeInfo();

                this.stateBag.displayMode = DisplayModes.Edit;
                if (this.ControlsStyle == DisplayType.LinkButton)
                {
                    ((LinkButton)this.fileControls[3]).Text = this.submitText;
                }
                else if (this.ControlsStyle == DisplayType.Button)
                {
                    ((Button)this.fileControls[3]).Text = this.submitText;
                }
                else if (this.ControlsStyle == DisplayType.ImageButton)
                {
                    ((ImageButton)this.fileControls[3]).ImageUrl = this.submitImageUrl;
                }

                // Raise the event once the file has been deleted sucessfully
                if (this.OnFileDeleted != null)
                {
                    this.OnFileDeleted(this, new DeletedFileEventArgs(file));
                }
            }
        }


        /// <summary>
        /// Compares the extension without its dot, lower-cased; a forbidden match always fails, and
        /// a non-empty allowed list must contain it. Example with allowed "PDF, docx": a.Pdf
        /// passes, a.exe fails, and a name with no extension fails. With only forbidden "exe",
        /// a.exe fails and README passes.
        /// </summary>
        private bool fileValid(FileInfo fileInfo)
        {
            string extension = fileInfo.Extension;
            List<string> tmpAllowedList = new List<string>();
            List<string> tmpForbiddenList = new List<string>();

            tmpAllowedList = this.setExtensions(allowedExtensions.ToLower());
            tmpForbiddenList = this.setExtensions(forbiddenExtensions.ToLower());
            if (string.IsNullOrEmpty(extension))
            {
                if (tmpAllowedList.Count > 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else if (tmpForbiddenList.Contains(extension.Remove(0, 1).ToLower()) || (tmpAllowedList.Count > 0 && !tmpAllowedList.Contains(extension.Remove(0, 1).ToLower())))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Update and Cancel only switch the display mode; the visible controls change when
        /// setControlsVisibility runs at PreRender and Render.
        /// </summary>
        private void Update(object sender, EventArgs e)
        {
            this.stateBag.displayMode = DisplayModes.Edit;
        }

        private void Cancel(object sender, EventArgs e)
        {
            this.stateBag.displayMode = DisplayModes.Display;
        }

        private void RefreshEvent(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Splits on commas, drops empty pieces, then trims each one. For example " pdf , ,doc"
        /// gives "pdf", an empty string and "doc", because a piece made only of spaces is not
        /// removed until after trimming.
        /// </summary>
        private List<string> setExtensions(string extensions)
        {
            string[] splitExtensions = extensions.Split(new char[1] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> list = new List<string>();

            foreach (string s in splitExtensions)
            {
                list.Add(s.Trim());
            }

            return list;
        }

        private void printfile(object sender, EventArgs e)
        {
            // Sends the stored file as an octet-stream attachment named after the bare file name,
            // then ends the response, so no page markup is written after the file.
            this.stateBag.HasBeenRead = true;

            HttpContext.Current.Response.ContentType = "application/octet-stream";
            HttpContext.Current.Response.AddHeader("Content-Disposition", "attachment; filename=" + this.stateBag.fileName);
            HttpContext.Current.Response.TransmitFile(this.workflowPageStoragePath + "\\" + WorkflowFileUpload.PATH_PATTERN_UPLOAD + "\\" + this.ID + "\\" + this.stateBag.fileName);
            HttpContext.Current.Response.End();
        }

        private void Debug(string debugInfo)
        {
            int tryCount = 0;
            while (tryCount < 10)
            {
                try
                {
                    string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                    UriBuilder uri = new UriBuilder(codeBase);
                    string path = Uri.UnescapeDataString(uri.Path);
                    TextWriter tw = new StreamWriter(System.IO.Path.GetDirectoryName(path) + "\\debug_wfgen_my_wfu.txt", true);
                    tw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " : " + debugInfo);
                    tw.Flush();
                    tw.Close();
                    break;
                }
                catch
                {
                    tryCount++;
                    System.Threading.Thread.Sleep(10);
                    continue;
                }
            }
        }

        /// <summary>
        /// Get the real application data path (either the application is WFGen and data in any case are in WFGEN_HOME/app_data or a separate web app and data are in ./My/app_data)
        /// </summary>
        private string GetApplicationDataPath()
        {
            // A non-empty ApplicationDataPath setting is used as is, or mapped as a virtual path
            // when it starts with "/". Otherwise ~/App_Data is mapped and lower-cased, and when it
            // lies under \wfapps\ the part before that is kept; for example
            // c:\site\wfapps\webforms\app\app_data becomes c:\site\app_data.
            string applicationDataPath = ConfigurationManager.AppSettings["ApplicationDataPath"];
            if (string.IsNullOrEmpty(applicationDataPath))
            {
                applicationDataPath = HttpContext.Current.Server.MapPath("~/App_Data").ToLower();
                if (applicationDataPath.Contains(@"\wfapps\"))
                {
                    applicationDataPath = applicationDataPath.Substring(0, applicationDataPath.IndexOf(@"\wfapps\", StringComparison.InvariantCultureIgnoreCase)) + @"\app_data";
                }
                return applicationDataPath;
            }
            else
            {
                if (applicationDataPath.StartsWith("/"))
                {
                    return HttpContext.Current.Server.MapPath(applicationDataPath);
                }
                else
                {
                    return applicationDataPath;
                }
            }
        }

        /// <summary>
        /// Keep a posted path inside the application data path, where the workflow server keeps its storage
        /// </summary>
        private string GetPathInApplicationData(string path)
        {
            // Every posted storage or instance path goes through here, and a path outside the
            // application data folder throws UnauthorizedAccessException instead of being
            // returned.
            if (!IOUtils.IsPathInFolder(path, this.GetApplicationDataPath()))
            {
                throw new UnauthorizedAccessException("WorkflowFileUpload can't use a path outside the application data path.");
            }
            return path;
        }
        #endregion

        /// <summary>
        /// Design-time support. It keeps the edited control in parent, offers AutoPostBack and
        /// ShowFileSize as smart-tag items, and builds static sample HTML for the designer surface
        /// from the control's mode, styles and image URLs.
        /// </summary>
        internal class WorkflowFileUploadDesigner : ControlDesigner
        {
            WorkflowFileUpload parent;

            public override void Initialize(IComponent component)
            {
                parent = (WorkflowFileUpload)component;
                base.Initialize(component);
            }

            public override DesignerActionListCollection ActionLists
            {
                get
                {
                    DesignerActionListCollection actionLists = new DesignerActionListCollection();
                    actionLists.Add(new MyActionList(this.Component));
                    return actionLists;
                }
            }

            /// <summary>
            /// Three writers gather the pieces in order: sw1 holds the file label and size in
            /// display mode or the picker in edit mode, sw2 the modify or add control, and sw3 the
            /// delete control. They are joined with bracket and bar spans for link buttons and
            /// plain spaces otherwise.
            /// </summary>
            public override string GetDesignTimeHtml()
            {
                string design = string.Empty;

                StringWriter sw1 = new StringWriter();
                HtmlTextWriter htw1 = new HtmlTextWriter(sw1);

                StringWriter sw2 = new StringWriter();
                HtmlTextWriter htw2 = new HtmlTextWriter(sw2);

                StringWriter sw3 = new StringWriter();
                HtmlTextWriter htw3 = new HtmlTextWriter(sw3);

                HyperLink DownloadLink = new HyperLink();
                Label DownloadLinkLabel = new Label();
                Label FileSize = new Label();
                FileUpload fileUpload = new FileUpload();

                WebControl submitControl = null;
                WebControl modifyControl = null;
                WebControl deleteControl = null;
                // Read-only or Display mode previews the file name, size and, unless read-only,
                // the modify and delete controls; any other mode previews the picker and the add
                // control.
                if (parent.ReadOnly || parent.DisplayMode == DisplayModes.Display)
                {
                    //Using Controls
                    if (parent.DownloadLink)
                    {
                        DownloadLink.Text = "filename.ext";
                        DownloadLink.NavigateUrl = "exemple";
                        DownloadLink.ApplyStyle(parent.DownloadStyle);
                        DownloadLink.RenderControl(htw1);
                    }
                    else
                    {
                        DownloadLinkLabel.Text = "filename.ext";
                        DownloadLinkLabel.ApplyStyle(parent.DownloadStyle);
                        DownloadLinkLabel.RenderControl(htw1);
                    }

                    if (parent.ShowFileSize)
                    {
                        FileSize.Text = " (54 KB) ";
                        FileSize.ApplyStyle(parent.FileSizeStyle);
                        FileSize.RenderControl(htw1);
                    }

                    switch (parent.ControlsStyle)
                    {
                        case DisplayType.ImageButton:
                            modifyControl = new ImageButton();
                            deleteControl = new ImageButton();

                            if (!string.IsNullOrEmpty(parent.ModifyImageUrl))
                                ((ImageButton)modifyControl).ImageUrl = parent.ModifyImageUrl;

                            if (!string.IsNullOrEmpty(parent.DeleteImageUrl))
                                ((ImageButton)deleteControl).ImageUrl = parent.DeleteImageUrl;

                            break;
                        case DisplayType.Button:
                            modifyControl = new Button();
                            deleteControl = new Button();

                            ((Button)modifyControl).Text = "Modify";
                            ((Button)deleteControl).Text = "Delete";

                            break;
                        default:
                            modifyControl = new HyperLink();
                            deleteControl = new HyperLink();

                            ((HyperLink)modifyControl).Text = "Modify";
                            ((HyperLink)deleteControl).Text = "Delete";
                            ((HyperLink)modifyControl).NavigateUrl = "exemple";
                            ((HyperLink)deleteControl).NavigateUrl = "exemple";

                            break;
                    }

                    modifyControl.ApplyStyle(parent.ModifyStyle);
                    modifyControl.RenderControl(htw2);

                    deleteControl.ApplyStyle(parent.DeleteStyle);
                    deleteControl.RenderControl(htw3);

                    modifyControl.Style.Add("vertical-align", "middle");
                    deleteControl.Style.Add("vertical-align", "middle");

                    design += sw1.ToString();

                    if (!parent.ReadOnly)
                    {
                        if (parent.ControlsStyle == DisplayType.LinkButton)
                            design += "<span> [ </span>";
                        else
                            design += "<span> </span>";

                        design += sw2.ToString();

                        if (parent.ControlsStyle == DisplayType.LinkButton)
                            design += "<span> | </span>";
                        else
                            design += "<span> </span>";

                        design += sw3.ToString();
                        if (parent.ControlsStyle == DisplayType.LinkButton)
                            design += "<span> ] </span>";
                    }
                }
                else
                {
                    switch (parent.ControlsStyle)
                    {
                        case DisplayType.ImageButton:
                            submitControl = new ImageButton();

                            if (!string.IsNullOrEmpty(parent.AddImageUrl))
                            {
                                ((ImageButton)submitControl).ImageUrl = parent.AddImageUrl;
                            }
                            break;
                        case DisplayType.Button:
                            submitControl = new Button();

                            ((Button)submitControl).Text = "Add";

                            break;
                        default:
                            submitControl = new HyperLink();

                            ((HyperLink)submitControl).Text = "Add";
                            ((HyperLink)submitControl).NavigateUrl = "exemple";

                            break;
                    }

                    fileUpload.ApplyStyle(parent.UploadStyle);
                    fileUpload.RenderControl(htw1);

                    design += sw1.ToString();

                    submitControl.ApplyStyle(parent.AddStyle);
                    submitControl.RenderControl(htw2);

                    submitControl.Style.Add("vertical-align", "middle");

                    if (parent.ControlsStyle == DisplayType.LinkButton)
                        design += "<span> [ </span>";
                    else
                        design += "<span> </span>";

                    design += sw2.ToString();

                    if (parent.ControlsStyle == DisplayType.LinkButton)
                        design += "<span> ] </span>";
                }

                return design;

            }
        }

        /// <summary>
        /// Smart-tag list for the designer. Values are written through PropertyDescriptor.SetValue
        /// rather than plain assignment, so the designer's change notification runs for each edit.
        /// </summary>
        public class MyActionList : DesignerActionList
        {
            private WorkflowFileUpload customControl;
            public MyActionList(IComponent component)
                : base(component)
            {
                customControl = (WorkflowFileUpload)component;
            }
            public bool AutoPostBackProperty
            {
                get { return customControl.AutoPostBack; }
                set
                {
                    PropertyDescriptor pd = GetPropertyByName("AutoPostBack");
                    pd.SetValue(customControl, value);
                }
            }
            public bool ShowFileSizeProperty
            {
                get { return customControl.ShowFileSize; }
                set
                {
                    PropertyDescriptor pd =
                            GetPropertyByName("ShowFileSize");
                    pd.SetValue(customControl, value);
                }
            }
            public override DesignerActionItemCollection GetSortedActionItems()
            {
                DesignerActionItemCollection items =
                    new DesignerActionItemCollection();
                items.Add(new DesignerActionPropertyItem("AutoPostBackProperty", "AutoPostBack"));
                items.Add(new DesignerActionPropertyItem("ShowFileSizeProperty", "ShowFileSize"));
                return items;
            }

            /// <summary>
            /// Throws ArgumentException when the control type exposes no property with this name,
            /// so a renamed property breaks the smart tag at once.
            /// </summary>
            private PropertyDescriptor GetPropertyByName(string propName)
            {
                PropertyDescriptor pd = TypeDescriptor.GetProperties(customControl)[propName];
                if (pd == null)
                    throw new System.ArgumentException("Propriete invalide.", propName);
                return pd;
            }
        }

        /// <summary>
        /// Signatures of OnFileUploaded and OnFileDeleted; the event args carry a FileInfo for the
        /// saved copy or for the removed file's name.
        /// </summary>
        public delegate void UploadedFileEventHandler(object sender, UploadedFileEventArgs e);
        public delegate void DeletedFileEventHandler(object sender, DeletedFileEventArgs e);
    }
}
