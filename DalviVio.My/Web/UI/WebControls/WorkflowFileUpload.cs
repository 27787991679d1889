/*
 * Renders a single-file attachment field for a workflow form page and keeps the file in a folder
 * named upload\<control ID> under the page's storage path. OnInit builds the children, inside an
 * UpdatePanel when a ScriptManager is present. A serializable StateBag carries the file name, size
 * and mode through control state, and LoadControlState rescans the upload folder on postback to
 * pick the current file. Click handlers add, replace or delete the file; PreRender and Render
 * decide which children show. OnUnload writes the file's relative path, or a DELETE marker, into
 * the form data set, and the host page and context types are reached only by reflection.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Design;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Configuration;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.Design;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Xml;
using DalviVio.My.Diagnostics;
using DalviVio.My.Web.UI.WebControls.Security;
using DalviVio.My.Web.UI.WebControls.Utils;

namespace DalviVio.My.Web.UI.WebControls
{
    /// <summary>
    /// A web server control used as a file upload/attachment control in a DalviVio form.
    /// </summary>
    [ToolboxData("<{0}:WorkflowFileUpload runat=server></{0}:WorkflowFileUpload>"), Designer(typeof(WorkflowFileUploadDesigner)), ToolboxBitmap(typeof(WorkflowFileUploadDesigner), "FileUpload.ico"), ValidationProperty("ValidationValue")]
    public class WorkflowFileUpload : WebControl, INamingContainer
    {
        /// <summary>
        /// Random GUID in "N" format (32 hex digits, no dashes), fixed per instance. GetTrace
        /// passes it, with classInstanceCreatedAt, to every TraceMethod, so trace lines from two
        /// instances on one page can be told apart.
        /// </summary>
        private readonly string classInstanceId;
        private readonly DateTime classInstanceCreatedAt;
        /// <summary>
        /// One trace source shared by every instance and named after the full type name. The
        /// listeners and switch level configured for that name decide whether any GetTrace output
        /// is written.
        /// </summary>
        private static readonly TraceSource MyTraceSource = new TraceSource("DalviVio.My.Web.UI.WebControls.WorkflowFileUpload");
        /// <summary>
        /// Fallback texts passed to GetLabel. They are used only when the global resource lookup
        /// returns null or an empty string for the matching key.
        /// </summary>
        private const string DefaultEmptyFileErrorMessage = "Cannot add an empty file";
        private const string DefaultExtensionRestrictionErrorMessage = "This File Extension is not allowed";
        private const string DefaultSizeRestrictionErrorMessage = "This File Size is too important";
        /// <summary>
        /// The hosting page, assigned in OnInit only when the host assembly name was resolved.
        /// Reflection reads StoragePath, IsSimpleMode and FormData from it, and OnUnload skips all
        /// writing while it is null.
        /// </summary>
        private Page workflowPage;
        /// <summary>
        /// Cache for the non-simple-mode form data. The FormData getter reads the XML at
        /// stateBag.wfgenInstancePath once per request and returns this same DataSet afterwards.
        /// </summary>
        private DataSet formData;
        /// <summary>
        /// All per-file state that must survive a postback: SaveControlState returns it and
        /// LoadControlState replaces it. Its default value has HasBeenInitialized false, which
        /// SaveControlState, OnDataBinding, OnPreRender and SetControlsVisibility treat as not yet
        /// built.
        /// </summary>
        private StateBag stateBag;
        /// <summary>
        /// Key of this control in the workflow context and the column name in the form data table.
        /// OnInit computes it as the control ID, prefixed by the upper-cased user control ID when
        /// the control is nested in one.
        /// </summary>
        private string contextEntryId;
        /// <summary>
        /// True only when a ScriptManager was found and an UpdatePanel was created. It decides
        /// whether the children sit in the panel's template container and whether postback triggers
        /// are registered.
        /// </summary>
        private bool ajaxAvailable;
        /// <summary>
        /// Set by ChangeToFormArchiveLayout so that Render stops rerunning SetControlsVisibility.
        /// Rerunning it would reload the preview as a data URI over the URL set for the archive.
        /// </summary>
        private bool isFormArchiveLayoutRendered;
        /// <summary>
        /// Full display name of System.Web.Extensions, or null. It is appended to type names to
        /// load ScriptManager, UpdatePanel and PostBackTrigger by reflection, so a null value turns
        /// the AJAX path off.
        /// </summary>
        private readonly string assembly;
        /// <summary>
        /// Full display name of the host assembly, or null. OnInit and OnLoad do their reflection
        /// only when it is set, and it qualifies the context type names loaded in OnInit.
        /// </summary>
        private readonly string dalviVioAssembly;
        /// <summary>
        /// Folder that holds context.xml, session.xml and the upload subfolders. OnLoad reads it
        /// from the page. LoadControlState reads it from the posted form, and InitStateBag from the
        /// page, when it is still empty.
        /// </summary>
        private string workflowPageStoragePath;
        /// <summary>
        /// UpdatePanel type loaded in CreateChildControls; it stays null when no ScriptManager is
        /// registered on the page.
        /// </summary>
        private Type updatePanelType;
        /// <summary>
        /// Context types loaded by name in OnInit. They are null when the host assembly is missing
        /// or a name does not resolve, and the code that reads the context file calls members on
        /// them without a null check.
        /// </summary>
        private Type contextParameter;
        private Type contextParameters;
        private Type contextFileRef;
        /// <summary>
        /// Backing fields for the public style properties. Each stays null until its getter or
        /// setter runs, and OnPreRender hands them to ApplyStyle as they stand.
        /// </summary>
        private Style uploadStyle;
        private Style downloadStyle;
        private Style submitStyle;
        private Style modifyStyle;
        private Style deleteStyle;
        private Style separatorStyle;
        private Style fileSizeStyle;
        private Style previewImageStyle;
        /// <summary>
        /// The UpdatePanel instance in AJAX mode. It is added to this control's Controls only at
        /// the end of CreateChildControls, after its template container has been filled.
        /// </summary>
        private Control control;
        /// <summary>
        /// Parent for every child: the UpdatePanel's ContentTemplateContainer in AJAX mode,
        /// otherwise this control itself.
        /// </summary>
        private Control container;
        /// <summary>
        /// The HTML file input. OnInit creates it before EnsureChildControls because
        /// CreateChildControls sets its attributes and adds it to the container.
        /// </summary>
        private FileUpload fileUpload;
        /// <summary>
        /// Hidden text box whose posted text is the current file name in display or read-only mode
        /// and empty otherwise, so client-side required validators have a field to test.
        /// </summary>
        private readonly TextBox clientValidationField;
        /// <summary>
        /// Action controls by index: 3 is submit (Add or Overwrite), 2 is modify, 1 is delete and 0
        /// is cancel. This follows the argument order of the SetControls* calls in
        /// CreateChildControls.
        /// </summary>
        private readonly WebControl[] fileControls;
        private const string PathPatternUpload = "upload";
        /// <summary>
        /// Hidden link button with ID refresh; a click posts the page back and runs RefreshEvent.
        /// </summary>
        private LinkButton refresh;
        /// <summary>
        /// LinkButton when DownloadLink is true at child creation, Label otherwise. Later casts
        /// depend on DownloadLink still matching that choice.
        /// </summary>
        private WebControl fileLabel;
        private Label fileSizeLabel;
        /// <summary>
        /// Shared " | " separator; ImageButton style changes its text to a single space.
        /// </summary>
        private Label separator;
        private Label bracket1;
        private Label bracket2;
        /// <summary>
        /// The preview controls exist only when ShowPreviewImage was true while the children were
        /// built, and the code that touches them checks for null first.
        /// </summary>
        private HtmlImage imagePreviewControl;
        private HtmlIframe iframePreviewControl;
        /// <summary>
        /// Cache of grid views keyed by data table name; it is filled only in simple mode and
        /// reused for the rest of the request.
        /// </summary>
        private Dictionary<string, GridView> allGridViewsInPage;

        /// <summary>
        /// Serializable so the page can persist the boxed value as control state. Because it is a
        /// struct, it is changed in place through the stateBag field; copying it to a local and
        /// editing the copy would not reach the saved state.
        /// </summary>
        [Serializable]
        internal struct StateBag
        {
            public string fileName;
            public FileSizeInfo fileSizeInfo;
            public DisplayModes displayMode;
            /// <summary>
            /// Path of the form data XML file, already decoded and checked to lie under the
            /// application data path. OnUnload writes there and returns early when the path is
            /// empty or the file is absent.
            /// </summary>
            public string wfgenInstancePath;
            /// <summary>
            /// False in the default struct and true after the constructor runs, which lets callers
            /// tell a built state from an unset one.
            /// </summary>
            public bool HasBeenInitialized;
            /// <summary>
            /// Set to true by PrintFile when the file is downloaded.
            /// </summary>
            public bool HasBeenRead;
            /// <summary>
            /// Backs the public ReadOnly property, so a read-only flag set on the control travels
            /// with control state.
            /// </summary>
            public bool ReadOnly;

            /// <summary>
            /// Marks the bag as initialized and not yet read. InitStateBag and LoadControlState
            /// both rebuild the whole state through this constructor.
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
        /// Supplies design-time HTML and a smart tag list for the control in the visual designer;
        /// nothing here runs on a live request.
        /// </summary>
        internal class WorkflowFileUploadDesigner : System.Web.UI.Design.ControlDesigner
        {
            private WorkflowFileUpload parent;

            public override void Initialize(IComponent component)
            {
                // Keeps the typed control so GetDesignTimeHtml can read its mode, styles and image
                // URLs.
                parent = (WorkflowFileUpload)component;
                base.Initialize(component);
            }

            /// <summary>
            /// Builds a static preview from sample values. Three writers collect the pieces
            /// separately: the file name and size or the upload input, the first action control,
            /// and the second action control. The strings are then joined with bracket or space
            /// separators depending on ControlsStyle.
            /// </summary>
            public override string GetDesignTimeHtml()
            {
                string data = string.Empty;
                StringWriter stringWriter = new StringWriter();
                HtmlTextWriter htmlTextWriter = new HtmlTextWriter(stringWriter);
                StringWriter stringWriter2 = new StringWriter();
                HtmlTextWriter htmlTextWriter2 = new HtmlTextWriter(stringWriter2);
                StringWriter stringWriter3 = new StringWriter();
                HtmlTextWriter htmlTextWriter3 = new HtmlTextWriter(stringWriter3);
                HyperLink hyperLink = new HyperLink();
                Label label = new Label();
                Label label2 = new Label();
                FileUpload fileUpload = new FileUpload();

                // The display preview shows a sample file name and size with Modify and Delete.
                // The else branch shows the upload input with an Add control.
                if (parent.ReadOnly || parent.DisplayMode == DisplayModes.Display)
                {
                    // Mirrors the runtime choice: a clickable link when DownloadLink is true and
                    // plain text otherwise, both styled with DownloadStyle.
                    if (parent.DownloadLink)
                    {
                        hyperLink.Text = "filename.ext";
                        hyperLink.NavigateUrl = "example";
                        hyperLink.ApplyStyle(parent.DownloadStyle);
                        hyperLink.RenderControl(htmlTextWriter);
                    }
                    else
                    {
                        label.Text = "filename.ext";
                        label.ApplyStyle(parent.DownloadStyle);
                        label.RenderControl(htmlTextWriter);
                    }

                    if (parent.ShowFileSize)
                    {
                        // Fixed sample text. The live control builds this label from the stored
                        // size and unit in SetControlsVisibility.
                        label2.Text = " (54 KB) ";
                        label2.ApplyStyle(parent.FileSizeStyle);
                        label2.RenderControl(htmlTextWriter);
                    }

                    WebControl webControl;
                    WebControl webControl2;
                    // Button and ImageButton get their own types. Any other ControlsStyle,
                    // including LinkButton, is previewed with HyperLinks.
                    switch (parent.ControlsStyle)
                    {
                        case DisplayType.Button:
                            webControl = new Button();
                            webControl2 = new Button();
                            ((Button)webControl).Text = "Modify";
                            ((Button)webControl2).Text = "Delete";
                            break;
                        case DisplayType.ImageButton:
                            webControl = new ImageButton();
                            webControl2 = new ImageButton();
                            // Image URLs are applied only when set, so an unset URL leaves the
                            // ImageButton without an image.
                            if (!string.IsNullOrEmpty(parent.ModifyImageUrl))
                            {
                                ((ImageButton)webControl).ImageUrl = parent.ModifyImageUrl;
                            }
                            if (!string.IsNullOrEmpty(parent.DeleteImageUrl))
                            {
                                ((ImageButton)webControl2).ImageUrl = parent.DeleteImageUrl;
                            }
                            break;
                        default:
                            webControl = new HyperLink();
                            webControl2 = new HyperLink();
                            ((HyperLink)webControl).Text = "Modify";
                            ((HyperLink)webControl2).Text = "Delete";
                            ((HyperLink)webControl).NavigateUrl = "example";
                            ((HyperLink)webControl2).NavigateUrl = "example";
                            break;
                    }
                    // Each control is rendered into its own writer so the separators can be placed
                    // between them when the strings are joined below.
                    webControl.ApplyStyle(parent.ModifyStyle);
                    webControl.RenderControl(htmlTextWriter2);
                    webControl2.ApplyStyle(parent.DeleteStyle);
                    webControl2.RenderControl(htmlTextWriter3);

                    webControl.Style.Add("vertical-align", "middle");
                    webControl2.Style.Add("vertical-align", "middle");
                    data += stringWriter.ToString();

                    // Read-only previews stop after the file part, matching the runtime, where
                    // modify and delete are hidden when ReadOnly is true.
                    if (parent.ReadOnly)
                    {
                        return data;
                    }

                    // LinkButton style frames the actions as "[ Modify | Delete ]"; other styles
                    // separate them with single spaces and no brackets.
                    if (parent.ControlsStyle == DisplayType.LinkButton)
                    {
                        data += "<span> [ </span>";
                    }
                    else
                    {
                        data += "<span> </span>";
                    }

                    data += stringWriter2.ToString();
                    if (parent.ControlsStyle == DisplayType.LinkButton)
                    {
                        data += "<span> | </span>";
                    }
                    else
                    {
                        data += "<span> </span>";
                    }

                    data += stringWriter3.ToString();
                    if (parent.ControlsStyle == DisplayType.LinkButton)
                    {
                        data += "<span> ] </span>";
                    }
                }
                else
                {
                    WebControl webControl;
                    switch (parent.ControlsStyle)
                    {
                        case DisplayType.Button:
                            webControl = new Button();
                            ((Button)webControl).Text = "Add";
                            break;
                        case DisplayType.ImageButton:
                            webControl = new ImageButton();
                            if (!string.IsNullOrEmpty(parent.AddImageUrl))
                            {
                                ((ImageButton)webControl).ImageUrl = parent.AddImageUrl;
                            }
                            break;
                        default:
                            webControl = new HyperLink();
                            ((HyperLink)webControl).Text = "Add";
                            ((HyperLink)webControl).NavigateUrl = "example";
                            break;
                    }
                    // Edit preview: the upload input styled with UploadStyle, followed by the Add
                    // control styled with AddStyle.
                    fileUpload.ApplyStyle(parent.UploadStyle);
                    fileUpload.RenderControl(htmlTextWriter);
                    data += stringWriter.ToString();

                    webControl.ApplyStyle(parent.AddStyle);
                    webControl.RenderControl(htmlTextWriter2);
                    webControl.Style.Add("vertical-align", "middle");

                    // Same bracket rule as the display branch: "[ Add ]" for LinkButton style, and
                    // a space before the control otherwise.
                    if (parent.ControlsStyle == DisplayType.LinkButton)
                    {
                        data += "<span> [ </span>";
                    }
                    else
                    {
                        data += "<span> </span>";
                    }

                    data += stringWriter2.ToString();
                    if (parent.ControlsStyle == DisplayType.LinkButton)
                    {
                        data += "<span> ] </span>";
                    }
                }

                return data;
            }

            /// <summary>
            /// Each read builds a new collection holding one MyActionList, which exposes the smart
            /// tag entries.
            /// </summary>
            public override DesignerActionListCollection ActionLists
            {
                get
                {
                    DesignerActionListCollection designerActionListCollection = new DesignerActionListCollection { new MyActionList(Component) };
                    return designerActionListCollection;
                }
            }
        }

        /// <summary>
        /// Smart tag list that offers AutoPostBack and ShowFileSize as quick toggles in the
        /// designer.
        /// </summary>
        public class MyActionList : DesignerActionList
        {
            private readonly WorkflowFileUpload customControl;

            public MyActionList(IComponent component) : base(component)
            {
                customControl = (WorkflowFileUpload)component;
            }

            /// <summary>
            /// Reads the control directly but writes through the property descriptor, so the
            /// designer sees the change as a property edit and can persist it.
            /// </summary>
            public bool AutoPostBackProperty
            {
                get { return customControl.AutoPostBack; }
                set { GetPropertyByName("AutoPostBack").SetValue(customControl, value); }
            }

            public bool ShowFileSizeProperty
            {
                get { return customControl.ShowFileSize; }
                set { GetPropertyByName("ShowFileSize").SetValue(customControl, value); }
            }

            /// <summary>
            /// The first argument of each item names the wrapper property on this class; the second
            /// is the display text.
            /// </summary>
            public override DesignerActionItemCollection GetSortedActionItems()
            {
                DesignerActionItemCollection designerActionItemCollection = new DesignerActionItemCollection
                {
                    new DesignerActionPropertyItem("AutoPostBackProperty", "AutoPostBack"),
                    new DesignerActionPropertyItem("ShowFileSizeProperty", "ShowFileSize")
                };
                return designerActionItemCollection;
            }

            /// <summary>
            /// Looks up a property descriptor by name and throws ArgumentException when the control
            /// has no such property.
            /// </summary>
            private PropertyDescriptor GetPropertyByName(string propName)
            {
                PropertyDescriptor property = TypeDescriptor.GetProperties(customControl)[propName];
                if (property == null)
                {
                    throw new ArgumentException("Invalid property.", propName);
                }
                return property;
            }
        }

        public delegate void UploadedFileEventHandler(object sender, UploadedFileEventArgs e);

        /// <summary>
        /// Raised by AddFile after a browser upload is saved, with the FileInfo of the stored copy.
        /// The AttachFile overloads do not raise it.
        /// </summary>
        public event UploadedFileEventHandler OnFileUploaded;

        public delegate void DeletedFileEventHandler(object sender, DeletedFileEventArgs e);

        /// <summary>
        /// Raised at the end of RemoveFile with a FileInfo built from the bare file name rather
        /// than the stored path.
        /// </summary>
        public event DeletedFileEventHandler OnFileDeleted;

        /// <summary>
        /// Resolves the AJAX and host assembly names and sets the defaults. Both lookups try
        /// Assembly.Load first and fall back to the compilation assemblies section of
        /// configuration. Either name may end up null, which later turns the matching features off.
        /// </summary>
        public WorkflowFileUpload()
        {
            classInstanceId = Guid.NewGuid().ToString("N");
            classInstanceCreatedAt = DateTime.Now;
            clientValidationField = new TextBox();
            fileControls = new WebControl[4];

            var traceMethod = GetTrace("WorkflowFileUpload");
            traceMethod.TraceEnter();

            WebConfigurationManager.GetWebApplicationSection("httpModules");

            // Locate the ASP.NET AJAX extensions assembly
            try
            {
                // Loads by simple name. A FileNotFoundException is traced, and the configuration
                // scan below then gets a chance.
                Assembly extensionsAssembly = Assembly.Load("System.Web.Extensions");
                if (extensionsAssembly != null)
                {
                    // Only the full display name is kept; it later forms assembly-qualified names
                    // such as "System.Web.UI.UpdatePanel, <name>".
                    AssemblyInfo extensionsAssemblyInfo = new AssemblyInfo(extensionsAssembly.FullName);
                    assembly = extensionsAssemblyInfo.Assembly;
                }
            }
            catch (FileNotFoundException error)
            {
                traceMethod.TraceError(error.Message);
            }

            var compilationSection = (CompilationSection)WebConfigurationManager.GetSection("system.web/compilation");
            // Fallback scan of the configured compilation assemblies. The pattern needs the name
            // followed by optional spaces and a comma, so "System.Web.Extensions, Culture=neutral"
            // matches while "System.Web.Extensions.Design, Culture=neutral" does not.
            if (assembly == null && compilationSection?.Assemblies != null)
            {
                foreach (AssemblyInfo assemblyInfo in compilationSection.Assemblies)
                {
                    if (Regex.IsMatch(assemblyInfo.Assembly, "System.Web.Extensions[\\s]*,", RegexOptions.IgnoreCase))
                    {
                        assembly = assemblyInfo.Assembly;
                        break;
                    }
                }
            }

            // Locate the DalviVio assembly
            try
            {
                // Same two-step lookup for the host assembly. Its name qualifies the context types
                // and gates page reflection in OnInit and OnLoad.
                Assembly myAssembly = Assembly.Load("DalviVio.My");
                if (myAssembly != null)
                {
                    AssemblyInfo myAssemblyInfo = new AssemblyInfo(myAssembly.FullName);
                    dalviVioAssembly = myAssemblyInfo.Assembly;
                }
            }
            catch (FileNotFoundException error)
            {
                traceMethod.TraceError(error.Message);
            }

            if (dalviVioAssembly == null && compilationSection?.Assemblies != null)
            {
                foreach (AssemblyInfo assemblyInfo in compilationSection.Assemblies)
                {
                    if (Regex.IsMatch(assemblyInfo.Assembly, "DalviVio.My[\\s]*,", RegexOptions.IgnoreCase))
                    {
                        dalviVioAssembly = assemblyInfo.Assembly;
                        break;
                    }
                }
            }

            // Default values
            AutoPostBack = true;
            // Defaults: choosing a file posts at once, the file name is a download link, the size
            // is shown and actions render as Button. The extension lists are empty, so IsFileValid
            // accepts any extension and names without one.
            DownloadLink = true;
            ShowFileSize = true;
            PreviewImagePosition = PreviewImagePosition.Top;
            ControlsStyle = DisplayType.Button;
            // Sets only the mode field, so HasBeenInitialized stays false and the bag still counts
            // as unbuilt.
            stateBag.displayMode = DisplayModes.Edit;
            AllowedExtensions = string.Empty;
            ForbiddenExtensions = string.Empty;

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// Initializes a <see cref="StateBag"/> instance.
        /// </summary>
        private void InitStateBag()
        {
            // Builds the first StateBag when no control state exists yet. It reads context.xml for
            // the entry named contextEntryId. If that entry is a file reference to an existing
            // file, the file is copied into this control's upload folder and the mode becomes
            // Display. The posted instance path is then decoded and checked.
            var traceMethod = GetTrace("InitStateBag");
            traceMethod.TraceEnter();

            string fileName = null;
            FileSizeInfo fileSizeInfo = new FileSizeInfo();
            var displayMode = DisplayModes.Edit;

            // Fetch the context if the control is already linked to an entry in context
            object wfgContext = null;
            // Reads the storage path from the page's StoragePath through reflection. Unlike
            // OnLoad, this code expects the property and its getter to exist.
            if (string.IsNullOrEmpty(workflowPageStoragePath))
            {
                PropertyInfo storagePathProperty = workflowPage.GetType().GetProperty("StoragePath");
                MethodInfo storagePathPropertyGetMethod = storagePathProperty.GetGetMethod();
                workflowPageStoragePath = (string)storagePathPropertyGetMethod.Invoke(workflowPage, new object[] { });
            }
            if (!string.IsNullOrEmpty(workflowPageStoragePath))
            {
                try
                {
                    // The context type is built from the full text of context.xml. Any failure,
                    // such as a missing file or unreadable XML, is traced and replaced by an
                    // exception that names the context file.
                    wfgContext = Activator.CreateInstance(contextParameters, new object[] { File.ReadAllText(workflowPageStoragePath + "\\context.xml") });
                }
                catch
                {
                    var exception = new Exception("WorkflowFileUpload is unable to read the context XML file.");
                    traceMethod.TraceThrow(exception);
                    throw exception;
                }
            }

            var wfgContextContains = contextParameters.GetMethod("Contains");
            // Nothing is loaded from context unless the file was read and it contains this
            // control's entry key.
            if (wfgContext != null && (bool)wfgContextContains.Invoke(wfgContext, new object[] { contextEntryId }))
            {
                // get_Item is the string indexer, fetched by name and parameter type because the
                // type is known only at run time.
                var itemGetMethod = contextParameters.GetMethod("get_Item", new[] { typeof(string) });
                if (itemGetMethod != null)
                {
                    var wfgContextItemValue = itemGetMethod.Invoke(wfgContext, new object[] { contextEntryId });

                    PropertyInfo valueProperty = contextParameter.GetProperty("Value");
                    MethodInfo valueGetMethod = valueProperty.GetGetMethod();
                    var wfgContextItemValueValue = valueGetMethod.Invoke(wfgContextItemValue, new object[] { });
                    // Exact type comparison: a value of any other type, including a derived type,
                    // is not treated as a file reference, and the name and path below stay null.
                    var isFileRef = wfgContextItemValueValue != null && wfgContextItemValueValue.GetType() == contextFileRef;

                    PropertyInfo nameProperty = contextFileRef.GetProperty("Name");
                    MethodInfo nameGetMethod = nameProperty.GetGetMethod();
                    string fileRefName = isFileRef ? (string)nameGetMethod.Invoke(wfgContextItemValueValue, new object[] { }) : null;

                    PropertyInfo pathProperty = contextFileRef.GetProperty("Path");
                    MethodInfo pathGetMethod = pathProperty.GetGetMethod();
                    string path = isFileRef ? (string)pathGetMethod.Invoke(wfgContextItemValueValue, new object[] { }) : null;

                    // A reference whose path is empty or missing on disk leaves the control empty
                    // in Edit mode instead of failing.
                    if (isFileRef && !string.IsNullOrEmpty(path) && File.Exists(path))
                    {
                        // A file that is present but has no name cannot be placed in the upload
                        // folder, so this is an error rather than a silent skip.
                        if (string.IsNullOrEmpty(fileRefName))
                        {
                            var exception = new Exception("WorkflowFileUpload is unable to load the attachment file due to a missing filename in the context file reference.");
                            traceMethod.TraceThrow(exception);
                            throw exception;
                        }

                        fileName = fileRefName;
                        fileSizeInfo = IOUtils.FormatFileSize(Convert.ToDouble(new FileInfo(path).Length));
                        if (!Directory.Exists(workflowPageStoragePath + "\\" + PathPatternUpload))
                        {
                            Directory.CreateDirectory(workflowPageStoragePath + "\\" + PathPatternUpload);
                        }
                        if (!Directory.Exists(workflowPageStoragePath + "\\" + PathPatternUpload + "\\" + ID))
                        {
                            Directory.CreateDirectory(workflowPageStoragePath + "\\" + PathPatternUpload + "\\" + ID);
                        }
                        File.Copy(path, workflowPageStoragePath + "\\" + PathPatternUpload + "\\" + ID + "\\" + fileName, true);
                        displayMode = DisplayModes.Display;
                    }
                }
            }

            // Retrieve the file size information value if already saved
            string wfgenInstancePath = Page.Request.Form["WFGEN_INSTANCE_PATH"];
            // The instance path comes from the posted form. In secure mode it arrives encoded: it
            // is decoded with the configured key, and its forward slashes are turned into
            // backslashes under the application data path, so "/a/b.xml" becomes "<data
            // path>\a\b.xml".
            if (!string.IsNullOrEmpty(wfgenInstancePath))
            {
                // Check if Secure Web Apps is enabled
                if (ConfigurationManager.AppSettings["ApplicationSecurityEnableWebAppsSecureMode"] == "Y")
                {
                    // Decode the path
                    wfgenInstancePath = CryptographyHelper.Decode(wfgenInstancePath, ConfigurationManager.AppSettings["ApplicationSecurityEncryptionKey"]);
                    wfgenInstancePath = GetApplicationDataPath() + wfgenInstancePath.Replace("/", "\\");
                }
                // Rejects with UnauthorizedAccessException any path that does not lie under the
                // application data path, whether or not secure mode decoded it.
                wfgenInstancePath = GetPathInApplicationData(wfgenInstancePath);
                // Carries the current ReadOnly value into the new bag, since the constructor
                // replaces the whole struct.
                stateBag = new StateBag(fileName, displayMode, wfgenInstancePath, fileSizeInfo, ReadOnly);
            }
            else
            {
                // Without a posted instance path the bag keeps an empty path, which later makes
                // OnUnload skip writing.
                stateBag = new StateBag(fileName, displayMode, string.Empty, fileSizeInfo, ReadOnly);
            }

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// Places a preview element next to the file label and sets its CSS size. The element stays
        /// hidden until SetControlsVisibility shows it.
        /// </summary>
        private void InitPreviewControl(HtmlControl previewControl)
        {
            var traceMethod = GetTrace("InitPreviewControl", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("previewControl", previewControl)
            });
            traceMethod.TraceEnter();

            // Block display puts the preview on its own line; Visible false keeps it out of the
            // output until a previewable file is known.
            previewControl.Style["display"] = "block";
            previewControl.Visible = false;
            // Top inserts before the file label. With the label at index 0, the image goes to
            // index 0, then the iframe goes to the label's new index 1, giving image, iframe,
            // label. Bottom appends after everything already added.
            switch (PreviewImagePosition)
            {
                case PreviewImagePosition.Top:
                    previewControl.Style["margin-bottom"] = "4px";
                    container.Controls.AddAt(container.Controls.IndexOf(fileLabel), previewControl);
                    break;
                case PreviewImagePosition.Bottom:
                    previewControl.Style["margin-top"] = "4px";
                    container.Controls.Add(previewControl);
                    break;
            }
            // A width other than "auto" is used as is. With no width and no height, the preview
            // gets max-width 100% so a wide image stays within its container. With only a height
            // set, no width rule is added.
            if (!string.IsNullOrEmpty(PreviewImageWidth) && PreviewImageWidth != "auto")
            {
                previewControl.Style["width"] = PreviewImageWidth;
            }
            else if (string.IsNullOrEmpty(PreviewImageHeight))
            {
                previewControl.Style["max-width"] = "100%";
            }
            // A height other than "auto" is applied; an empty or "auto" height leaves the
            // element's own height.
            if (!string.IsNullOrEmpty(PreviewImageHeight) && PreviewImageHeight != "auto")
            {
                previewControl.Style["height"] = PreviewImageHeight;
            }

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// Copies PreviewImageStyle onto an HTML control as inline CSS, because HtmlControl has no
        /// ApplyStyle. Only members that are set are written, and a CssClass replaces any existing
        /// class attribute.
        /// </summary>
        private void InitPreviewControlStyle(HtmlControl previewControl)
        {
            var traceMethod = GetTrace("InitPreviewControlStyle", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("previewControl", previewControl)
            });
            traceMethod.TraceEnter();

            if (!previewImageStyle.BackColor.IsEmpty)
            {
                // Colors go through HexConverter, which drops alpha, so a semi-transparent color
                // becomes opaque.
                previewControl.Style["background-color"] = HexConverter(previewImageStyle.BackColor);
            }
            if (!previewImageStyle.BorderColor.IsEmpty)
            {
                previewControl.Style["border-color"] = HexConverter(previewImageStyle.BorderColor);
            }
            if (!previewImageStyle.ForeColor.IsEmpty)
            {
                previewControl.Style["color"] = HexConverter(previewImageStyle.ForeColor);
            }
            if (previewImageStyle.BorderStyle != BorderStyle.NotSet)
            {
                // The enum name is written as the CSS value, for example Solid or Dashed.
                previewControl.Style["border-style"] = previewImageStyle.BorderStyle.ToString();
            }
            if (!previewImageStyle.BorderWidth.IsEmpty)
            {
                previewControl.Style["border-width"] = previewImageStyle.BorderWidth.ToString();
            }
            if (!string.IsNullOrEmpty(previewImageStyle.CssClass))
            {
                previewControl.Attributes["class"] = previewImageStyle.CssClass;
            }

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// Builds the child controls once, and the order of steps matters. AJAX detection decides
        /// the container, and labels get resource defaults before the buttons copy them. Children
        /// are added in display order, preview controls are inserted relative to the file label,
        /// and the client scripts use IDs that depend on the parent chain.
        /// </summary>
        protected override void CreateChildControls()
        {
            var traceMethod = GetTrace("CreateChildControls");
            traceMethod.TraceEnter();

            // ScriptManager registers itself in Page.Items under its own type, so a non-null entry
            // there means the page has one and an UpdatePanel can be used.
            if (!string.IsNullOrEmpty(assembly) &&
                Type.GetType("System.Web.UI.ScriptManager, " + assembly, false) != null &&
                Page.Items[Type.GetType("System.Web.UI.ScriptManager, " + assembly, false)] != null)
            {
                updatePanelType = Type.GetType("System.Web.UI.UpdatePanel, " + assembly, false);
                ajaxAvailable = true;
            }

            if (ajaxAvailable)
            {
                // Children go into the panel's ContentTemplateContainer, fetched by reflection. If
                // it cannot be obtained, container falls back to this control below.
                control = (Control)Activator.CreateInstance(updatePanelType);
                PropertyInfo containerProperty = updatePanelType.GetProperty("ContentTemplateContainer");
                if (containerProperty != null)
                {
                    MethodInfo containerGetMethod = containerProperty.GetGetMethod();
                    if (containerGetMethod != null)
                    {
                        container = (Control)containerGetMethod.Invoke(control, new object[] { });
                        if (container != null)
                        {
                            ajaxAvailable = true;
                        }
                    }
                }
            }
            if (container == null)
            {
                container = this;
            }

            // Empty texts are filled here from global resources or built-in defaults, before the
            // SetControls* calls copy them onto the buttons.
            if (string.IsNullOrEmpty(EmptyFileErrorMessage))
            {
                EmptyFileErrorMessage = GetLabel("errorMsg_EmptyFile", DefaultEmptyFileErrorMessage);
            }
            if (string.IsNullOrEmpty(ExtensionRestrictionErrorMessage))
            {
                ExtensionRestrictionErrorMessage = GetLabel("errorMsg_ForbiddenFile", DefaultExtensionRestrictionErrorMessage);
            }
            if (string.IsNullOrEmpty(SizeRestrictionErrorMessage))
            {
                SizeRestrictionErrorMessage = GetLabel("errorMsg_ForbiddenFileSize", DefaultSizeRestrictionErrorMessage);
            }
            if (string.IsNullOrEmpty(AddText))
            {
                AddText = GetLabel("add", "Add");
            }
            if (string.IsNullOrEmpty(CancelText))
            {
                CancelText = GetLabel("cancel", "Cancel");
            }
            if (string.IsNullOrEmpty(UpdateText))
            {
                UpdateText = GetLabel("modify", "Modify");
            }
            if (string.IsNullOrEmpty(DeleteText))
            {
                DeleteText = GetLabel("delete", "Delete");
            }
            if (string.IsNullOrEmpty(OverwriteText))
            {
                OverwriteText = GetLabel("overwrite", "Update");
            }

            // Fixed at creation: OnLoad, SetControlsVisibility and ChangeToFormArchiveLayout cast
            // fileLabel to LinkButton whenever DownloadLink is true.
            if (DownloadLink)
            {
                fileLabel = new LinkButton();
            }
            else
            {
                fileLabel = new Label();
            }
            fileSizeLabel = new Label();
            separator = new Label();
            bracket1 = new Label();
            bracket2 = new Label();
            bracket1.Text = " [ ";
            bracket2.Text = " ] ";
            separator.Text = " | ";

            // Inline CSS for real buttons: a left gap and inherited font, so they match the
            // surrounding form text.
            const string WebControlInLineCss = "margin-left:6px;font-size:inherit;font-family:inherit;";

            // Creates the four action controls of the chosen type. The SetControls* calls pass
            // them as (3, 2, 1, 0), which fixes 3 as submit, 2 as modify, 1 as delete and 0 as
            // cancel.
            switch (ControlsStyle)
            {
                case DisplayType.Button:
                    fileControls[0] = new Button();
                    ((Button)fileControls[0]).Attributes.Add("style", WebControlInLineCss);

                    fileControls[1] = new Button();
                    ((Button)fileControls[1]).Attributes.Add("style", WebControlInLineCss);

                    fileControls[2] = new Button();
                    ((Button)fileControls[2]).Attributes.Add("style", WebControlInLineCss);

                    fileControls[3] = new Button();
                    ((Button)fileControls[3]).Attributes.Add("style", WebControlInLineCss);

                    SetControlsButton((Button)fileControls[3], (Button)fileControls[2], (Button)fileControls[1], (Button)fileControls[0]);
                    break;
                case DisplayType.ImageButton:
                    fileControls[0] = new ImageButton();
                    fileControls[1] = new ImageButton();
                    fileControls[2] = new ImageButton();
                    fileControls[3] = new ImageButton();

                    SetControlsImages((ImageButton)fileControls[3], (ImageButton)fileControls[2], (ImageButton)fileControls[1], (ImageButton)fileControls[0]);
                    break;
                default:
                    fileControls[0] = new LinkButton();
                    fileControls[1] = new LinkButton();
                    fileControls[2] = new LinkButton();
                    fileControls[3] = new LinkButton();

                    SetControlsLinkButton((LinkButton)fileControls[3], (LinkButton)fileControls[2], (LinkButton)fileControls[1], (LinkButton)fileControls[0]);
                    break;
            }

            // OnPreRender hides the refresh link with display:none, but it is still rendered, so
            // it remains a postback target.
            refresh = new LinkButton();
            fileUpload.Attributes.Add("style", "font-size:inherit;font-family:inherit;");
            refresh.Text = "refresh";
            refresh.ID = "refresh";
            refresh.Click += RefreshEvent;

            // Kept rendered and posted but invisible: hidden visibility, 1px width and absolute
            // position take it out of the layout. Visible false, by contrast, would leave it out
            // of the page entirely.
            clientValidationField.ID = "ClientValidation";
            clientValidationField.Style["visibility"] = "hidden";
            clientValidationField.Style["width"] = "1px";
            clientValidationField.Style["position"] = "absolute";

            // Add children to the panel
            container.Controls.Add(fileLabel);
            // Children follow display order: file label, size label, file input, optional opening
            // bracket or spacer, submit, modify, separator, cancel, delete, optional closing
            // bracket, then the hidden refresh link and the validation field.
            container.Controls.Add(fileSizeLabel);
            container.Controls.Add(fileUpload);
            // LinkButton style opens a bracket; ImageButton style uses the separator as a
            // single-space spacer before submit.
            switch (ControlsStyle)
            {
                case DisplayType.LinkButton:
                    container.Controls.Add(bracket1);
                    break;
                case DisplayType.ImageButton:
                    separator.Text = " ";
                    container.Controls.Add(separator);
                    break;
            }
            container.Controls.Add(fileControls[3]);
            container.Controls.Add(fileControls[2]);
            switch (ControlsStyle)
            {
                case DisplayType.LinkButton:
                case DisplayType.ImageButton:
                    container.Controls.Add(separator);
                    break;
            }
            container.Controls.Add(fileControls[0]);
            container.Controls.Add(fileControls[1]);
            if (ControlsStyle == DisplayType.LinkButton)
            {
                container.Controls.Add(bracket2);
            }
            // Holds the Add method of the panel's trigger collection, found by reflection below;
            // it stays null without AJAX.
            MethodInfo triggerType = null;
            container.Controls.Add(refresh);
            container.Controls.Add(clientValidationField);

            // Preview image/pdf controls
            if (ShowPreviewImage)
            {
                // Preview image control
                imagePreviewControl = new HtmlImage();
                // Created after the file label is in the container, because Top positioning
                // inserts relative to the label's index.
                InitPreviewControl(imagePreviewControl);

                // Preview pdf controls
                iframePreviewControl = new HtmlIframe();
                InitPreviewControl(iframePreviewControl);
            }
 
            // A partial UpdatePanel postback does not carry file input contents, and the download
            // replaces the whole response. PostBackTriggers for the download link and the submit
            // control therefore make those two controls do full postbacks.
            if (ajaxAvailable)
            {
                PropertyInfo triggersProperty = updatePanelType.GetProperty("Triggers");
                Object triggers = null;
                if (triggersProperty != null)
                {
                    MethodInfo triggersGetMethod = triggersProperty.GetGetMethod();
                    if (triggersGetMethod != null)
                    {
                        triggers = triggersGetMethod.Invoke(control, new object[] { });
                        if (triggers != null)
                        {
                            triggerType = triggers.GetType().GetMethod("Add");
                        }
                    }
                }

                Type postBackTriggerType = Type.GetType("System.Web.UI.PostBackTrigger, " + assembly);
                // Fixed IDs give the triggers a ControlID to point at; in the non-AJAX path these
                // controls keep their generated IDs.
                fileLabel.ID = "download";
                fileControls[3].ID = "upload";

                // The download trigger is added only when the label is a LinkButton that posts
                // back.
                if (DownloadLink)
                {
                    var fileLabelPostBackTrigger = Activator.CreateInstance(postBackTriggerType);
                    if (fileLabelPostBackTrigger != null)
                    {
                        var controlIdProperty = postBackTriggerType.GetProperty("ControlID");
                        if (controlIdProperty != null)
                        {
                            var controlIdSetMethod = controlIdProperty.GetSetMethod();
                            if (controlIdSetMethod != null)
                            {
                                controlIdSetMethod.Invoke(fileLabelPostBackTrigger, new object[] { fileLabel.ID });
                            }
                        }
                    }
                    if (triggerType != null)
                    {
                        triggerType.Invoke(triggers, new[] { fileLabelPostBackTrigger });
                    }
                }

                var fileControlPostBackTrigger = Activator.CreateInstance(postBackTriggerType);
                if (fileControlPostBackTrigger != null)
                {
                    var controlIdProperty = postBackTriggerType.GetProperty("ControlID");
                    if (controlIdProperty != null)
                    {
                        var controlIdSetMethod = controlIdProperty.GetSetMethod();
                        if (controlIdSetMethod != null)
                        {
                            controlIdSetMethod.Invoke(fileControlPostBackTrigger, new object[] { fileControls[3].ID });
                        }
                    }
                }
                if (triggerType != null)
                {
                    triggerType.Invoke(triggers, new[] { fileControlPostBackTrigger });
                }

                // Only the panel joins this control's children. Without AJAX the container is this
                // control, so the children were already added directly.
                Controls.Add(control);
            }
            // The submit control's client click checks that a file was chosen. With AutoPostBack,
            // the same check runs on the input's change event.
            switch (ControlsStyle)
            {
                case DisplayType.Button:
                    ((Button)fileControls[3]).OnClientClick = GetJavaScriptOnSubmitClickHandler();
                    if (AutoPostBack)
                    {
                        // The handler ends with an if that tests for UploadHandlerSubmit, so the
                        // appended else attaches to that test. A defined UploadHandlerSubmit
                        // decides the outcome; otherwise __doPostBack posts as if submit was
                        // clicked. An empty input still shows the alert and stops first.
                        fileUpload.Attributes["OnChange"] = ((Button)fileControls[3]).OnClientClick + "  else { __doPostBack('" + fileControls[3].UniqueID + "','') }";
                    }
                    break;
                case DisplayType.ImageButton:
                    ((ImageButton)fileControls[3]).OnClientClick = GetJavaScriptOnSubmitClickHandler();
                    if (AutoPostBack)
                    {
                        fileUpload.Attributes["OnChange"] = ((ImageButton)fileControls[3]).OnClientClick + "  else { __doPostBack('" + fileControls[3].UniqueID + "','') }";
                    }
                    break;
                default:
                    ((LinkButton)fileControls[3]).OnClientClick = GetJavaScriptOnSubmitClickHandler();
                    if (AutoPostBack)
                    {
                        fileUpload.Attributes["OnChange"] = ((LinkButton)fileControls[3]).OnClientClick + "  else { __doPostBack('" + fileControls[3].UniqueID + "','') }";
                    }
                    break;
            }

            base.CreateChildControls();

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// Called when the page saves control state. It builds the bag first if neither data
        /// binding nor a postback has, so the next request receives a complete StateBag.
        /// </summary>
        protected override object SaveControlState()
        {
            var traceMethod = GetTrace("SaveControlState");
            traceMethod.TraceEnter();

            if (!stateBag.HasBeenInitialized)
            {
                InitStateBag();
            }

            traceMethod.TraceReturnValue(stateBag);
            return stateBag;
        }

        /// <summary>
        /// This selects the LinkButton instance corresponding to applied Add, Update, Delete and Cancel buttons
        /// of the class declaring the control. When a button is clicked, handlers that are consecutive to its
        /// corresponding update reorder will be executed.
        /// </summary>
        /// <param name="submit"></param>
        /// <param name="modify"></param>
        /// <param name="delete"></param>
        /// <param name="cancel"></param>
        private void SetControlsLinkButton(LinkButton submit, LinkButton modify, LinkButton delete, LinkButton cancel)
        {
            var traceMethod = GetTrace("SetControlsLinkButton", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("submit", submit),
                new KeyValuePair<string, object>("modify", modify),
                new KeyValuePair<string, object>("delete", delete),
                new KeyValuePair<string, object>("cancel", cancel)
            });
            traceMethod.TraceEnter();

            // Button texts come from the labels filled earlier in CreateChildControls.
            submit.Text = AddText;
            modify.Text = UpdateText;
            delete.Text = DeleteText;
            cancel.Text = CancelText;

            // Checked against the state at the moment the children are built. When a name is
            // already stored, a submit click runs DeleteFile before AddFile, so the stored file is
            // removed first; RemoveFile keeps it when the posted file would be rejected.
            if (!string.IsNullOrEmpty(stateBag.fileName))
            {
                submit.Click += DeleteFile;
            }
            submit.Click += AddFile;
            modify.Click += Update;
            delete.Click += DeleteFile;
            cancel.Click += Cancel;

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// This selects the Button instance corresponding to applied Add, Update, Delete and Cancel buttons
        /// of the class declaring the control. When a button is clicked, handlers that are consecutive to its
        /// corresponding update reorder will be executed.
        /// </summary>
        /// <param name="submit"></param>
        /// <param name="modify"></param>
        /// <param name="delete"></param>
        /// <param name="cancel"></param>
        private void SetControlsButton(Button submit, Button modify, Button delete, Button cancel)
        {
            var traceMethod = GetTrace("SetControlsButton", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("submit", submit),
                new KeyValuePair<string, object>("modify", modify),
                new KeyValuePair<string, object>("delete", delete),
                new KeyValuePair<string, object>("cancel", cancel)
            });
            traceMethod.TraceEnter();

            submit.Text = AddText;
            modify.Text = UpdateText;
            delete.Text = DeleteText;
            cancel.Text = CancelText;

            // All four controls start hidden; SetControlsVisibility turns the needed ones back on
            // during PreRender and Render.
            submit.Visible = false;
            modify.Visible = false;
            delete.Visible = false;
            cancel.Visible = false;

            if (!string.IsNullOrEmpty(stateBag.fileName))
            {
                submit.Click += DeleteFile;
            }
            submit.Click += AddFile;
            modify.Click += Update;
            delete.Click += DeleteFile;
            cancel.Click += Cancel;

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// This selects the ImageButton instance corresponding to applied Add, Update, Delete and Cancel buttons
        /// of the class declaring the control. When a button is clicked, handlers that are consecutive to its
        /// corresponding update reorder will be executed.
        /// </summary>
        /// <param name="submit"></param>
        /// <param name="modify"></param>
        /// <param name="delete"></param>
        /// <param name="cancel"></param>
        private void SetControlsImages(ImageButton submit, ImageButton modify, ImageButton delete, ImageButton cancel)
        {
            var traceMethod = GetTrace("SetControlsImages", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("submit", submit),
                new KeyValuePair<string, object>("modify", modify),
                new KeyValuePair<string, object>("delete", delete),
                new KeyValuePair<string, object>("cancel", cancel)
            });
            traceMethod.TraceEnter();

            // Image URLs are applied only when set. AlternateText always gets the label, so the
            // control still has a text name without an image.
            if (!string.IsNullOrEmpty(AddImageUrl))
            {
                submit.ImageUrl = AddImageUrl;
            }
            if (!string.IsNullOrEmpty(ModifyImageUrl))
            {
                modify.ImageUrl = ModifyImageUrl;
            }
            if (!string.IsNullOrEmpty(DeleteImageUrl))
            {
                delete.ImageUrl = DeleteImageUrl;
            }
            if (!string.IsNullOrEmpty(CancelImageUrl))
            {
                cancel.ImageUrl = CancelImageUrl;
            }

            submit.AlternateText = AddText;
            modify.AlternateText = UpdateText;
            delete.AlternateText = DeleteText;
            cancel.AlternateText = CancelText;

            // Middle vertical alignment lines the images up with the text of the file label.
            submit.Style.Add("vertical-align", "middle");
            modify.Style.Add("vertical-align", "middle");
            delete.Style.Add("vertical-align", "middle");
            cancel.Style.Add("vertical-align", "middle");

            if (!string.IsNullOrEmpty(stateBag.fileName))
            {
                submit.Click += DeleteFile;
            }
            submit.Click += AddFile;
            modify.Click += Update;
            delete.Click += DeleteFile;
            cancel.Click += Cancel;

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// Sets the that are visible to the user at a certain point while using the file upload control.
        /// </summary>
        private void SetControlsVisibility()
        {
            // Decides which children show, from stateBag and the ReadOnly, AutoPostBack,
            // ShowFileSize, ShowPreviewImage and ControlsStyle settings. It runs from OnPreRender,
            // Render and ChangeToFormArchiveLayout, so the result reflects whatever the click
            // handlers changed during the request.
            var traceMethod = GetTrace("SetControlsVisibility");
            traceMethod.TraceEnter();

            // Cleared first so the validation field posts an empty value unless display or
            // read-only mode sets the file name below.
            clientValidationField.Text = string.Empty;

            // Without a built state, the children keep their current visibility.
            if (!stateBag.HasBeenInitialized)
            {
                traceMethod.TraceReturn("stateBag.HasBeenInitialized is false");
                return;
            }

            // Display or read-only mode: show the stored file with modify and delete, and hide
            // submit and cancel.
            if (stateBag.displayMode == DisplayModes.Display || ReadOnly)
            {
                // Gives validators the file name; an empty name leaves the field empty, and a
                // required check fails.
                clientValidationField.Text = stateBag.fileName;
                // With a stored file the input is hidden. Without one it stays visible but
                // disabled, so read-only empty fields still show an input.
                if (!string.IsNullOrEmpty(stateBag.fileName))
                {
                    fileUpload.Visible = false;
                }
                else
                {
                    fileUpload.Enabled = false;
                }
                fileControls[0].Visible = false;
                fileControls[3].Visible = false;
                // Read-only mode hides the brackets, separator, modify and delete, leaving only
                // the file name and size.
                bracket1.Visible = !ReadOnly;
                bracket2.Visible = !ReadOnly;
                separator.Visible = !ReadOnly;
                fileControls[2].Visible = !ReadOnly;
                fileControls[1].Visible = !ReadOnly;
                fileLabel.Visible = true;

                // Preview image/pdf controls
                if (ShowPreviewImage && IsStateBagFileValidForPreview() && IsBrowserSupportEmbeddedFile())
                {
                    LoadFileIntoPreviewControl();
                    if (IsStateBagFileTypePdf())
                    {
                        SetPreviewControlsVisibility(false, true);
                    }
                    else
                    {
                        SetPreviewControlsVisibility(true, false);
                    }
                }
                else
                {
                    SetPreviewControlsVisibility(false, false);
                }

                // The size label shows only when Size parses as a number above zero in the current
                // culture and ShowFileSize is true; a missing or zero size hides it.
                if (!string.IsNullOrEmpty(stateBag.fileSizeInfo.Size))
                {
                    double stateBagFileSizeInfoSizeDouble;
                    if (double.TryParse(stateBag.fileSizeInfo.Size, out stateBagFileSizeInfoSizeDouble) && stateBagFileSizeInfoSizeDouble > 0)
                    {
                        fileSizeLabel.Visible = ShowFileSize;
                    }
                    else
                    {
                        fileSizeLabel.Visible = false;
                    }
                }
                else
                {
                    fileSizeLabel.Visible = false;
                }
                // When DownloadLink is true the label is the LinkButton created in
                // CreateChildControls; otherwise the concrete type is checked before casting.
                if (DownloadLink)
                {
                    ((LinkButton)fileLabel).Text = stateBag.fileName;
                }
                else
                {
                    if (fileLabel.GetType() == typeof(Label))
                    {
                        ((Label)fileLabel).Text = stateBag.fileName;
                    }
                    else if (fileLabel.GetType() == typeof(LinkButton))
                    {
                        ((LinkButton)fileLabel).Text = stateBag.fileName;
                    }
                }
                // Builds " (Size Unit)", looking the unit up in global resources by its enum name
                // and falling back to the name itself. For Size "54" and a unit named KB with no
                // resource entry, the text is " (54 KB)".
                fileSizeLabel.Text = " (" + stateBag.fileSizeInfo.Size + " " + GetLabel(Enum.GetName(typeof(Units), stateBag.fileSizeInfo.Unit), Enum.GetName(typeof(Units), stateBag.fileSizeInfo.Unit)) + ")";
            }
            else
            {
                // Edit mode: hide the file label, size, modify and delete, and show an enabled
                // file input.
                fileLabel.Visible = false;
                fileControls[2].Visible = false;
                fileControls[1].Visible = false;
                fileSizeLabel.Visible = false;

                fileUpload.Visible = true;
                fileUpload.Enabled = true;

                // A stored file in edit mode means Modify was chosen: cancel is offered, and
                // submit reads as the overwrite text.
                if (!string.IsNullOrEmpty(stateBag.fileName))
                {
                    // With AutoPostBack, choosing a file posts on its own, so submit and its
                    // separator are hidden; otherwise submit shows.
                    if (AutoPostBack)
                    {
                        fileControls[3].Visible = false;
                        separator.Visible = false;
                    }
                    else
                    {
                        fileControls[3].Visible = true;
                        separator.Visible = !ReadOnly;
                    }
                    fileControls[0].Visible = true;

                    // ImageButton keeps its image; only the text-bearing styles switch to
                    // OverwriteText.
                    switch (ControlsStyle)
                    {
                        case DisplayType.LinkButton:
                            ((LinkButton)fileControls[3]).Text = OverwriteText;
                            break;
                        case DisplayType.Button:
                            ((Button)fileControls[3]).Text = OverwriteText;
                            break;
                    }

                    // Preview image/pdf controls
                    if (ShowPreviewImage && IsStateBagFileValidForPreview() && IsBrowserSupportEmbeddedFile())
                    {
                        LoadFileIntoPreviewControl();
                        if (IsStateBagFileTypePdf())
                        {
                            SetPreviewControlsVisibility(false, true);
                        }
                        else
                        {
                            SetPreviewControlsVisibility(true, false);
                        }
                    }
                    else
                    {
                        SetPreviewControlsVisibility(false, false);
                    }
                }
                else
                {
                    // Empty edit mode: no cancel and no separator. With AutoPostBack there is also
                    // no submit and no brackets, leaving only the file input.
                    separator.Visible = false;
                    fileControls[0].Visible = false;
                    if (AutoPostBack)
                    {
                        fileControls[3].Visible = false;
                        bracket1.Visible = false;
                        bracket2.Visible = false;
                    }
                    else
                    {
                        fileControls[3].Visible = true;
                    }

                    // Preview image/pdf controls
                    SetPreviewControlsVisibility(false, false);
                }
            }

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// Sets the preview image control visibility
        /// </summary>
        /// <param name="showImagePreview">Show the preview image image</param>
        /// <param name="showIframePreview">Show the preview image iframe</param>
        private void SetPreviewControlsVisibility(bool showImagePreview, bool showIframePreview)
        {
            // Null-safe, because the preview controls exist only when ShowPreviewImage was set
            // while the children were built.
            var traceMethod = GetTrace("SetPreviewControlsVisibility", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("showImagePreview", showImagePreview),
                new KeyValuePair<string, object>("showIframePreview", showIframePreview)
            });
            traceMethod.TraceEnter();

            if (imagePreviewControl != null)
            {
                imagePreviewControl.Visible = showImagePreview;
            }
            if (iframePreviewControl != null)
            {
                iframePreviewControl.Visible = showIframePreview;
            }

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// This is called when a file is added to the control by clicking the Add button.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void AddFile(Object sender, EventArgs e)
        {
            var traceMethod = GetTrace("AddFile", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("sender", sender),
                new KeyValuePair<string, object>("e", e)
            });
            traceMethod.TraceEnter();

            // Makes sure fileUpload and the buttons exist even if this handler is reached before
            // the children were built.
            EnsureChildControls();

            fileUpload.DataBind();

            // An empty submit does nothing; the client script normally blocks it earlier.
            if (!fileUpload.HasFile)
            {
                traceMethod.TraceReturn("fileUpload.HasFile is false");
                return;
            }

            // Built from the client-supplied name only for its extension; the file itself is never
            // read through this FileInfo.
            FileInfo fileInfo = new FileInfo(fileUpload.PostedFile.FileName);

            // The limit is in whole kilobytes with integer division. For a 5 KB limit, 5119 bytes
            // gives 4 and passes, while 5120 bytes gives 5 and is rejected. A limit of 0 turns the
            // check off.
            if (IsFileValid(fileInfo) && (FileSizeLimit == 0 || fileUpload.PostedFile.ContentLength / 1024 < FileSizeLimit))
            {
                string directoryPath = workflowPageStoragePath + "\\" + PathPatternUpload + "\\" + ID;
                // FileName is the name part only, so the stored copy is named after the uploaded
                // file. The name is set before saving so the catch blocks can clear it.
                stateBag.fileName = fileUpload.FileName;

                if (!Directory.Exists(workflowPageStoragePath + "\\" + PathPatternUpload))
                {
                    Directory.CreateDirectory(workflowPageStoragePath + "\\" + PathPatternUpload);
                }

                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                // Save our file
                try
                {
                    fileUpload.SaveAs(directoryPath + "\\" + stateBag.fileName);
                }
                catch (PathTooLongException pathTooLongException)
                {
                    // The message goes into a single-quoted alert call after passing through
                    // StringUtils.FormatUnicodeStringToHexa, and the script runs on the returned
                    // page. The name is cleared so the state does not point at a file that was not
                    // saved.
                    Page.ClientScript.RegisterStartupScript(
                        typeof (string), "pathTooLongException", "alert('" + StringUtils.FormatUnicodeStringToHexa(pathTooLongException.Message) + "');", true);
                    stateBag.fileName = null;
                    traceMethod.TraceReturn(pathTooLongException.Message);
                    return;
                }
                catch (Exception saveException)
                {
                    // Any other save error shows a fixed message rather than the exception text;
                    // the exception message goes only to the trace.
                    Page.ClientScript.RegisterStartupScript(
                        typeof (string), "fileUploadSaveError", "alert('" + StringUtils.FormatUnicodeStringToHexa("Unable to save the uploaded file.") + "');", true);
                    stateBag.fileName = null;
                    traceMethod.TraceReturn(saveException.Message);
                    return;
                }

                var savedFileInfo = new FileInfo(directoryPath + "\\" + stateBag.fileName);
                // The size is taken from the saved file on disk, not from the posted length.
                stateBag.fileSizeInfo = IOUtils.FormatFileSize(Convert.ToDouble(savedFileInfo.Length));
                stateBag.displayMode = DisplayModes.Display;

                // Listeners receive the stored copy's FileInfo; the null-conditional invoke skips
                // the call when nobody has subscribed.
                OnFileUploaded?.Invoke(this, new UploadedFileEventArgs(savedFileInfo));
            }
            else if (!IsFileValid(fileInfo))
            {
                // Extension rejection: {0} and {1} in the message are filled with the allowed and
                // forbidden lists. So "Allowed: {0}" with AllowedExtensions "pdf,doc" reads
                // "Allowed: pdf,doc".
                if (string.IsNullOrEmpty(ExtensionRestrictionErrorMessage))
                {
                    ExtensionRestrictionErrorMessage = GetLabel("errorMsg_ForbiddenFile", DefaultExtensionRestrictionErrorMessage);
                }
                Page.ClientScript.RegisterStartupScript(
                    typeof (string), "forbiddenExtension", "alert('" + StringUtils.FormatUnicodeStringToHexa(string.Format(ExtensionRestrictionErrorMessage, AllowedExtensions, ForbiddenExtensions)) + "');", true);
            }
            else
            {
                // Only the size limit can have failed here.
                if (string.IsNullOrEmpty(SizeRestrictionErrorMessage))
                {
                    SizeRestrictionErrorMessage = GetLabel("errorMsg_ForbiddenFileSize", DefaultSizeRestrictionErrorMessage);
                }
                Page.ClientScript.RegisterStartupScript(
                    typeof (string), "forbiddenSize", "alert('" + StringUtils.FormatUnicodeStringToHexa(SizeRestrictionErrorMessage) + "');", true);
            }

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// This is called when the Update button is clicked to change the file attached to the control.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Update(Object sender, EventArgs e)
        {
            var traceMethod = GetTrace("Update", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("sender", sender),
                new KeyValuePair<string, object>("e", e)
            });
            traceMethod.TraceEnter();

            // Only switches to Edit. The stored file stays on disk until a new file replaces it or
            // Delete removes it, and SetControlsVisibility then offers overwrite and cancel.
            stateBag.displayMode = DisplayModes.Edit;

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// This is called when the Cancel button is clicked.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Cancel(Object sender, EventArgs e)
        {
            var traceMethod = GetTrace("Cancel", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("sender", sender),
                new KeyValuePair<string, object>("e", e)
            });
            traceMethod.TraceEnter();

            // Leaves edit mode without touching the stored file, so the previous file shows again.
            stateBag.displayMode = DisplayModes.Display;

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// This is called when the Delete button is clicked to delete the file attached to this control.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DeleteFile(Object sender, EventArgs e)
        {
            var traceMethod = GetTrace("DeleteFile");
            traceMethod.TraceEnter();

            // Delete clicks and, when it is wired, the submit pre-delete both go through
            // RemoveFile.
            RemoveFile();

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// Attach a file to the control
        /// </summary>
        /// <param name="filePath">The file path of the file that should be attached to this control</param>
        public void AttachFile(string filePath)
        {
            var traceMethod = GetTrace("AttachFile", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("filePath", filePath)
            });
            traceMethod.TraceEnter();

            // The children must exist because the later rendering uses fileUpload and the buttons.
            EnsureChildControls();

            if (File.Exists(filePath))
            {
                var fileInfo = new FileInfo(filePath);

                if (IsFileValid(fileInfo))
                {
                    // Same whole-kilobyte rule as AddFile: Length / 1024 must be below
                    // FileSizeLimit unless the limit is 0.
                    if (FileSizeLimit == 0 || fileInfo.Length / 1024 < FileSizeLimit)
                    {
                        string directoryPath = workflowPageStoragePath + "\\" + PathPatternUpload + "\\" + ID;
                        // The stored name is the source file's name, so attaching "C:\in\a.pdf"
                        // stores upload\<ID>\a.pdf.
                        stateBag.fileName = fileInfo.Name;

                        if (!Directory.Exists(workflowPageStoragePath + "\\" + PathPatternUpload))
                        {
                            Directory.CreateDirectory(workflowPageStoragePath + "\\" + PathPatternUpload);
                        }

                        if (!Directory.Exists(directoryPath))
                        {
                            Directory.CreateDirectory(directoryPath);
                        }

                        // Copy our file
                        fileInfo.CopyTo(directoryPath + "\\" + stateBag.fileName, true);
                        
                        var savedFileInfo = new FileInfo(directoryPath + "\\" + stateBag.fileName);
                        stateBag.fileSizeInfo = IOUtils.FormatFileSize(Convert.ToDouble(savedFileInfo.Length));
                        // Display mode makes the attached file show with modify and delete on the
                        // next render.
                        stateBag.displayMode = DisplayModes.Display;
                    }
                    else
                    {
                        // A size rejection throws an exception whose message is the size error
                        // text, loaded from resources if unset.
                        if (string.IsNullOrEmpty(SizeRestrictionErrorMessage))
                        {
                            SizeRestrictionErrorMessage = GetLabel("errorMsg_ForbiddenFileSize", DefaultSizeRestrictionErrorMessage);
                        }

                        var exception = new Exception(SizeRestrictionErrorMessage);
                        traceMethod.TraceThrow(exception);
                        throw exception;
                    }
                }
                else if (!IsFileValid(fileInfo))
                {
                    if (string.IsNullOrEmpty(ExtensionRestrictionErrorMessage))
                    {
                        ExtensionRestrictionErrorMessage = GetLabel("errorMsg_ForbiddenFile", DefaultExtensionRestrictionErrorMessage);
                    }
                    var exception = new Exception(string.Format(ExtensionRestrictionErrorMessage, AllowedExtensions, ForbiddenExtensions));
                    traceMethod.TraceThrow(exception);
                    throw exception;
                }
                else
                {
                    if (string.IsNullOrEmpty(SizeRestrictionErrorMessage))
                    {
                        SizeRestrictionErrorMessage = GetLabel("errorMsg_ForbiddenFileSize", DefaultSizeRestrictionErrorMessage);
                    }
                    var exception = new Exception(SizeRestrictionErrorMessage);
                    traceMethod.TraceThrow(exception);
                    throw exception;
                }
            }
            else
            {
                var exception = new FileNotFoundException("Could not find file " + filePath);
                traceMethod.TraceThrow(exception);
                throw exception;
            }

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// Attach a file to the control
        /// </summary>
        /// <param name="fileName">The file name of the file that should be attached to the control</param>
        /// <param name="stream">The stream content of the file that should be attached to the control</param>
        public void AttachFile(string fileName, Stream stream)
        {
            var traceMethod = GetTrace("AttachFile", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("fileName", fileName),
                new KeyValuePair<string, object>("stream", null)
            });
            traceMethod.TraceEnter();

            EnsureChildControls();

            if (stream != null)
            {
                // Uses stream.Length, so the stream must support seeking. The limit rule matches
                // AddFile: a 2048-byte stream is 2 KB and passes a limit of 3.
                if (FileSizeLimit == 0 || stream.Length / 1024 < FileSizeLimit)
                {
                    string directoryPath = workflowPageStoragePath + "\\" + PathPatternUpload + "\\" + ID;

                    // Both folder levels are created on demand before the file is opened.
                    if (!Directory.Exists(workflowPageStoragePath + "\\" + PathPatternUpload))
                    {
                        Directory.CreateDirectory(workflowPageStoragePath + "\\" + PathPatternUpload);
                    }

                    if (!Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }

                    // Copy our file
                    using (var fileStream = new FileStream(Path.Combine(directoryPath, fileName), FileMode.Create))
                    {
                        // Copies from the stream's current position to its end; FileMode.Create
                        // replaces an existing file of the same name.
                        stream.CopyTo(fileStream);

                        var savedFileInfo = new FileInfo(directoryPath + "\\" + fileName);
                        stateBag.fileName = fileName;
                        stateBag.fileSizeInfo = IOUtils.FormatFileSize(Convert.ToDouble(savedFileInfo.Length));
                        stateBag.displayMode = DisplayModes.Display;
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(SizeRestrictionErrorMessage))
                    {
                        SizeRestrictionErrorMessage = GetLabel("errorMsg_ForbiddenFileSize", DefaultSizeRestrictionErrorMessage);
                    }

                    var exception = new Exception(SizeRestrictionErrorMessage);
                    traceMethod.TraceThrow(exception);
                    throw exception;
                }
            }
            else
            {
                var exception = new Exception("Stream value cannot be null");
                traceMethod.TraceThrow(exception);
                throw exception;
            }

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// Deletes the current file attached to the control
        /// </summary>
        public void RemoveFile()
        {
            // Deletes the stored file and resets the state to an empty Edit mode. When a newly
            // posted file would fail the extension or size check, it returns at once, so a
            // rejected replacement does not cost the existing attachment.
            var traceMethod = GetTrace("RemoveFile");
            traceMethod.TraceEnter();

            if (fileUpload.HasFile && !(IsFileValid(new FileInfo(fileUpload.PostedFile.FileName)) && (FileSizeLimit == 0 || fileUpload.PostedFile.ContentLength / 1024 < FileSizeLimit)))
            {
                traceMethod.TraceReturn();
                return;
            }

            // Built from the name alone for the OnFileDeleted arguments, before the name is
            // cleared below.
            FileInfo fileToDelete = new FileInfo(stateBag.fileName);
            string directoryPath = workflowPageStoragePath + "\\" + PathPatternUpload + "\\" + ID;

            // Creates the folders if absent, then deletes the stored file only when it exists, so
            // a missing file still resets the state.
            if (!Directory.Exists(workflowPageStoragePath + "\\" + PathPatternUpload))
            {
                Directory.CreateDirectory(workflowPageStoragePath + "\\" + PathPatternUpload);
            }

            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }

            if (File.Exists(workflowPageStoragePath + "\\" + PathPatternUpload + "\\" + ID + "\\" + stateBag.fileName))
            {
                File.Delete(workflowPageStoragePath + "\\" + PathPatternUpload + "\\" + ID + "\\" + stateBag.fileName);
            }

            // The state now describes an empty control: empty name, new size info and Edit mode.
            stateBag.fileName = string.Empty;
            stateBag.fileSizeInfo = new FileSizeInfo();
            stateBag.displayMode = DisplayModes.Edit;

            // Resets submit from the overwrite text back to the add text, or to the add image for
            // ImageButton style.
            switch (ControlsStyle)
            {
                case DisplayType.LinkButton:
                    ((LinkButton)fileControls[3]).Text = AddText;
                    break;
                case DisplayType.Button:
                    ((Button)fileControls[3]).Text = AddText;
                    break;
                case DisplayType.ImageButton:
                    ((ImageButton)fileControls[3]).ImageUrl = AddImageUrl;
                    break;
            }

            OnFileDeleted?.Invoke(this, new DeletedFileEventArgs(fileToDelete));

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// Resolves the host types, registers for control state, creates the file input and
        /// children, then computes contextEntryId. fileUpload must be created before
        /// EnsureChildControls, since CreateChildControls configures it.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            var traceMethod = GetTrace("OnInit", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("e", e)
            });
            traceMethod.TraceEnter();

            // Initialize internal variables
            if (dalviVioAssembly != null)
            {
                workflowPage = Page;
                // Type.GetType with false returns null, instead of throwing, when the name does
                // not resolve.
                contextParameter = Type.GetType("DalviVio.My.Data.ContextParameter, " + dalviVioAssembly, false);
                contextParameters = Type.GetType("DalviVio.My.Data.ContextParameters, " + dalviVioAssembly, false);
                contextFileRef = Type.GetType("DalviVio.My.Data.ContextFileReference, " + dalviVioAssembly, false);
                // A culture left unset or invariant is replaced by the request thread's culture.
                if (Culture == null || Culture.Equals(CultureInfo.InvariantCulture))
                {
                    Culture = Thread.CurrentThread.CurrentCulture;
                }
            }

            // Without this registration the page would not call SaveControlState and
            // LoadControlState, and the StateBag would be lost between requests.
            Page.RegisterRequiresControlState(this);

            fileUpload = new FileUpload { ID = "FileUpload" };

            base.OnInit(e);

            // The children are built here, during Init, before the page loads control state.
            EnsureChildControls();

            // Calculate the entry id of the control in context
            string namingContainerName = string.Empty;
            // Inside a user control the key gains the control's upper-cased ID as a prefix: user
            // control "addr" and control "File1" give "ADDR.File1". Directly on the page the key
            // is just "File1".
            if (NamingContainer != Page && NamingContainer is UserControl)
            {
                namingContainerName = NamingContainer.ID.ToUpper() + ".";
            }
            contextEntryId = namingContainerName + ID;

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// Hooks the download click and refreshes the storage path from the page on each load.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            var traceMethod = GetTrace("OnLoad", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("e", e)
            });
            traceMethod.TraceEnter();

            if (DownloadLink)
            {
                ((LinkButton)fileLabel).Click += PrintFile;
            }

            // Update properties
            if (dalviVioAssembly != null)
            {
                // Unlike InitStateBag, each step is null-checked, so on a page without StoragePath
                // the path keeps the value LoadControlState took from the posted form.
                PropertyInfo storagePathProperty = workflowPage.GetType().GetProperty("StoragePath");
                if (storagePathProperty != null)
                {
                    MethodInfo storagePathPropertyGetMethod = storagePathProperty.GetGetMethod();
                    if (storagePathPropertyGetMethod != null)
                    {
                        workflowPageStoragePath = (string)storagePathPropertyGetMethod.Invoke(workflowPage, new object[] { });
                    }
                }
            }

            base.OnLoad(e);

            traceMethod.TraceReturn();
        }

        protected override void OnPreRender(EventArgs e)
        {
            var traceMethod = GetTrace("OnPreRender", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("e", e)
            });
            traceMethod.TraceEnter();

            // Styles are applied at PreRender, so style changes made earlier in the request are
            // included.
            fileControls[3].ApplyStyle(submitStyle);
            fileControls[2].ApplyStyle(modifyStyle);
            fileControls[1].ApplyStyle(deleteStyle);
            fileControls[0].ApplyStyle(deleteStyle);

            fileUpload.ApplyStyle(uploadStyle);
            fileLabel.ApplyStyle(downloadStyle);
            fileSizeLabel.ApplyStyle(fileSizeStyle);
            separator.ApplyStyle(separatorStyle);
            bracket1.ApplyStyle(SeparatorStyle);
            bracket2.ApplyStyle(separatorStyle);

            // Rendered but not displayed, so it can still be targeted as a postback source.
            refresh.Style.Add("display", "none");

            // The preview style is copied only when it was created through the property and both
            // preview controls exist.
            if (previewImageStyle != null && imagePreviewControl != null && iframePreviewControl != null)
            {
                InitPreviewControlStyle(imagePreviewControl);
                InitPreviewControlStyle(iframePreviewControl);
            }
            
            // Visibility runs here when the state is built; Render runs it again.
            if (stateBag.HasBeenInitialized)
            {
                SetControlsVisibility();
            }

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// Render calls SetControlsVisibility again unless the archive layout is active, so the
        /// final visibility reflects the state right before output.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
        {
            var traceMethod = GetTrace("Render", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("writer", writer)
            });
            traceMethod.TraceEnter();

            // The archive layout has already set visibility and the URL sources; rerunning here
            // would reload the preview as a data URI over them.
            if (!isFormArchiveLayoutRendered)
            {
                SetControlsVisibility();
            }

            base.Render(writer);

            traceMethod.TraceReturn();
        }

        protected override void OnDataBinding(EventArgs e)
        {
            var traceMethod = GetTrace("OnDataBinding", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("e", e)
            });
            traceMethod.TraceEnter();

            base.OnDataBinding(e);

            // Data binding builds the first state on a fresh page. When the query string has a uid
            // parameter, the state is left unbuilt.
            if (!stateBag.HasBeenInitialized && Page.Request.QueryString["uid"] == null)
            {
                InitStateBag();
            }

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// Writes this control's value into the form data and saves it as XML with schema. With a
        /// file, the value is its path relative to the storage folder. Without one, it writes
        /// "DELETE" only when the context entry is a file reference with an OriginalPath.
        /// </summary>
        protected override void OnUnload(EventArgs e)
        {
            var traceMethod = GetTrace("OnUnload", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("e", e)
            });
            traceMethod.TraceEnter();

            base.OnUnload(e);

            // Nothing is written on pages where the host page or the storage path was not found.
            if (workflowPage == null || string.IsNullOrEmpty(workflowPageStoragePath))
            {
                traceMethod.TraceReturn("workflowPage is null or workflowPageStoragePath is null or empty");
                return;
            }

            // The instance file must already exist; this method writes only to an existing file.
            if (string.IsNullOrEmpty(stateBag.wfgenInstancePath) || !File.Exists(stateBag.wfgenInstancePath))
            {
                traceMethod.TraceReturn("stateBag.wfgenInstancePath is null or empty or stateBag.wfgenInstancePath file does not exist");
                return;
            }

            // Write all data back to the form's dataset
            if (HasFile)
            {
                // Adds the entry column on first use; the value goes into row 0 of Table1.
                if (!FormData.Tables["Table1"].Columns.Contains(contextEntryId))
                {
                    FormData.Tables["Table1"].Columns.Add(contextEntryId);
                }
                // A relative value: ID "File1" and file "cv.pdf" give "upload\File1\cv.pdf".
                FormData.Tables["Table1"].Rows[0][contextEntryId] = PathPatternUpload + "\\" + ID + "\\" + stateBag.fileName;

                // Fix to avoid an empty row to be added below a GridView once the form has been posted
                foreach (var tablePair in AllGridViewsInPage)
                {
                    // For each grid table, a last row whose every column is DBNull is marked
                    // deleted. WriteXml writes only current rows, so that empty row is left out of
                    // the saved file. Tables missing from the data set, or with no rows, are
                    // skipped.
                    bool valueToDelete = true;
                    var dataTable = FormData.Tables[tablePair.Key];
                    if (dataTable != null && dataTable.Rows.Count > 0)
                    {
                        foreach (DataColumn dataColumn in dataTable.Columns)
                        {
                            if (dataTable.Rows[dataTable.Rows.Count - 1][dataColumn] != DBNull.Value)
                            {
                                valueToDelete = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        valueToDelete = false;
                    }

                    if (valueToDelete)
                    {
                        dataTable.Rows[dataTable.Rows.Count - 1].Delete();
                    }
                }

                // Overwrites the instance file with the whole data set, schema included.
                FormData.WriteXml(stateBag.wfgenInstancePath, XmlWriteMode.WriteSchema);
            }
            else
            {
                // No file: check whether the context held one, because only then is a DELETE
                // marker written.
                object wfgContext = null;
                if (!string.IsNullOrEmpty(workflowPageStoragePath))
                {
                    // Unlike InitStateBag, read errors here are not caught and propagate out of
                    // OnUnload.
                    wfgContext = Activator.CreateInstance(contextParameters, new object[] { File.ReadAllText(workflowPageStoragePath + "\\context.xml") });
                }

                var wfgContextContains = contextParameters.GetMethod("Contains");
                if (wfgContext == null || !(bool)wfgContextContains.Invoke(wfgContext, new object[] { contextEntryId }))
                {
                    traceMethod.TraceReturn("wfgContext is null or wfgContextContains.Invoke() returned false");
                    return;
                }

                var itemGetMethod = contextParameters.GetMethod("get_Item", new[] { typeof(string) });
                var wfgContextItemValue = itemGetMethod.Invoke(wfgContext, new object[] { contextEntryId });

                PropertyInfo valueProperty = contextParameter.GetProperty("Value");
                MethodInfo valueGetMethod = valueProperty.GetGetMethod();
                var wfgContextItemValueValue = valueGetMethod.Invoke(wfgContextItemValue, new object[] { });
                var isFileRef = wfgContextItemValueValue != null && wfgContextItemValueValue.GetType() == contextFileRef;

                // OriginalPath, not Path, decides here; an entry without it is treated as having
                // had no file.
                PropertyInfo pathProperty = contextFileRef.GetProperty("OriginalPath");
                MethodInfo pathGetMethod = pathProperty.GetGetMethod();
                string fileRefOriginalPath = isFileRef ? (string)pathGetMethod.Invoke(wfgContextItemValueValue, new object[] { }) : null;

                if (!isFileRef || string.IsNullOrEmpty(fileRefOriginalPath))
                {
                    traceMethod.TraceReturn("thisContextFileRef.GetType() is not equal to contextFileRef or thisOriginalPath is null or empty");
                    return;
                }

                if (!FormData.Tables["Table1"].Columns.Contains(contextEntryId))
                {
                    FormData.Tables["Table1"].Columns.Add(contextEntryId);
                }
                // The DELETE marker replaces the value for this entry.
                FormData.Tables["Table1"].Rows[0][contextEntryId] = "DELETE";

                // Fix to avoid an empty row to be added below a GridView once the form has been posted
                foreach (var tablePair in AllGridViewsInPage)
                {
                    // Same trailing empty-row cleanup as in the file branch above.
                    bool valueToDelete = true;
                    var dataTable = FormData.Tables[tablePair.Key];
                    if (dataTable != null && dataTable.Rows.Count > 0)
                    {
                        foreach (DataColumn dataColumn in dataTable.Columns)
                        {
                            if (dataTable.Rows[dataTable.Rows.Count - 1][dataColumn] != DBNull.Value)
                            {
                                valueToDelete = false;
                                break;
                            }
                        }
                    }
                    else
                    {
                        valueToDelete = false;
                    }

                    if (valueToDelete)
                    {
                        dataTable.Rows[dataTable.Rows.Count - 1].Delete();
                    }
                }

                FormData.WriteXml(stateBag.wfgenInstancePath, XmlWriteMode.WriteSchema);
            }

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// Applies the extension lists, comparing lower-cased extensions without their dot.
        /// Forbidden entries win, and a non-empty allowed list must then contain the extension. A
        /// name with no extension passes only when the allowed list is empty.
        /// </summary>
        private bool IsFileValid(FileInfo fileInfo)
        {
            var traceMethod = GetTrace("IsFileValid", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("fileInfo", fileInfo)
            });
            traceMethod.TraceEnter();

            string extension = fileInfo.Extension;
            List<string> extensionAccept = SetExtensions(AllowedExtensions.ToLower());
            List<string> extensionRefuse = SetExtensions(ForbiddenExtensions.ToLower());

            if (!string.IsNullOrEmpty(extension))
            {
                // AllowedExtensions "PDF, docx" becomes ["pdf", "docx"]. "report.PDF" gives
                // ".PDF", then "pdf", which is not forbidden and is allowed, so the result is
                // true. Entries written with a dot, such as ".pdf", never equal a dot-stripped
                // extension.
                bool returnValue = !extensionRefuse.Contains(extension.Remove(0, 1).ToLower()) && (extensionAccept.Count == 0 || extensionAccept.Contains(extension.Remove(0, 1).ToLower()));
                traceMethod.TraceReturnValue(returnValue);
                return returnValue;
            }
            else
            {
                // For "README", an empty allowed list returns true and any allowed entry makes it
                // false; forbidden entries play no part.
                bool returnValue = extensionAccept.Count <= 0;
                traceMethod.TraceReturnValue(returnValue);
                return returnValue;
            }
        }

        private bool IsStateBagFileTypePdf()
        {
            var traceMethod = GetTrace("IsStateBagFileTypePdf");
            traceMethod.TraceEnter();

            // Compares the lower-cased extension from GetStateBagFileExtension, so "Scan.PDF"
            // counts.
            bool returnValue = GetStateBagFileExtension() == ".pdf";
            traceMethod.TraceReturnValue(returnValue);
            return returnValue;
        }

        private bool IsStateBagFileTypeImage()
        {
            var traceMethod = GetTrace("IsStateBagFileTypeImage");
            traceMethod.TraceEnter();

            // Fixed set of image extensions; GetMimeTypeFromFileExtension has a MIME type for each
            // of them.
            var imageExtensions = new List<string>() {".png", ".bmp", ".gif", ".jpg", ".jpeg", ".svg"};
            bool returnValue = imageExtensions.Contains(GetStateBagFileExtension());
            traceMethod.TraceReturnValue(returnValue);
            return returnValue;
        }
        
        private bool IsStateBagFileValidForPreview()
        {
            var traceMethod = GetTrace("IsStateBagFileValidForPreview");
            traceMethod.TraceEnter();

            // A file is previewable when it is a PDF or one of the listed image types; anything
            // else hides both preview controls.
            bool returnValue = IsStateBagFileTypePdf() || IsStateBagFileTypeImage();
            traceMethod.TraceReturnValue(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Browsers reported as anything other than IE pass. IE below major version 8 fails, IE 8
        /// passes only for files under 32768 bytes, and later IE versions pass.
        /// </summary>
        private bool IsBrowserSupportEmbeddedFile()
        {
            var traceMethod = GetTrace("IsBrowserSupportEmbeddedFile");
            traceMethod.TraceEnter();
            
            if (HttpContext.Current.Request.Browser.Browser != "IE")
            {
                traceMethod.TraceReturnValue(true);
                return true;
            }

            if (HttpContext.Current.Request.Browser.MajorVersion < 8)
            {
                traceMethod.TraceReturnValue(false);
                return false;
            }

            // Reads FileInfo only for major version 8, where the stored file's length decides.
            bool returnValue = HttpContext.Current.Request.Browser.MajorVersion != 8 || FileInfo.Length < 32768;
            traceMethod.TraceReturnValue(returnValue);
            return returnValue;
        }

        /// <summary>
        /// Builds the client click script for submit. An empty file input shows the empty-file
        /// message and returns false to stop the postback. Otherwise, when the page defines
        /// UploadHandlerSubmit, its return value decides. The script ends without an else so
        /// CreateChildControls can append one.
        /// </summary>
        private string GetJavaScriptOnSubmitClickHandler()
        {
            var traceMethod = GetTrace("GetJavaScriptOnSubmitClickHandler");
            traceMethod.TraceEnter();

            if (string.IsNullOrEmpty(EmptyFileErrorMessage))
            {
                EmptyFileErrorMessage = GetLabel("errorMsg_EmptyFile", DefaultEmptyFileErrorMessage);
            }
            // Uses fileUpload.ClientID, which depends on the control's parent chain, so this runs
            // only after the children have been added.
            string onSubmitClickHandler = "if (document.getElementById('" + fileUpload.ClientID + "').value == '') ";
            onSubmitClickHandler += "{";
            onSubmitClickHandler += "alert('" + StringUtils.FormatUnicodeStringToHexa(EmptyFileErrorMessage) + "'); return false;";
            onSubmitClickHandler += "}";
            onSubmitClickHandler += " if (typeof(UploadHandlerSubmit) != 'undefined') { return UploadHandlerSubmit(); }";

            traceMethod.TraceReturnValue(onSubmitClickHandler);
            return onSubmitClickHandler;
        }

        /// <summary>
        /// Returns the lower-cased text from the last dot to the end, or empty when there is no
        /// name or no dot: "scan.final.PNG" gives ".png".
        /// </summary>
        private string GetStateBagFileExtension()
        {
            var traceMethod = GetTrace("GetStateBagFileExtension");
            traceMethod.TraceEnter();
        
            if (!string.IsNullOrEmpty(stateBag.fileName) && stateBag.fileName.IndexOf(".", StringComparison.Ordinal) > -1)
            {
                string fileExtension = stateBag.fileName.Substring(stateBag.fileName.LastIndexOf(".", StringComparison.Ordinal)).ToLowerInvariant();
                traceMethod.TraceReturnValue(fileExtension);
                return fileExtension;
            }

            traceMethod.TraceReturnValue(string.Empty);
            return string.Empty;
        }

        /// <summary>
        /// Maps the extensions the preview supports to MIME types for the data URI; anything else
        /// becomes application/octet-stream. It expects a lower-cased extension that keeps its dot.
        /// </summary>
        private string GetMimeTypeFromFileExtension(string fileExtension)
        {
            var traceMethod = GetTrace("GetMimeTypeFromFileExtension", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("fileExtension", fileExtension)
            });
            traceMethod.TraceEnter();

            string mimeType;
            switch (fileExtension)
            {
                case ".png":
                    mimeType = "image/png";
                    break;
                case ".bmp":
                    mimeType = "image/bmp";
                    break;
                case ".gif":
                    mimeType = "image/gif";
                    break;
                case ".jpg":
                case ".jpeg":
                    mimeType = "image/jpeg";
                    break;
                case ".svg":
                    mimeType = "image/svg+xml";
                    break;
                case ".pdf":
                    mimeType = "application/pdf";
                    break;
                default:
                    mimeType = "application/octet-stream";
                    break;
            }

            traceMethod.TraceReturnValue(mimeType);
            return mimeType;
        }

        /// <summary>
        /// Finds a query parameter's value by text search: "&amp;name=" first, then "?name=", with
        /// the value running up to the next "&amp;" or the end. For
        /// "x?ID_PROCESS_INST=12&amp;ID_ACTIVITY_INST=3", ID_PROCESS_INST gives "12" and
        /// ID_ACTIVITY_INST gives "3". A missing name gives null, and values are not URL-decoded.
        /// </summary>
        private string GetQueryParameterValue(string query, string queryParameter)
        {
            var traceMethod = GetTrace("GetQueryParameterValue", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("query", query),
                new KeyValuePair<string, object>("queryParameter", queryParameter)
            });
            traceMethod.TraceEnter();

            // Including the leading separator and the "=" stops a parameter whose name merely
            // contains the sought name from matching.
            var lookFor = "&" + queryParameter + "=";
            var index = query.IndexOf(lookFor, StringComparison.Ordinal);
            if (index == -1)
            {
                lookFor = "?" + queryParameter + "=";
                index = query.IndexOf(lookFor, StringComparison.Ordinal);
            }
            if (index > -1)
            {
                var partial = query.Substring(index + lookFor.Length);
                var value = partial.IndexOf("&", StringComparison.Ordinal) > -1 ? partial.Substring(0, partial.IndexOf("&", StringComparison.Ordinal)) : partial;
                traceMethod.TraceReturnValue(value);
                return value;
            }

            traceMethod.TraceReturnValue(null);
            return null;
        }

        /// <summary>
        /// Returns the application data folder. The ApplicationDataPath setting is mapped to a
        /// physical path when it starts with "/" and used as given otherwise. Without the setting,
        /// ~/App_Data is mapped and lower-cased; inside a \wfapps\ folder it is cut there, so
        /// "c:\site\wfapps\webforms\app_data" becomes "c:\site\app_data".
        /// </summary>
        private string GetApplicationDataPath()
        {
            var traceMethod = GetTrace("GetApplicationDataPath");
            traceMethod.TraceEnter();

            string storagePath = ConfigurationManager.AppSettings["ApplicationDataPath"];
            if (!string.IsNullOrEmpty(storagePath))
            {
                var returnValue = storagePath.StartsWith("/") ? HttpContext.Current.Server.MapPath(storagePath) : storagePath;
                traceMethod.TraceReturnValue(returnValue);
                return returnValue;
            }

            storagePath = HttpContext.Current.Server.MapPath("~/App_Data").ToLower();
            if (storagePath.Contains(@"\wfapps\"))
            {
                storagePath = storagePath.Substring(0, storagePath.IndexOf(@"\wfapps\", StringComparison.InvariantCultureIgnoreCase)) + @"\app_data";
            }

            traceMethod.TraceReturnValue(storagePath);
            return storagePath;
        }

        /// <summary>
        /// Keeps a posted path inside the application data path, where the workflow server keeps its storage.
        /// </summary>
        private string GetPathInApplicationData(string path)
        {
            // Returns the path unchanged when IOUtils.IsPathInFolder places it under the
            // application data path, and throws UnauthorizedAccessException otherwise. Every
            // posted path goes through here before use.
            var traceMethod = GetTrace("GetPathInApplicationData", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("path", path)
            });
            traceMethod.TraceEnter();

            if (!IOUtils.IsPathInFolder(path, GetApplicationDataPath()))
            {
                var exception = new UnauthorizedAccessException("WorkflowFileUpload can't use a path outside the application data path.");
                traceMethod.TraceThrow(exception);
                throw exception;
            }

            traceMethod.TraceReturnValue(path);
            return path;
        }

        /// <summary>
        /// Reads a string from the global resources named in the call, using the current UI
        /// culture; a missing or empty entry yields the given default.
        /// </summary>
        private string GetLabel(string resourceKey, string defaultValue)
        {
            var traceMethod = GetTrace("GetLabel");
            traceMethod.TraceEnter();

            var label = (string)HttpContext.GetGlobalResourceObject("DalviVioMy", resourceKey);
            string returnValue = string.IsNullOrEmpty(label) ? defaultValue : label;
            traceMethod.TraceReturnValue(returnValue);
            return returnValue;
        }

        /// <summary>
        /// This function initializes the file extensions list.
        /// </summary>
        /// <param name="extensions"></param>
        /// <returns></returns>
        private List<string> SetExtensions(string extensions)
        {
            // Splits a comma-separated list and trims each entry, so "pdf, doc" gives ["pdf",
            // "doc"]. Empty entries between commas are dropped, but an entry of only spaces
            // becomes an empty string after trimming.
            var traceMethod = GetTrace("SetExtensions", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("extensions", extensions)
            });
            traceMethod.TraceEnter();

            var splitExtensions = extensions.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> list = new List<string>();
            foreach (string s in splitExtensions)
            {
                list.Add(s.Trim());
            }

            traceMethod.TraceReturnValue(list);
            return list;
        }

        /// <summary>
        /// This function converts a color defined by its RGB values into an hexadecimal string.
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        private string HexConverter(Color c)
        {
            // Formats the red, green and blue bytes as two-digit uppercase hex and drops alpha:
            // red 255, green 10 and blue 200 give "#FF0AC8".
            var traceMethod = GetTrace("HexConverter", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("c", c)
            });
            traceMethod.TraceEnter();

            var returnValue = "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
            traceMethod.TraceReturnValue(returnValue);
            return returnValue; 
        }

        /// <summary>
        /// This function loads the control data from the formData document.
        /// </summary>
        /// <param name="state"></param>
        protected override void LoadControlState(object state)
        {
            // Restores the bag saved by SaveControlState, then on a real postback works out the
            // current file again from the upload folder. The first file after sorting with
            // CreationDateComparerDesc is the candidate. If it matches the context file reference,
            // it is kept. Otherwise it is checked against the extension lists and size limit: kept
            // when valid, or deleted with an alert and replaced by the earlier file.
            var traceMethod = GetTrace("LoadControlState", new List<KeyValuePair<string, object>>()
            {
                new KeyValuePair<string, object>("state", state)
            });
            traceMethod.TraceEnter();

            // Restored first, so an early return below keeps the saved state as it was.
            stateBag = (StateBag)(state);

            // Only postbacks without a uid query parameter rescan the folder.
            if (!Page.IsPostBack || Page.Request.QueryString["uid"] != null)
            {
                traceMethod.TraceReturn("Page.IsPostBack is false or Page.Request.QueryString[uid] is not null");
                return;
            }

            string fileName = null;
           var fileSizeInfo = new FileSizeInfo();
           var displayMode = DisplayModes.Edit;

            // When the storage path is still unknown it comes from the posted form, with the same
            // secure-mode decoding and application data check as the instance path.
            if (string.IsNullOrEmpty(workflowPageStoragePath) && Page.Request.Form["WFGEN_STORAGE_PATH"] != null)
            {
                workflowPageStoragePath = Page.Request.Form["WFGEN_STORAGE_PATH"];
                // Check if Secure Web Apps is enabled
                if (ConfigurationManager.AppSettings["ApplicationSecurityEnableWebAppsSecureMode"] == "Y")
                {
                    // Decode the path
                    workflowPageStoragePath = CryptographyHelper.Decode(workflowPageStoragePath, ConfigurationManager.AppSettings["ApplicationSecurityEncryptionKey"]);
                    workflowPageStoragePath = GetApplicationDataPath() + workflowPageStoragePath.Replace("/", "\\");
                }
                workflowPageStoragePath = GetPathInApplicationData(workflowPageStoragePath);
            }

            if (string.IsNullOrEmpty(workflowPageStoragePath))
            {
                traceMethod.TraceReturn("workflowPageStoragePath is null or empty");
                return;
            }

            // A missing or empty upload folder means nothing was uploaded, and the restored state
            // is kept.
            string pathToCheck = workflowPageStoragePath + "\\" + PathPatternUpload + "\\" + ID;
            if (!Directory.Exists(pathToCheck))
            {
                traceMethod.TraceReturn(pathToCheck + " does not exist");
                return;
            }

            string[] filesInDirectory = Directory.GetFiles(pathToCheck);
            List<FileInfo> fileInfoList = new List<FileInfo>();

            // No files should be saved to return
            if (filesInDirectory.Length == 0)
            {
                traceMethod.TraceReturn("No files found in directory");
                return;
            }

            foreach (string fileInDirectory in filesInDirectory)
            {
                fileInfoList.Add(new FileInfo(fileInDirectory));
            }
            // The sort decides which file counts as the current upload: the first entry after
            // sorting.
            fileInfoList.Sort(new CreationDateComparerDesc());
            var latestFileUploaded = fileInfoList[0];

            FileInfo fileRefAsFileInfo = null;
            var isLatestFileUploadedTheContextFileRef = false;
            
            // An unreadable context.xml throws out of LoadControlState here.
            object wfgContext = null;
            if (!string.IsNullOrEmpty(workflowPageStoragePath))
            {
                wfgContext = Activator.CreateInstance(contextParameters, new object[] { File.ReadAllText(workflowPageStoragePath + "\\context.xml") });
            }
            var wfgContextContains = contextParameters.GetMethod("Contains");
            if (wfgContext != null && (bool)wfgContextContains.Invoke(wfgContext, new object[] { contextEntryId }))
            {
                var itemGetMethod = contextParameters.GetMethod("get_Item", new[] { typeof(string) });
                var wfgContextItemValue = itemGetMethod.Invoke(wfgContext, new object[] { contextEntryId });

                PropertyInfo valueProperty = contextParameter.GetProperty("Value");
                MethodInfo valueGetMethod = valueProperty.GetGetMethod();
                var wfgContextItemValueValue = valueGetMethod.Invoke(wfgContextItemValue, new object[] { });
                var isFileRef = wfgContextItemValueValue != null && wfgContextItemValueValue.GetType() == contextFileRef;

                PropertyInfo originalPathProperty = contextFileRef.GetProperty("OriginalPath");
                MethodInfo originalPathGetMethod = originalPathProperty.GetGetMethod();
                var fileRefOriginalPath = isFileRef ? (string)originalPathGetMethod.Invoke(wfgContextItemValueValue, new object[] { }) : null;

                PropertyInfo pathProperty = contextFileRef.GetProperty("Path");
                MethodInfo pathGetMethod = pathProperty.GetGetMethod();
                var fileRefPath = isFileRef ? (string)pathGetMethod.Invoke(wfgContextItemValueValue, new object[] { }) : null;

                // The context counts only when its reference has an OriginalPath and its Path
                // points at a non-empty existing file.
                if (isFileRef && !string.IsNullOrEmpty(fileRefOriginalPath) && File.Exists(fileRefPath) && new FileInfo(fileRefPath).Length > 0)
                {
                    fileRefAsFileInfo = new FileInfo(fileRefOriginalPath);
                    // Matched by file name alone. If the context's original file was "cv.pdf" and
                    // the first folder file is also "cv.pdf", it is taken as the already accepted
                    // file and skips validation.
                    isLatestFileUploadedTheContextFileRef = latestFileUploaded.Name == fileRefAsFileInfo.Name;
                }
            }
            
            // The candidate is not the context file, so it must pass the checks. The fallback used
            // after a rejection is the previously stored file when the saved state names one, or
            // else the context file.
            if (!isLatestFileUploadedTheContextFileRef)
            {
                if (!string.IsNullOrEmpty(stateBag.fileName))
                {
                    fileRefAsFileInfo = new FileInfo(workflowPageStoragePath + "\\" + PathPatternUpload + "\\" + ID + "\\" + stateBag.fileName);
                }

                if (IsFileValid(latestFileUploaded))
                {
                    if (FileSizeLimit == 0 || latestFileUploaded.Length / 1024 < FileSizeLimit)
                    {
                        fileName = latestFileUploaded.Name;
                        fileSizeInfo = IOUtils.FormatFileSize(Convert.ToDouble(latestFileUploaded.Length));
                        displayMode = DisplayModes.Display;

                        // Older files in the folder are deleted so only the chosen one remains; a
                        // failed delete is traced and skipped.
                        if (fileInfoList.Count > 1)
                        {
                            // Don't delete all elements, otherwise the bag will be filled with null exceptions
                            for (int i = 1; i < fileInfoList.Count; i++)
                            {
                                try
                                {
                                    fileInfoList[i].Delete();
                                }
                                catch (Exception error)
                                {
                                    traceMethod.TraceError(error.Message);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Too large: show an alert, delete the new file, and fall back to the
                        // previous file if one is known. With no fallback the state ends empty in
                        // Edit mode.
                        if (string.IsNullOrEmpty(SizeRestrictionErrorMessage))
                        {
                            SizeRestrictionErrorMessage = GetLabel("errorMsg_ForbiddenFileSize", DefaultSizeRestrictionErrorMessage);
                        }
                        Page.ClientScript.RegisterStartupScript(
                            typeof(string), "forbiddenSize", "alert('" + StringUtils.FormatUnicodeStringToHexa(SizeRestrictionErrorMessage) + "');", true);
                        latestFileUploaded.Delete();
                        if (fileRefAsFileInfo != null)
                        {
                            fileName = fileRefAsFileInfo.Name;
                            fileSizeInfo = IOUtils.FormatFileSize(Convert.ToDouble(fileRefAsFileInfo.Length));
                            displayMode = DisplayModes.Display;
                        }
                    }
                }
                else
                {
                    // Forbidden extension: same handling as the size case, except that only
                    // IOException is caught on delete.
                    if (string.IsNullOrEmpty(ExtensionRestrictionErrorMessage))
                    {
                        ExtensionRestrictionErrorMessage = GetLabel("errorMsg_ForbiddenFile", DefaultExtensionRestrictionErrorMessage);
                    }
                    Page.ClientScript.RegisterStartupScript(
                        typeof(string), "forbiddenExtension", "alert('" + StringUtils.FormatUnicodeStringToHexa(string.Format(ExtensionRestrictionErrorMessage, AllowedExtensions, ForbiddenExtensions)) + "');", true);
                    try
                    {
                        latestFileUploaded.Delete();
                    }
                    catch (IOException error)
                    {
                        traceMethod.TraceError(error.Message);
                    }
                    if (fileRefAsFileInfo != null)
                    {
                        fileName = fileRefAsFileInfo.Name;
                        fileSizeInfo = IOUtils.FormatFileSize(Convert.ToDouble(fileRefAsFileInfo.Length));
                        displayMode = DisplayModes.Display;
                    }
                }
            }
            else
            {
                // The context file stays current; its name and size come from the copy in the
                // folder.
                fileName = latestFileUploaded.Name;
                fileSizeInfo = IOUtils.FormatFileSize(Convert.ToDouble(latestFileUploaded.Length));
                displayMode = DisplayModes.Display;

                if (fileInfoList.Count > 1)
                {
                    // Don't delete all elements, otherwise the bag will be filled with null exceptions
                    for (int i = 1; i < fileInfoList.Count; i++)
                    {
                        try
                        {
                            fileInfoList[i].Delete();
                        }
                        catch (Exception error)
                        {
                            traceMethod.TraceError(error.Message);
                        }
                    }
                }
            }

            // Retrieve the file size information value if already saved
            string wfgenInstancePath = Page.Request.Form["WFGEN_INSTANCE_PATH"];
            // Rebuilds the bag with the instance path from the posted form, decoded and checked as
            // in InitStateBag, and keeps the restored ReadOnly flag.
            if (!string.IsNullOrEmpty(wfgenInstancePath))
            {
                // Check if Secure Web Apps is enabled
                if (ConfigurationManager.AppSettings["ApplicationSecurityEnableWebAppsSecureMode"] == "Y")
                {
                    // Decode the path
                    wfgenInstancePath = CryptographyHelper.Decode(wfgenInstancePath, ConfigurationManager.AppSettings["ApplicationSecurityEncryptionKey"]);
                    wfgenInstancePath = GetApplicationDataPath() + wfgenInstancePath.Replace("/", "\\");
                }
                wfgenInstancePath = GetPathInApplicationData(wfgenInstancePath);
                stateBag = new StateBag(fileName, displayMode, wfgenInstancePath, fileSizeInfo, stateBag.ReadOnly);
            }
            else
            {
                stateBag = new StateBag(fileName, displayMode, string.Empty, fileSizeInfo, stateBag.ReadOnly);
            }

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// Fills the matching preview control with the stored file as a base64 data URI, so the
        /// page carries the file itself and needs no second request for it.
        /// </summary>
        private void LoadFileIntoPreviewControl()
        {
            var traceMethod = GetTrace("LoadFileIntoPreviewControl");
            traceMethod.TraceEnter();

            if (FileInfo == null)
            {
                traceMethod.TraceReturn("FileInfo is null");
                return;
            }

            try
            {
                // Reads the whole file into memory. Base64 grows it by a third, so a 300 KB image
                // adds about 400 KB to the page.
                using (Stream fileStream = FileInfo.OpenRead())
                {
                    BinaryReader streamReader = new BinaryReader(fileStream);
                    byte[] filebytes = streamReader.ReadBytes((int)fileStream.Length);
                    streamReader.Close();
                    string data = Convert.ToBase64String(filebytes, 0, filebytes.Length);
                    string src = "data:" + GetMimeTypeFromFileExtension(FileInfo.Extension.ToLowerInvariant()) + ";base64," + data;

                    if (IsStateBagFileTypePdf())
                    {
                        iframePreviewControl.Src = src;
                    }
                    else
                    {
                        imagePreviewControl.Src = src;
                    }
                }
            }
            catch (Exception e)
            {
                // Read errors are traced and swallowed; the preview keeps its previous Src.
                traceMethod.TraceError(e.Message);
            }
        }

        /// <summary>
        /// For refreshing this control only; for a page refresh, find a way to call RefreshEvent method from outside
        /// the control.
        /// </summary>
        private void RefreshEvent(object sender, EventArgs e)
        {
            // Does nothing beyond tracing. The postback from the hidden refresh link still runs
            // the page lifecycle, including LoadControlState's rescan of the upload folder, and
            // renders the control again.
            var traceMethod = GetTrace("RefreshEvent", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("sender", sender),
                new KeyValuePair<string, object>("e", e)
            });
            traceMethod.TraceEnter();

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// This function prints a file.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PrintFile(Object sender, EventArgs e)
        {
            // Streams the stored file as a download when the file label is clicked.
            var traceMethod = GetTrace("PrintFile", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("sender", sender),
                new KeyValuePair<string, object>("e", e)
            });
            traceMethod.TraceEnter();

            stateBag.HasBeenRead = true;

            HttpContext.Current.Response.ContentType = "application/octet-stream";
            // Server.UrlEncode turns spaces into "+", which is then replaced with "%20", so "my
            // file.pdf" is sent as "my%20file.pdf".
            HttpContext.Current.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + HttpContext.Current.Server.UrlEncode(stateBag.fileName).Replace("+", "%20") + "\"");
            HttpContext.Current.Response.TransmitFile(workflowPageStoragePath + "\\" + PathPatternUpload + "\\" + ID + "\\" + stateBag.fileName);
            // Response.End stops the request after the file is sent, so the page does not render
            // and the trace line below is normally not reached.
            HttpContext.Current.Response.End();

            traceMethod.TraceReturn();
        }

        /// <summary>
        /// Traced method (dynamically adds method name and enter/leave informations to log traces);
        /// works with <see cref="TraceMethod"/>
        /// </summary>
        /// <param name="methodName">Attribute method.GetCurrentMethod().Name</param>
        /// <param name="parameters">Method's input parameters (if applicable)</param>
        /// <returns>new <see cref="TraceMethod"/> instance</returns>
        private TraceMethod GetTrace(string methodName, List<KeyValuePair<string, object>> parameters = null)
        {
            // Creates a new TraceMethod for each call, tagged with this instance's ID and creation
            // time; callers pair TraceEnter with one of the TraceReturn variants.
            return new TraceMethod(MyTraceSource, methodName, parameters, classInstanceId, classInstanceCreatedAt);
        }

        /// <summary>
        /// In simple mode, maps each form data table other than Table1 to the GridView with the
        /// same ID on the page, skipping names with a dot or without a matching GridView. Outside
        /// simple mode the result is empty, and OnUnload's row cleanup does nothing.
        /// </summary>
        private Dictionary<string, GridView> AllGridViewsInPage
        {
            get
            {
                bool isSimpleMode = false;
                // IsSimpleMode stays false unless the page exposes a readable boolean property of
                // that name.
                var isSimpleModeProperty = workflowPage.GetType().GetProperty("IsSimpleMode");
                if (isSimpleModeProperty != null)
                {
                    var isSimpleModeGetMethod = isSimpleModeProperty.GetGetMethod();
                    if (isSimpleModeGetMethod != null)
                    {
                        isSimpleMode = (bool)isSimpleModeGetMethod.Invoke(workflowPage, new object[] { });
                    }
                }
                if (isSimpleMode)
                {
                    // The dictionary is built once per request and then reused.
                    if (allGridViewsInPage != null)
                    {
                        return allGridViewsInPage;
                    }

                    allGridViewsInPage = new Dictionary<string, GridView>();
                    foreach (DataTable dataTable in FormData.Tables)
                    {
                        GridView gridView = null;
                        if (dataTable.TableName == "Table1") continue;
                        if (!dataTable.TableName.Contains("."))
                        {
                            gridView = Page.FindControl(dataTable.TableName) as GridView;
                        }
                        if (gridView != null)
                        {
                            allGridViewsInPage.Add(dataTable.TableName, gridView);
                        }
                    }
                }
                else
                {
                    // Outside simple mode, each call returns a fresh empty dictionary.
                    allGridViewsInPage = new Dictionary<string, GridView>();
                }
                return allGridViewsInPage;
            }
        }

        /// <summary>
        /// In simple mode the page's own FormData DataSet is used, or null if the page lacks that
        /// property. Otherwise the instance XML is read once and cached in formData.
        /// </summary>
        private DataSet FormData
        {
            get
            {
                bool isSimpleMode = false;
                var isSimpleModeProperty = workflowPage.GetType().GetProperty("IsSimpleMode");
                if (isSimpleModeProperty != null)
                {
                    var isSimpleModeGetMethod = isSimpleModeProperty.GetGetMethod();
                    if (isSimpleModeGetMethod != null)
                    {
                        isSimpleMode = (bool)isSimpleModeGetMethod.Invoke(workflowPage, new object[] { });
                    }
                }
                if (isSimpleMode)
                {
                    DataSet dataSet = null;
                    var formDataProperty = workflowPage.GetType().GetProperty("FormData");
                    if (formDataProperty == null)
                    {
                        return null;
                    }
                    MethodInfo formDataPropertyGetMethod = formDataProperty.GetGetMethod();
                    if (formDataPropertyGetMethod != null)
                    {
                        dataSet = (DataSet)formDataPropertyGetMethod.Invoke(workflowPage, new object[] { });
                    }

                    return dataSet;
                }
                if (formData != null)
                {
                    return formData;
                }

                // Reads the file at stateBag.wfgenInstancePath; OnUnload reaches this only after
                // checking that the file exists.
                formData = new DataSet();
                formData.ReadXml(stateBag.wfgenInstancePath);
                return formData;
            }
        }

        /// <summary>
        /// Gets or sets the control culture used to format the file size value.
        /// </summary>
        [Category("Appearance"), Description("Control Culture")]
        public CultureInfo Culture { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates whether each client-side JavaScript has a post-back handler.
        /// </summary>
        [Category("Behavior"), Description("Auto PostBack")]
        public bool AutoPostBack { get; set; }

        /// <summary>
        /// Gets or sets a value that indicates whether the user should download the file by clicking on the label
        /// instead of a button.
        /// </summary>
        [Description("Download Link")]
        public bool DownloadLink { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the read only flag activated.
        /// </summary>
        [Description("Read only")]
        public bool ReadOnly
        {
            // Backed by stateBag so the flag persists in control state; InitStateBag and
            // LoadControlState carry it into each new bag.
            get
            { return stateBag.ReadOnly; }
            set
            { stateBag.ReadOnly = value; }
        }

        /// <summary>
        /// Gets or sets a (Boolean) value that specifies whether the FileSize label is visible to the user.
        /// </summary>
        [Description("Show file size")]
        public bool ShowFileSize { get; set; }

        /// <summary>
        /// Gets or sets a (Boolean) value that specifies whether the preview image is visible to the user.
        /// </summary>
        [Category("File preview"), Description("Show a preview if the file type is image or pdf, nothing otherwise. The supported file extensions are .bmp, .gif, .jpg, .jpeg, .png, .svg and .pdf")]
        public bool ShowPreviewImage { get; set; }

        /// <summary>
        /// Gets or sets the preview image position to the file upload control, its default value is Top.
        /// </summary>
        [Category("File preview"), Description("Set the preview image/pdf position relative to the file upload control")]
        public PreviewImagePosition PreviewImagePosition { get; set; }

        /// <summary>
        /// Gets or sets the preview image width value. Can be given in percentage or pixels.
        /// </summary>
        [Category("File preview"), Description("Set the CSS width value for the preview image/pdf")]
        public string PreviewImageWidth { get; set; }

        /// <summary>
        /// Gets or sets the preview image height value. Can be given in percentage or pixels.
        /// </summary>
        [Category("File preview"), Description("Set the CSS height value for the preview image/pdf")]
        public string PreviewImageHeight { get; set; }

        /// <summary>
        /// Gets or sets the preview image behavior on embedding it in the form archive. Can allow or disallow the preview image to be embbeded.
        /// </summary>
        [Category("File preview"), Description("Source of the image/pdf preview in the form archive. If True, the whole image/pdf will be embedded in the form archive. If false, the image/pdf source will come from a URL to DalviVio.")]
        public bool EmbedImagePreview { get; set; }

        /// <summary>
        /// Gets or sets the localizable('localizable' keyword and 'resx' file) "Add" label for the input.
        /// </summary>
        [Category("Literals"), Localizable(true), Description("Add Button Label")]
        public string AddText { get; set; }

        /// <summary>
        /// Gets or sets the localizable("localizable' keywork and 'resx file) "Update" label for the used input button.
        /// </summary>
        [Category("Literals"), Localizable(true), Description("Update Button Label")]
        public string UpdateText { get; set; }

        /// <summary>
        /// Gets or sets the localizable("localizable' keywork and 'resx file) "Delete" label for the used input button.
        /// </summary>
        [Category("Literals"), Localizable(true), Description("Delete Button Label")]
        public string DeleteText { get; set; }

        /// <summary>
        /// Gets or sets the localizable("localizable' keywork and 'resx file) "Cancel" label for the used input button.
        /// </summary>
        [Category("Literals"), Localizable(true), Description("Cancel Button Label")]
        public string CancelText { get; set; }

        /// <summary>
        /// Gets or sets the localizable("localizable' keywork and 'resx file) "Overwrite" label for the used input button, when a file
        /// is already attached to be overwritten.
        /// </summary>
        [Category("Literals"), Localizable(true), Description("Overwrite Button Label")]
        public string OverwriteText { get; set; }

        /// <summary>
        /// Gets or sets the file size value limit.
        /// </summary>
        [Category("Limits"), Description("File Size limit (KB)")]
        public long FileSizeLimit { get; set; }

        /// <summary>
        /// Gets or sets the allowed file extensions.
        /// </summary>
        [Category("Limits"), Description("Allowed extensions")]
        public string AllowedExtensions { get; set; }

        /// <summary>
        /// Gets or sets the forbidden file extensions.
        /// </summary>
        [Category("Limits"), Description("Forbidden extensions")]
        public string ForbiddenExtensions { get; set; }

        /// <summary>
        /// Gets or sets the localizable("localizable' keywork and 'resx file) extension restriction error message to be displayed when
        /// user tries to add a file that is not allowed.
        /// </summary>
        [Category("ErrorMessages"), Localizable(true), Description("Forbidden File extension Error Message")]
        public string ExtensionRestrictionErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the localizable("localizable' keywork and 'resx file) size restriction error message to be displayed when
        /// user tries to add a file that is too heavy.
        /// </summary>
        [Category("ErrorMessages"), Localizable(true), Description("Forbidden File size Error Message")]
        public string SizeRestrictionErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the localizable("localizable' keywork and 'resx file) extension declared when user
        /// tries to add an empty file.
        /// </summary>
        [Category("ErrorMessages"), Localizable(true), Description("Empty File Error Message")]
        public string EmptyFileErrorMessage { get; set; }

        /// <summary>
        /// Gets or sets the display mode used by this control. This flag indicates either "Display" or "Edit"
        /// state for this control.
        /// </summary>
        [Category("Behavior"), Description("Display mode")]
        public DisplayModes DisplayMode
        {
            // Stored in stateBag. The handlers change it (Update sets Edit; Cancel and successful
            // uploads set Display), and SetControlsVisibility reads it.
            get
            {
                return stateBag.displayMode;
            }
            set
            {
                stateBag.displayMode = value;
            }
        }

        /// <summary>
        /// Gets or sets the display type of the available controls. This value defines how the control will behave
        /// in either "Display" or "Edit" mode.
        /// </summary>
        [Category("Appearance"), Description("How the control is displayed to the user using the DisplayType enumeration")]
        public DisplayType ControlsStyle { get; set; }

        /// <summary>
        /// Gets or sets the path for image which will appear on the ImageButton when
        /// the Upload handler does not have a file attached to it.
        /// </summary>
        [Editor(typeof(ImageUrlEditor), typeof(UITypeEditor))]
        [Description("The image url for Add and Replace."), DefaultValue("")]
        [UrlProperty]
        [Category("Appearance")]
        public virtual string AddImageUrl { get; set; }

        /// <summary>
        /// Gets or sets the path for image which will appear on the ImageButton when
        /// the Upload handler has selected a file to be uploaded.
        /// </summary>
        [Editor(typeof(ImageUrlEditor), typeof(UITypeEditor))]
        [Description("The image url for Delete."), DefaultValue("")]
        [UrlProperty]
        [Category("Appearance")]
        public virtual string DeleteImageUrl { get; set; }

        /// <summary>
        /// Gets or sets the path for image which will appear on the ImageButton when
        /// the file option is going to be cancelled.
        /// </summary>
        [Editor(typeof(ImageUrlEditor), typeof(UITypeEditor))]
        [Description("The image url for Cancel Replace."), DefaultValue("")]
        [UrlProperty]
        [Category("Appearance")]
        public virtual string CancelImageUrl { get; set; }

        /// <summary>
        /// Gets or sets the path for image which will appear on the ImageButton when
        /// the Upload Handler needs to be modified.
        /// </summary>
        [Editor(typeof(ImageUrlEditor), typeof(UITypeEditor))]
        [Description("The image url for Modify."), DefaultValue("")]
        [UrlProperty]
        [Category("Appearance")]
        public virtual string ModifyImageUrl { get; set; }

        /// <summary>
        /// Gets or sets the Style object for customizing the appearance of the upload button.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content), NotifyParentProperty(true), PersistenceMode(PersistenceMode.InnerProperty), Category("Styles"), Description("Upload Button style")]
        public Style UploadStyle
        {
            // Created on first read. When view state is being tracked, the new style is set to
            // track changes so later edits are recorded; the other style properties follow the
            // same pattern.
            get
            {
                if (uploadStyle != null) return uploadStyle;
                uploadStyle = new Style();
                if (IsTrackingViewState)
                    ((IStateManager)uploadStyle).TrackViewState();
                return uploadStyle;
            }
            set
            {
                uploadStyle = value;
            }
        }

        /// <summary>
        /// Gets or sets the Style object for customizing the appearance of the download button.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content), NotifyParentProperty(true), PersistenceMode(PersistenceMode.InnerProperty), Category("Styles"), Description("Download Button style")]
        public Style DownloadStyle
        {
            get
            {
                if (downloadStyle != null) return downloadStyle;
                downloadStyle = new Style();
                if (IsTrackingViewState)
                    ((IStateManager)downloadStyle).TrackViewState();
                return downloadStyle;
            }
            set
            {
                downloadStyle = value;
            }
        }

        /// <summary>
        /// Gets or sets the Style object for customizing the appearance of the add button.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content), NotifyParentProperty(true), PersistenceMode(PersistenceMode.InnerProperty), Category("Styles"), Description("Add Button style")]
        public Style AddStyle
        {
            // Backs the submit control's style, which OnPreRender applies.
            get
            {
                if (submitStyle != null) return submitStyle;
                submitStyle = new Style();
                if (IsTrackingViewState)
                    ((IStateManager)submitStyle).TrackViewState();
                return submitStyle;
            }
            set
            {
                submitStyle = value;
            }
        }

        /// <summary>
        /// Gets or sets the Style object for customizing the appearance of the modify button.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content), NotifyParentProperty(true), PersistenceMode(PersistenceMode.InnerProperty), Category("Styles"), Description("Modify Button style")]
        public Style ModifyStyle
        {
            get
            {
                if (modifyStyle != null) return modifyStyle;
                modifyStyle = new Style();
                if (IsTrackingViewState)
                    ((IStateManager)modifyStyle).TrackViewState();
                return modifyStyle;
            }
            set
            {
                modifyStyle = value;
            }
        }

        /// <summary>
        /// Gets or sets the Style object for customizing the appearance of the delete button.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content), NotifyParentProperty(true), PersistenceMode(PersistenceMode.InnerProperty), Category("Styles"), Description("Delete Button style")]
        public Style DeleteStyle
        {
            get
            {
                if (deleteStyle != null) return deleteStyle;
                deleteStyle = new Style();
                if (IsTrackingViewState)
                    ((IStateManager)deleteStyle).TrackViewState();
                return deleteStyle;
            }
            set
            {
                deleteStyle = value;
            }
        }

        /// <summary>
        /// Gets or sets the Style object for customizing the appearance of the separator.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content), NotifyParentProperty(true), PersistenceMode(PersistenceMode.InnerProperty), Category("Styles"), Description("Separator style")]
        public Style SeparatorStyle
        { 
            get
            {
                if (separatorStyle != null) return separatorStyle; 
                separatorStyle = new Style(); 
                if (IsTrackingViewState) 
                        ((IStateManager) separatorStyle).TrackViewState();
                    return separatorStyle; 
            } 
            set 
            {
                separatorStyle = value;
            }
        }

        /// <summary>
        /// Gets or sets the Style object for customizing the appearance of the file size label.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content), NotifyParentProperty(true), PersistenceMode(PersistenceMode.InnerProperty), Category("Styles"), Description("FileSize label style")]
        public Style FileSizeStyle
        {
            get
            { 
                if (fileSizeStyle != null) return fileSizeStyle; 
                fileSizeStyle = new Style(); 
                if (IsTrackingViewState) 
                        ((IStateManager) fileSizeStyle).TrackViewState();
                    return fileSizeStyle; 
            }
            set
            {
                fileSizeStyle = value;
            }
        }

        /// <summary>
        /// Gets or sets the Style object for customizing the appearance of the preview pdf/image.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content), NotifyParentProperty(true), PersistenceMode(PersistenceMode.InnerProperty), Category("Styles"), Description("Image preview style")]
        public Style PreviewImageStyle
        {
            get
            {
                if (previewImageStyle != null) return previewImageStyle;
                previewImageStyle = new Style();
                if (IsTrackingViewState)
                    ((IStateManager)previewImageStyle).TrackViewState();
                return previewImageStyle;
            }
            set
            {
                previewImageStyle = value;
            }
        }

        /// <summary>
        /// Gets or sets the width of the control.
        /// </summary>
        [Category("Disposition"), Description("FileUpload Width")]
        public new Unit Width
        {
            // Replaces WebControl.Width: the value goes to UploadStyle, so it sizes only the file
            // input once OnPreRender applies that style.
            get { return UploadStyle.Width; }
            set { UploadStyle.Width = value; }
        }

        /// <summary>
        /// Gets the filename of the file attached to this control.
        /// </summary>
        public string FileName
        {
            // A file posted in this request wins over the stored name.
            get
            {
                // Get filename from fileUpload, with a check for the treeview
                if (fileUpload == null)
                {
                    return stateBag.fileName;
                }

                if (!fileUpload.HasFile)
                {
                    return stateBag.fileName;
                }

                return fileUpload.FileName;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the file upload control has a file to upload.
        /// </summary>
        public bool HasPostedFile => fileUpload != null && fileUpload.HasFile;

        /// <summary>
        /// Gets the file that is being uploaded.
        /// </summary>
        public HttpPostedFile PostedFile
        {
            // Null when there is no input or no file was posted in this request.
            get
            {
                if (fileUpload != null)
                {
                    if (!fileUpload.HasFile)
                    {
                        return null;
                    }

                    return fileUpload.PostedFile;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the file information.
        /// </summary>
        public FileInfo FileInfo
        {
            get
            {
                if (string.IsNullOrEmpty(stateBag.fileName))
                {
                    return null;
                }

                var fullPath = workflowPageStoragePath + "\\" + PathPatternUpload + "\\" + ID + "\\" + stateBag.fileName;
                if (!File.Exists(fullPath))
                {
                    return null;
                }

                return new FileInfo(fullPath);
            }
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="WorkflowFileUpload"/> control has an associated file.
        /// </summary>
        public bool HasFile
        {
            // True for a posted file even before AddFile has stored it; otherwise true when a name
            // is stored.
            get
            {
                if (fileUpload != null && fileUpload.HasFile)
                {
                    return true;
                }

                return !string.IsNullOrEmpty(stateBag.fileName);
            }
        }

        /// <summary>
        /// Gets the validation value regarding the fact that the file upload control is required
        /// </summary>
        public string ValidationValue
        {
            // The value named by the ValidationProperty attribute: the file name in display or
            // read-only mode and empty in edit mode, so a required validator fails while a
            // replacement is being chosen.
            get
            {
                if (stateBag.displayMode == DisplayModes.Display || ReadOnly)
                {
                    return stateBag.fileName;
                }
                
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the referenced file upload control
        /// </summary>
        public WebControl RequiredStyleWebControl => fileUpload;

        /// <summary>
        /// Occurs when archive the form as a content layout
        /// </summary>
        public void ChangeToFormArchiveLayout()
        {
            // Switches to a static archive view: read-only, visibility applied and the input
            // hidden. When possible, the download link and the preview are pointed at a server URL
            // instead of postbacks and data URIs.
            var traceMethod = GetTrace("ChangeToFormArchiveLayout");
            traceMethod.TraceEnter();

            // Set first so Render does not redo the visibility and overwrite the URLs set below.
            isFormArchiveLayoutRendered = true;
            ReadOnly = true;
            SetControlsVisibility();
            fileUpload.Visible = false;

            bool updateLink = DownloadLink && fileLabel != null && fileLabel.GetType() == typeof(LinkButton);
            // The preview gets a URL only when the previews exist and are enabled, embedding is
            // off and the file is previewable. With EmbedImagePreview true, the data URI loaded by
            // SetControlsVisibility stays.
            bool updateFilePreviewSource = imagePreviewControl != null && iframePreviewControl != null && ShowPreviewImage && !EmbedImagePreview && IsStateBagFileValidForPreview();

            if (!updateLink && !updateFilePreviewSource)
            {
                traceMethod.TraceReturn("updateLink is false and updateFilePreviewSource is false");
                return;
            }

            string processInstId = null;
            string activityInstId = null;
            // Base URL: the ApplicationUrl setting without trailing slashes, or else the Referer
            // cut before "/wfapps/webforms/", left whole when that part is absent.
            string applicationUrl = ConfigurationManager.AppSettings["ApplicationUrl"];
            if (!string.IsNullOrEmpty(applicationUrl))
            {
                applicationUrl = applicationUrl.TrimEnd('/');
            }
            else
            {
                applicationUrl = HttpContext.Current.Request.ServerVariables["HTTP_REFERER"];
                if (!string.IsNullOrEmpty(applicationUrl))
                {
                    var subPathIndex = applicationUrl.IndexOf("/wfapps/webforms/", StringComparison.Ordinal);
                    if (subPathIndex > -1)
                    {
                        applicationUrl = applicationUrl.Substring(0, subPathIndex);
                    }
                }
            }

            XmlDocument xml = new XmlDocument();
            // session.xml must be in the storage folder, or XmlDocument.Load throws. Its ReplyTo
            // text supplies the process and activity instance IDs.
            xml.Load(workflowPageStoragePath + "\\session.xml");
            XmlNode node = xml.SelectSingleNode("/Session/ReplyTo");
            if (node != null)
            {
                var replyTo = node.InnerText;
                processInstId = GetQueryParameterValue(replyTo, "ID_PROCESS_INST");
                activityInstId = GetQueryParameterValue(replyTo, "ID_ACTIVITY_INST");
            }

            // Without a base URL or either of the two IDs, the link and preview are left
            // unchanged.
            if (applicationUrl == null || processInstId == null || activityInstId == null)
            {
                traceMethod.TraceReturn("applicationUrl is null or processInstId is null or activityInstId is null");
                return;
            }

            // Base "B", IDs 12 and 3 and control "File1" give
            // "B/show.aspx?QUERY=DOWNLOAD&ID_PROCESS_INST=12&ID_ACTIVITY_INST=3&PARAM_NAME=File1&ATTACHMENT=N".
            string fileLabelUrl = applicationUrl + "/show.aspx?QUERY=DOWNLOAD&ID_PROCESS_INST=" + processInstId + "&ID_ACTIVITY_INST=" + activityInstId + "&PARAM_NAME=" + ID + "&ATTACHMENT=N";

            // The LinkButton gets a real href that opens in a new window, replacing any existing
            // href.
            if (updateLink)
            {
                // Update file label link
                var fileLabelLinkButton = (LinkButton)fileLabel;
                if (fileLabelLinkButton.Attributes["href"] != null)
                {
                    fileLabelLinkButton.Attributes["href"] = fileLabelUrl;
                }
                else
                {
                    fileLabelLinkButton.Attributes.Add("href", fileLabelUrl);
                }
                fileLabelLinkButton.Attributes.Add("target", "_blank");
            }

            if (!updateFilePreviewSource)
            {
                traceMethod.TraceReturn("updateFilePreviewSource is false");
                return;
            }

            // Update file preview
            if (IsStateBagFileTypePdf())
            {
                // Then update the HTML iframe preview control
                iframePreviewControl.Src = fileLabelUrl;
                // The shown control switches to match the URL source: PDFs in the iframe and
                // images in the img element.
                SetPreviewControlsVisibility(false, true);
            }
            else
            {
                // Update the HTML image preview control
                imagePreviewControl.Src = fileLabelUrl;
                SetPreviewControlsVisibility(true, false);
            }

            traceMethod.TraceReturn();
        }
    }
}
