/*
 * Merges context parameters into a form-data XML file and points the context's FORM_DATA entry at
 * a fresh copy. UpdateFormData either seeds a new DataSet from the filtered context through
 * InitFormData, or reads the referenced file, writes each non-file parameter into row 0 of Table1
 * and adds back to the filtered context any columns it lacks. In both cases the DataSet is written
 * with its schema to a GUID-named file in formFolderPath. GetFormDataFileContextFileReference
 * describes that file, and the context is saved with Update; the input file is only read.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;
using Newtonsoft.Json;
using System.Web.UI;

namespace DalviVio.My.Data
{
    public class FormDataHelper
    {
        /// <summary>
        /// Requires a FORM_DATA parameter whose value is a ContextFileReference. filteredContext
        /// supplies the values and, on the read path, also gains parameters for columns found only
        /// in the file.
        /// </summary>
        public static void UpdateFormData(ContextParameters actionContext, ContextParameters filteredContext, string formFolderPath)
        {
            if (!actionContext.Contains("FORM_DATA"))
            {
                throw new InvalidOperationException("The context doesn't contain the form data.");
            }

            var formDataXmlContextFileReference = (ContextFileReference)actionContext["FORM_DATA"].Value;

            DataSet formData = new DataSet();
            string formDataFilePath;
            // A null Path means no form-data file exists yet, so the DataSet is built only from
            // the context and nothing is merged back into filteredContext.
            if (formDataXmlContextFileReference.Path == null)
            {
                InitFormData(formData, filteredContext);

                // creating path for temporary file containing formData
                try
                {
                    // CreateDirectory also succeeds when the folder already exists; any failure is
                    // reported with a fixed message and without the original exception.
                    System.IO.Directory.CreateDirectory(formFolderPath);
                }
                catch
                {
                    throw new InvalidOperationException("Unable to generate form data temporary folder.");
                }
                // A new GUID per call gives every write its own file name, so earlier files are
                // left in place.
                formDataFilePath = formFolderPath + @"\" + Guid.NewGuid().ToString() + ".xml";
            }
            else
            {
                // reading from formData xml file
                try
                {
                    // With DTDs prohibited, a file containing a DOCTYPE throws while reading, and
                    // with no resolver no external resource is fetched; both surface as the
                    // InvalidOperationException below.
                    var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                    using (var reader = XmlReader.Create(formDataXmlContextFileReference.Path, readerSettings))
                    {
                        // ReadXml restores column types from a schema embedded in the file, as
                        // written below with WriteSchema; without one the columns are inferred.
                        formData.ReadXml(reader);
                    }

                    // A file without Table1 gets one seeded from the context, so the merge below
                    // has a Table1 to work on.
                    if (formData.Tables["Table1"] == null)
                    {
                        InitFormData(formData, filteredContext);
                    }
                        
                }
                catch (Exception exception)
                {
                    throw new InvalidOperationException("Unable to read form data xml file", exception);
                }

                // editing formData context
                foreach (var parameter in filteredContext)
                {
                    // File references are never stored in the table; they live only in the
                    // context.
                    if(parameter.Type != typeof(ContextFileReference))
                    {
                        // The direct assignment throws when the column is missing or the value
                        // doesn't fit the column's type. The catch then adds a missing column and
                        // assigns again, and any second failure is swallowed, leaving that
                        // parameter out of the row. Existing columns keep their type.
                        try
                        {
                            // insert to column if column exists
                            formData.Tables["Table1"].Rows[0][parameter.Name] = filteredContext[parameter.Name].Value;
                        }
                        catch
                        {
                            // create column and insert value if column doesn't exist
                            try
                            {
                                if (!formData.Tables["Table1"].Columns.Contains(parameter.Name))
                                {
                                    // DateTime columns use Utc mode so the written XML holds UTC
                                    // values, matching the ToUniversalTime conversion below.
                                    if(parameter.Type == typeof(DateTime))
                                    {
                                        var dtColumn = new DataColumn(parameter.Name, typeof(DateTime)) { DateTimeMode = DataSetDateTime.Utc};
                                        formData.Tables["Table1"].Columns.Add(dtColumn);
                                    } 
                                    else
                                    {
                                        formData.Tables["Table1"].Columns.Add(parameter.Name, parameter.Type);
                                    }
                                }

                                if(parameter.Type == typeof(DateTime)) {
                                    // A null DateTime is not assigned, so the cell keeps its
                                    // default of DBNull.
                                    if (parameter.Value != null)
                                    {
                                        formData.Tables["Table1"].Rows[0][parameter.Name] = ((DateTime?)parameter.Value).Value.ToUniversalTime();
                                    }
                                } else
                                {
                                    formData.Tables["Table1"].Rows[0][parameter.Name] = parameter.Value;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                // replenish context to match formData
                foreach (DataColumn column in formData.Tables["Table1"].Columns) {
                    // Columns whose names contain _LABEL or SectionHeader anywhere stay in the
                    // file but are never copied into the context; e.g. Name_LABEL is skipped while
                    // Name is considered.
                    if(!column.ColumnName.Contains("_LABEL") && !column.ColumnName.Contains("SectionHeader"))
                    {
                        // Only missing parameters are added, so a context value already present is
                        // never replaced by the file's value.
                        if (!filteredContext.Contains(column.ColumnName))
                        {
                            // Decimal columns become double parameters and every other column type
                            // is used as is; the value is row 0's cell, which may be DBNull.
                            var type = column.DataType == typeof(decimal) ? typeof(double) : column.DataType;
                            var parameter = new ContextParameter(type) { Name = column.ColumnName, Value = formData.Tables["Table1"].Rows[0][column.ColumnName] };

                            filteredContext.Add(parameter);
                        }
                    }
                }

                // create temporary path for formdata to be stores, override original formData content
                try
                {
                    System.IO.Directory.CreateDirectory(formFolderPath);
                }
                catch
                {
                    throw new InvalidOperationException("Unable to generate form data temporary folder.");
                }
                // The new name keeps the source file's extension. A source named form.XML
                // therefore yields a .XML file, and the reference built below gets no name or
                // content type for it, because that check is case-sensitive.
                formDataFilePath = formFolderPath + @"\" + Guid.NewGuid().ToString() + Path.GetExtension(formDataXmlContextFileReference.Path);
            }
                        
            // write formData to temporary file
            try
            {
                // WriteSchema embeds the table schema so a later read restores column types such
                // as the Utc DateTime columns.
                formData.WriteXml(formDataFilePath, XmlWriteMode.WriteSchema);

                // write into context, formData xml
                var formDataFileContextFileReference = GetFormDataFileContextFileReference(formDataFilePath);

                // The context now points at the new file and Update persists that; a failure in
                // any of these steps is reported as a write failure.
                actionContext["FORM_DATA"].Value = formDataFileContextFileReference;
                actionContext.Update();
            }
            catch
            {
                throw new InvalidOperationException("Unable to write temporary form data xml file to disk.");
            }
        }

        /// <summary>
        /// Ensures Table1 exists and appends one new row filled from every non-file parameter,
        /// adding typed columns as needed. A parameter that fails to add or convert is skipped, yet
        /// the row is still added, so Rows[0] exists afterwards even with no parameters.
        /// </summary>
        private static void InitFormData(DataSet formData, ContextParameters parameters)
        {
            if (!formData.Tables.Contains("Table1"))
            {
                formData.Tables.Add("Table1");
            }
            // Creates new row for the form data table
            var tempDataRow = formData.Tables["Table1"].NewRow();

            foreach (var parameter in parameters)
            {
                if (parameter.Type != typeof(ContextFileReference))
                {
                    try
                    {

                        if (!formData.Tables["Table1"].Columns.Contains(parameter.Name))
                        {
                            if (parameter.Type == typeof(DateTime))
                            {
                                var dtColumn = new DataColumn(parameter.Name, typeof(DateTime)) { DateTimeMode = DataSetDateTime.Utc };
                                formData.Tables["Table1"].Columns.Add(dtColumn);
                            }
                             else
                            {
                                formData.Tables["Table1"].Columns.Add(parameter.Name, parameter.Type);
                            }
                        }


                        if (parameter.Type == typeof(DateTime))
                        {
                            if (parameter.Value != null)
                            {
                                tempDataRow[parameter.Name] = ((DateTime?)parameter.Value).Value.ToUniversalTime();
                            }
                        }
                        else
                        {
                            tempDataRow[parameter.Name] = parameter.Value;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            formData.Tables["Table1"].Rows.Add(tempDataRow);
        }

        private static ContextFileReference GetFormDataFileContextFileReference(string filePath)
        {
            string contentType = null;
            string fileName = null;


            // Only paths ending in lower-case xml get the dataOUT.xml name and application/xml
            // type; others keep null for both.
            if (filePath.EndsWith("xml"))
            {
                contentType = "application/xml";
                fileName = "dataOUT.xml";
            }

            var contextFileReference = new ContextFileReference();
            var fileInfo = new FileInfo(filePath);
            contextFileReference.Name = fileName;
            // Size and timestamp are read from disk after the write, so they describe the new
            // file.
            contextFileReference.Size = fileInfo.Length;
            contextFileReference.OriginalPath = fileInfo.FullName;
            contextFileReference.DateLastModified = fileInfo.LastWriteTimeUtc;
            contextFileReference.ContentType = contentType;
            contextFileReference.Path = fileInfo.FullName;
            return contextFileReference;
        }
    }
}
