/*
 * Event data holding a FileInfo given to the constructor and exposed read-only through File;
 * nothing else is stored.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;

namespace DalviVio.My.Web.UI.WebControls
{
    public class UploadedFileEventArgs : EventArgs
    {
        private FileInfo file;

        public FileInfo File { get { return file; } }

        public UploadedFileEventArgs(FileInfo file)
        {
            this.file = file;
        }
    }
}
