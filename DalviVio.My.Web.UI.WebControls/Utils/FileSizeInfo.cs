/*
 * Pairs a preformatted size string with its unit, as IOUtils.FormatFileSize fills it. A default
 * instance has a null Size and Unit Bytes, since Bytes is the enum's zero value.
 */
using System;

namespace DalviVio.My.Web.UI.WebControls.Utils
{
    [Serializable]
    struct FileSizeInfo
    {
        #region Attributes

        private string size;
        private Units unit;

        #endregion

        #region Properties

        public string Size
        {
            get { return this.size; }
            set { this.size = value; }
        }

        public Units Unit
        {
            get { return this.unit; }
            set { this.unit = value; }
        }
           
        #endregion

        #region Constructors

        public FileSizeInfo(string size, Units unit)
        {
            this.size = size;
            this.unit = unit;
        }
        #endregion
    }
}
