using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Web;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DalviVio.My.Data
{
	/// <summary>
	/// The utility class for the context.
	/// </summary>
	public class ContextHelper
	{
		#region Constants
		/// <summary>
		/// The iso8601 pattern to use for parsing and formatting DateTimes as strings
		/// </summary>
		private const string Iso8601Pattern = "yyyy-MM-dd'T'HH:mm:ss'Z'";
		#endregion // Constants

		#region Functions
		/// <summary>
		/// Gets an empty context (XML format.)
		/// </summary>
		/// <returns>The empty context.</returns>
		public static DataSet GetEmptyContext()
		{
			DataSet Context = new DataSet();

			// Create the 'parameter' table.
			Context.Tables.Add("parameter");
			Context.Tables["parameter"].Columns.Add("name", typeof(string));
			Context.Tables["parameter"].Columns.Add("dataType", typeof(string));
			Context.Tables["parameter"].Columns.Add("direction", typeof(string));
			Context.Tables["parameter"].Columns.Add("textValue", typeof(string));
			Context.Tables["parameter"].Columns.Add("numericValue", typeof(double));
			Context.Tables["parameter"].Columns.Add("dateTimeValue", typeof(DateTime));
			Context.Tables["parameter"].Columns.Add("fileName", typeof(string));
			Context.Tables["parameter"].Columns.Add("fileSize", typeof(double));
			Context.Tables["parameter"].Columns.Add("fileContentType", typeof(string));
			Context.Tables["parameter"].Columns.Add("fileDescription", typeof(string));
			Context.Tables["parameter"].Columns.Add("fileOriginalPath", typeof(string));
			Context.Tables["parameter"].Columns.Add("fileDateLastModified", typeof(DateTime));
			Context.Tables["parameter"].Columns.Add("filePath", typeof(string));

			// Set the dateTime columns as UTC dates.
			Context.Tables["parameter"].Columns["dateTimeValue"].DateTimeMode = DataSetDateTime.Utc;
			Context.Tables["parameter"].Columns["fileDateLastModified"].DateTimeMode = DataSetDateTime.Utc;

			// Create the 'session' table.
			Context.Tables.Add("session");
			Context.Tables["session"].Columns.Add("replyTo", typeof(string));
			Context.Tables["session"].Columns.Add("processInstanceId", typeof(double));
			Context.Tables["session"].Columns.Add("activityInstanceId", typeof(double));
			Context.Tables["session"].Columns.Add("culture", typeof(string));
			Context.Tables["session"].Columns.Add("timeZone", typeof(string));
			Context.Tables["session"].Columns.Add("instancePath", typeof(string));
			Context.Tables["session"].Columns.Add("encodingType", typeof(string));
			Context.Tables["session"].Columns.Add("target", typeof(string));

			return Context;
		}

		/// <summary>
		/// Converts the specified XML string context to a dataset context.
		/// </summary>        
		/// <param name="xml">The XML context in string format.</param>
		/// <returns>The dataset context.</returns>
		public static DataSet GetContextFromXml(string xml)
		{
			DataSet contextDataSet;

			try
			{
				contextDataSet = GetEmptyContext();

				// Parse the XML structure.
				XmlDocument contextXmlDocument = new XmlDocument();
				// Clearing the resolver means LoadXml never fetches external DTDs or entities that
				// the context XML references.
				contextXmlDocument.XmlResolver = null;
				contextXmlDocument.LoadXml(xml);

				// Get the namespace from the root and read the data using the XmlReader.
				XmlNodeReader reader = new XmlNodeReader(contextXmlDocument);
				// ReadXml in IgnoreSchema mode keeps only elements that match the dataset's tables
				// in its namespace. Taking the namespace from the root element lets a namespaced
				// document still fill the 'parameter' and 'session' tables.
				contextDataSet.Namespace = contextXmlDocument.DocumentElement?.NamespaceURI;
				// IgnoreSchema drops any inline schema and any elements or columns that
				// GetEmptyContext does not define, so the column types stay fixed.
				contextDataSet.ReadXml(reader, XmlReadMode.IgnoreSchema);
			}
			catch (Exception)
			{
				// Every failure, including malformed XML, is reported with this one message, and
				// the inner exception is not attached.
				throw new Exception("Workflow Context : Invalid dataset");
			}

			return contextDataSet;
		}

		/// <summary>
		/// Converts the specified JSON string context to a dataset context.
		/// </summary>
		/// <param name="json">The JSON context in string format.</param>
		/// <returns>The dataset context.</returns>
		public static DataSet GetContextFromJson(string json)
		{
			// This only checks the outer brackets. Malformed content inside them still throws,
			// from DeserializeObject.
			if (!IsJson(json))
			{
				throw new Exception("Context error: The json string is not a valid JSON structure.");
			}

			DataSet contextDataSet = GetEmptyContext();

			// Nested JSON objects and arrays arrive as JToken values, not as dictionaries, so only
			// top-level keys are looked up below.
			Dictionary<string, object> dynamicContext = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);

			if (!HasProperty(dynamicContext, "parameters"))
			{
				return contextDataSet;
			}

			JArray parameters = (JArray)JToken.FromObject(dynamicContext["parameters"]);

			if (parameters.Count == 0)
			{
				return contextDataSet;
			}

			// Parse the 'parameters' array.
			foreach (dynamic parameter in parameters)
			{
				DataRow parameterRow = contextDataSet.Tables["parameter"].NewRow();
				parameterRow["name"] = parameter.name;
				parameterRow["dataType"] = parameter.dataType;
				parameterRow["direction"] = parameter.direction;

				// Check the data type to set the corresponding parameter value.
				if (parameter.dataType == "TEXT")
				{
					if (parameter.textValue != null)
					{
						parameterRow["textValue"] = parameter.textValue;
					}
					else
					{
						parameterRow["textValue"] = DBNull.Value;
					}
				}
				else if (parameter.dataType == "NUMERIC")
				{
					if (parameter.numericValue != null)
					{
						parameterRow["numericValue"] = parameter.numericValue;
					}
					else
					{
						parameterRow["numericValue"] = DBNull.Value;
					}
				}
				else if (parameter.dataType == "DATETIME")
				{
					if (parameter.dateTimeValue != null)
					{
						parameterRow["dateTimeValue"] = parameter.dateTimeValue;
					}
					else
					{
						parameterRow["dateTimeValue"] = DBNull.Value;
					}
				}
				else if (parameter.dataType == "FILE")
				{
					// A FILE parameter without fileValue is still added, with every file column
					// left DBNull.
					if (parameter.fileValue != null)
					{
						string fileUrl = parameter.fileValue.url;
						// A relative or malformed URL throws UriFormatException here. It is not
						// wrapped in a context error.
						Uri uri = new Uri(fileUrl);
						// Only file: URLs are accepted. Any other scheme is rejected at the else
						// branch.
						if (uri.IsFile)
						{
							if (File.Exists(uri.LocalPath) == false)
							{
								throw new Exception("Context error: The specified file '" + uri.LocalPath + "' does not exist.");
							}

							FileInfo fileInfo = new FileInfo(uri.LocalPath);

							// Compare the sizes
							if (parameter.fileValue.size != null && fileInfo.Length != Convert.ToInt64(parameter.fileValue.size))
							{
								throw new Exception("Context error: The specified file size is not the actual file size.");
							}
							else
							{
								if (parameter.fileValue.name != null)
								{
									parameterRow["fileName"] = parameter.fileValue.name;
								}
								else
								{
									parameterRow["fileName"] = fileInfo.Name;
								}

								// The stored size always comes from the file on disk, never from
								// the JSON.
								parameterRow["fileSize"] = fileInfo.Length;
								if (parameter.fileValue.contentType != null)
								{
									parameterRow["fileContentType"] = parameter.fileValue.contentType;
								}
								else
								{
									// The MIME type is derived from the file extension only.
									parameterRow["fileContentType"] = MimeMapping.GetMimeMapping(fileInfo.Name);
								}

								// Both path columns hold the resolved local full path, so the
								// original path is not kept separately.
								parameterRow["fileOriginalPath"] = fileInfo.FullName;
								parameterRow["filePath"] = fileInfo.FullName;

								if (parameter.fileValue.description != null)
								{
									parameterRow["fileDescription"] = parameter.fileValue.description;
								}
								else
								{
									parameterRow["fileDescription"] = DBNull.Value;
								}

								if (parameter.fileValue.updatedAt != null)
								{
									parameterRow["fileDateLastModified"] = parameter.fileValue.updatedAt;
								}
								else
								{
									parameterRow["fileDateLastModified"] = DBNull.Value;
								}
							}
						}
						else
						{
							throw new Exception("Context error: The specified file URL '" + fileUrl + "' is not supported.");
						}
					}
				}

				// The row is added even when dataType is unknown or the value is absent. Name,
				// dataType and direction are always kept.
				contextDataSet.Tables["parameter"].Rows.Add(parameterRow);
			}

			// Parse the 'session' object.
			if (HasProperty(dynamicContext, "replyToUrl") || HasProperty(dynamicContext, "processInstanceId") ||
				 HasProperty(dynamicContext, "activityInstanceId"))
			{
				DataRow sessionRow = contextDataSet.Tables["session"].NewRow();
				if (HasProperty(dynamicContext, "replyToUrl"))
				{
					sessionRow["replyTo"] = dynamicContext["replyToUrl"];
				}

				if (HasProperty(dynamicContext, "processInstanceId"))
				{
					// JSON integers arrive as Int64 and are stored in the double column.
					sessionRow["processInstanceId"] = dynamicContext["processInstanceId"];
				}

				if (HasProperty(dynamicContext, "activityInstanceId"))
				{
					sessionRow["activityInstanceId"] = dynamicContext["activityInstanceId"];
				}

				contextDataSet.Tables["session"].Rows.Add(sessionRow);
			}

			return contextDataSet;
		}

		/// <summary>
		/// Gets the XML from a context dataset.
		/// </summary>
		/// <param name="context">The context dataset.</param>
		/// <returns>The XML string.</returns>
		public static string GetXmlFromContext(DataSet context)
		{
			return GetXmlFromContext(context, false);
		}

		/// <summary>
		/// Gets XML from a context dataset.
		/// </summary>
		/// <param name="context">The context dataset.</param>
		/// <param name="isWithSchema">if set to <c>true</c> [is with schema].</param>
		/// <returns>The XML string.</returns>
		public static string GetXmlFromContext(DataSet context, bool isWithSchema)
		{
			string xmlContext;
			using (StringWriter sw = new StringWriter())
			{
				// WriteSchema embeds the XSD so the column types travel with the data.
				// GetContextFromXml ignores that schema and relies on GetEmptyContext instead.
				context.WriteXml(sw, isWithSchema ? XmlWriteMode.WriteSchema : XmlWriteMode.IgnoreSchema);
				xmlContext = sw.ToString();
			}

			return xmlContext;
		}

		/// <summary>
		/// Converts the specified context to JSON string format
		/// </summary>
		/// <param name="context">The context in dataset format.</param>
		/// <returns>The context in JSON string format.</returns>
		public static string GetJsonFromContext(DataSet context)
		{
			JsonContext jsonContext = new JsonContext();

			// Without a 'parameter' table the result is null, not an empty JSON object.
			if (!context.Tables.Contains("parameter"))
			{
				return null;
			}

			try
			{
				// Get the parameters
				foreach (DataRow parameterRow in context.Tables["parameter"].Rows)
				{
					JsonParameter jsonParameter = new JsonParameter();
					// The type match is case-insensitive. An unknown type emits only name,
					// dataType and direction.
					switch (parameterRow["dataType"].ToString().ToUpper())
					{
						case "TEXT":
							if (parameterRow["textValue"] != DBNull.Value)
							{
								jsonParameter.textValue = (string)parameterRow["textValue"];
							}

							break;
						case "NUMERIC":
							if (parameterRow["numericValue"] != DBNull.Value)
							{
								jsonParameter.numericValue = (double)parameterRow["numericValue"];
							}

							break;
						case "DATETIME":
							if (parameterRow["dateTimeValue"] != DBNull.Value)
							{
								// The pattern writes a literal Z without converting the value, so
								// the output is correct only because the column holds UTC values.
								// For example, 15:30:00 UTC is written as ...T15:30:00Z.
								jsonParameter.dateTimeValue = ((DateTime)parameterRow["dateTimeValue"]).ToString(Iso8601Pattern, CultureInfo.InvariantCulture);
							}

							break;
						case "FILE":
							// Whenever filePath is set, fileSize, fileName and fileContentType
							// must be non-null, because they are cast directly. GetContextFromJson
							// always fills them together.
							if (parameterRow["filePath"] != DBNull.Value)
							{
								string filePath = (string)parameterRow["filePath"];
								long fileSize = Convert.ToInt64(parameterRow["fileSize"]);
								string fileName = (string)parameterRow["fileName"];
								string fileContentType = (string)parameterRow["fileContentType"];

								JsonFileParameter jsonFileParameter = new JsonFileParameter() { name = fileName, size = fileSize, contentType = fileContentType };
								if (parameterRow["fileDescription"] != DBNull.Value)
								{
									jsonFileParameter.description = (string)parameterRow["fileDescription"];
								}

								if (parameterRow["fileDateLastModified"] != DBNull.Value)
								{
									jsonFileParameter.updatedAt = ((DateTime)parameterRow["fileDateLastModified"]).ToString(Iso8601Pattern, CultureInfo.InvariantCulture);
								}

								// Convert the file to URL format.
								Uri uri = new Uri(filePath);
								string fileUrl = uri.AbsoluteUri;
								jsonFileParameter.url = fileUrl;

								jsonParameter.fileValue = jsonFileParameter;
							}

							break;
					}

					// name, dataType and direction must be non-null, because they are cast
					// straight to string.
					jsonParameter.name = (string)parameterRow["name"];
					jsonParameter.dataType = (string)parameterRow["dataType"];
					jsonParameter.direction = (string)parameterRow["direction"];
					jsonContext.parameters.Add(jsonParameter);
				}

				// Parse the 'session'
				if (context.Tables.Contains("session") && context.Tables["session"].Rows.Count != 0)
				{
					// Only the first session row is read, and any further rows are ignored.
					if (context.Tables["session"].Rows[0]["replyTo"] != DBNull.Value && !string.IsNullOrEmpty((string)context.Tables["session"].Rows[0]["replyTo"]))
					{
						jsonContext.replyToUrl = DataAccess.GetStringFieldValue(context.Tables["session"].Rows[0], "replyTo");
					}

					if (context.Tables["session"].Rows[0]["processInstanceId"] != DBNull.Value)
					{
						jsonContext.processInstanceId = DataAccess.GetInt32FieldValue(context.Tables["session"].Rows[0], "processInstanceId", -1);
					}

					if (context.Tables["session"].Rows[0]["activityInstanceId"] != DBNull.Value)
					{
						jsonContext.activityInstanceId = DataAccess.GetInt32FieldValue(context.Tables["session"].Rows[0], "activityInstanceId", -1);
					}
				}
			}
			catch (Exception ex)
			{
				// Unlike the XML path, the original exception is kept as the inner exception.
				throw new Exception("An error occurred when converting the context to JSON string", ex);
			}

			// Serialize and return the JSON context
			return JsonConvert.SerializeObject(jsonContext, Newtonsoft.Json.Formatting.Indented, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore });
		}

		/// <summary>
		/// Verifies that a string is in valid JSON format.
		/// </summary>
		/// <param name="input">The JSON string.</param>
		/// <returns>True if the string is in valid JSON format.</returns>
		public static bool IsJson(string input)
		{
			// A null input throws here. Surrounding whitespace is ignored, so "  {}  " counts as
			// JSON, while "{a" does not.
			input = input.Trim();
			return (input.StartsWith("{") && input.EndsWith("}")) || (input.StartsWith("[") && input.EndsWith("]"));
		}

		/// <summary>
		/// Gets the parameter value.
		/// </summary>
		/// <param name="context">The process instance context.</param>
		/// <param name="name">The parameter name.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns>The parameter value.</returns>
		public static string GetParameterValue(ContextParameters context, string name, string defaultValue)
		{
			// A parameter that is missing, has no value, or holds null returns the default.
			if (context.Contains(name) == false || context[name].HasValue == false || context[name].Value == null)
			{
				return defaultValue;
			}

			return Convert.ToString(context[name].Value);
		}

		/// <summary>
		/// Gets the parameter value.
		/// </summary>
		/// <param name="context">The process instance context.</param>
		/// <param name="name">The parameter name.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns>The parameter value.</returns>
		public static int GetParameterValue(ContextParameters context, string name, int defaultValue)
		{
			if (context.Contains(name) == false || context[name].HasValue == false || context[name].Value == null)
			{
				return defaultValue;
			}

			// The value is parsed as text, so "3.5" or "abc" fall back to the default instead of
			// throwing.
			if (int.TryParse(Convert.ToString(context[name].Value), out int result))
			{
				return result;
			}

			return defaultValue;
		}

		/// <summary>
		/// Gets the parameter value.
		/// </summary>
		/// <param name="context">The process instance context.</param>
		/// <param name="name">The parameter name.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns>The parameter value.</returns>
		public static double GetParameterValue(ContextParameters context, string name, double defaultValue)
		{
			if (context.Contains(name) == false || context[name].HasValue == false || context[name].Value == null)
			{
				return defaultValue;
			}

			// Parsing uses the current culture, so whether "1,5" parses depends on it.
			if (double.TryParse(Convert.ToString(context[name].Value), out double result))
			{
				return result;
			}

			return defaultValue;
		}

		/// <summary>
		/// Gets the parameter value.
		/// </summary>
		/// <param name="context">The process instance context.</param>
		/// <param name="name">The parameter name.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns>The parameter value.</returns>
		public static DateTime GetParameterValue(ContextParameters context, string name, DateTime defaultValue)
		{
			if (context.Contains(name) == false || context[name].HasValue == false || context[name].Value == null)
			{
				return defaultValue;
			}

			// Parsing uses the current culture and does not force UTC.
			if (DateTime.TryParse(Convert.ToString(context[name].Value), out DateTime result))
			{
				return result;
			}

			return defaultValue;
		}

		/// <summary>
		/// Gets the parameter value.
		/// </summary>
		/// <param name="context">The process instance context.</param>
		/// <param name="name">The parameter name.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns>The parameter value.</returns>
		public static bool GetParameterValue(ContextParameters context, string name, bool defaultValue)
		{
			if (context.Contains(name) == false || context[name].HasValue == false || context[name].Value == null)
			{
				return defaultValue;
			}

			// Only "Y" in any case is true. Any other stored value, including "true", gives false,
			// and the default applies only when there is no value.
			return context[name].Value.ToString().ToUpperInvariant() == "Y";
		}

		/// <summary>
		/// Gets the parameter value.
		/// </summary>
		/// <param name="context">The process instance context.</param>
		/// <param name="name">The parameter name.</param>
		/// <param name="defaultValue">The default value.</param>
		/// <returns>The parameter value.</returns>
		public static ContextFileReference GetParameterValue(ContextParameters context, string name, ContextFileReference defaultValue)
		{
			if (context.Contains(name) == false || context[name].HasValue == false || context[name].Value == null)
			{
				return defaultValue;
			}

			// This is a direct cast, so a value of another type throws InvalidCastException.
			return (ContextFileReference)context[name].Value;
		}

		/// <summary>
		/// Sets the parameter value.
		/// </summary>
		/// <param name="context">The process instance context.</param>
		/// <param name="name">The parameter name.</param>
		/// <param name="value">The parameter value.</param>
		public static void SetParameterValue(ContextParameters context, string name, object value)
		{
			// An unknown name is silently ignored and never added.
			if (context.Contains(name))
			{
				context[name].Value = value;
			}
		}

		/// <summary>
		/// Updates the process context while keeping the original parameter direction.
		/// </summary>
		/// <param name="source">The source context parameters.</param>
		/// <param name="destination">The destination context parameters.</param>		
		public static void UpdateContextParameters(ContextParameters source, ContextParameters destination)
		{
			// Passes false, so the direction from the source replaces the destination's direction.
			UpdateContextParameters(source, destination, false);
		}

		/// <summary>
		/// Updates the process context.
		/// </summary>
		/// <param name="source">The source context parameters.</param>
		/// <param name="destination">The destination context parameters.</param>
		/// <param name="keepParameterDirection">if set to <c>true</c>[keep parameter direction].</param>		
		public static void UpdateContextParameters(ContextParameters source, ContextParameters destination, bool keepParameterDirection)
		{
			foreach (ContextParameter parameter in source)
			{
				if (destination.Contains(parameter.Name))
				{
					// The direction is read before Remove, because the destination entry is gone
					// afterwards.
					ContextParameter.Directions currentDirection = destination[parameter.Name].Direction;
					destination.Remove(parameter.Name);
					destination.Add(parameter);

					if (keepParameterDirection == true)
					{
						destination[parameter.Name].Direction = currentDirection;
					}
				}
				else
				{
					// Parameters processed before this one have already been replaced, and Update
					// is not reached.
					throw new InvalidOperationException("Workflow context parameter '" + parameter.Name + "' does not exist.");
				}
			}

			destination.Update();
		}

		/// <summary>
		/// Returns whether the dynamic object has the specified property.
		/// </summary>
		/// <param name="dynamicObject">The dynamic object.</param>
		/// <param name="propertyName">The property name.</param>
		/// <returns>True if the dynamic object has the specified property set.</returns>
		private static bool HasProperty(dynamic dynamicObject, string propertyName)
		{
			if (dynamicObject == null)
			{
				return false;
			}

			// The object must be an IDictionary<string, object>, or this cast throws.
			IDictionary<string, object> dic = (IDictionary<string, object>)dynamicObject;
			// A dotted name such as "a.b" is true only if "a" holds an IDictionary<string, object>
			// that contains "b". The walk stops at any other value type.
			if (propertyName.Contains("."))
			{
				bool hasProperty = false;
				string[] nestedPropertyArray = propertyName.Split('.');
				for (int i = 0; i < nestedPropertyArray.Length; i++)
				{
					if (dic.ContainsKey(nestedPropertyArray[i]) == false)
					{
						break;
					}

					if (i == nestedPropertyArray.Length - 1)
					{
						hasProperty = true;
					}
					else if (dic[nestedPropertyArray[i]] is IDictionary<string, object>)
					{
						dic = (IDictionary<string, object>)dic[nestedPropertyArray[i]];
					}
					else
					{
						break;
					}
				}

				return hasProperty;
			}
			else
			{
				return dic.ContainsKey(propertyName);
			}
		}
		#endregion // Functions

		#region Obsolete methods
		/// <summary>
		/// Gets an empty dataset context.
		/// </summary>
		/// <returns>The empty context.</returns>
		[Obsolete("This method is obsolete. Use GetEmptyContext instead.", false)]
		public static DataSet GetEmptyDataSetContext()
		{
			return GetEmptyContext();
		}

		/// <summary>
		/// Converts the workflow context xml to a dataset context.
		/// </summary>        
		/// <param name="workflowContext">The workflow context in xml format.</param>
		/// <returns>The dataset context.</returns>
		[Obsolete("This method is obsolete. Use GetContextFromXml instead.", false)]
		public static DataSet ConvertXmlContextToDataSet(string workflowContext)
		{
			return GetContextFromXml(workflowContext);
		}

		/// <summary>
		/// Converts the specified context to JSON string format
		/// </summary>
		/// <param name="context">The context in dataset format.</param>
		/// <returns>The context in JSON string format.</returns>
		[Obsolete("This method is obsolete. Use GetJsonFromContext instead.", false)]
		public static string ConvertContextToJsonString(DataSet context)
		{
			return GetJsonFromContext(context);
		}
		#endregion // Obsolete methods
	}
}
