using System;
using System.Configuration;
using System.Data;
using System.Web.UI;
using DalviVio.My.Web.UI.WebControls.Security;
using DalviVio.My.Web.UI.WebControls.Utils;

namespace DalviVio.My.Web.UI.WebForms
{
    /// <summary>
    /// The page that web forms launched by the workflow server derive from. The server posts
    /// WFGEN_STORAGE_PATH (the folder of context.xml and session.xml) and WFGEN_INSTANCE_PATH (the
    /// form data XML); the page gives them to its controls and writes them back into the form so
    /// that every postback carries them.
    /// </summary>
    public class WorkflowPage : Page
    {
        public const string StoragePathField = "WFGEN_STORAGE_PATH";
        public const string InstancePathField = "WFGEN_INSTANCE_PATH";

        private DataSet formData;

        public WorkflowPage()
        {
            // The upload control posts back to its Add button, which it keeps hidden.
            EnableEventValidation = false;
            IsSimpleMode = true;
        }

        /// <summary>
        /// In simple mode the controls share the page's FormData.
        /// </summary>
        public bool IsSimpleMode { get; set; }

        /// <summary>
        /// The folder the workflow server made for this activity.
        /// </summary>
        public string StoragePath
        {
            get { return GetPostedPath(StoragePathField); }
        }

        /// <summary>
        /// The form data, read from the posted WFGEN_INSTANCE_PATH file.
        /// </summary>
        public DataSet FormData
        {
            get
            {
                string instancePath = formData == null ? GetPostedPath(InstancePathField) : null;
                if (!string.IsNullOrEmpty(instancePath))
                {
                    formData = new DataSet();
                    formData.ReadXml(instancePath);
                }

                return formData;
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            ClientScript.RegisterHiddenField(StoragePathField, Request.Form[StoragePathField] ?? string.Empty);
            ClientScript.RegisterHiddenField(InstancePathField, Request.Form[InstancePathField] ?? string.Empty);
        }

        /// <summary>
        /// A posted path; in secure mode it is encoded and relative to the application data path.
        /// The workflow server keeps its storage in the application data path: a path outside it is
        /// refused.
        /// </summary>
        private string GetPostedPath(string field)
        {
            string path = Request.Form[field];
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }

            string applicationDataPath = ConfigurationManager.AppSettings["ApplicationDataPath"];
            if (string.IsNullOrEmpty(applicationDataPath) || applicationDataPath.StartsWith("/"))
            {
                applicationDataPath = Server.MapPath(string.IsNullOrEmpty(applicationDataPath) ? "~/App_Data" : applicationDataPath);
            }

            if (ConfigurationManager.AppSettings["ApplicationSecurityEnableWebAppsSecureMode"] == "Y")
            {
                path = applicationDataPath + CryptographyHelper.Decode(path, ConfigurationManager.AppSettings.Get("ApplicationSecurityEncryptionKey")).Replace("/", "\\");
            }

            if (!IOUtils.IsPathInFolder(path, applicationDataPath))
            {
                throw new UnauthorizedAccessException("The posted " + field + " is outside the application data path.");
            }

            return path;
        }
    }
}
