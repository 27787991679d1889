/*
 * Helpers that build throwaway folders, small text files and context XML strings for the tests.
 * Context joins any number of parameter elements and then appends one fixed session element.
 * Parameter wraps a value element that File or a literal supplies, and FourTypesContext combines
 * them into one document for each data type.
 */
using System;
using System.IO;

namespace DalviVio.My.Tests
{
    /// <summary>
    /// Temporary folders and context XML for the tests.
    /// </summary>
    internal static class TestFiles
    {
        public static string NewFolder()
        {
            // A new GUID under a shared subfolder of the temp path gives each call its own empty
            // folder.
            var folder = Path.Combine(Path.GetTempPath(), "dalviviomy-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Parameter(string name, string dataType, string direction, string valueXml)
        {
            // Arguments are inserted as they stand, so valueXml must already be element markup
            // such as a textValue element.
            return $"<parameter><name>{name}</name><dataType>{dataType}</dataType><direction>{direction}</direction>{valueXml}</parameter>";
        }

        public static string File(string path, string name = "a.txt")
        {
            // fileSize is read from disk, so the file at path must exist before this is called,
            // for example by using TextFile first.
            return $"<fileName>{name}</fileName><filePath>{path}</filePath><fileSize>{new FileInfo(path).Length}</fileSize><fileContentType>text/plain</fileContentType><fileOriginalPath>{path}</fileOriginalPath>";
        }

        public static string Context(params string[] parameters)
        {
            // The session element always carries process instance 7 and activity instance 8, after
            // all parameters.
            return "<NewDataSet>" + string.Join("", parameters) + "<session><processInstanceId>7</processInstanceId><activityInstanceId>8</activityInstanceId></session></NewDataSet>";
        }

        /// <summary>
        /// A context with a TEXT, a NUMERIC, a DATETIME and a FILE parameter.
        /// </summary>
        public static string FourTypesContext(string filePath)
        {
            // Each parameter uses a different direction, and FILE1 needs a real file because File
            // measures its size.
            return Context(
                Parameter("TEXT1", "TEXT", "IN", "<textValue>hello</textValue>"),
                Parameter("NUM1", "NUMERIC", "INOUT", "<numericValue>12.5</numericValue>"),
                Parameter("DATE1", "DATETIME", "OUT", "<dateTimeValue>2024-03-10T12:00:00Z</dateTimeValue>"),
                Parameter("FILE1", "FILE", "IN", File(filePath)));
        }

        public static string TextFile(string folder, string content = "abc")
        {
            var path = Path.Combine(folder, "a.txt");
            // The fixed name a.txt matches File's default name, and a second call in the same
            // folder overwrites the file.
            System.IO.File.WriteAllText(path, content);
            return path;
        }
    }
}
