using System;
using System.Collections.Generic;
using System.IO;

namespace DalviVio.My.Web.UI.WebControls
{
    /// <summary>
    /// Used to sort file info objects by last write date descending.
    /// </summary>
    class CreationDateComparerDesc : IComparer<FileInfo>
    {
        /// <summary>
        /// Orders newest last-write first; negating the -1/0/1 result of DateTime.Compare cannot
        /// overflow.
        /// </summary>
        public int Compare(FileInfo f1, FileInfo f2)
        {
            return -DateTime.Compare(f1.LastWriteTime, f2.LastWriteTime);
        }
    }
}
