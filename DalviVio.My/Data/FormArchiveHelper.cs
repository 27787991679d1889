/*
 * Turns a workflow form into a read-only HTML archive and records it in the action context.
 * UpdateFormArchive picks a source document: an archive already on the action context, otherwise
 * the live form HTML and an archive on the request context. When the archive lacks the live form's
 * relevant section, that section is merged in. PopulateAndFormatFormArchive then writes the
 * filtered context values into the chosen document, formatting them with
 * FormatParameterForFormArchive and turning file fields into links built by
 * GetFileDownloadLinkHtml. The result is saved under a new GUID file name in the form folder, and
 * GetFormArchiveFileContextFileReference wraps it for the action context.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using DalviVio.My.HtmlAgilityPack;
using HtmlAgilityPack;

namespace DalviVio.My.Data
{
    /// <summary>
    /// Static helpers with no fields; every method works only on its arguments and on files under
    /// the given folder.
    /// </summary>
    public class FormArchiveHelper
    {
        /// <summary>
        /// Finds the element whose id is the first entry of idList and climbs four parent levels,
        /// the node that UpdateFormArchive compares against the Section divs. Returns null for a
        /// null or empty list, or when no element has that id.
        /// </summary>
        private static HtmlNode GetFormArchiveRelevantSectionFromId(LinkedList<string> idList, HtmlDocument html)
        {
            HtmlNode formRelevantSection = null;
            if (idList != null && idList.Count > 0)
            {
                formRelevantSection = html.DocumentNode.SelectSingleNode("//*[@id='" + idList.First.Value + "']/../../../..");
            }

            return formRelevantSection;
        }

        /// <summary>
        /// Converts a context parameter to display text for the user's culture, with the branch
        /// chosen by the node's fielddatatype attribute. Every branch assigns value, and a null
        /// Value gives an empty string.
        /// </summary>
        private static void FormatParameterForFormArchive(string datatype, string fieldformat, ContextParameter param,
            CultureInfo userCulture, out string value)
        {
            switch (datatype)
            {
                case "none":
                    value = param.Value == null ? string.Empty : param.Value.ToString();
                    break;

                case "Numeric":
                    // Parses the value's string form with the current thread culture, then
                    // reformats it for the user's culture. For example, "1234.5" with an en-US
                    // thread and an fr-FR user gives "1234,5". Text that fails to parse is shown
                    // unchanged.
                    if (double.TryParse(param.Value?.ToString(), out var numeric))
                    {
                        value = numeric.ToString(userCulture);
                    }
                    else
                    {
                        value = param.Value == null ? string.Empty : param.Value.ToString();
                    }

                    break;

                case "Currency":
                    // The "n" format adds group separators and the culture's default number of
                    // decimals; for 1234.5 in en-US that gives "1,234.50".
                    if (double.TryParse(param.Value?.ToString(), out numeric))
                    {
                        value = numeric.ToString("n", userCulture);
                    }
                    else
                    {
                        value = param.Value == null ? string.Empty : param.Value.ToString();
                    }

                    break;

                case "Date":
                case "DateTime":
                    // DBNull values and parameters not typed as DateTime skip the date formatting
                    // and fall through to the plain ToString below.
                    if (param.Type == typeof(DateTime) && param.Value?.GetType().Name != "DBNull")
                    {
                        // A cast failure means Type says DateTime while Value holds something
                        // else. The catch swallows it, and control reaches the plain ToString
                        // fallback at the end of the case.
                        try
                        {
                            if (param.Value == null)
                            {
                                value = string.Empty;
                            }
                            else
                            {
                                // ToLocalTime shifts a UTC or unspecified value into the server's
                                // local time zone before formatting. fieldformat is a
                                // one-character standard pattern such as "d". The value "e" marks
                                // a missing format and uses the culture's default ToString, which
                                // is the general "G" pattern.
                                value = !fieldformat.Equals("e")
                                    ? ((DateTime)param.Value).ToLocalTime()
                                        .ToString(fieldformat, userCulture.DateTimeFormat)
                                    : ((DateTime)param.Value).ToLocalTime().ToString(userCulture.DateTimeFormat);
                            }

                            // This break leaves the whole switch. The fallback assignment below
                            // therefore runs only after a cast failure or when the type or DBNull
                            // guard fails.
                            break;
                        }
                        catch (InvalidCastException)
                        {
                            // ignored
                        }
                    }

                    value = param.Value == null ? string.Empty : param.Value.ToString();
                    break;

                // Unknown fielddatatype values, for example "Text", show the raw ToString output.
                default:
                    value = param.Value == null ? string.Empty : param.Value.ToString();
                    break;
            }
        }

        /// <summary>
        /// Chooses the archive source by a fixed priority and saves the populated result. An
        /// archive on actionContext wins and is populated directly. Otherwise it tries the live
        /// form (requestContext FORM_HTML) and an archive (requestContext FORM_ARCHIVE). The pair
        /// decides whether to populate the archive, build an archive from the live form's relevant
        /// section, or merge that section into the archive. Failures throw a message-only
        /// Exception. When no source loads, nothing is written.
        /// </summary>
        public static void UpdateFormArchive(int processInstanceId, int activityInstanceId,
            ContextParameters requestContext, ContextParameters actionContext,
            ContextParameters filteredContext, LinkedList<string> fieldIds,
            string userLanguage, string portalUrl, string formFolderPath)
        {
            // innerFormArchive turns true once the live form loads and its section lookup runs
            // without error. hasLoadedAnyArchive turns true once an existing archive file loads.
            var innerFormArchive = false;
            var hasLoadedAnyArchive = false;

            // html holds the live form and formArchive the document being built. On the
            // live-form-only path, formArchive is pointed at html.
            var html = new HtmlDocument();
            var formArchive = new HtmlDocument();
            HtmlNode section = null;
            // Stays empty unless a path chooses an output file; the save step returns early while
            // it is empty.
            var formArchivePath = "";

            if (actionContext.Contains("FORM_ARCHIVE"))
            {
                // The cast assumes the FORM_ARCHIVE value is a ContextFileReference. A missing or
                // empty path falls through to the request context sources.
                var fileRef = (ContextFileReference)actionContext["FORM_ARCHIVE"].Value;
                if (!string.IsNullOrEmpty(fileRef.Path) && File.Exists(fileRef.Path))
                {
                    try
                    {
                        // Set before Load so that GetElementbyId can find nodes by id in the
                        // loaded document.
                        formArchive.OptionUseIdAttribute = true;
                        formArchive.Load(fileRef.Path);

                        // The new name keeps the source extension but never reuses the source file
                        // name, so the loaded archive is not overwritten. For example, a source
                        // ending in .html yields a file in formFolderPath named with a new GUID
                        // and ending in .html.
                        formArchivePath = formFolderPath + "\\" + Guid.NewGuid() +
                                          Path.GetExtension(fileRef.Path);
                        // Population sits inside the try, so a failure there is also reported as
                        // "Unable to load the form archive".
                        PopulateAndFormatFormArchive(processInstanceId, activityInstanceId, formArchive,
                            filteredContext, userLanguage,
                            portalUrl);
                        hasLoadedAnyArchive = true;
                    }
                    catch
                    {
                        throw new Exception("Unable to load the form archive");
                    }
                }
            }

            // Request-context sources, used only when no action-context archive was loaded.
            if (!hasLoadedAnyArchive)
            {
                if (requestContext.Contains("FORM_HTML"))
                {
                    // Set before the loads so that either failure below can clear it. A bad live
                    // form is then dropped without stopping the method.
                    innerFormArchive = true;

                    try
                    {
                        var fileRef = (ContextFileReference)requestContext["FORM_HTML"].Value;
                        html.Load(fileRef.Path);
                    }
                    catch
                    {
                        innerFormArchive = false;
                    }

                    try
                    {
                        // A null or empty fieldIds list, or no matching element, leaves section
                        // null, and the later branches handle a null section separately.
                        section = GetFormArchiveRelevantSectionFromId(fieldIds, html);
                    }
                    catch
                    {
                        innerFormArchive = false;
                    }
                }

                // This archive is loaded alongside the live form. Unlike the live form, a failed
                // load here throws instead of being ignored.
                if (requestContext.Contains("FORM_ARCHIVE"))
                {
                    var fileRef = (ContextFileReference)requestContext["FORM_ARCHIVE"].Value;
                    if (!string.IsNullOrEmpty(fileRef.Path) && File.Exists(fileRef.Path))
                    {
                        try
                        {
                            formArchive.OptionUseIdAttribute = true;
                            formArchive.Load(fileRef.Path);
                            formArchivePath = formFolderPath + "\\" + Guid.NewGuid() +
                                              Path.GetExtension(fileRef.Path);
                            hasLoadedAnyArchive = true;
                        }
                        catch
                        {
                            throw new Exception("Unable to load the form archive");
                        }
                    }
                }

                // Four outcomes follow: archive only, live form only, both with a section found,
                // and both without one.
                if (innerFormArchive || hasLoadedAnyArchive)
                {
                    // Archive only: it is populated as loaded.
                    if (!innerFormArchive)
                    {
                        PopulateAndFormatFormArchive(processInstanceId, activityInstanceId, formArchive,
                            filteredContext, userLanguage,
                            portalUrl);
                    }
                    else if (!hasLoadedAnyArchive)
                    {
                        // Live form only: the live form becomes the archive once every Section div
                        // except the relevant one is removed.
                        try
                        {
                            var divs = html.DocumentNode.SelectNodes("//div[@class='Section']");
                            // Walks backwards so that removing index i leaves the lower indexes
                            // still naming the same divs in the re-selected list. If section is
                            // null, every Section div is removed. A form with no Section divs
                            // leaves divs null and ends in the catch.
                            for (var i = divs.Count - 1; i > -1; i--)
                            {
                                if (!divs[i].Equals(section))
                                {
                                    // The list is selected again for each removal so that it
                                    // reflects the current tree.
                                    html.DocumentNode.SelectNodes("//div[@class='Section']")[i].Remove();
                                }
                            }

                            formArchive = html;
                            // Always .htm, since the document being saved is the live form HTML.
                            formArchivePath = formFolderPath + "\\" + Guid.NewGuid() + ".htm";
                        }
                        catch
                        {
                            throw new Exception("Unable to generate a new form archive htm file.");
                        }

                        if (!PopulateAndFormatFormArchive(processInstanceId, activityInstanceId, formArchive,
                                filteredContext, userLanguage,
                                portalUrl))
                        {
                            throw new Exception("Unable to populate the generated form_archive with the data");
                        }
                    }
                    else if (section != null)
                    {
                        // Both sources: if the archive has no element with the section's id, the
                        // live section is merged in before populating. Otherwise the archive is
                        // populated as it is.
                        if (formArchive.GetElementbyId(section.Id) == null)
                        {
                            try
                            {
                                var index = 0;
                                var sectionNodes = html.DocumentNode.SelectNodes("//div[@class='Section']");

                                if (sectionNodes != null)
                                {
                                    // index counts the live-form Section divs that come before the
                                    // relevant one. With sections A, B and C and C relevant, index
                                    // is 2.
                                    index += sectionNodes.TakeWhile(div => !div.Id.Equals(section.Id))
                                        .Count();
                                    // The fallback matches archives whose sections were already
                                    // rewritten by PopulateAndFormatFormArchive to "Section
                                    // SectionInactive", which the exact class match misses.
                                    var formSectionNodes =
                                        formArchive.DocumentNode.SelectNodes("//div[@class='Section']") ??
                                        formArchive.DocumentNode.SelectNodes("//div[contains(@class,'Section ')]");
                                    // Example: if the archive has 3 sections and index is 2, the
                                    // section goes after the archive's last section. If index is 3
                                    // or more, it goes before the ButtonSet div inside the
                                    // Sections container.
                                    if (index < formSectionNodes.Count)
                                    {
                                        formArchive.DocumentNode
                                            .SelectSingleNode("//div[@class='Sections']")
                                            .InsertAfter(section, formSectionNodes[formSectionNodes.Count - 1]);
                                    }
                                    else
                                    {
                                        formArchive.DocumentNode
                                            .SelectSingleNode("//div[@class='Sections']")
                                            .InsertBefore(section,
                                                formArchive.DocumentNode.SelectSingleNode(
                                                    "//div[@class='ButtonSet']"));
                                    }

                                    // Population runs after the merge so that the inserted section
                                    // also gets values and read-only attributes.
                                    if (!PopulateAndFormatFormArchive(processInstanceId, activityInstanceId,
                                            formArchive,
                                            filteredContext, userLanguage, portalUrl))
                                    {
                                        throw new Exception("Unable to populate the form_archive with the data.");
                                    }
                                }
                                else
                                {
                                    // Used when the live form has no Section divs: the section is
                                    // appended to the body, then populated.
                                    formArchive.DocumentNode.SelectSingleNode("//body").AppendChild(section);
                                    if (!PopulateAndFormatFormArchive(processInstanceId, activityInstanceId,
                                            formArchive,
                                            filteredContext, userLanguage, portalUrl))
                                    {
                                        throw new Exception("Unable to populate the form_archive with the data.");
                                    }
                                }
                            }
                            catch
                            {
                                // Any failure while merging or populating, including a lookup that
                                // returned null, is rethrown with this one message.
                                throw new Exception("Unable to populate the form archive with the data.");
                            }
                        }
                        else if (!PopulateAndFormatFormArchive(processInstanceId, activityInstanceId, formArchive,
                                     filteredContext,
                                     userLanguage,
                                     portalUrl))
                        {
                            throw new Exception("Unable to populate the form_archive with the data.");
                        }
                    }
                    else if (!PopulateAndFormatFormArchive(processInstanceId, activityInstanceId, formArchive,
                                 filteredContext,
                                 userLanguage,
                                 portalUrl))
                    {
                        throw new Exception("Unable to populate the form_archive with the data");
                    }
                }
            }

            // Save step shared by every path that loaded a source.
            if (innerFormArchive || hasLoadedAnyArchive)
            {
                try
                {
                    // Without an output path, the method returns without saving or touching
                    // actionContext.
                    if (formArchivePath == "")
                    {
                        return;
                    }

                    // The save must come before building the reference, because
                    // GetFormArchiveFileContextFileReference reads the saved file's size.
                    formArchive.Save(formArchivePath);
                    var formArchiveFileRef = GetFormArchiveFileContextFileReference(formArchivePath);
                    // Uses the indexer, so actionContext must already hold a FORM_ARCHIVE
                    // parameter; Update is then called on the action context.
                    actionContext["FORM_ARCHIVE"].Value = formArchiveFileRef;
                    actionContext.Update();
                }
                catch
                {
                    // Failures while saving, building the reference or updating the context all
                    // share this message.
                    throw new Exception("Unable to write temporary form archive htm file to disk.");
                }
            }
        }

        /// <summary>
        /// Writes filteredContext values into formArchive and makes every handled control
        /// read-only. When a div with class exactly "Sections" exists, it walks all that div's
        /// descendants and looks each one up by id. Otherwise it walks the context parameters and
        /// looks up nodes by parameter name. File parameters become download links. Every path that
        /// finishes returns true, and problems surface as exceptions.
        /// </summary>
        private static bool PopulateAndFormatFormArchive(int processInstanceId, int activityInstanceId,
            HtmlDocument formArchive, ContextParameters filteredContext, string userLanguage, string portalUrl)
        {
            // Builds a separate copy of filteredContext from its XML and keeps only Out-direction
            // parameters in that copy, leaving filteredContext itself unchanged.
            var context = new ContextParameters(filteredContext.GetXml());
            context.ApplyFilter(ContextParameter.Directions.Out, ContextParameters.ComparisonOperators.Equals);
            context.Update();
            // CreateSpecificCulture maps a neutral name such as "fr" to a specific culture such as
            // fr-FR, which the number and date formats below use.
            var culture = CultureInfo.CreateSpecificCulture(userLanguage);

            HtmlNode requestSpan;

            // The span's text comes from filteredContext, so a CURRENT_REQUEST parameter must
            // exist whenever the span does.
            requestSpan = formArchive.DocumentNode.SelectSingleNode("//span[@id='CURRENT_REQUEST']");
            if (requestSpan != null)
            {
                requestSpan.InnerHtml = WebUtility.HtmlEncode(filteredContext["CURRENT_REQUEST"].Value.ToString());
            }

            // Matches only a div whose class is exactly "Sections".
            var sections = formArchive.DocumentNode.SelectSingleNode("//div[@class='Sections']");
            if (sections != null)
            {
                // Remove the previous and next navigation section
                var sectionbuttons = sections.SelectSingleNode("//div[@class='ButtonSet']");
                // The "//" path searches from the document root, not only inside sections, so the
                // first ButtonSet anywhere in the document is removed.
                sectionbuttons?.Remove();

                // List of siblings to process after the current node has been dropped off.
                var siblings = new List<Tuple<HtmlNode, string>>();

                // Every descendant, whether an element or not, goes through the same lookup and
                // switch. Nodes whose name matches no case are left alone.
                foreach (var node in sections.DescendantNodes())
                {
                    // [WF-7597] datatype
                    var datatype = node.GetAttributeValue("fielddatatype", "none");
                    // [WF-7597] format (usefull for date)
                    var fieldformat = node.GetAttributeValue("fieldformat", "none");
                    // The attribute always has at least four characters, and the default "none"
                    // gives "e". That is how FormatParameterForFormArchive spots a missing format and
                    // falls back to the culture's general date pattern. For example, a value of
                    // "fmt:d" keeps only "d".
                    fieldformat = fieldformat.Substring(3, 1);
                    // String containing the node value according to current user culture
                    var value = "";

                    ContextParameter param;
                    try
                    {
                        // Retrieve the context parameter corresponding to the node
                        param = filteredContext[node.Id];
                    }
                    catch (KeyNotFoundException)
                    {
                        // Key not in context filter because not a parameter
                        param = null;
                    }

                    // File references are not formatted here; they get a link below instead. value
                    // stays "" when no parameter matches, and the cases below treat "" as a signal
                    // to leave the node's content alone.
                    if (param != null && param.Type != typeof(ContextFileReference))
                    {
                        FormatParameterForFormArchive(datatype, fieldformat, param, culture,
                            out value);
                    }

                    switch (node.Name)
                    {
                        // The class is compared exactly, so a div that is already marked inactive
                        // is not rewritten again.
                        case "div":
                            // Sections and their headers are shown as inactive
                            if (node.GetAttributeValue("class", "no").Equals("Section"))
                            {
                                node.SetAttributeValue("class", "Section SectionInactive");
                            }
                            else if (node.GetAttributeValue("class", "no").Equals("SectionHeader"))
                            {
                                node.SetAttributeValue("class", "SectionHeader SectionHeaderInactive");
                            }

                            break;

                        case "span":
                            // Span has no control
                            if (param != null && param.Type == typeof(ContextFileReference))
                            {
                                // A file parameter with a value is queued for replacement by a
                                // link. Without a value, the span is emptied.
                                if (param.HasValue)
                                {
                                    siblings.Add(new Tuple<HtmlNode, string>(node,
                                        GetFileDownloadLinkHtml(processInstanceId, activityInstanceId, param,
                                            node, userLanguage, portalUrl)));
                                }
                                else
                                {
                                    node.InnerHtml = string.Empty;
                                }
                            }
                            else if (value != "")
                            {
                                // Encoded so that characters such as < in the value show as text
                                // instead of markup.
                                node.InnerHtml = WebUtility.HtmlEncode(value);
                            }

                            break;

                        case "input":
                            // node is a input, set its value
                            if (node.GetAttributeValue("type", "text").ToLower() == "file" &&
                                param != null && param.Type == typeof(ContextFileReference))
                            {
                                // a file link goes here; if there is no value, we keep the upload data form
                                if (param.HasValue)
                                {
                                    siblings.Add(new Tuple<HtmlNode, string>(node,
                                        GetFileDownloadLinkHtml(processInstanceId, activityInstanceId, param,
                                            node, userLanguage, portalUrl)));
                                }
                            }
                            else
                            {
                                if (value != "")
                                {
                                    node.SetAttributeValue("value", value);
                                }

                                // Existing tabindex and readonly attributes are kept and only
                                // missing ones are added. The value -1 takes the field out of the
                                // tab order.
                                if (!node.Attributes.Contains("tabindex"))
                                {
                                    node.SetAttributeValue("tabindex", "-1");
                                }

                                if (!node.Attributes.Contains("readonly"))
                                {
                                    node.SetAttributeValue("readonly", "readonly");
                                }
                            }

                            break;

                        case "label":
                            // Labels are handled the same way as other controls
                            if (!node.Attributes.Contains("tabindex"))
                            {
                                node.SetAttributeValue("tabindex", "-1");
                            }

                            if (!node.Attributes.Contains("readonly"))
                            {
                                node.SetAttributeValue("readonly", "readonly");
                            }

                            break;

                        case "textarea":
                            // The encoded value becomes the textarea's inner text, which is where
                            // a textarea holds its content.
                            if (value != "")
                            {
                                node.InnerHtml = WebUtility.HtmlEncode(value);
                            }

                            if (!node.Attributes.Contains("tabindex"))
                            {
                                node.SetAttributeValue("tabindex", "-1");
                            }

                            if (!node.Attributes.Contains("readonly"))
                            {
                                node.SetAttributeValue("readonly", "readonly");
                            }

                            break;

                        case "select":
                            // node is a select drop down list
                            if (value != "")
                            {
                                // Single quotes become &#39; so that a value such as O'Neil cannot
                                // end the quoted XPath literal early.
                                var xPathValue = value != null ? value.Replace("'", "&#39;") : "";
                                // Get the option node corresponding the parameter value
                                var option =
                                    node.SelectSingleNode("option[@value='" + xPathValue + "']");

                                // Existing selections are cleared only when a matching option
                                // exists, so an unknown value keeps the form's original selection.
                                if (option != null)
                                {
                                    // Clean all selected option of the option list
                                    var optionNodes = node.SelectNodes("option");
                                    foreach (var optionNode in optionNodes)
                                    {
                                        optionNode.Attributes.Remove("selected");
                                    }
                                }

                                option?.SetAttributeValue("selected", "selected");
                            }

                            // Added in every case, even when no value was set.
                            node.SetAttributeValue("readonly", "readonly");
                            node.SetAttributeValue("disabled", "disabled");

                            break;

                        case "table":
                            // node is a table (checklist or radiolist)
                            if (value != "" && param != null)
                            {
                                // Picks inputs whose name contains the parameter name, so a
                                // parameter named "Color" also matches inputs named "ColorCode".
                                var checkBoxNodes =
                                    node.SelectNodes(".//input[contains(@name,'" + param.Name + "')]");
                                // Only the table's own inputs; SelectNodes returns null when
                                // nothing matches.
                                if (checkBoxNodes != null && checkBoxNodes.Count > 0)
                                {
                                    foreach (var checkBox in checkBoxNodes)
                                    {
                                        // Only an input whose value exactly equals the formatted
                                        // value gets checked. For example, value "B" over inputs
                                        // A, B and C checks B and unchecks A and C.
                                        if (checkBox.GetAttributeValue("value", "") != value)
                                        {
                                            if (checkBox.GetAttributeValue("checked", false))
                                            {
                                                checkBox.Attributes["checked"].Remove();
                                            }
                                        }
                                        else
                                        {
                                            checkBox.SetAttributeValue("checked", "true");
                                        }

                                        // Every matched input is disabled, whether or not it was
                                        // checked.
                                        checkBox.SetAttributeValue("disabled", "disabled");
                                        checkBox.SetAttributeValue("readonly", "readonly");
                                    }
                                }
                            }

                            break;
                    }
                }

                // Returns early when no file links were queued.
                if (siblings.Count <= 0)
                {
                    return true;
                }

                // Replacement runs after the descendant walk so that the tree is not changed while
                // it is being enumerated. Each link span goes to the end of its parent's children,
                // not to the original position.
                foreach (var (currentSpan, currentSpanHtml) in siblings)
                {
                    var parent = currentSpan.ParentNode;
                    currentSpan.Remove();
                    parent.AppendChild(HtmlNode.CreateNode(currentSpanHtml));
                }
            }
            else
            {
                // Not part of the form sections, select directly the <nodes>
                foreach (ContextParameter param in filteredContext)
                {
                    // Retrieve the node matching the parameter name
                    var node = formArchive.DocumentNode.SelectSingleNode("//*[@id='" + param.Name + "']");
                    // Parameters with no element of that id are skipped.
                    if (node != null)
                    {
                        // [WF-7597] datatype
                        var datatype = node.GetAttributeValue("fielddatatype", "none");
                        // [WF-7597] format (usefull for date)
                        var fieldformat = node.GetAttributeValue("fieldformat", "none");
                        // Same four-character rule as in the section walk; a shorter fieldformat
                        // attribute makes Substring throw.
                        fieldformat = fieldformat.Substring(3, 1);
                        // String containing the node value according to current user culture
                        var value = string.Empty;
                        // value defaults to empty and, unlike in the section walk, is written to
                        // the node even when it is empty.
                        if (param.Type != typeof(ContextFileReference))
                        {
                            FormatParameterForFormArchive(datatype, fieldformat, param, culture,
                                out value);
                        }

                        switch (node.Name)
                        {
                            case "span":
                                // The loop runs over the context rather than the tree, so the span
                                // can be replaced at once instead of being queued.
                                if (param.Type == typeof(ContextFileReference))
                                {
                                    if (param.HasValue)
                                    {
                                        var htmlEnrichedFileSpan = GetFileDownloadLinkHtml(processInstanceId,
                                            activityInstanceId, param,
                                            node, userLanguage, portalUrl);
                                        var parent = node.ParentNode;
                                        node.Remove();
                                        parent.AppendChild(HtmlNode.CreateNode(htmlEnrichedFileSpan));
                                    }
                                    else
                                    {
                                        node.InnerHtml = string.Empty;
                                    }
                                }
                                else
                                {
                                    node.InnerHtml = WebUtility.HtmlEncode(value);
                                }

                                break;

                            case "input":
                                if (node.GetAttributeValue("type", "text").ToLower() == "file" &&
                                    param.Type == typeof(ContextFileReference))
                                {
                                    // We can't disable file input, so we're going to replace it by a hyperlink to download the file.
                                    if (!param.HasValue)
                                    {
                                        // continue moves on to the next context parameter and
                                        // leaves the file input in place.
                                        continue;
                                    }

                                    var htmlEnrichedFileSpan = GetFileDownloadLinkHtml(processInstanceId,
                                        activityInstanceId, param,
                                        node, userLanguage, portalUrl);
                                    var parent = node.ParentNode;
                                    node.Remove();
                                    parent.AppendChild(HtmlNode.CreateNode(htmlEnrichedFileSpan));
                                }
                                else
                                {
                                    // Unlike in the section walk, value, readonly and tabindex are
                                    // always overwritten.
                                    node.SetAttributeValue("value", value);
                                    node.SetAttributeValue("readonly", "readonly");
                                    node.SetAttributeValue("tabindex", "-1");
                                }

                                break;

                            case "textarea":
                                node.InnerHtml = WebUtility.HtmlEncode(value);
                                node.SetAttributeValue("readonly", "readonly");
                                node.SetAttributeValue("tabindex", "-1");
                                break;

                            case "select":
                                // node is a select drop down list
                                var xPathValue = value?.Replace("'", "&#39;") ?? "";
                                // Get the option node corresponding the parameter value
                                var option = node.SelectSingleNode("option[@value='" + xPathValue + "']");

                                if (option != null)
                                {
                                    // Clean all selected option of the option list
                                    var optionNodes = node.SelectNodes("option");
                                    foreach (var optionNode in optionNodes)
                                    {
                                        optionNode.Attributes.Remove("selected");
                                    }
                                }

                                option?.SetAttributeValue("selected", "selected");
                                node.SetAttributeValue("readonly", "readonly");
                                node.SetAttributeValue("disabled", "disabled");
                                break;

                            case "table":
                                // There is no value check here: an empty value unchecks every
                                // matched input that has a non-empty value attribute.
                                var checkBoxNodes =
                                    node.SelectNodes(".//input[contains(@name,'" + param.Name + "')]");
                                if (checkBoxNodes != null && checkBoxNodes.Count > 0)
                                {
                                    foreach (var checkBox in checkBoxNodes)
                                    {
                                        if (checkBox.GetAttributeValue("value", "") != value)
                                        {
                                            if (checkBox.GetAttributeValue("checked", false))
                                            {
                                                checkBox.Attributes["checked"].Remove();
                                            }
                                        }
                                        else
                                        {
                                            checkBox.SetAttributeValue("checked", "true");
                                        }

                                        checkBox.SetAttributeValue("disabled", "disabled");
                                        checkBox.SetAttributeValue("readonly", "readonly");
                                    }
                                }

                                break;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Builds the markup that replaces a file field. It keeps the node's id, title and class so
        /// that styling and id lookups still apply. The node must carry title and class attributes,
        /// because their Value is read without a null check. The link targets the portal's download
        /// query for this process instance, activity instance and parameter name.
        /// </summary>
        private static string GetFileDownloadLinkHtml(int processInstanceId, int activityInstanceId,
            ContextParameter param,
            HtmlNode node, string userLanguage, string portalUrl)
        {
            var spanId = node.Id;
            var spanTitle = node.Attributes["title"].Value;
            var spanClass = node.Attributes["class"].Value;
            // Uses &amp; separators because the URL is written into an href attribute; a browser
            // decodes them back to &.
            var url = string.Format(
                "{0}?QUERY=DOWNLOAD&amp;ID_PROCESS_INST={1}&amp;ID_ACTIVITY_INST={2}&amp;PARAM_NAME={3}&amp;ATTACHMENT=N",
                portalUrl, processInstanceId, activityInstanceId, param.Name);
            // "fr", "fr-FR" and "FR-ca" all give "Octets"; any other language gives "Bytes".
            var bytes = userLanguage.StartsWith("fr", StringComparison.InvariantCultureIgnoreCase)
                ? "Octets"
                : "Bytes";
            var fileRef = (ContextFileReference)param.Value;
            // Only the file name is HTML-encoded; id, title, class and url are inserted as they
            // are. The result ends like "report.pdf</a><span class="Link"> (2048
            // Bytes)</span></span>".
            return "<span id=\"" + spanId + "\" title=\"" + spanTitle + "\" class=\"" +
                   spanClass + "\">" + "<a" + " class=\"Link\"" +
                   " href=\"" + url + "\"" + " target=\"_blank\"" + ">" +
                   WebUtility.HtmlEncode(fileRef.Name) + "</a>" +
                   string.Format("<span class=\"Link\"> ({0} {1})</span>", fileRef.Size, bytes) + "</span>";
        }

        /// <summary>
        /// Describes the saved archive file for the action context. The file must exist, because
        /// FileInfo.Length is read.
        /// </summary>
        private static ContextFileReference GetFormArchiveFileContextFileReference(string filePath)
        {
            string downloadName = null;
            // EndsWith here is case-sensitive, so a path ending in ".HTM", or any other extension,
            // leaves Name null.
            if (filePath.EndsWith("htm") || filePath.EndsWith("html"))
            {
                downloadName = "form_archive.htm";
            }

            // The content type is octet-stream whatever the extension.
            const string mimeType = "application/octet-stream";
            var fileRef = new ContextFileReference();
            var fileInfo = new FileInfo(filePath);
            fileRef.Name = downloadName;
            fileRef.Size = fileInfo.Length;
            // OriginalPath and Path both point to the saved file's full path.
            fileRef.OriginalPath = fileInfo.FullName;
            fileRef.DateLastModified = fileInfo.LastWriteTimeUtc;
            fileRef.ContentType = mimeType;
            fileRef.Path = fileInfo.FullName;
            return fileRef;
        }
    }
}
