using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using DalviVio;
using DalviVio.My;
using DalviVio.My.Integration;


namespace DalviVio.My.Integration
{
    /// <summary>
    /// Header and Data are public fields with no initializer, so they stay null until a caller
    /// assigns them.
    /// </summary>
    public class GlobalList
    {

        /// <summary>
        /// Headers of the list, by column
        /// </summary>
        public Dictionary<string, HeaderInfo> Header;

        /// <summary>
        /// Rows of the list
        /// Example : Data["0"]["Id"]["Value"]
        /// </summary>
        public List<Dictionary<string, Dictionary<string, string>>> Data;

        /// <summary>
        /// Id of list
        /// </summary>
        public int Id { get; set; }
        /// <summary>
        /// Name of list
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Id of participant owner of list
        /// </summary>
        public int ParticipantId { get; set; }
        /// <summary>
        /// Name of participant owner of list
        /// </summary>
        public string ParticipantName { get; set; }
        /// <summary>
        /// Date of last update
        /// </summary>
        public string DateUpdate { get; set; }
        /// <summary>
        /// Id of user who update last
        /// </summary>
        public int LastUpdateUserId { get; set; }
        /// <summary>
        /// Name of user who update last
        /// </summary>
        public string LastUpdateUserName { get; set; }
        /// <summary>
        /// Nb of Item
        /// </summary>
        public int NbItems { get; set; }

        /// <summary>
        /// Connection type for databind table ( i.e Connection string , Tables or Select command)
        /// </summary>
        public string DataBindConnectionMode { get; set; }
        /// <summary>
        /// Connection name for databind table
        /// </summary>
        public string DataBindConnectionName { get; set; }
        /// <summary>
        /// Connection string for databind table
        /// </summary>
        public string DataBindConnectionString { get; set; }
        /// <summary>
        /// Name of provider for databind table
        /// </summary>
        public string DataBindProviderName { get; set; }
        /// <summary>
        /// Select command for databind table
        /// </summary>
        public string DataBindSelectCommand { get; set; }


        /// <summary>
        /// Null until IsListDataBound runs once, then holds its result for the life of this
        /// instance.
        /// </summary>
        private bool? isListDataBound = null;

        /// <summary>
        /// Check if the list is databinded
        /// </summary>
        /// <returns>True if the list is databinded .... False otherwise</returns>
        public bool IsListDataBound()
        {

            // The first call fixes the answer: later changes to DataBindConnectionMode are not
            // seen, because the cached value is returned from then on.
            if (isListDataBound != null)
                return isListDataBound.GetValueOrDefault();

            // A null mode means the list is not databound, and it also keeps ToLower from
            // throwing.
            if (DataBindConnectionMode != null)
            {
                // Only "select" and "string" count as databound, in any letter case; any other
                // mode, such as "tables", gives false. ToLower uses the current culture, so the
                // match can differ under cultures with special casing rules.
                if ((DataBindConnectionMode.ToLower() != "select") && (DataBindConnectionMode.ToLower() != "string"))
                    isListDataBound = false;
                else
                    isListDataBound = true;
            }
            else
                isListDataBound = false;

            return isListDataBound.GetValueOrDefault();
        }

        /// <summary>
        /// Title and Type are stored as given, with no check for null or empty values.
        /// </summary>
        public class HeaderInfo
        {

            /// <summary>
            /// Constructor take a title and type of header
            /// </summary>
            public HeaderInfo(string title, string type)
            {
                this.Title = title;
                this.Type = type;
            }

            /// <summary>
            /// Title of header
            /// </summary>
            public string Title { get; set; }
            /// <summary>
            /// Data's type of header ( text, number etc)
            /// </summary>
            public string Type { get; set; }

        }

    }

}
