/*
 * Checks FormArchiveHelper.UpdateFormArchive, which fills form HTML or an existing archive with
 * the filtered context values. The result is stored as the FORM_ARCHIVE file of the action
 * context. Each test passes the process and activity instance IDs, a request context and an action
 * context whose FORM_ARCHIVE is empty. It also passes the values, the IDs of the current fields, a
 * culture, a base URL and the output folder.
 */
using System.Collections.Generic;
using System.IO;
using DalviVio.My.Data;
using Xunit;

namespace DalviVio.My.Tests
{
    public class FormArchiveTests
    {
        /// <summary>
        /// SECTION1 holds the fields, SECTION2 is a second section and ButtonSet holds the submit
        /// button. CHOICE2 starts checked, CHOICE does not.
        /// </summary>
        private const string FormHtml = @"<html><body><form><div class=""Sections"">
<div class=""Section"" id=""SECTION1""><div class=""SectionHeader"">One</div>
<table><tr><td><input type=""text"" id=""TEXT1"" name=""TEXT1"" /></td></tr></table>
<table><tr><td><input type=""file"" id=""FILE1"" name=""FILE1"" title=""File"" class=""FieldValueInput"" /></td></tr></table>
<table id=""CHOICE""><tr><td><input type=""radio"" name=""CHOICE"" value=""A"" /><input type=""radio"" name=""CHOICE"" value=""B"" /></td></tr></table>
<table id=""CHOICE2""><tr><td><input type=""radio"" name=""CHOICE2"" value=""X"" checked=""checked"" /></td></tr></table>
<input id=""NOTE"" name=""NOTE"" />
</div>
<div class=""Section"" id=""SECTION2""><table><tr><td><input type=""text"" id=""OTHER"" name=""OTHER"" /></td></tr></table></div>
<div class=""ButtonSet""><input type=""submit"" id=""SUBMIT"" value=""Submit"" /></div>
</div></form></body></html>";

        /// <summary>
        /// The values to archive: TEXT1 holds an escaped ampersand, CHOICE the radio value B, and
        /// FILE1 the three-byte file.
        /// </summary>
        private static ContextParameters FilteredContext(string filePath)
        {
            return new ContextParameters(TestFiles.Context(
                TestFiles.Parameter("TEXT1", "TEXT", "OUT", "<textValue>hello &amp; bye</textValue>"),
                TestFiles.Parameter("CHOICE", "TEXT", "OUT", "<textValue>B</textValue>"),
                TestFiles.Parameter("FILE1", "FILE", "OUT", TestFiles.File(filePath))));
        }

        /// <summary>
        /// A null path gives a FORM_ARCHIVE parameter with no file.
        /// </summary>
        private static ContextParameters ArchiveContext(string archivePath)
        {
            return new ContextParameters(TestFiles.Context(TestFiles.Parameter("FORM_ARCHIVE", "FILE", "OUT", archivePath == null ? "" : TestFiles.File(archivePath, "form_archive.htm"))));
        }

        /// <summary>
        /// Checks that the saved archive lies in the given folder, is named form_archive.htm and
        /// carries the file's UTC write time. Then it returns the archive's text.
        /// </summary>
        private static string SavedArchive(ContextParameters actionContext, string folder)
        {
            var reference = (ContextFileReference)actionContext["FORM_ARCHIVE"].Value;
            Assert.Equal(folder, Path.GetDirectoryName(reference.Path));
            Assert.Equal("form_archive.htm", reference.Name);
            Assert.Equal(File.GetLastWriteTimeUtc(reference.Path), reference.DateLastModified);
            return File.ReadAllText(reference.Path);
        }

        [Fact]
        public void ArchiveFromTheFormHtmlKeepsTheCurrentSectionFilledAndReadOnly()
        {
            var folder = TestFiles.NewFolder();
            var htmlPath = Path.Combine(folder, "form.htm");
            File.WriteAllText(htmlPath, FormHtml);
            var requestContext = new ContextParameters(TestFiles.Context(TestFiles.Parameter("FORM_HTML", "FILE", "IN", TestFiles.File(htmlPath, "form.htm"))));
            var actionContext = ArchiveContext(null);
            var outFolder = Path.Combine(folder, "out");
            Directory.CreateDirectory(outFolder);

            // TEXT1 and FILE1 are the current fields. The archive keeps only SECTION1, drops
            // SECTION2 and the buttons, and marks the section inactive. Its inputs become
            // read-only with tabindex -1, and TEXT1's value is written unescaped into the
            // attribute.
            FormArchiveHelper.UpdateFormArchive(7, 8, requestContext, actionContext, FilteredContext(TestFiles.TextFile(folder)),
                new LinkedList<string>(new[] { "TEXT1", "FILE1" }), "fr-CA", "http://portal/wfgen", outFolder);

            var archive = SavedArchive(actionContext, outFolder);
            Assert.Contains(@"id=""TEXT1"" name=""TEXT1"" value=""hello & bye"" tabindex=""-1"" readonly=""readonly""", archive);
            Assert.DoesNotContain("SECTION2", archive);
            Assert.DoesNotContain("ButtonSet", archive);
            Assert.Contains(@"class=""Section SectionInactive""", archive);
            // The radio whose value matches CHOICE gets checked, while CHOICE2 keeps its own
            // checked attribute.
            Assert.Contains(@"name=""CHOICE"" value=""B"" checked=""true""", archive);
            Assert.Contains(@"name=""CHOICE2"" value=""X"" checked=""checked"" tabindex=""-1""", archive);
            Assert.Contains(@"id=""NOTE"" name=""NOTE"" tabindex=""-1"" readonly=""readonly""", archive);
            // The file input is replaced by a download link built from the base URL, both instance
            // IDs and the parameter name, followed by the size. fr-CA gives Octets; en-US below
            // gives Bytes.
            Assert.DoesNotContain(@"type=""file""", archive);
            Assert.Contains(@"<a class=""Link"" href=""http://portal/wfgen?QUERY=DOWNLOAD&amp;ID_PROCESS_INST=7&amp;ID_ACTIVITY_INST=8&amp;PARAM_NAME=FILE1&amp;ATTACHMENT=N"" target=""_blank"">a.txt</a><span class=""Link""> (3 Octets)</span>", archive);
        }

        [Fact]
        public void ExistingArchiveIsFilledAgainIntoANewFile()
        {
            var folder = TestFiles.NewFolder();
            var archivePath = Path.Combine(folder, "archive.htm");
            File.WriteAllText(archivePath, @"<html><body><span id=""TEXT1"">old</span><span id=""FILE1"" title=""File"" class=""Field""></span></body></html>");
            var actionContext = ArchiveContext(archivePath);

            // With no FORM_HTML, the action context's existing archive is filled: spans get the
            // value as HTML-escaped text. The result goes to a new file, so archive.htm stays
            // unchanged.
            FormArchiveHelper.UpdateFormArchive(7, 8, ArchiveContext(null), actionContext, FilteredContext(TestFiles.TextFile(folder)),
                new LinkedList<string>(), "en-US", "http://portal/wfgen", folder);

            var archive = SavedArchive(actionContext, folder);
            Assert.Contains(@"<span id=""TEXT1"">hello &amp; bye</span>", archive);
            Assert.Contains("(3 Bytes)", archive);
            Assert.Contains(">old<", File.ReadAllText(archivePath));
        }

        [Fact]
        public void CurrentPartOfAFormWithoutSectionsIsAddedToTheRequestArchive()
        {
            var folder = TestFiles.NewFolder();
            var htmlPath = Path.Combine(folder, "form.htm");
            File.WriteAllText(htmlPath, @"<html><body><form><div id=""PART2""><table><tr><td><input id=""TEXT1"" name=""TEXT1"" /></td></tr></table></div></form></body></html>");
            var archivePath = Path.Combine(folder, "archive.htm");
            File.WriteAllText(archivePath, @"<html><body><span id=""OLD"">kept</span></body></html>");
            var requestContext = new ContextParameters(TestFiles.Context(
                TestFiles.Parameter("FORM_HTML", "FILE", "IN", TestFiles.File(htmlPath, "form.htm")),
                TestFiles.Parameter("FORM_ARCHIVE", "FILE", "IN", TestFiles.File(archivePath, "form_archive.htm"))));
            var actionContext = ArchiveContext(null);

            // This form has no Section divs. Its current part, PART2, is added to the request's
            // archive, and that archive's earlier content is kept.
            FormArchiveHelper.UpdateFormArchive(7, 8, requestContext, actionContext, FilteredContext(TestFiles.TextFile(folder)),
                new LinkedList<string>(new[] { "TEXT1" }), "en-US", "http://portal/wfgen", folder);

            var archive = SavedArchive(actionContext, folder);
            Assert.Contains(@"<span id=""OLD"">kept</span>", archive);
            Assert.Contains(@"<div id=""PART2""><table><tr><td><input id=""TEXT1"" name=""TEXT1"" value=""hello & bye"" readonly=""readonly"" tabindex=""-1""", archive);
        }

        [Fact]
        public void NoFormHtmlAndNoArchiveLeavesTheContextAsItIs()
        {
            var folder = TestFiles.NewFolder();
            var actionContext = ArchiveContext(null);

            // With neither FORM_HTML nor an archive, nothing is written and FORM_ARCHIVE keeps a
            // null path.
            FormArchiveHelper.UpdateFormArchive(7, 8, ArchiveContext(null), actionContext, FilteredContext(TestFiles.TextFile(folder)),
                new LinkedList<string>(), "en-US", "http://portal/wfgen", folder);

            Assert.Null(((ContextFileReference)actionContext["FORM_ARCHIVE"].Value).Path);
        }
    }
}
