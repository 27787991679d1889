/*
 * Exercises FormDataHelper.UpdateFormData, which takes the FORM_DATA file parameter of an action
 * context, writes the values of a filtered context into a DataSet, and saves the result in an
 * output folder. ActionContext and FilteredContext build the two contexts from TestFiles XML.
 * ReadFormData follows the updated FORM_DATA reference back to the written file and loads it. The
 * cases cover merging into an existing file, building a file from only a name, a context without
 * FORM_DATA, and a file whose XML is cut off.
 */
using System;
using System.Data;
using System.IO;
using DalviVio.My.Data;
using Xunit;

namespace DalviVio.My.Tests
{
    public class FormDataTests
    {
        /// <summary>
        /// Wraps the given XML as the value of an INOUT file parameter named FORM_DATA, which
        /// UpdateFormData reads and then replaces with a reference to its output file.
        /// </summary>
        private static ContextParameters ActionContext(string formDataXml)
        {
            return new ContextParameters(TestFiles.Context(TestFiles.Parameter("FORM_DATA", "FILE", "INOUT", formDataXml)));
        }

        private static ContextParameters FilteredContext()
        {
            // Holds one text and one numeric IN value. The numeric 12.5 is expected back as a
            // double in the form data, so its type must survive the merge.
            return new ContextParameters(TestFiles.Context(
                TestFiles.Parameter("TEXT1", "TEXT", "IN", "<textValue>hello</textValue>"),
                TestFiles.Parameter("NUM1", "NUMERIC", "IN", "<numericValue>12.5</numericValue>")));
        }

        private static DataSet ReadFormData(ContextParameters actionContext, string folder)
        {
            var reference = (ContextFileReference)actionContext["FORM_DATA"].Value;
            // The reference must point inside the expected folder and carry the file's real UTC
            // write time, so it matches what is on disk.
            Assert.Equal(folder, Path.GetDirectoryName(reference.Path));
            Assert.Equal(File.GetLastWriteTimeUtc(reference.Path), reference.DateLastModified);
            var formData = new DataSet();
            formData.ReadXml(reference.Path);
            return formData;
        }

        [Fact]
        public void ExistingFormDataIsMergedWithTheContextIntoANewFile()
        {
            var folder = TestFiles.NewFolder();
            var source = Path.Combine(folder, "data.xml");
            var existing = new DataSet();
            existing.Tables.Add("Table1");
            existing.Tables[0].Columns.Add("TEXT1");
            existing.Tables[0].Columns.Add("KEPT");
            existing.Tables[0].Rows.Add("old", "kept");
            // Written with its schema. TEXT1 also exists in the context and must be overwritten;
            // KEPT exists only in the file and must survive.
            existing.WriteXml(source, XmlWriteMode.WriteSchema);
            var actionContext = ActionContext(TestFiles.File(source, "data.xml"));
            var filteredContext = FilteredContext();
            var outFolder = Path.Combine(folder, "out");

            FormDataHelper.UpdateFormData(actionContext, filteredContext, outFolder);

            var row = ReadFormData(actionContext, outFolder).Tables["Table1"].Rows[0];
            Assert.Equal("hello", row["TEXT1"]);
            Assert.Equal("kept", row["KEPT"]);
            Assert.Equal(12.5, row["NUM1"]);
            // The merge runs both ways: a column that only the file holds is copied into the
            // filtered context.
            Assert.Equal("kept", filteredContext["KEPT"].Value);
            // The source file keeps its old value; the merged result goes to a new file under out.
            Assert.Contains(">old<", File.ReadAllText(source));
        }

        [Fact]
        public void FormDataWithoutAPathIsBuiltFromTheContext()
        {
            var folder = TestFiles.NewFolder();
            // The FILE value has only a fileName and no path, so the helper starts from nothing.
            // It names the output after the given name: data.xml becomes dataOUT.xml.
            var actionContext = ActionContext("<fileName>data.xml</fileName>");

            FormDataHelper.UpdateFormData(actionContext, FilteredContext(), folder);

            var row = ReadFormData(actionContext, folder).Tables["Table1"].Rows[0];
            Assert.Equal("hello", row["TEXT1"]);
            Assert.Equal(12.5, row["NUM1"]);
            Assert.Equal("dataOUT.xml", ((ContextFileReference)actionContext["FORM_DATA"].Value).Name);
        }

        [Fact]
        public void ContextWithoutFormDataIsRefused()
        {
            // The filtered context has no FORM_DATA parameter, so it serves as an action context
            // that lacks one.
            Assert.Throws<InvalidOperationException>(() => FormDataHelper.UpdateFormData(FilteredContext(), FilteredContext(), TestFiles.NewFolder()));
        }

        [Fact]
        public void UnreadableFormDataFileIsRefused()
        {
            var folder = TestFiles.NewFolder();
            var source = Path.Combine(folder, "data.xml");
            // Truncated XML that DataSet.ReadXml can't parse; the helper must report it as
            // InvalidOperationException.
            File.WriteAllText(source, "<NewDataSet><Table1>");

            Assert.Throws<InvalidOperationException>(() => FormDataHelper.UpdateFormData(ActionContext(TestFiles.File(source)), FilteredContext(), folder));
        }
    }
}
