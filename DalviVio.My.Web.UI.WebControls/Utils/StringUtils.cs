using System;
using System.Text;

namespace DalviVio.My.Web.UI.WebControls.Utils
{
    class StringUtils
    {
        #region Methods

        /// <summary>
        /// Formats an ascii string into hexa (each character into vhexa)
        /// </summary>
        /// <param name="bufferToFormat">Item to be formated (BEWARE : ASCII only, not unicode)</param>
        public static string FormatAsciiStringToHexa(string bufferToFormat)
        {
            // Chars above 0xFF print more than two digits: 'A' gives "%41", 'é' gives "%e9", but
            // 'Ā' gives "%100".
            return FormatStringToHexa(bufferToFormat, "%{0:x2}");
        }

        /// <summary>
        /// Formats an unicode ascii string into hexa (each character into vhexa, with chars \u as a separator)
        /// </summary>
        public static string FormatUnicodeStringToHexa(string bufferToFormat)
        {
            return FormatStringToHexa(bufferToFormat, "\\u{0:x4}");
        }

        private static string FormatStringToHexa(string bufferToFormat, string formatPattern)
        {
            StringBuilder xmlBufferBuilder = null;

            // Null or empty input is returned as is.
            if (string.IsNullOrEmpty(bufferToFormat) == true)
            {
                return bufferToFormat;
            }

            xmlBufferBuilder = new StringBuilder();

            foreach (Char c in bufferToFormat)
            {
                xmlBufferBuilder.AppendFormat(formatPattern, (int)c);
            }

            return xmlBufferBuilder.ToString();
        }

        #endregion
    }
}
