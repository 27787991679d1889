/*
 * Configures an ObjectDataSource whose select calls fetchList, and rewrites that call's input
 * parameters in a Selecting handler attached by the constructor. Before each select the handler
 * may cancel the call when any parameter is null. It fills the language parameter from the current
 * thread's culture. When enabled, it drops filter parameters whose values are null.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Threading;

namespace DalviVio.My.Web.UI.WebControls
{
    /// <summary>
    /// ObjectDataSource bound to the fetchList method of DalviVio.My.Integration.GlobalLists,
    /// adjusting its input parameters before each select.
    /// </summary>
    public class GlobalListDataSource : ObjectDataSource
    {
        private bool _CancelSelectOnNullParameter;
        private bool _ReturnAllRowsOnNullValue;

        [Themeable(false)]
        [Description("Choose if we need to cancel the select method if a parameter's value to null is pass.")]
        [DefaultValue(true)]
        [Category("Data")]
        public bool CancelSelectOnNullParameter
        {
            get { return _CancelSelectOnNullParameter; }
            set { _CancelSelectOnNullParameter = value; }
        }

        [Themeable(false)]
        [Description("Choose if we need to return all row if the filter value to null is pass.")]
        [DefaultValue(false)]
        [Category("Data")]
        public bool ReturnAllRowsOnNullValue
        {
            get { return _ReturnAllRowsOnNullValue; }
            set { _ReturnAllRowsOnNullValue = value; }
        }

        public GlobalListDataSource()
            : base("DalviVio.My.Integration.GlobalLists", "fetchList")
        {
            // These assignments match the DefaultValue attributes; without them both fields would
            // start as false.
            this.CancelSelectOnNullParameter = true;
            this.ReturnAllRowsOnNullValue = false;
            // Attaching the handler in the constructor makes onSelecting run before every select
            // of every instance.
            this.Selecting += new ObjectDataSourceSelectingEventHandler(onSelecting);
        }

        protected override void OnDataBinding(EventArgs e)
        {
            base.OnDataBinding(e);
        }

        private void onSelecting(object sender, ObjectDataSourceSelectingEventArgs e)
        {
            if (this.CancelSelectOnNullParameter == true)
            {
                foreach (System.Collections.DictionaryEntry de in e.InputParameters)
                {
                    if (de.Value == null)
                    {
                        // Cancel is only ever set, never cleared, so one null value stops the
                        // select; the rest of the method still edits the parameters.
                        e.Cancel = true;
                    }
                }
            }

            if (!e.InputParameters.Contains("language"))
            {
                e.InputParameters.Add("language", Thread.CurrentThread.CurrentCulture.Name);
                
            }
            else if (e.InputParameters["language"] == null || e.InputParameters["language"].ToString() == "[USER_LANG]")
            {
                e.InputParameters["language"] = Thread.CurrentThread.CurrentCulture.Name;
            }

            // Because the null check above covers every input parameter, this removal only changes
            // the outcome when CancelSelectOnNullParameter is off.
            if (this.ReturnAllRowsOnNullValue && e.InputParameters.Contains("filterColumnName") && e.InputParameters.Contains("filterComparison"))
            {
                if (e.InputParameters.Contains("filterValue") && e.InputParameters["filterValue"] == null)
                {
                    e.InputParameters.Remove("filterColumnName");
                    e.InputParameters.Remove("filterComparison");
                    e.InputParameters.Remove("filterValue");
                }

                if (e.InputParameters.Contains("filterValue1") && e.InputParameters.Contains("filterValue2"))
                {
                    // If either bound of the range is null, all four range keys are removed, so
                    // ObjectDataSource resolves a fetchList overload without filter parameters.
                    if (e.InputParameters["filterValue1"] == null || e.InputParameters["filterValue2"] == null)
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
}
