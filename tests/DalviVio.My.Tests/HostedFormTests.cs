/*
 * Drives the example web form end to end over HTTP. Each test launches it through WorkflowServer,
 * which returns a storage folder and an instance file, and posts those paths as WFGEN_STORAGE_PATH
 * and WFGEN_INSTANCE_PATH. It then posts back as a browser would. The fields storage, instancePath
 * and page carry state between calls, so Launch must come before PostBack, Upload or
 * FormDataValue, and each PostBack reuses the hidden fields of the last page. Form data values are
 * read straight from the instance file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace DalviVio.My.Tests
{
    /// <summary>
    /// The example form served by scripts/serve.sh, launched through the workflow server's
    /// stand-in and posted back as a browser does.
    /// </summary>
    public class HostedFormTests
    {
        /// <summary>
        /// The form must already be served at this address; the tests don't start it.
        /// </summary>
        private const string FormUrl = "http://127.0.0.1:8080/Default.aspx";
        /// <summary>
        /// Sent with every request so the server sees a desktop browser.
        /// </summary>
        private const string Browser = "Mozilla/5.0 (X11; Linux x86_64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/120.0 Safari/537.36";
        // The application data path of example/web (its Web.config), where the workflow server keeps its storage.
        private static readonly string ApplicationData = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../example/web/App_Data"));
        /// <summary>
        /// One client per test instance, so the requests of a test share its handler and any
        /// cookies it keeps.
        /// </summary>
        private readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Set by Send from WorkflowServer.Launch and used by the later file checks and
        /// FormDataValue.
        /// </summary>
        private string storage;
        private string instancePath;
        /// <summary>
        /// HTML of the last response, which PostBack, PostBackTarget and the assertions parse.
        /// </summary>
        private string page;

        private string Launch(string language, string existingFile = null, string context = null)
        {
            return page = Read(Send(ApplicationData, language, existingFile, context));
        }

        /// <summary>
        /// Launches the form on a storage folder made under root, with its own context XML if given.
        /// </summary>
        private HttpResponseMessage Send(string root, string language, string existingFile = null, string context = null)
        {
            // paths[0] is the storage folder and paths[1] the instance path. existingFile, if
            // given, is handed to the launch.
            var paths = WorkflowServer.Launch(root, existingFile);
            storage = paths[0];
            instancePath = paths[1];
            if (context != null)
            {
                // Written after the launch, so it overwrites any context.xml already in the
                // storage folder.
                File.WriteAllText(Path.Combine(storage, "context.xml"), context);
            }
            var request = new HttpRequestMessage(HttpMethod.Post, FormUrl)
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { { "WFGEN_STORAGE_PATH", storage }, { "WFGEN_INSTANCE_PATH", instancePath } })
            };
            // Accept-Language selects the language of the global lists shown on the page.
            request.Headers.Add("Accept-Language", language);
            request.Headers.Add("User-Agent", Browser);
            return client.SendAsync(request).Result;
        }

        /// <summary>
        /// Posts the page's hidden fields back with the given fields, as a multipart form.
        /// </summary>
        private string PostBack(Dictionary<string, string> fields, string fileName = null, byte[] file = null, HttpStatusCode status = HttpStatusCode.OK)
        {
            var content = new MultipartFormDataContent();
            // Collects every hidden input of the last page, such as __EVENTTARGET and the WFGEN
            // paths. A name also present in fields is skipped so the given value wins.
            foreach (Match hidden in Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\""))
            {
                if (!fields.ContainsKey(hidden.Groups[1].Value))
                {
                    // Values are HTML-decoded because the page encodes them inside attributes.
                    content.Add(new StringContent(WebUtility.HtmlDecode(hidden.Groups[2].Value)), hidden.Groups[1].Value);
                }
            }
            foreach (var field in fields)
            {
                content.Add(new StringContent(field.Value), field.Key);
            }
            if (fileName != null)
            {
                // The file is posted as the FileUpload child of the ATTACHMENT control, under its
                // own file name.
                content.Add(new ByteArrayContent(file), "ATTACHMENT$FileUpload", fileName);
            }
            var request = new HttpRequestMessage(HttpMethod.Post, FormUrl) { Content = content };
            request.Headers.Add("User-Agent", Browser);
            // A status other than OK can be expected, for cases where the server fails the page.
            return page = Read(client.SendAsync(request).Result, status);
        }

        private static string Read(HttpResponseMessage response, HttpStatusCode status = HttpStatusCode.OK)
        {
            var text = response.Content.ReadAsStringAsync().Result;
            // The body is the assertion message, so a wrong status shows the server's error page.
            Assert.True(response.StatusCode == status, text);
            return text;
        }

        private string PostBackTarget(string pattern)
        {
            // Entities are decoded because the postback target sits inside HTML. With no match,
            // the result is empty text.
            return WebUtility.HtmlDecode(Regex.Match(page, pattern).Groups[1].Value);
        }

        private string Upload(string fileName, byte[] file)
        {
            // The add button's postback target is taken from the __doPostBack call in the else
            // branch of its rendered script.
            var addButton = PostBackTarget("else \\{ __doPostBack\\(&#39;([^&]+)&#39;");
            return PostBack(new Dictionary<string, string> { { "__EVENTTARGET", addButton }, { "__EVENTARGUMENT", "" } }, fileName, file);
        }

        private string FormDataValue(string column)
        {
            var formData = new DataSet();
            formData.ReadXml(instancePath);
            // Returns null when the column is absent, so a missing value can be told apart from an
            // empty one.
            return formData.Tables["Table1"].Columns.Contains(column) ? Convert.ToString(formData.Tables["Table1"].Rows[0][column]) : null;
        }

        [Fact]
        public void LaunchShowsBothGlobalListsInTheCurrentLanguage()
        {
            Launch("fr-CA");
            // Each country appears twice because the page holds two global lists; fr-CA shows the
            // French names.
            Assert.Equal(2, Regex.Matches(page, "<option value=\"DE\">Allemagne</option>").Count);
            Assert.Equal(2, Regex.Matches(page, "<option value=\"ES\">Espagne</option>").Count);

            Launch("en-US");
            Assert.Equal(2, Regex.Matches(page, "<option value=\"DE\">Germany</option>").Count);
            // The launch page keeps the storage path in a hidden field, which later postbacks send
            // back.
            Assert.Contains("id=\"WFGEN_STORAGE_PATH\" value=\"" + storage + "\"", page);
        }

        [Fact]
        public void UploadedFileIsSavedShownWrittenIntoTheFormDataAndDownloaded()
        {
            Launch("en-US");
            Upload("hello.txt", Encoding.UTF8.GetBytes("hello world"));

            // An upload is saved under storage/upload/ATTACHMENT with its own name.
            Assert.Equal("hello world", File.ReadAllText(Path.Combine(storage, "upload", "ATTACHMENT", "hello.txt")));
            Assert.Contains(">hello.txt</a>", page);
            // 11 Bytes is the length of "hello world" in UTF-8.
            Assert.Contains("11 Bytes", page);
            // The form data holds the path relative to the storage folder, with backslashes.
            Assert.Equal(@"upload\ATTACHMENT\hello.txt", FormDataValue("ATTACHMENT"));

            // The download link is a postback with an empty argument; its response body is the
            // file itself.
            var downloadLink = PostBackTarget("href=\"javascript:__doPostBack\\(&#39;([^&]+)&#39;,&#39;&#39;\\)\">hello.txt</a>");
            Assert.Equal("hello world", PostBack(new Dictionary<string, string> { { "__EVENTTARGET", downloadLink }, { "__EVENTARGUMENT", "" } }));
        }

        [Fact]
        public void ExistingFileIsShownAndItsDeletionWrittenIntoTheFormData()
        {
            var existing = Path.Combine(TestFiles.NewFolder(), "report.pdf");
            File.WriteAllText(existing, "pdf content");

            Launch("en-US", existing);
            Assert.Contains(">report.pdf</a>", page);
            Assert.True(File.Exists(Path.Combine(storage, "upload", "ATTACHMENT", "report.pdf")));

            // The Delete button's name carries the control prefix, so posting it as a field acts
            // as the click.
            var deleteButton = Regex.Match(page, "<input type=\"submit\" name=\"(ATTACHMENT\\$[^\"]+)\" value=\"Delete\"").Groups[1].Value;
            PostBack(new Dictionary<string, string> { { deleteButton, "Delete" } });

            Assert.DoesNotContain(">report.pdf</a>", page);
            Assert.False(File.Exists(Path.Combine(storage, "upload", "ATTACHMENT", "report.pdf")));
            // After a deletion, the column holds DELETE instead of a path.
            Assert.Equal("DELETE", FormDataValue("ATTACHMENT"));
        }

        [Fact]
        public void ContextEntryOfTheControlThatIsNoFileLeavesTheControlEmpty()
        {
            // ATTACHMENT is given as a TEXT value, not a file, so the control shows only its
            // upload input and no link.
            Launch("en-US", context: TestFiles.Context(TestFiles.Parameter("ATTACHMENT", "TEXT", "IN", "<textValue>report.pdf</textValue>")));
            Assert.Contains("name=\"ATTACHMENT$FileUpload\"", page);
            Assert.DoesNotContain(">report.pdf</a>", page);

            // A postback with no changes must leave the control empty as well.
            PostBack(new Dictionary<string, string>());
            Assert.Contains("name=\"ATTACHMENT$FileUpload\"", page);
        }

        [Fact]
        public void StorageOutsideTheApplicationDataPathIsRefused()
        {
            var outside = Path.Combine(Path.GetTempPath(), "dalviviomy-tests");
            // The temp folder lies outside App_Data, so the launch itself fails with a server
            // error naming the instance path.
            Assert.Contains("The posted WFGEN_INSTANCE_PATH is outside the application data path.", Read(Send(outside, "en-US"), HttpStatusCode.InternalServerError));

            Launch("en-US");
            // After a valid launch, only the posted storage path is swapped for one outside; the
            // upload control then fails the page.
            var elsewhere = WorkflowServer.Launch(outside, null);
            PostBack(new Dictionary<string, string> { { "WFGEN_STORAGE_PATH", elsewhere[0] } }, status: HttpStatusCode.InternalServerError);
            Assert.Contains("WorkflowFileUpload can&#39;t use a path outside the application data path.", page);
        }

        [Fact]
        public void ForbiddenExtensionAndFileOverTheLimitAreRefusedWithAnAlert()
        {
            Launch("en-US");
            // run.exe has a forbidden extension, and big.txt holds 100 KiB, over the limit. Both
            // get a script alert, which is unescaped here because the page escapes its text.
            Upload("run.exe", Encoding.UTF8.GetBytes("MZ"));
            Assert.Contains("alert('This type of file is not authorized.')", Regex.Unescape(page));

            Upload("big.txt", new byte[100 * 1024]);
            Assert.Contains("alert('File can't be bigger than the defined limit.')", Regex.Unescape(page));

            // Neither refused file is saved: the upload folder is either absent or empty.
            Assert.False(Directory.Exists(Path.Combine(storage, "upload", "ATTACHMENT")) && Directory.GetFiles(Path.Combine(storage, "upload", "ATTACHMENT")).Length > 0);
        }

        [Fact]
        public void FieldRulesMakeFieldsRequiredReadOnlyAndHidden()
        {
            Launch("en-US");
            // Field rules render RO_CODE read-only with its value and leave HID_NOTE out of the
            // page. They also give REQ_NAME a required validator whose summary shows in a message
            // box.
            Assert.Contains("<input type=\"text\" value=\"A-1\" readonly=\"ReadOnly\" name=\"RO_CODE\"", page);
            Assert.DoesNotContain("HID_NOTE", page);
            Assert.Contains("rfREQ_NAME.errormessage = \"Name is required.\";", page);
            Assert.Contains("var Page_ValidationSummaries =  new Array(document.getElementById ('WFGENValidationSummary'));", page);
            Assert.Contains("WFGENValidationSummary.showmessagebox = \"True\";", page);

            // With an empty required name the submit doesn't set RESULT. With a name, RESULT shows
            // Saved followed by the name.
            PostBack(new Dictionary<string, string> { { "REQ_NAME", "" }, { "SUBMIT", "Submit" } });
            Assert.Contains("<span id=\"RESULT\"></span>", page);

            PostBack(new Dictionary<string, string> { { "REQ_NAME", "Ann" }, { "SUBMIT", "Submit" } });
            Assert.Contains("<span id=\"RESULT\">Saved: Ann</span>", page);
        }
    }
}
