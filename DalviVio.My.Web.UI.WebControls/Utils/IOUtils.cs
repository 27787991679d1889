/*
 * Two file helpers. FormatFileSize scales a byte count to the largest 1024-based unit it reaches
 * and formats the number in the current culture. IsPathInFolder resolves both paths to full form
 * and tests for a prefix.
 */
using System;
using System.IO;

namespace DalviVio.My.Web.UI.WebControls.Utils
{
    class IOUtils
    {
        #region Methods

        public static FileSizeInfo FormatFileSize(double bytesLength)
        {
            FileSizeInfo fileSizeInfo = new FileSizeInfo();

            // Thresholds are 2^30, 2^20 and 2^10; e.g. 1,572,864 bytes is 1.5 MB, formatted "1.5".
            if (bytesLength >= 1073741824d)
            {
                fileSizeInfo.Size = (bytesLength / 1073741824d).ToString("#,#.##");
                fileSizeInfo.Unit = Units.GB;
            }
            else if (bytesLength >= 1048576d)
            {
                fileSizeInfo.Size = (bytesLength / 1048576d).ToString("#,#.##");
                fileSizeInfo.Unit = Units.MB;
            }
            else if (bytesLength >= 1024d)
            {
                fileSizeInfo.Size = (bytesLength / 1024d).ToString("#,#.##");
                fileSizeInfo.Unit = Units.KB;
            }
            else if (bytesLength >= 0d)
            {
                // "#,0.##" makes zero show as "0"; "#,#.##" would give an empty string.
                fileSizeInfo.Size = (bytesLength).ToString("#,0.##");
                fileSizeInfo.Unit = Units.Bytes;
            }

            // Negative or NaN lengths match no branch and return null Size with Unit Bytes.
            return fileSizeInfo;
        }

        /// <summary>
        /// Whether a path, with either separator, stands inside a folder (letter case ignored, as on Windows).
        /// </summary>
        public static bool IsPathInFolder(string path, string folder)
        {
            // The separator is trimmed then re-added so "/data" does not match "/database/x"; ".."
            // segments are resolved first.
            string root = Path.GetFullPath(folder.Replace('\\', Path.DirectorySeparatorChar)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar)).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
