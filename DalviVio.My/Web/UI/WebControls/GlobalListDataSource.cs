/*
 * Wraps an ObjectDataSource around the FetchList method of DalviVio.My.Integration.GlobalLists and
 * rewrites its select parameters before each call. The constructor sets the defaults and hooks its
 * own Selecting handler. That handler may cancel the select when any parameter is null, fills in a
 * language from the thread culture, and, when enabled, drops filter parameters whose values are
 * null.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Threading;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DalviVio.My.Web.UI.WebControls
{
    public class GlobalListDataSource : ObjectDataSource
    {
        [Themeable(false)]
        [Description("Choose if we need to cancel the select method if a parameter's value to null is pass.")]
        [DefaultValue(true)]
        [Category("Data")]
        public bool CancelSelectOnNullParameter { get; set; }

        [Themeable(false)]
        [Description("Choose if we need to return all row if the filter value to null is pass.")]
        [DefaultValue(false)]
        [Category("Data")]
        public bool ReturnAllRowsOnNullValue { get; set; }

        public GlobalListDataSource() : base("DalviVio.My.Integration.GlobalLists", "FetchList")
        {
            CancelSelectOnNullParameter = true;
            ReturnAllRowsOnNullValue = false;
            // Hooked in the constructor, so this handler runs before any Selecting handlers added
            // later.
            Selecting += OnSelecting;
        }

        private void OnSelecting(object sender, ObjectDataSourceSelectingEventArgs e)
        {
            if (CancelSelectOnNullParameter)
            {
                // The loop does not stop at the first null, and the steps below still run after
                // cancelling.
                foreach (DictionaryEntry s in e.InputParameters)
                {
                    if (s.Value == null)
                    {
                        e.Cancel = true;
                    }
                }
            }

            // The language is added after the null check, so a missing language never cancels the
            // select.
            if (!e.InputParameters.Contains("language"))
            {
                e.InputParameters.Add("language", Thread.CurrentThread.CurrentCulture.Name);
            }
            else
            {
                // A null or "[USER_LANG]" value becomes the culture name, such as "fr-FR".
                if (e.InputParameters["language"] == null || e.InputParameters["language"].ToString() == "[USER_LANG]")
                {
                    e.InputParameters["language"] = Thread.CurrentThread.CurrentCulture.Name;
                }
            }

            if (ReturnAllRowsOnNullValue && e.InputParameters.Contains("filterColumnName") && e.InputParameters.Contains("filterComparison"))
            {
                // A single null filterValue removes the whole filter, so all rows come back.
                if (e.InputParameters.Contains("filterValue") && e.InputParameters["filterValue"] == null)
                {
                    e.InputParameters.Remove("filterColumnName");
                    e.InputParameters.Remove("filterComparison");
                    e.InputParameters.Remove("filterValue");
                }

                // For a two-value filter, one null bound is enough to drop all four filter
                // parameters.
                if (e.InputParameters.Contains("filterValue1") && e.InputParameters.Contains("filterValue2") &&
                    (e.InputParameters["filterValue1"] == null || e.InputParameters["filterValue2"] == null))
                {
                    e.InputParameters.Remove("filterColumnName");
                    e.InputParameters.Remove("filterComparison");
                    e.InputParameters.Remove("filterValue1");
                    e.InputParameters.Remove("filterValue2");
                }
            }
        }
    }
}
