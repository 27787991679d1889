/*
 * Builds the example workflow form in two steps. In OnInit it adds the upload control and one list
 * data source from each assembly, gives both sources the same list query, binds the two country
 * drop-downs to them by ID, and wires the submit button. In OnLoad it applies the field-name
 * patterns to the page's controls, using the form data that the workflow server posted. The
 * sources are added in OnInit so that their IDs exist when the drop-downs bind.
 */
extern alias webcontrols;
using System;
using System.Web.UI.WebControls;
using DalviVio.My.Web.UI.WebForms;
using UploadControl = webcontrols::DalviVio.My.Web.UI.WebControls.WorkflowFileUpload;
using WebControlsListDataSource = webcontrols::DalviVio.My.Web.UI.WebControls.GlobalListDataSource;

namespace DalviVio.My.Example
{
    /// <summary>
    /// Code-behind of web/Default.aspx. The two classes that stand in both assemblies are created
    /// here, through the extern alias, because the markup can't name them.
    /// </summary>
    public class FormPage : WorkflowPage
    {
        protected PlaceHolder AttachmentHolder;
        protected DropDownList COUNTRY_MY;
        protected DropDownList COUNTRY_WEBCONTROLS;
        protected TextBox REQ_NAME;
        protected Button SUBMIT;
        protected Label RESULT;

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            // ATTACHMENT is the name of the FILE parameter that the launch writes into
            // context.xml.
            AttachmentHolder.Controls.Add(new UploadControl { ID = "ATTACHMENT", FileSizeLimit = 64, ForbiddenExtensions = "exe,bat" });
            // Without the alias, the full name resolves to the class in this project's assembly;
            // the alias on the next line resolves to the webcontrols one.
            Form.Controls.Add(WithListParameters(new DalviVio.My.Web.UI.WebControls.GlobalListDataSource { ID = "CountriesMy" }));
            Form.Controls.Add(WithListParameters(new WebControlsListDataSource { ID = "CountriesWebControls" }));
            COUNTRY_MY.DataSourceID = "CountriesMy";
            COUNTRY_WEBCONTROLS.DataSourceID = "CountriesWebControls";
            // The result text is set only when page validation passed; otherwise it is cleared.
            SUBMIT.Click += (sender, args) => RESULT.Text = IsValid ? "Saved: " + REQ_NAME.Text : string.Empty;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // This runs after base.OnLoad, and FormData reads the posted instance path. The
            // patterns pick controls by ID, so REQ_NAME matches REQ_*.
            var fields = new Fields(this, FormData)
            {
                RequiredMessage = "{0} is required.",
                RequiredFieldsPattern = "REQ_*",
                ReadOnlyFieldsPattern = "RO_*",
                HiddenFieldsPattern = "HID_*",
                FieldsColorization = Fields.ColorizationType.Css
            };
            fields.RequiredFieldsExecute();
            fields.ReadOnlyFieldsExecute();
            fields.HiddenFieldsExecute();
        }

        private static ObjectDataSource WithListParameters(ObjectDataSource dataSource)
        {
            // Each name must match a parameter of the source's select method. [USER_LANG] is
            // passed as the literal text, and the two Boolean values are converted from strings
            // through their TypeCode.
            dataSource.SelectParameters.Add("listName", "ExampleCountries");
            dataSource.SelectParameters.Add("columns", "Code,Name");
            dataSource.SelectParameters.Add("language", "[USER_LANG]");
            dataSource.SelectParameters.Add("sortBy", "Name");
            dataSource.SelectParameters.Add("sortAscending", TypeCode.Boolean, "true");
            dataSource.SelectParameters.Add("convertAllColumnsToString", TypeCode.Boolean, "false");
            return dataSource;
        }
    }
}
