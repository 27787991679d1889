/*
 * Defines an exception that carries only a message, and file helpers that copy a source over a
 * target after creating the target's folder and clearing its read-only flag.
 */
using System;
using System.IO;

namespace DalviVio.My.HtmlAgilityPack
{
    [Serializable]
    public class HtmlWebException : Exception
    {
        public HtmlWebException(string message)
            : base(message)
        {
        }
    };

    struct IOLibrary
    {
        internal static void CopyAlways(string source, string target)
        {
            // A missing source makes the copy a silent no-op.
            if (!File.Exists(source))
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            // Clearing read-only first lets File.Copy overwrite a protected target.
            MakeWritable(target);
            File.Copy(source, target, true);
        }

        internal static void MakeWritable(string path)
        {
            if (!File.Exists(path))
                return;
             
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
        }
    }
}
