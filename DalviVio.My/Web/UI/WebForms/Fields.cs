/*
 * Scans a Web Forms page's control tree once and builds a comma-separated list of upper-cased
 * control IDs. Controls inside a UserControl get a prefix of the UserControl's ID and a dot. Each
 * pattern property is turned by FilterFields and ChangeFields into a subset of that list, and the
 * matching Execute method resolves each name back to a control through the page or the recorded
 * UserControl. Those methods hide controls, lock them, or mark them required with colours, CSS
 * classes and validators in the "WFGENPage" group. ColorizeControl snapshots a control's original
 * style into dictionaries kept in the page's ViewState before required styling, and restores that
 * snapshot before read-only styling. The ID list is fixed in the constructor, so controls added to
 * the page afterwards are never matched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Web.UI.HtmlControls;
using DalviVio.My.Diagnostics;


namespace DalviVio.My.Web.UI.WebForms
{
    public partial class Fields
    {
        /// <summary>
        /// One trace source is shared by every instance; each method wraps it in a TraceMethod from
        /// GetTrace so its entry, return and errors are logged.
        /// </summary>
        private static readonly TraceSource MyTraceSource = new TraceSource("DalviVio.My.Web.UI.WebForms.Fields");

        /// <summary>
        /// Automatic writes colours or inline styles, and Css appends a suffix to the class.
        /// ColorizeControl has no branch for None, so with None it only backs up or restores the
        /// style.
        /// </summary>
        public enum ColorizationType
        {
            Automatic,
            Css,
            None
        }

        /// <summary>
        /// A 32-hex-digit GUID ("N" format) made per instance. It is sent with the creation time on
        /// every trace record, so records from one instance can be grouped.
        /// </summary>
        private readonly string classInstanceId;
        private readonly DateTime classInstanceCreatedAt;
        /// <summary>
        /// Builds the per-call tracer, tagged with this instance's ID and creation time.
        /// </summary>
        private TraceMethod GetTrace(string methodName, List<KeyValuePair<string, object>> parameters = null)
        {
            return new TraceMethod(MyTraceSource, methodName, parameters, classInstanceId, classInstanceCreatedAt);
        }

        /// <summary>
        /// The constructed validators report into a summary with this ID. RequiredFieldsExecute
        /// looks this ID up before adding one, so a page gets a single summary.
        /// </summary>
        public const string ValidationSummaryId = "WFGENValidationSummary";
        /// <summary>
        /// The summary and every validator made here share this group, so only a control that
        /// validates this same group triggers them.
        /// </summary>
        public const string PageValidationGroup = "WFGENPage";

        /// <summary>
        /// Every top-level FindControl lookup and the IsPostBack test in ColorizeControl go through
        /// this page.
        /// </summary>
        private readonly Page webpage;
        /// <summary>
        /// Built once by GetControlIdList and ends with a trailing comma, for example
        /// "TXTNAME,Uc1.TXTCITY,". Splits elsewhere use RemoveEmptyEntries, which drops the empty
        /// last entry.
        /// </summary>
        private readonly string allFormFields;
        /// <summary>
        /// Wraps the page's own ViewState bag. The six backup dictionaries below are stored in it
        /// under the WFGEN_BACKUP_CONTROL_* keys.
        /// </summary>
        private readonly StateManager pageStateManager;
        /// <summary>
        /// On first read this stores an empty dictionary under the key and returns it. The "as"
        /// cast gives null if the key holds something of another type. All backup dictionaries are
        /// keyed by control UniqueID.
        /// </summary>
        private Dictionary<string,Color> BackupControlForeColor
        {
            get { return (pageStateManager["WFGEN_BACKUP_CONTROL_FORECOLOR"] ?? (pageStateManager["WFGEN_BACKUP_CONTROL_FORECOLOR"] = new Dictionary<string, Color>())) as Dictionary<string, Color>; }
        }
        private Dictionary<string,Color> BackupControlBorderColor
        {
            get { return (pageStateManager["WFGEN_BACKUP_CONTROL_BORDERCOLOR"] ?? (pageStateManager["WFGEN_BACKUP_CONTROL_BORDERCOLOR"] = new Dictionary<string, Color>())) as Dictionary<string, Color>; }
        }
        private Dictionary<string,Color> BackupControlBackColor
        {
            get { return (pageStateManager["WFGEN_BACKUP_CONTROL_BACKCOLOR"] ?? (pageStateManager["WFGEN_BACKUP_CONTROL_BACKCOLOR"] = new Dictionary<string, Color>())) as Dictionary<string, Color>; }
        }
        /// <summary>
        /// Filled only for WebControls; HtmlControls have no BorderWidth to save.
        /// </summary>
        private Dictionary<string,Unit> BackupControlBorderWidth
        {
            get { return (pageStateManager["WFGEN_BACKUP_CONTROL_BORDERWIDTH"] ?? (pageStateManager["WFGEN_BACKUP_CONTROL_BORDERWIDTH"] = new Dictionary<string, Unit>())) as Dictionary<string, Unit>; }
        }
        /// <summary>
        /// Filled only for HtmlControls, from their "style" attribute; WebControl colours are kept
        /// in the separate colour dictionaries.
        /// </summary>
        private Dictionary<string, string> BackupControlCssStyle
        {
            get { return (pageStateManager["WFGEN_BACKUP_CONTROL_CSSSTYLE"] ?? (pageStateManager["WFGEN_BACKUP_CONTROL_CSSSTYLE"] = new Dictionary<string, string>())) as Dictionary<string, string>; }
        }
        /// <summary>
        /// Shared by both control families: it holds CssClass for WebControls and the "class"
        /// attribute for HtmlControls.
        /// </summary>
        private Dictionary<string, string> BackupControlCssClass
        {
            get { return (pageStateManager["WFGEN_BACKUP_CONTROL_CSSCLASS"] ?? (pageStateManager["WFGEN_BACKUP_CONTROL_CSSCLASS"] = new Dictionary<string, string>())) as Dictionary<string, string>; }
        }

        //List of UserControls in the page
        private Dictionary<string, UserControl> ListUserControlsInPage { get; }

        // Required field message
        public string RequiredMessage { get; set; }

        // Required field border color
        public Color RequiredBorderColor { get; set; }

        // Required field background color
        public Color RequiredBackColor { get; set; }

        // readOnly field border color
        public Color ReadOnlyBorderColor { get; set; }

        // Readonly field background color
        public Color ReadOnlyBackColor { get; set; }

        /// <summary>
        /// Chooses how ColorizeControl marks required and read-only controls.
        /// </summary>
        public ColorizationType FieldsColorization { get; set; }
        /// <summary>
        /// Tokens are separated by commas or semicolons. "*" selects every field, a trailing or
        /// inner "*" is a wildcard, and a leading "^" removes matches from what earlier tokens
        /// selected.
        /// </summary>
        public string RequiredFieldsPattern { get; set; }
        /// <summary>
        /// Uses the same pattern syntax; ReadOnlyFieldsExecute applies it.
        /// </summary>
        public string ReadOnlyFieldsPattern { get; set; }
        /// <summary>
        /// Uses the same pattern syntax; matching controls and their "_CAL" companions are made
        /// invisible.
        /// </summary>
        public string HiddenFieldsPattern { get; set; }
        /// <summary>
        /// Uses the same pattern syntax; matching controls are made invisible without touching any
        /// companion.
        /// </summary>
        public string ArchiveHiddenFieldsPattern { get; set; }

        /// <summary>
        /// Nothing shown here reads this property.
        /// </summary>
        [Obsolete("It is no longer used by WFGen and exists only to allow compilation of older processes.")]
        public bool WorkflowFileUploadIsEnabledInReadOnly { get; set; }

        /// <summary>
        /// When true, a read-only WorkflowFileUpload has its ChangeToFormArchiveLayout method
        /// invoked instead of its ReadOnly property set.
        /// </summary>
        public bool WorkflowFileUploadIsChangedToFormArchiveLayout { get; set; }
        /// <summary>
        /// Buttons whose class contains the FieldValueInput token get Visible set to this value
        /// during read-only processing, whatever the readOnly flag is.
        /// </summary>
        public bool FieldButtonInputIsVisibleInReadOnly { get; set; }

        /// <summary>
        /// Uses "Table1" as the table name for the three-argument constructor.
        /// </summary>
        public Fields(Page webpage, DataSet formData)
            : this(webpage, formData, "Table1")
        {
            // This runs after the chained constructor has finished, so its enter and return
            // records appear after the inner constructor's records.
            var trace = GetTrace("Fields", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("webpage", webpage),
                new KeyValuePair<string, object>("formData", formData)
            });
            trace.TraceEnter();
            trace.TraceReturn();
        }

        /// <summary>
        /// Lists the fields and UserControls of the page once; the style backups are kept in the
        /// page's own ViewState.
        /// </summary>
        public Fields(Page webpage, DataSet formData, string tableName)
        {
            // The ID and timestamp are set before the first GetTrace call, so every trace record
            // from the start carries them.
            classInstanceId = Guid.NewGuid().ToString("N");
            classInstanceCreatedAt = DateTime.Now;
            var trace = GetTrace("Fields", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("webpage", webpage),
                new KeyValuePair<string, object>("formData", formData),
                new KeyValuePair<string, object>("tableName", tableName)
            });
            trace.TraceEnter();
            this.webpage = webpage;
            // Must exist before GetControlIdList runs, because that walk records each UserControl
            // into it.
            ListUserControlsInPage = new Dictionary<string, UserControl>();
            var fieldList = new StringBuilder();
            // The empty prefix marks the page level; the walk builds prefixes only when it enters
            // a UserControl.
            GetControlIdList(webpage, fieldList, string.Empty);
            allFormFields = fieldList.ToString();
            // Control.ViewState is protected, so it is read through reflection on the page. The
            // backups then live in the page's state rather than in a private bag.
            var viewState = typeof(Control).GetProperty("ViewState", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(webpage, null);
            // Every Backup* property reads and writes through this wrapper.
            pageStateManager = new StateManager(false, viewState);
            trace.TraceReturn();
        }

        // Create a list of all fields in the page
        private void GetControlIdList(Control currentControl, StringBuilder fieldList, string userControlId)
        {
            var trace = GetTrace("GetControlIdList", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("currentControl", currentControl),
                new KeyValuePair<string, object>("fieldList", fieldList),
                new KeyValuePair<string, object>("userControlId", userControlId)
            });
            trace.TraceEnter();
            // Adds the dot once when entering a UserControl. Deeper calls receive "Uc1." already
            // dotted and pass it on unchanged, for example "Uc1" becomes "Uc1." and stays so.
            if (!userControlId.Contains(".") && userControlId.Length > 0)
            {
                userControlId += ".";
            }

            // Walks only direct children here; recursion below reaches deeper levels.
            foreach (Control myControl in currentControl.Controls)
            {
                // The ScriptManager and anything under it are left out of the field list.
                if (myControl is ScriptManager)
                {
                    continue;
                }

                // A container is listed under its own ID and then searched for children.
                // UpdatePanels are searched but not listed.
                if (myControl.HasControls())
                {
                    if ((myControl as UpdatePanel == null) && (myControl.ID != null && myControl.ID.Trim() != ""))
                    {
                        fieldList.Append(userControlId + myControl.ID.ToUpper() + ",");
                    }
                    // A UserControl starts a new prefix with its own ID, which keeps its original
                    // case while field IDs are upper-cased, as in "Uc1.TXTCITY".
                    if (myControl is UserControl)
                    {
                        // A non-empty prefix means the walk is already inside a UserControl, so a
                        // second level throws and construction fails.
                        if (!string.IsNullOrEmpty(userControlId))
                        {
                            var ex = new Exception("The WorkflowPage does not support nested UserControls in Simple mode.");
                            trace.TraceThrow(ex);
                            throw ex;
                        }
                        // Later lookups of "Prefix.NAME" find the UserControl here by exact ID. A
                        // UserControl with no child controls takes the leaf branch and is listed
                        // but not recorded.
                        ListUserControlsInPage[myControl.ID] = (UserControl)myControl;
                        GetControlIdList(myControl, fieldList, myControl.ID);
                    }
                    else
                    {
                        // Panels and other containers pass the current prefix on, so a field in a
                        // Panel inside Uc1 is still listed as "Uc1.X".
                        GetControlIdList(myControl, fieldList, userControlId);
                    }
                }
                else
                {
                    // Leaves with a null or blank ID cannot be found again by name, so they are
                    // not listed.
                    if (myControl.ID != null && myControl.ID.Trim() != "")
                    {
                        fieldList.Append(userControlId + myControl.ID.ToUpper() + ",");
                    }
                }
            }
            trace.TraceReturn();
        }

        /// <summary>
        /// Fills the field's label into the configured message.
        /// </summary>
        private string GetRequiredMessage(string labelFieldName)
        {
            var trace = GetTrace("GetRequiredMessage", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("labelFieldName", labelFieldName)
            });
            trace.TraceEnter();
            // Each "{0}" is replaced, for example "{0} is required" with label "Name" gives "Name
            // is required". RequiredMessage must be set before validators are built.
            string requiredMessage = RequiredMessage.Replace("{0}", labelFieldName);
            trace.TraceReturnValue(requiredMessage);
            return requiredMessage;
        }

        /// <summary>
        /// Hides every control selected by HiddenFieldsPattern; an empty pattern does nothing.
        /// </summary>
        public void HiddenFieldsExecute()
        {
            var trace = GetTrace("HiddenFieldsExecute", new List<KeyValuePair<string, object>>());
            trace.TraceEnter();
            trace.TraceInformation("HiddenFieldsPattern: " + HiddenFieldsPattern);
            if (string.IsNullOrEmpty(HiddenFieldsPattern))
            {
                trace.TraceReturn("HiddenFieldsPattern is null or empty");
                return;
            }
            // "HIDDEN" does not turn on button exclusion, so Buttons can be hidden too.
            string formFieldsHidden = FilterFields("HIDDEN", allFormFields, HiddenFieldsPattern);
            trace.TraceInformation("formFieldsHidden: " + formFieldsHidden);
            if (formFieldsHidden == null)
            {
                trace.TraceReturn("formFieldsHidden is null");
                return;
            }
            // ChangeFields always joins with commas, so a plain comma split recovers the names.
            string[] arrHidden = formFieldsHidden.Split(',');
            foreach (string item in arrHidden)
            {
                trace.TraceInformation("item: " + item);
                Control ctl = null;
                // A dotted name is split at its first dot. The part before the dot picks a
                // recorded UserControl, and the rest is searched inside it. An unknown prefix
                // leaves ctl null and the name is skipped.
                if (item.Contains("."))
                {
                    if (ListUserControlsInPage != null && ListUserControlsInPage.ContainsKey(item.Substring(0, item.IndexOf(".", StringComparison.Ordinal))))
                    {
                        ctl = ListUserControlsInPage[item.Substring(0, item.IndexOf(".", StringComparison.Ordinal))].FindControl(item.Substring(item.IndexOf(".", StringComparison.Ordinal) + 1));
                    }
                }
                else
                {
                    // Names without a dot are looked up from the page, upper-cased to match how
                    // they were listed.
                    ctl = webpage.FindControl(item.Trim().ToUpper());
                }
                if (ctl == null)
                {
                    continue;
                }

                try
                {
                    // The companion "<ID>_CAL" control is looked up at page level and hidden along
                    // with the field when it is a WebControl.
                    ctl.Visible = false;
                    var cal = webpage.FindControl(ctl.ID + "_CAL");
                    var calCtrl = cal as WebControl;
                    if (calCtrl != null)
                    {
                        calCtrl.Visible = false;
                    }
                }
                catch (NotSupportedException ex)
                {
                    // Errors are only logged, so one failing control does not stop the remaining
                    // names.
                    trace.TraceError(ex.Message);
                }
                catch (Exception ex)
                {
                    trace.TraceError(ex.Message);
                }
            }
            trace.TraceReturn();
        }

        /// <summary>
        /// Hides only the matched controls; "_CAL" companions are left as they are.
        /// </summary>
        public void ArchiveHiddenFieldsExecute()
        {
            var trace = GetTrace("ArchiveHiddenFieldsExecute", new List<KeyValuePair<string, object>>());
            trace.TraceEnter();
            trace.TraceInformation("ArchiveHiddenFieldsPattern: " + ArchiveHiddenFieldsPattern);
            if (string.IsNullOrEmpty(ArchiveHiddenFieldsPattern))
            {
                trace.TraceReturn("ArchiveHiddenFieldsPattern is null or empty");
                return;
            }
            // Uses its own pattern but the same field list and the same name resolution as
            // HiddenFieldsExecute.
            string formArchiveFieldsHidden = FilterFields("ARCHIVE_HIDDEN", allFormFields, ArchiveHiddenFieldsPattern);
            trace.TraceInformation("formArchiveFieldsHidden: " + formArchiveFieldsHidden);
            if (formArchiveFieldsHidden == null)
            {
                trace.TraceReturn("formArchiveFieldsHidden is null");
                return;
            }
            string[] arrHidden = formArchiveFieldsHidden.Split(',');
            foreach (string item in arrHidden)
            {
                trace.TraceInformation("item: " + item);
                Control ctl = null;
                if (item.Contains("."))
                {
                    if (ListUserControlsInPage != null && ListUserControlsInPage.ContainsKey(item.Substring(0, item.IndexOf(".", StringComparison.Ordinal))))
                    {
                        ctl = ListUserControlsInPage[item.Substring(0, item.IndexOf(".", StringComparison.Ordinal))].FindControl(item.Substring(item.IndexOf(".", StringComparison.Ordinal) + 1));
                    }
                }
                else
                {
                    ctl = webpage.FindControl(item.Trim().ToUpper());
                }
                if (ctl == null)
                {
                    continue;
                }

                try
                {
                    // Failures are logged per control and the loop goes on.
                    ctl.Visible = false;
                }
                catch (NotSupportedException ex)
                {
                    trace.TraceError(ex.Message);
                }
                catch (Exception ex)
                {
                    trace.TraceError(ex.Message);
                }
            }
            trace.TraceReturn();
        }

        /// <summary>
        /// Colours required fields and also builds their validators.
        /// </summary>
        public void RequiredFieldsExecute()
        {
            var trace = GetTrace("RequiredFieldsExecute", new List<KeyValuePair<string, object>>());
            trace.TraceEnter();
            // Passing true also adds validators and the validation summary.
            RequiredFieldsExecute(true);
            trace.TraceReturn();
        }

        /// <summary>
        /// First pass: colour each required control and queue new validators with the ID of the
        /// UserControl that will hold them. Second pass, only when addValidators is true: add the
        /// summary and then the queued validators to the page.
        /// </summary>
        public void RequiredFieldsExecute(bool addValidators)
        {
            var trace = GetTrace("RequiredFieldsExecute", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("addValidators", addValidators)
            });
            trace.TraceEnter();
            trace.TraceInformation("RequiredFieldsPattern: " + RequiredFieldsPattern);
            if (string.IsNullOrEmpty(RequiredFieldsPattern))
            {
                trace.TraceReturn("RequiredFieldsPattern is null or empty");
                return;
            }
            trace.TraceInformation("allFormFields: " + allFormFields);
            // "REQUIRED" makes ChangeFields drop Button controls, so buttons never get required
            // styling or validators.
            string formFieldsRequired = FilterFields("REQUIRED", allFormFields, RequiredFieldsPattern);
            trace.TraceInformation("formFieldsRequired: " + formFieldsRequired);
            // Unlike the other Execute methods, an empty result also ends here.
            if (string.IsNullOrEmpty(formFieldsRequired))
            {
                trace.TraceReturn("formFieldsRequired is null or empty");
                return;
            }

            //Create dictionary of Validators already added
            ArrayList validatorsAdded = new ArrayList();
            // The list gathers ControlToValidate values of RequiredFieldValidators already on the
            // page, so those targets get no second validator; it is filled only when validators
            // will be added. The dictionary maps each new validator to its host UserControl ID, or
            // to an empty string for the form.
            Dictionary<BaseValidator, string> arrValidators = new Dictionary<BaseValidator, string>();

            // webpage.Validators holds the validators registered with the page at this point.
            if (addValidators)
            {
                foreach (Control item in webpage.Validators)
                {
                    if (item is RequiredFieldValidator)
                    {
                        RequiredFieldValidator rfv = (RequiredFieldValidator)item;
                        validatorsAdded.Add(rfv.ControlToValidate);
                    }
                }
            }
            // Each name is resolved the same way as in the hide methods.
            string[] arrRequired = formFieldsRequired.Split(',');
            foreach (string item in arrRequired)
            {
                trace.TraceInformation("item: " + item);
                Control ctl = null;
                // Remembered so the new validator is later placed inside the same UserControl as
                // its field.
                bool ctlInUserControl = item.Contains(".");
                if (ctlInUserControl)
                {
                    if (ListUserControlsInPage != null && ListUserControlsInPage.ContainsKey(item.Substring(0, item.IndexOf(".", StringComparison.Ordinal))))
                    {
                        ctl = ListUserControlsInPage[item.Substring(0, item.IndexOf(".", StringComparison.Ordinal))].FindControl(item.Substring(item.IndexOf(".", StringComparison.Ordinal) + 1));
                    }
                }
                else
                {
                    ctl = webpage.FindControl(item.Trim().ToUpper());
                }

                if (ctl != null)
                {
                    // createValidator also controls colouring. wellKnownControlType false means
                    // the target may be a child "ClientValidation" control. isCustomValidator
                    // picks a CustomValidator over a RequiredFieldValidator.
                    bool createValidator = true;
                    bool wellKnownControlType = true;
                    bool isCustomValidator = false;
                    RequiredFieldValidator validator = null;
                    CustomValidator cv = null;
                    string label = string.Empty;
                    // Matches the exact runtime type name, so a subclass of TextBox or another
                    // listed type falls to default and gets neither colour nor validator.
                    string controlTypeName = ctl.GetType().Name;
                    trace.TraceInformation("myControl.ID: " + ctl.ID);
                    trace.TraceInformation("controlTypeName: " + controlTypeName);
                    switch (controlTypeName)
                    {
                        // Panels and Labels are skipped.
                        case "Panel":
                        case "Label":
                            createValidator = false;
                            break;
                        // Standard input controls take their validation message label from
                        // ToolTip.
                        case "TextBox":
                        case "RadioButtonList":
                        case "DropDownList":
                        case "ListBox":
                        case "FileUpload":
                            {
                                var wc = ctl as WebControl;
                                label = wc.ToolTip;
                                break;
                            }
                        // HTML input controls have no ToolTip property, so the label comes from
                        // the "alt" attribute.
                        case "HtmlInputFile":
                        case "HtmlInputPassword":
                        case "HtmlInputText":
                            {
                                HtmlInputControl c = ctl as HtmlInputControl;
                                label = c.Attributes["alt"];
                                break;
                            }
                        case "HtmlSelect":
                        case "HtmlTextArea":
                            {
                                HtmlContainerControl c = ctl as HtmlContainerControl;
                                label = c.Attributes["alt"];
                                break;
                            }
                        // A GridView gets no validator or colour, only a Required="true" attribute
                        // on its markup.
                        case "GridView":
                            {
                                GridView c = ctl as GridView;
                                label = c.ToolTip;
                                c.Attributes.Add("Required", "true");
                                createValidator = false;
                                break;
                            }
                        // These types are given a CustomValidator that runs the client function
                        // IsWebControlChecked instead of a RequiredFieldValidator.
                        case "RadioButton":
                        case "CheckBox":
                        case "CheckBoxList":
                            {
                                var wc = ctl as WebControl;
                                label = wc.ToolTip;
                                isCustomValidator = true;
                                break;
                            }
                        // Recognised by name only and handled through reflection.
                        case "WorkflowFileUpload":
                            {
                                wellKnownControlType = false;
                                // Only attributes declared on the type itself are read (inherit is
                                // false).
                                Type type = ctl.GetType();
                                // ValidationPropertyAttribute is a type of an attribute
                                ValidationPropertyAttribute[] attr =
                                    (ValidationPropertyAttribute[])
                                        type.GetCustomAttributes(typeof (ValidationPropertyAttribute), false);
                                // Without a ValidationPropertyAttribute the control gets no
                                // validator and no colour.
                                if (attr.Length == 0)
                                {
                                    createValidator = false;
                                    break;
                                }
                                // A non-WebControl keeps an empty label, which later falls back to
                                // the control ID.
                                var wc = ctl as WebControl;
                                if (wc == null)
                                {
                                    break;
                                }
                                label = wc.ToolTip;
                                break;
                            }
                        // Any other type is not marked required.
                        default:
                            createValidator = false;
                            break;
                    }

                    trace.TraceInformation($"createValidator: {createValidator}");
                    trace.TraceInformation($"isCustomValidator: {isCustomValidator}");
                    trace.TraceInformation($"wellKnownControlType: {wellKnownControlType}");
                    // Colouring happens even when addValidators is false, so the one-argument call
                    // with false only styles.
                    if (createValidator)
                    {
                        //Colorize control
                        ColorizeControl(ctl, true);
                    }

                    // Nothing below runs unless validators are wanted.
                    if (addValidators)
                    {
                        // With no ToolTip or alt text, the message shows the control ID instead.
                        if (string.IsNullOrEmpty(label))
                        {
                            label = ctl.ID;
                        }
                        // Skips controls that already have a RequiredFieldValidator aimed at their
                        // ID; CustomValidators are not in this list.
                        if (!validatorsAdded.Contains(ctl.ID))
                        {
                            if (createValidator)
                            {
                                if (isCustomValidator)
                                {
                                    // The page is searched for "cv<ID>"; when one exists, cv stays
                                    // null and nothing is queued for this control.
                                    var existValidator = webpage.FindControl("cv" + ctl.ID);
                                    if (existValidator == null)
                                    {
                                        // Display None together with the summary's message box
                                        // means errors appear only in the popup.
                                        cv = new CustomValidator
                                        {
                                            ClientValidationFunction = "IsWebControlChecked",
                                            Display = ValidatorDisplay.None,
                                            ErrorMessage = GetRequiredMessage(label),
                                            ID = "cv" + ctl.ID,
                                            SetFocusOnError = true,
                                            ValidationGroup = PageValidationGroup,
                                            EnableClientScript = true
                                        };
                                    }
                                }
                                else
                                {
                                    // An empty target below means no RequiredFieldValidator is
                                    // created.
                                    string controlToValidate = string.Empty;
                                    // Standard types are validated directly by their ID.
                                    if (wellKnownControlType)
                                    {
                                        controlToValidate = ctl.ID;
                                    }
                                    else
                                    {
                                        // A WorkflowFileUpload with a "ClientValidation" child is
                                        // validated through that child; without the child, its own
                                        // ID is used.
                                        Control clientValidation = ctl.FindControl("ClientValidation");
                                        if (clientValidation != null)
                                        {
                                            // A child already covered by an existing validator
                                            // leaves the target empty, so none is added.
                                            if (!validatorsAdded.Contains(clientValidation.UniqueID))
                                            {
                                                // If in UserControl, remove User Control id, because this method add all controls to the page form
                                                controlToValidate = clientValidation.UniqueID;
                                                // The naming container's ID and "$" are cut off the
                                                // front, for example "Uc1$X$ClientValidation" with
                                                // container "Uc1" becomes "X$ClientValidation".
                                                if (controlToValidate.StartsWith(ctl.NamingContainer.ID + "$"))
                                                {
                                                    controlToValidate = controlToValidate.Substring((ctl.NamingContainer.ID + "$").Length);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            controlToValidate = ctl.ID;
                                        }
                                    }
                                    // No RequiredFieldValidator is made when no target was found.
                                    if (!string.IsNullOrEmpty(controlToValidate))
                                    {
                                        // The validator ID is "rf" followed by the control ID,
                                        // matching the "cv" naming used for custom validators.
                                        validator = new RequiredFieldValidator
                                        {
                                            ControlToValidate = controlToValidate,
                                            Display = ValidatorDisplay.None,
                                            ErrorMessage = GetRequiredMessage(label),
                                            ID = "rf" + ctl.ID,
                                            SetFocusOnError = true,
                                            ValidationGroup = PageValidationGroup,
                                            EnableClientScript = true
                                        };
                                    }
                                }
                                // The host key is the part of the name before the first dot, for
                                // example "Uc1" for "Uc1.TXTCITY".
                                if (ctlInUserControl)
                                {
                                    if (cv != null)
                                    {
                                        arrValidators.Add(cv, item.Substring(0, item.IndexOf(".", StringComparison.Ordinal)));
                                    }
                                    if (validator != null)
                                    {
                                        arrValidators.Add(validator, item.Substring(0, item.IndexOf(".", StringComparison.Ordinal)));
                                    }
                                }
                                else
                                {
                                    if (cv != null)
                                    {
                                        arrValidators.Add(cv, string.Empty);
                                    }
                                    if (validator != null)
                                    {
                                        arrValidators.Add(validator, string.Empty);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // The one-argument call with false stops here, before the page's controls are touched.
            if (!addValidators)
            {
                trace.TraceReturn("addValidators: false");
                return;
            }
            //Add validators to pageForm or UpdatePanel in the case of the page using UserControls - the hole form has to be updated via ajax.
            UpdatePanel up = (UpdatePanel)webpage.Form.FindControl("UpdatePanel1");
            //Add validationSummary first to select correct validation in the next steps
            if (webpage.FindControl(ValidationSummaryId) == null)
            {
                // The summary is added before any validator. When the form contains
                // "UpdatePanel1", it and the validators go into that panel's content container;
                // otherwise they go into the form.
                ValidationSummary validationSummary = new ValidationSummary
                {
                    ID = ValidationSummaryId,
                    DisplayMode = ValidationSummaryDisplayMode.BulletList,
                    ShowSummary = false,
                    ShowMessageBox = true,
                    HeaderText = string.Empty,
                    ValidationGroup = PageValidationGroup
                };
                // Same placement rule as for the validators below.
                if (up != null)
                {
                    up.ContentTemplateContainer.Controls.Add(validationSummary);
                }
                else
                {
                    webpage.Form.Controls.Add(validationSummary);
                }
            }
            // Validators are added in the order they were queued.
            foreach (KeyValuePair<BaseValidator, string> kvp in arrValidators)
            {
                // An empty host key means the validator belongs to a page-level control.
                if (kvp.Value == string.Empty)
                {
                    if (up != null)
                    {
                        up.ContentTemplateContainer.Controls.Add(kvp.Key);
                    }
                    else
                    {
                        webpage.Form.Controls.Add(kvp.Key);
                    }
                }
                else
                {
                    // A validator whose host UserControl is not recorded is never added.
                    if (ListUserControlsInPage != null && ListUserControlsInPage.ContainsKey(kvp.Value))
                    {
                        ListUserControlsInPage[kvp.Value].Controls.Add(kvp.Key);
                    }
                }
            }

            trace.TraceReturn();
        }

        /// <summary>
        /// Only locks fields, with readOnly always true; the private overload does the work.
        /// </summary>
        public void ReadOnlyFieldsExecute()
        {
            var trace = GetTrace("ReadOnlyFieldsExecute", new List<KeyValuePair<string, object>>());
            trace.TraceEnter();
            trace.TraceInformation("ReadOnlyFieldsPattern: " + ReadOnlyFieldsPattern);
            if (string.IsNullOrEmpty(ReadOnlyFieldsPattern))
            {
                trace.TraceReturn("ReadOnlyFieldsPattern is null or empty");
                return;
            }
            // "READONLY" keeps Buttons in the result, so FieldValueInput buttons can be locked and
            // hidden.
            string formFieldsReadOnly = FilterFields("READONLY", allFormFields, ReadOnlyFieldsPattern);
            trace.TraceInformation("formFieldsReadOnly: " + formFieldsReadOnly);
            if (formFieldsReadOnly == null)
            {
                trace.TraceReturn("formFieldsReadOnly is null");
                return;
            }
            string[] arrReadOnly = formFieldsReadOnly.Split(',');
            // The private overload is the only place that applies the read-only flag.
            ReadOnlyFieldsExecute(arrReadOnly, true);

            trace.TraceReturn();
        }

        /// <summary>
        /// This method keeps the style properties of a control stored in the view state. For this, it uses the uniqueID of the control
        /// as a key in the dictionary that matches the style properties.
        /// Currently, this method supports asp.net controls (derived from WebControl) and html controls (derived from HtmlControl).
        /// </summary>
        /// <param name="control">Control for the property style backup.</param>
        /// <param name="overwriteBackup">If the value is true, then the current view state will be saved in the view state.</param>
        public void BackupControlStyleProperties(Control control, bool overwriteBackup)
        {
            var trace = GetTrace("BackupControlStyleProperties", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("control", control),
                new KeyValuePair<string, object>("overwriteBackup", overwriteBackup)
            });
            trace.TraceEnter();
            // UniqueID keeps apart controls that share an ID in different containers. With
            // overwriteBackup false, an existing snapshot is kept, so a later call cannot capture
            // already-coloured values.
            string strId = control.UniqueID;
            //Backup of style properties in View State
            switch (control)
            {
                // Five WebControl properties are saved; a control that is neither a WebControl nor
                // an HtmlControl saves nothing.
                case WebControl webControl:
                    if (overwriteBackup || !BackupControlForeColor.ContainsKey(strId)) BackupControlForeColor[strId] = webControl.ForeColor;
                    if (overwriteBackup || !BackupControlBackColor.ContainsKey(strId)) BackupControlBackColor[strId] = webControl.BackColor;
                    if (overwriteBackup || !BackupControlBorderColor.ContainsKey(strId)) BackupControlBorderColor[strId] = webControl.BorderColor;
                    if (overwriteBackup || !BackupControlBorderWidth.ContainsKey(strId)) BackupControlBorderWidth[strId] = webControl.BorderWidth;
                    if (overwriteBackup || !BackupControlCssClass.ContainsKey(strId)) BackupControlCssClass[strId] = webControl.CssClass;
                    break;

                //HtmlContainerControl descends from HtmlControl
                case HtmlControl htmlControl:
                    // A missing attribute is saved as whatever the attribute collection returns
                    // for it.
                    if (overwriteBackup || !BackupControlCssClass.ContainsKey(strId)) BackupControlCssClass[strId] = htmlControl.Attributes["class"];
                    if (overwriteBackup || !BackupControlCssStyle.ContainsKey(strId)) BackupControlCssStyle[strId] = htmlControl.Attributes["style"];
                    break;
            }
            trace.TraceReturn();
        }

        /// <summary>
        /// This method restores the style properties of a control through a dictionary keeped in the view state.
        /// For this, it uses the uniqueID of the control as a key in the dictionary that matches the style properties.
        /// Currently, this method supports asp.net controls (derived from WebControl) and html controls (derived from HtmlControl).
        /// </summary>
        /// <param name="control">Control for the property style restoration.</param>
        public void RestoreControlStyleProperties(Control control)
        {
            var trace = GetTrace("RestoreControlStyleProperties", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("control", control)
            });
            trace.TraceEnter();
            // Uses the same UniqueID key as the backup, so only a control backed up under this ID
            // gets anything back.
            string strId = control.UniqueID;
            //Restore of style properties in View State
            switch (control)
            {
                case WebControl webControl:
                    // Each property is restored only if it has a saved entry; a control never
                    // backed up keeps its current style.
                    if (BackupControlForeColor.ContainsKey(strId)) webControl.ForeColor = BackupControlForeColor[strId];
                    if (BackupControlBackColor.ContainsKey(strId)) webControl.BackColor = BackupControlBackColor[strId];
                    if (BackupControlBorderColor.ContainsKey(strId)) webControl.BorderColor = BackupControlBorderColor[strId];
                    if (BackupControlBorderWidth.ContainsKey(strId)) webControl.BorderWidth = BackupControlBorderWidth[strId];
                    if (BackupControlCssClass.ContainsKey(strId)) webControl.CssClass = BackupControlCssClass[strId];
                    break;

                //HtmlContainerControl descends from HtmlControl
                case HtmlControl htmlControl:
                    if (BackupControlCssClass.ContainsKey(strId)) htmlControl.Attributes["class"] = BackupControlCssClass[strId];
                    if (BackupControlCssStyle.ContainsKey(strId)) htmlControl.Attributes["style"] = BackupControlCssStyle[strId];
                    break;
            }
            trace.TraceReturn();
        }

        /// <summary>
        /// For each name, sets the lock state by control type and then applies read-only styling to
        /// the types that allow it.
        /// </summary>
        private void ReadOnlyFieldsExecute(string[] tokens, bool readOnly)
        {
            var trace = GetTrace("ReadOnlyFieldsExecute", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("tokens", tokens),
                new KeyValuePair<string, object>("readOnly", readOnly)
            });
            trace.TraceEnter();
            // Names are resolved the same way as in the other Execute methods.
            foreach (string item in tokens)
            {
                trace.TraceInformation("item: " + item);
                Control ctl = null;
                if (item.Contains("."))
                {
                    if (ListUserControlsInPage != null && ListUserControlsInPage.ContainsKey(item.Substring(0, item.IndexOf(".", StringComparison.Ordinal))))  
                    {
                        ctl = ListUserControlsInPage[item.Substring(0, item.IndexOf(".", StringComparison.Ordinal))].FindControl(item.Substring(item.IndexOf(".", StringComparison.Ordinal) + 1));
                    }
                }
                else
                {
                    ctl = webpage.FindControl(item.Trim().ToUpper());
                }
                // Unresolved names are skipped.
                if (ctl == null)
                {
                    continue;
                }
                trace.TraceInformation("myControl.ID: " + ctl.ID);
                // Set to false below for types that must keep their style.
                bool colorize = true;
                //Enable/Disable
                switch (ctl)
                {
                    // TextBox uses ReadOnly rather than Enabled.
                    case TextBox txtCtrl:
                        txtCtrl.ReadOnly = readOnly;
                        // The page-level "<ID>_CAL" companion is disabled along with its TextBox.
                        var cal = webpage.FindControl(txtCtrl.ID + "_CAL");
                        var calctrl = cal as WebControl;
                        if (calctrl != null)
                        {
                            calctrl.Enabled = !readOnly;
                        }

                        break;
                    // RadioButton derives from CheckBox, so its case has to come before the
                    // CheckBox case to be matched separately.
                    case RadioButton rdCtrl:
                        rdCtrl.Enabled = !readOnly;
                        break;
                    case RadioButtonList rdCtrl:
                        rdCtrl.Enabled = !readOnly;
                        break;
                    case CheckBox chkCtrl:
                        chkCtrl.Enabled = !readOnly;
                        break;
                    // Each item is disabled on its own while the list control stays enabled.
                    case CheckBoxList chkCtrl:
                        foreach (ListItem li in chkCtrl.Items)
                        {
                            li.Enabled = !readOnly;
                        }

                        break;
                    case DropDownList ddlCtrl:
                        ddlCtrl.Enabled = !readOnly;
                        break;
                    case ListBox lstCtrl:
                        lstCtrl.Enabled = !readOnly;
                        break;
                    case FileUpload upCtrl:
                        upCtrl.Enabled = !readOnly;
                        break;
                    //HtmlContainerControl descends from HtmlControl
                    case HtmlControl htmlCtrl:
                        {
                            // Of the HTML controls, only HtmlInputFile is disabled and coloured;
                            // the others are left as they are.
                            if (htmlCtrl is HtmlInputFile)
                            {
                                htmlCtrl.Disabled = readOnly;
                            }

                            if (!(htmlCtrl is HtmlInputFile))
                            {
                                colorize = false;
                            }

                            break;
                        }
                    // A GridView only gets a ReadOnly="true" attribute and is never coloured.
                    case GridView gridCtrl:
                        if (readOnly)
                        {
                            gridCtrl.Attributes.Add("ReadOnly", "true");
                        }
                        colorize = false;
                        break;
                    default:
                        // Matched by type name and driven through reflection. A missing method or
                        // property makes the call do nothing.
                        if (ctl.GetType().Name == "WorkflowFileUpload")
                        {
                            switch (ctl)
                            {
                                case WebControl wctl:
                                    Type type = wctl.GetType();
                                    if (WorkflowFileUploadIsChangedToFormArchiveLayout)
                                    {
                                        var dynamicMethod = type.GetMethod("ChangeToFormArchiveLayout");
                                        dynamicMethod?.Invoke(wctl, null);
                                    }
                                    else
                                    {
                                        var dynamicProperty = type.GetProperty("ReadOnly");
                                        dynamicProperty?.SetValue(wctl, readOnly, null);
                                    }

                                    break;
                            }
                            colorize = false;
                        }
                        else
                        {
                            switch (ctl)
                            {
                                // Labels are handled only when their class starts with
                                // FieldCaptionLabel or FieldValueInput, so "FieldValueInputWide"
                                // also matches.
                                case Label lblCtrl when lblCtrl.CssClass != null && (lblCtrl.CssClass.StartsWith("FieldCaptionLabel") || lblCtrl.CssClass.StartsWith("FieldValueInput")):
                                    ((Label)ctl).Enabled = !readOnly;
                                    break;

                                // The class must contain FieldValueInput as a whole
                                // space-separated word, so "a FieldValueInput b" matches but
                                // "FieldValueInputX" does not.
                                case Button btnCtrl when btnCtrl.CssClass == "FieldValueInput" || btnCtrl.CssClass.StartsWith("FieldValueInput ") || btnCtrl.CssClass.EndsWith(" FieldValueInput") || btnCtrl.CssClass.Contains(" FieldValueInput "):
                                    ((Button)ctl).Enabled = !readOnly;
                                    ((Button)ctl).Visible = FieldButtonInputIsVisibleInReadOnly;
                                    break;

                                // All other control types are left unlocked and unstyled.
                                default:
                                    colorize = false;
                                    break;
                            }
                        }
                        break;
                }
                // Read-only styling first restores the saved original style, which undoes any
                // required colouring.
                if (colorize)
                {
                    ColorizeControl(ctl, false);
                }
            }

            trace.TraceReturn();
        }

        /// <summary>
        /// Execute pattern to filter fields
        /// </summary>
        /// <param name="strProp">PropValue parameter</param>
        /// <param name="strFields">Comma separated list of current formField names</param>
        /// <param name="strRules">PatternValue list parameter</param>
        /// <returns>A string of comma separated names from the formFields list filtered by the PatternValue parameter list.</returns>
        private string FilterFields(string strProp, string strFields, string strRules)
        {
            var trace = GetTrace("FilterFields", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("strProp", strProp),
                new KeyValuePair<string, object>("strFields", strFields),
                new KeyValuePair<string, object>("strRules", strRules)
            });
            trace.TraceEnter();
            // Empty until a token selects something, so a rule list made only of "^" tokens yields
            // an empty string.
            string strResult = "";
            // Semicolons are accepted here as well as commas, and the trailing empty entry is
            // dropped.
            var listAllFields = new List<string>(strFields.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
            // Only the required filter drops buttons.
            bool excludeButton = (strProp == "REQUIRED");
            // Tokens are applied left to right, each changing the running result. With
            // "TXT*,^TXTB*" on "TXTA,TXTB,BTN1", the first gives "TXTA,TXTB" and the second leaves
            // "TXTA".
            var tokens = strRules.Split(',', ';');
            foreach (string item in tokens)
            {
                trace.TraceInformation("item: " + item);
                // Blank tokens, as from ",," or a trailing comma, are skipped after trimming.
                string pattern = item.Trim();
                if (pattern.Length == 0)
                {
                    continue;
                }
                // The result becomes the full field list (without buttons for REQUIRED), replacing
                // rather than merging what came before.
                if (pattern == "*")
                {
                    // Include all fields
                    strResult = ChangeFields(strResult, listAllFields, string.Empty, excludeButton, false);
                }
                else if (pattern.StartsWith("^"))
                {
                    // For "^" tokens the caret stays in front and serves as the regex start
                    // anchor.
                    string regexPattern;
                    // "^*" gives an empty regex, which ChangeFields treats as clearing the result.
                    if (pattern == "^*")
                    {
                        regexPattern = string.Empty;
                    }
                    else
                    {
                        // Inner "*" becomes [a-zA-Z\._0-9]*. Without a trailing "*" a "$" is
                        // appended for a full match, so "^TXT*NAME" becomes
                        // "^TXT[a-zA-Z\._0-9]*NAME$"; with one, the "*" is dropped, leaving a
                        // prefix match.
                        regexPattern = !pattern.EndsWith("*") ? pattern.Replace("*", @"[a-zA-Z\._0-9]*") + "$" : pattern.Remove(pattern.Length - 1, 1).Replace("*", @"[a-zA-Z\._0-9]*");
                    }
                    // Remove fields
                    strResult = ChangeFields(strResult, listAllFields, regexPattern, excludeButton, true);
                }
                else
                {
                    string regexPattern;
                    if (pattern == "*")
                    {
                        regexPattern = string.Empty;
                    }
                    else
                    {
                        // Include tokens get a leading "^", so "NAME" becomes "^NAME$" (exact) and
                        // "TXT*" becomes "^TXT" (prefix).
                        regexPattern = !pattern.EndsWith("*") ? "^" + pattern.Replace("*", @"[a-zA-Z\._0-9]*") + "$" : "^" + pattern.Remove(pattern.Length - 1, 1).Replace("*", @"[a-zA-Z\._0-9]*");
                    }
                    //Include fields
                    strResult = ChangeFields(strResult, listAllFields, regexPattern, excludeButton, false);
                }
            }
            trace.TraceReturnValue(strResult);
            return strResult;
        }

        /// <summary>
        /// Returns a new comma-joined list: removal mode drops matches from currentFields; include
        /// mode adds matches from the full list that are not already present.
        /// </summary>
        private string ChangeFields(string currentFields, List<string> listAllFieldsReadOnly, string regexPattern, Boolean excludeButton, Boolean inverseCondition)
        {
            var trace = GetTrace("ChangeFields", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("currentFields", currentFields),
                new KeyValuePair<string, object>("listAllFieldsReadOnly", listAllFieldsReadOnly),
                new KeyValuePair<string, object>("regexPattern", regexPattern),
                new KeyValuePair<string, object>("excludeButton", excludeButton),
                new KeyValuePair<string, object>("inverseCondition", inverseCondition)
            });
            trace.TraceEnter();
            string strResult;
            // Matching ignores case. A token that is not a valid regex after the substitutions
            // makes this constructor throw, ending the Execute call.
            Regex regExp = new Regex(regexPattern, RegexOptions.IgnoreCase);
            // Removal from an empty current list, or with an empty regex from "^*", gives an empty
            // result.
            if (inverseCondition)
            {
                // Remove fields (<pattern)
                if (regexPattern == string.Empty || currentFields == string.Empty)
                {
                    strResult = string.Empty;
                }
                else
                {
                    var listFieldsReadOnly = new List<string>(currentFields.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
                    // Only the current selection is filtered, so removal never affects names added
                    // by later tokens.
                    listFieldsReadOnly.RemoveAll(regExp.IsMatch);
                    strResult = string.Join(",", listFieldsReadOnly.ToArray());
                }
            }
            else
            {
                // Include fields (>pattern)
                if (regexPattern == string.Empty)
                {
                    // An empty include regex selects every field; for REQUIRED, names resolving to
                    // Buttons are dropped.
                    if (excludeButton)
                    {
                        var listFieldsReadOnly = listAllFieldsReadOnly.FindAll(IsNotButtonControl);
                        strResult = string.Join(",", listFieldsReadOnly.ToArray());
                    }
                    else
                    {
                        strResult = string.Join(",", listAllFieldsReadOnly.ToArray());
                    }
                }
                else
                {
                    // Starts from the current selection so earlier choices keep their order; new
                    // matches are appended in page order.
                    var listFieldsReadOnly =
                        new List<string>(currentFields.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
                    // Candidates come from the full page list, not from the current selection.
                    var listCurrentFields = listAllFieldsReadOnly.FindAll(regExp.IsMatch);
                    foreach (string controlId in listCurrentFields)
                    {
                        trace.TraceInformation("controlId: " + controlId);
                        // Skips names already selected, so overlapping tokens never produce
                        // duplicates.
                        if (!listFieldsReadOnly.Contains(controlId))
                        {
                            if (excludeButton)
                            {
                                if (IsNotButtonControl(controlId))
                                {
                                    listFieldsReadOnly.Add(controlId);
                                }
                            }
                            else
                            {
                                listFieldsReadOnly.Add(controlId);
                            }
                        }
                    }
                    strResult = string.Join(",", listFieldsReadOnly.ToArray());
                }
            }
            trace.TraceReturnValue(strResult);
            return strResult;
        }

        /// <summary>
        /// Resolves a listed name to its control and reports whether it is not a Button.
        /// </summary>
        private bool IsNotButtonControl(string controlId)
        {
            var trace = GetTrace("IsNotButtonControl", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("controlId", controlId)
            });
            trace.TraceEnter();
            Control ctl = null;
            // Same dotted-name resolution as the Execute methods.
            if (controlId.Contains("."))
            {
                if (ListUserControlsInPage != null && ListUserControlsInPage.ContainsKey(controlId.Substring(0, controlId.IndexOf(".", StringComparison.Ordinal))))
                {
                    ctl = ListUserControlsInPage[controlId.Substring(0, controlId.IndexOf(".", StringComparison.Ordinal))].FindControl(controlId.Substring(controlId.IndexOf(".", StringComparison.Ordinal) + 1));
                }
            }
            else
            {
                ctl = webpage.FindControl(controlId.Trim().ToUpper());
            }
            // An unresolved name gives null, which is not a Button, so the name is kept;
            // subclasses of Button count as buttons.
            bool result = !(ctl is Button);
            trace.TraceReturnValue(result);
            return result;
        }

        /// <summary>
        /// Applies required (true) or read-only (false) styling to one control, or to the control
        /// returned by its RequiredStyleWebControl property.
        /// </summary>
        public void ColorizeControl(Control myControl, bool required)
        {
            var trace = GetTrace("ColorizeControl", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("myControl", myControl),
                new KeyValuePair<string, object>("required", required)
            });
            trace.TraceEnter();
            // Any control type exposing a public RequiredStyleWebControl property can name another
            // control to receive the styling; a null value keeps the original control.
            PropertyInfo propWebCtl = myControl.GetType().GetProperty("RequiredStyleWebControl");
            if (propWebCtl != null)
            {
                var parentControl = (Control)propWebCtl.GetValue(myControl, null);
                if (parentControl != null)
                {
                    myControl = parentControl;
                }
            }
            Color backColor;
            Color borderColor;
            string strCssRequired;
            string strCssReadOnly;
            // required picks the Required colours, the base class "Required" and the suffix
            // "-required"; otherwise ReadOnly, "ReadOnly" and "-readonly" are used.
            if (required)
            {
                backColor = RequiredBackColor;
                borderColor = RequiredBorderColor;
                strCssRequired = "Required";
                strCssReadOnly = "-required";
                // The snapshot is taken, overwriting any old one, only on the first request, so it
                // records the style from markup; postbacks take no new snapshot.
                if (!webpage.IsPostBack && pageStateManager != null)
                {
                    BackupControlStyleProperties(myControl, true);
                }
            }
            else
            {
                backColor = ReadOnlyBackColor;
                borderColor = ReadOnlyBorderColor;
                strCssRequired = "ReadOnly";
                strCssReadOnly = "-readonly";
                // Restoring first removes required styling, so a control that was required and is
                // now read-only shows only the read-only look.
                if (pageStateManager != null)
                {
                    RestoreControlStyleProperties(myControl);
                }
            }
            // Controls that are neither WebControls nor HtmlControls are restored or backed up but
            // not styled.
            switch (myControl)
            {
                case WebControl innerControl:
                    // ColorizationType.None has no case here, so no styling is applied.
                    switch (FieldsColorization)
                    {
                        case ColorizationType.Automatic:
                            // List and check controls get the border colour as their text colour
                            // instead of a border.
                            if (myControl is DropDownList || myControl is RadioButton || myControl is RadioButtonList ||
                                myControl is CheckBox || myControl is CheckBoxList || myControl is ListBox)
                            {
                                if (!borderColor.IsEmpty)
                                {
                                    innerControl.ForeColor = borderColor;
                                }
                            }
                            else
                            {
                                if (!borderColor.IsEmpty)
                                {
                                    innerControl.BorderColor = borderColor;
                                    // Assigning the int 1 converts to a Unit of one pixel.
                                    innerControl.BorderWidth = 1;
                                }
                            }
                            if (!backColor.IsEmpty)
                            {
                                innerControl.BackColor = backColor;
                            }
                            break;
                        // The class is adjusted instead of colours, so the colour properties are
                        // ignored.
                        case ColorizationType.Css:
                            // A non-empty class that is not exactly the base name gets the suffix
                            // once, for example "FieldValueInput" becomes
                            // "FieldValueInput-required". The EndsWith test stops a repeat call
                            // from adding it twice.
                            if (!string.IsNullOrEmpty(innerControl.CssClass) && !innerControl.CssClass.Equals(strCssRequired))
                            {
                                if (!innerControl.CssClass.EndsWith(strCssReadOnly))
                                {
                                    innerControl.CssClass += strCssReadOnly;
                                }
                            }
                            else
                            {
                                // An empty class, or one already equal to the base name, is set to
                                // the base name.
                                innerControl.CssClass = strCssRequired;
                            }
                            break;
                    }
                    break;

                //HtmlContainerControl descends from HtmlControl
                case HtmlControl htmlControl:
                    // HtmlControls have no colour properties, so inline CSS or the class attribute
                    // is used instead.
                    switch (FieldsColorization)
                    {
                        case ColorizationType.Automatic:
                            {
                                if (!backColor.IsEmpty)
                                {
                                    // Each channel is written as two uppercase hex digits and
                                    // alpha is dropped, so R=255, G=0, B=128 gives "#FF0080".
                                    htmlControl.Style["background-color"] = string.Format("#{0,2:X2}{1,2:X2}{2,2:X2}", backColor.R, backColor.G, backColor.B);
                                }
                                if (!borderColor.IsEmpty)
                                {
                                    htmlControl.Style["border-color"] = string.Format("#{0,2:X2}{1,2:X2}{2,2:X2}", borderColor.R, borderColor.G, borderColor.B);
                                    // A solid one-pixel border is set so the colour shows even
                                    // when the markup sets no border.
                                    htmlControl.Style["border-width"] = "1px";
                                    htmlControl.Style["border-style"] = "solid";
                                }
                                break;
                            }
                        // Follows the same suffix and base-name rules as for WebControls, applied
                        // to the class attribute.
                        case ColorizationType.Css:
                            {
                                if (!string.IsNullOrEmpty(htmlControl.Attributes["class"]) && !htmlControl.Attributes["class"].Equals(strCssRequired))
                                {
                                    if (!htmlControl.Attributes["class"].EndsWith(strCssReadOnly))
                                    {
                                        htmlControl.Attributes["class"] = htmlControl.Attributes["class"] + strCssReadOnly;
                                    }
                                }
                                else
                                {
                                    htmlControl.Attributes["class"] = strCssRequired;
                                }
                                break;
                            }
                    }
                    break;
            }
            trace.TraceReturn();
        }
    }
}
