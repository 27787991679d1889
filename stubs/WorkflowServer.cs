// Stand-in for the workflow server, not the server itself: it does only the server's part of a
// launch. It makes a storage folder holding context.xml (with the FILE parameter ATTACHMENT for the
// upload control, optionally pointing at an existing file), session.xml and the form data XML
// (Table1, one row), then has WFGEN_STORAGE_PATH and WFGEN_INSTANCE_PATH posted to the form's URL.
//   mono WorkflowServer.exe FORM_URL PORT STORAGE_ROOT
// serves http://127.0.0.1:PORT/ (?file=PATH to attach an existing file), whose page posts the two
// fields to FORM_URL from the browser. The tests call Launch and post the fields themselves.
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Security;
using System.Text;

public static class WorkflowServer
{
    /// <summary>
    /// Makes a storage folder under root; returns its path and the form data XML's path.
    /// </summary>
    public static string[] Launch(string root, string existingFile)
    {
        string storage = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(storage);

        string file = "";
        if (!string.IsNullOrEmpty(existingFile))
        {
            var info = new FileInfo(existingFile);
            file = "<fileName>" + SecurityElement.Escape(info.Name) + "</fileName><filePath>" + SecurityElement.Escape(info.FullName) +
                "</filePath><fileOriginalPath>" + SecurityElement.Escape(info.FullName) + "</fileOriginalPath><fileSize>" + info.Length +
                "</fileSize><fileContentType>application/octet-stream</fileContentType>";
        }
        File.WriteAllText(Path.Combine(storage, "context.xml"),
            "<NewDataSet><parameter><name>ATTACHMENT</name><dataType>FILE</dataType><direction>INOUT</direction>" + file + "</parameter></NewDataSet>");
        File.WriteAllText(Path.Combine(storage, "session.xml"),
            "<Session><ReplyTo>http://127.0.0.1/wfgen/show.aspx?QUERY=CONTEXT_XML&amp;ID_PROCESS_INST=1&amp;ID_ACTIVITY_INST=2</ReplyTo></Session>");

        var formData = new DataSet();
        formData.Tables.Add("Table1");
        formData.Tables[0].Columns.Add("REQ_NAME");
        formData.Tables[0].Rows.Add("");
        string instancePath = Path.Combine(storage, "form_data.xml");
        formData.WriteXml(instancePath, XmlWriteMode.WriteSchema);

        return new[] { storage, instancePath };
    }

    public static void Main(string[] args)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[1] + "/");
        listener.Start();
        while (true)
        {
            var context = listener.GetContext();
            string[] paths = Launch(args[2], context.Request.QueryString["file"]);
            string page = "<html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"" + SecurityElement.Escape(args[0]) + "\">" +
                "<input type=\"hidden\" name=\"WFGEN_STORAGE_PATH\" value=\"" + SecurityElement.Escape(paths[0]) + "\"/>" +
                "<input type=\"hidden\" name=\"WFGEN_INSTANCE_PATH\" value=\"" + SecurityElement.Escape(paths[1]) + "\"/>" +
                "<noscript><input type=\"submit\" value=\"Open the form\"/></noscript></form></body></html>";
            byte[] bytes = Encoding.UTF8.GetBytes(page);
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
