/*
 * Wraps a DataSet context whose "parameter" table holds one row per parameter, and exposes those
 * rows as a name-keyed dictionary of ContextParameter objects. The DataSet comes from XML, JSON,
 * an XmlDocument or an empty template. The constructor keeps an untouched original and a working
 * copy, and builds the dictionary from the working copy. Filters only remove dictionary entries.
 * Update writes the dictionary back into the working DataSet, and Save, GetXml and GetJson
 * serialize that working DataSet. Changes to parameters therefore reach output only after an
 * Update call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Xml;

namespace DalviVio.My.Data
{
	public class ContextParameters : IEnumerable, IDisposable
	{
		public enum ContextFormat
		{
			DataSet,
			Json
		}

		public enum CriteriaTypes
		{
			Name,
			Type,
			Direction
		}

		public enum ComparisonOperators
		{
			Equals,
			DoesNotEqual,
			GreaterThan,
			GreaterThanOrEquals,
			LowerThan,
			LowerThanOrEquals,
			Contains,
			BeginsWith,
			EndsWith,
			IsNull,
			IsNotNull,
			In,
			NotIn,
			Between,
			RelatesTo
		}

		/// <summary>
		/// Enumerator that support iteration over a ContextParameters
		/// </summary>
		public class ContextParameterEnumerator : IEnumerator
		{
			private readonly ContextParameters contextParameters;
			/// <summary>
			/// Starts before the first item, so Current is valid only after MoveNext has returned
			/// true.
			/// </summary>
			private int position = -1;

			/// <summary>
			/// Enumerator constructor
			/// </summary>
			public ContextParameterEnumerator(ContextParameters contextParameters)
			{
				this.contextParameters = contextParameters;
			}

			/// <summary>
			/// Advances enumerator
			/// </summary>
			public bool MoveNext()
			{
				// With Count 2, MoveNext moves to positions 0 and 1, then returns false.
				if (position >= contextParameters.Count - 1) return false;
				position++;
				return true;
			}

			/// <summary>
			/// Resets position
			/// </summary>
			public void Reset()
			{
				position = -1;
			}

			/// <summary>
			/// Get current iteration ContextParameter
			/// </summary>
			public ContextParameter Current
			{
				get
				{
					// Uses the positional indexer, which walks the keys, so each read costs time
					// in proportion to the position.
					return contextParameters[position];
				}
			}

			object IEnumerator.Current
			{
				get
				{
					return contextParameters[position];
				}
			}
		}

		private bool disposed;
		/// <summary>
		/// Keyed by parameter name, so names must be unique and non-null.
		/// </summary>
		private readonly Dictionary<string, ContextParameter> contextParameters;
		/// <summary>
		/// Kept as loaded so Init and ResetFilter can rebuild from it. Only Dispose touches it
		/// afterwards.
		/// </summary>
		private readonly DataSet originalContext;
		/// <summary>
		/// The copy that Update writes to and that Save and the serializers read.
		/// </summary>
		private readonly DataSet workingContext;
		/// <summary>
		/// Set once at construction and picks the output format in Save.
		/// </summary>
		private readonly ContextFormat currentContextFormat;

		public int ProcessInstanceId
		{
			get
			{
				try
				{
					// Reads the first row of the "session" table. A missing table, row or column,
					// or a value that does not convert, gives 0.
					return Convert.ToInt32(originalContext.Tables["session"].Rows[0]["processInstanceId"]);
				}
				catch
				{
					return 0;
				}
			}
		}

		public int ActivityInstanceId
		{
			get
			{
				try
				{
					return Convert.ToInt32(originalContext.Tables["session"].Rows[0]["activityInstanceId"]);
				}
				catch
				{
					return 0;
				}
			}
		}

		public ContextParameters()
		{
			contextParameters = new Dictionary<string, ContextParameter>();
			currentContextFormat = ContextFormat.DataSet;
			originalContext = ContextHelper.GetEmptyContext();
			// No rows are read from the empty template, so Count starts at 0.
			workingContext = originalContext.Copy();
		}


		public ContextParameters(ContextFormat format)
		{
			contextParameters = new Dictionary<string, ContextParameter>();
			currentContextFormat = format;
			originalContext = ContextHelper.GetEmptyContext();
			workingContext = originalContext.Copy();
		}


		public ContextParameters(DataSet context)
		{
			contextParameters = new Dictionary<string, ContextParameter>();
			currentContextFormat = ContextFormat.DataSet;
			originalContext = context;
			workingContext = originalContext.Copy();
			InitContextParametersWithDataSetContext(workingContext);
		}


		public ContextParameters(String context)
		{
			contextParameters = new Dictionary<string, ContextParameter>();

			// Remembers the detected format, so Save writes JSON back when the input was JSON.
			if (ContextHelper.IsJson(context))
			{
				currentContextFormat = ContextFormat.Json;
				originalContext = ContextHelper.GetContextFromJson(context);
			}
			else
			{
				currentContextFormat = ContextFormat.DataSet;
				originalContext = ContextHelper.GetContextFromXml(context);
			}

			workingContext = originalContext.Copy();
			InitContextParametersWithDataSetContext(workingContext);
		}


		public ContextParameters(XmlDocument context)
		{
			contextParameters = new Dictionary<string, ContextParameter>();
			currentContextFormat = ContextFormat.DataSet;
			originalContext = ContextHelper.GetContextFromXml(context.OuterXml);
			workingContext = originalContext.Copy();
			InitContextParametersWithDataSetContext(workingContext);
		}

		/// <summary>
		/// Init the context.
		/// </summary>
		public void Init()
		{
			// Rebuilds from the original context, so dictionary edits and filters are discarded.
			// The working DataSet is left unchanged.
			InitContextParametersWithDataSetContext(originalContext);
		}

		/// <summary>
		/// Dispose the context
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		private void Dispose(bool disposing)
		{
			// The flag stops a second call from disposing the DataSets again.
			if (!disposed && disposing)
			{
				originalContext.Dispose();
				workingContext.Dispose();
			}

			disposed = true;
		}
		/// <summary>
		/// Gets the number of context parameters.
		/// </summary>
		public int Count
		{
			get
			{
				return contextParameters.Count;
			}
		}


		/// <summary>
		/// Gets the ContextParameter at the specified context parameter index.
		/// </summary>
		public ContextParameter this[int index]
		{
			get
			{
				// Walks the keys in the dictionary's enumeration order. An index out of range
				// returns null instead of throwing.
				int count = 0;
				foreach (String key in contextParameters.Keys)
				{
					if (count == index) return contextParameters[key];
					count++;
				}
				return null;
			}
		}


		/// <summary>
		/// Gets the ContextParameter with the specified name.
		/// </summary>
		public ContextParameter this[string contextParameterName]
		{
			get
			{
				// An unknown name throws KeyNotFoundException from the dictionary.
				return contextParameters[contextParameterName];
			}
		}


		/// <summary>
		/// Add a context parameter.
		/// </summary>
		public void Add(ContextParameter contextParameter)
		{
			// A name that is already present throws ArgumentException.
			contextParameters.Add(contextParameter.Name, contextParameter);
		}

		/// <summary>
		/// Remove a context parameter.
		/// </summary>
		public void Remove(string contextParameterName)
		{
			contextParameters.Remove(contextParameterName);
		}


		/// <summary>
		/// Indicates whether the ContextParameters contains a ContextParameter with the specified name
		/// </summary>
		public Boolean Contains(String contextParameterName)
		{
			return contextParameters.ContainsKey(contextParameterName);
		}


		/// <summary>
		/// Removes the last applied filter
		/// </summary>
		public void RemoveFilter()
		{
			// Rebuilds from the working DataSet, so the dictionary again matches the rows written
			// by the latest Update. Edits made since then are lost as well.
			InitContextParametersWithDataSetContext(workingContext);
		}


		/// <summary>
		/// Resets all applied filters
		/// </summary>
		public void ResetFilter()
		{
			// Rebuilds from the original context and ignores anything written by Update.
			InitContextParametersWithDataSetContext(originalContext);
		}


		/// <summary>
		/// Applies a Filter based on Direction
		/// </summary>
		public void ApplyFilter(ContextParameter.Directions direction, ComparisonOperators comparisonType)
		{
			// Keys are collected first because removing entries while enumerating Keys would throw
			// InvalidOperationException.
			List<String> itemsToRemove = new List<String>();
			foreach (String key in contextParameters.Keys)
			{
				ContextParameter contextParameter = contextParameters[key];
				// Only Equals keeps the matches. Any other operator keeps the non-matches. For
				// example, Directions.In with DoesNotEqual removes every In parameter.
				Boolean applyFilter = (comparisonType == ComparisonOperators.Equals) ? contextParameter.Direction == direction : contextParameter.Direction != direction;
				if (!applyFilter) itemsToRemove.Add(key);
			}
			foreach (String key in itemsToRemove)
			{
				contextParameters.Remove(key);
			}
		}


		/// <summary>
		/// Applies a Filter based on Type
		/// </summary>
		public void ApplyFilter(Type type, ComparisonOperators comparisonType)
		{
			List<String> itemsToRemove = new List<String>();
			foreach (String key in contextParameters.Keys)
			{
				ContextParameter contextParameter = contextParameters[key];
				// Types are compared exactly, with the same Equals-versus-anything-else rule as
				// the direction filter.
				Boolean applyFilter = (comparisonType == ComparisonOperators.Equals) ? contextParameter.Type == type : contextParameter.Type != type;
				if (!applyFilter) itemsToRemove.Add(key);
			}
			foreach (String key in itemsToRemove)
			{
				contextParameters.Remove(key);
			}
		}


		/// <summary>
		/// Applies a Filter based on Name
		/// </summary>
		public void ApplyFilter(String name, ComparisonOperators comparisonType)
		{
			// The parameter name is upper-cased before comparison, so the caller must pass an
			// upper-case name. For example, "CUST" with BeginsWith keeps "customerId".
			Boolean applyFilter = false;
			List<String> itemsToRemove = new List<String>();
			foreach (String key in contextParameters.Keys)
			{
				ContextParameter contextParameter = contextParameters[key];
				switch (comparisonType)
				{
					case ComparisonOperators.Equals:
						applyFilter = contextParameter.Name.ToUpper() == name; break;
					case ComparisonOperators.BeginsWith:
						applyFilter = contextParameter.Name.ToUpper().StartsWith(name); break;
					case ComparisonOperators.EndsWith:
						applyFilter = contextParameter.Name.ToUpper().EndsWith(name); break;
					case ComparisonOperators.Contains:
						applyFilter = contextParameter.Name.ToUpper().Contains(name); break;
					case ComparisonOperators.DoesNotEqual:
						applyFilter = contextParameter.Name.ToUpper() != name; break;
					default:
						break;
				}
				if (!applyFilter) itemsToRemove.Add(key);
			}
			foreach (String key in itemsToRemove)
			{
				contextParameters.Remove(key);
			}
		}


		/// <summary>
		/// Applies one or multiple Filters based on Name, Direction and Type
		/// </summary>
		public void ApplyFilter(Hashtable parameterCriteriaCollection)
		{
			// Each key must be a CriteriaTypes value, and each value an object[] of {criterion,
			// ComparisonOperators}. Filters run one after another on what remains, so they combine
			// as AND.
			foreach (CriteriaTypes criteriaType in parameterCriteriaCollection.Keys)
			{
				//Exit function if Context has no more items to filter
				if (contextParameters.Count == 0) return;

				object[] criterias = (object[])parameterCriteriaCollection[criteriaType];
				var comparisonType = (ComparisonOperators)criterias[1];

				switch (criteriaType)
				{
					case CriteriaTypes.Name:
						// Upper-casing here matches the upper-cased parameter names in the name
						// filter.
						ApplyFilter(criterias[0].ToString().ToUpper(), comparisonType); break;
					case CriteriaTypes.Type:
						ApplyFilter((Type)criterias[0], comparisonType); break;
					case CriteriaTypes.Direction:
						ApplyFilter((ContextParameter.Directions)criterias[0], comparisonType); break;
				}
			}
		}


		/// <summary>
		/// Save context to the specified file path.
		/// </summary>
		public void Save(string filePathName)
		{
			string contextAsString;
			// JSON format goes through ContextHelper. The default path uses DataSet.GetXml
			// directly rather than ContextHelper.GetXmlFromContext.
			switch (currentContextFormat)
			{
				case ContextFormat.Json:
					contextAsString = GetJson(); break;
				default:
					contextAsString = workingContext.GetXml(); break;
			}

			// Overwrites any existing file at the path.
			File.WriteAllText(filePathName, contextAsString);
		}


		/// <summary>
		/// Update the current context with all the Context Parameters added
		/// </summary>
		public void Update()
		{
			// Rewrites the whole table, so parameters removed by a filter also disappear from the
			// working context.
			UpdateDataSetContextFromContextParameters(workingContext);
		}


		/// <summary>
		/// Updates the current context for one ContextParameter having specified index.
		/// </summary>
		public void Update(int index)
		{
			var contextParameter = this[index];
			Update(contextParameter.Name);
		}


		/// <summary>
		/// Updates the current context for one ContextParameter having specified name.
		/// </summary>
		public void Update(String name)
		{
			ContextParameter contextParameter = contextParameters[name];
			// Doubling single quotes escapes the name for the RowFilter expression. For example,
			// O'Brien becomes 'O''Brien'.
			workingContext.Tables["parameter"].DefaultView.RowFilter = "name='" + name.Replace("'", "''") + "'";
			IEnumerator dataViewEnum = workingContext.Tables[0].DefaultView.GetEnumerator();
			if (dataViewEnum.MoveNext())
			{
				// A detached NewRow is filled and its ItemArray copied over the matched row.
				// AcceptChanges then marks the row unchanged.
				DataRow row = workingContext.Tables["parameter"].NewRow();
				ConvertContextParameterToDataSetDataRow(contextParameter, row);
				((DataRowView)dataViewEnum.Current).Row.ItemArray = row.ItemArray;
				((DataRowView)dataViewEnum.Current).Row.AcceptChanges();
			}
			else
			{
				// No row matched, so a new row is appended.
				DataRow row = workingContext.Tables["parameter"].NewRow();
				ConvertContextParameterToDataSetDataRow(contextParameter, row);
				workingContext.Tables[0].Rows.Add(row);
			}

			// Clears the filter so later reads of the default view see every row.
			workingContext.Tables[0].DefaultView.RowFilter = "";
		}


		public string GetXml()
		{
			return GetXml(false);
		}


		public string GetXml(bool isWithSchema)
		{
			return ContextHelper.GetXmlFromContext(workingContext, isWithSchema);
		}


		public string GetJson()
		{
			return ContextHelper.GetJsonFromContext(workingContext);
		}


		/// <summary>
		/// Init ContextParameters from a Input DataSet Context
		/// </summary>
		private void InitContextParametersWithDataSetContext(DataSet context)
		{
			// Clearing first makes each rebuild replace, not merge, the dictionary.
			contextParameters.Clear();

			using (DataView contextParameterDataView = new DataView(context.Tables["parameter"]))
			{
				if (contextParameterDataView.Count == 0) return;
				foreach (DataRowView contextParameterDataRowView in contextParameterDataView)
				{
					ContextParameter contextParameter = new ContextParameter
					{
						Name = GetStringFieldValue(contextParameterDataRowView, "name")
					};

					String directionStr = GetStringFieldValue(contextParameterDataRowView, "direction");
					// An unrecognized direction string leaves the default, In.
					switch (directionStr)
					{
						case "IN":
							contextParameter.Direction = ContextParameter.Directions.In;
							break;
						case "INOUT":
							contextParameter.Direction = ContextParameter.Directions.InOut;
							break;
						case "OUT":
							contextParameter.Direction = ContextParameter.Directions.Out;
							break;
					}

					string dataType = GetStringFieldValue(contextParameterDataRowView, "dataType");
					// An unrecognized data type leaves the defaults from the parameterless
					// constructor: string type and an empty value.
					switch (dataType)
					{
						case "TEXT":
							contextParameter.Value = GetStringFieldValue(contextParameterDataRowView, "textValue");
							contextParameter.Type = typeof(string);
							break;
						case "DATETIME":
							// A DBNull column becomes a null Value, which HasValue reports as
							// empty.
							contextParameter.Value = GetNullableDateTimeFieldValue(contextParameterDataRowView, "dateTimeValue");
							contextParameter.Type = typeof(DateTime);
							break;
						case "NUMERIC":
							contextParameter.Value = GetNullableDoubleFieldValue(contextParameterDataRowView, "numericValue");
							contextParameter.Type = typeof(double);
							break;
						case "FILE":
							// A missing fileDateLastModified becomes the current UTC time, and a
							// missing fileSize becomes 0.
							ContextFileReference fileReference = new ContextFileReference
							{
								Name = GetStringFieldValue(contextParameterDataRowView, "fileName"),
								Path = GetStringFieldValue(contextParameterDataRowView, "filePath"),
								ContentType = GetStringFieldValue(contextParameterDataRowView, "fileContentType"),
								Description = GetStringFieldValue(contextParameterDataRowView, "fileDescription"),
								OriginalPath = GetStringFieldValue(contextParameterDataRowView, "fileOriginalPath"),
								DateLastModified = GetDateTimeFieldValue(contextParameterDataRowView, "fileDateLastModified", DateTime.UtcNow),
								Size = GetDoubleFieldValue(contextParameterDataRowView, "fileSize", 0)
							};

							contextParameter.Value = fileReference;
							contextParameter.Type = typeof(ContextFileReference);
							break;
					}

					// A duplicate name across rows throws ArgumentException partway through the
					// rebuild.
					contextParameters.Add(
						GetStringFieldValue(contextParameterDataRowView, "name"),
						contextParameter);
				}
			}
		}

		/// <summary>
		/// Update DataSet Context from ContextParameters objects
		/// </summary>
		private void UpdateDataSetContextFromContextParameters(DataSet context)
		{
			// Removing every row first means the table ends with exactly one row per dictionary
			// entry.
			context.Tables["parameter"].Rows.Clear();

			foreach (string key in contextParameters.Keys)
			{
				var contextParameter = this[key];
				DataRow row = context.Tables["parameter"].NewRow();
				ConvertContextParameterToDataSetDataRow(contextParameter, row);
				context.Tables["parameter"].Rows.Add(row);
			}
		}


		/// <summary>
		/// Converts a ContextParameter to a DataRow
		/// </summary>
		private static void ConvertContextParameterToDataSetDataRow(ContextParameter currentParameter, DataRow currentRow)
		{
			currentRow["name"] = currentParameter.Name;
			// Upper-casing turns InOut into "INOUT", the same strings the loader's switch reads
			// back.
			currentRow["direction"] = currentParameter.Direction.ToString().ToUpper();

			if (currentParameter.Type == typeof(string))
			{
				currentRow["dataType"] = "TEXT";
				// Value columns are written only when HasValue is true, otherwise they keep the
				// new row's defaults.
				if (currentParameter.HasValue)
				{
					currentRow["textValue"] = currentParameter.Value;
				}
			}
			else if (currentParameter.Type == typeof(DateTime))
			{
				currentRow["dataType"] = "DATETIME";
				if (currentParameter.HasValue)
				{
					// HasValue has already ensured the value is a DateTime or a parsable string,
					// which Convert.ToDateTime accepts.
					currentRow["dateTimeValue"] = Convert.ToDateTime(currentParameter.Value);
				}
			}
			else if (currentParameter.Type == typeof(double))
			{
				currentRow["dataType"] = "NUMERIC";
				if (currentParameter.HasValue)
				{
					currentRow["numericValue"] = Convert.ToDouble(currentParameter.Value);
				}
			}
			else if (currentParameter.Type == typeof(ContextFileReference))
			{
				currentRow["dataType"] = "FILE";
				if (currentParameter.HasValue)
				{
					var fileReference = (ContextFileReference)currentParameter.Value;
					currentRow["fileName"] = fileReference.Name;
					currentRow["fileSize"] = fileReference.Size;
					currentRow["fileContentType"] = fileReference.ContentType;
					currentRow["fileDescription"] = fileReference.Description;
					currentRow["fileOriginalPath"] = fileReference.OriginalPath;
					currentRow["fileDateLastModified"] = fileReference.DateLastModified;
					currentRow["filePath"] = fileReference.Path;
				}
			}
		}


		public ContextParameterEnumerator GetEnumerator()
		{
			return new ContextParameterEnumerator(this);
		}


		IEnumerator IEnumerable.GetEnumerator()
		{
			return new ContextParameterEnumerator(this);
		}


		private static string GetStringFieldValue(DataRowView dataRowView, string fieldName)
		{
			try
			{
				// DBNull yields null through the cast. A missing column or a non-string value
				// throws and yields an empty string.
				return (String)GetFieldValue(dataRowView, fieldName);
			}
			catch
			{
				return String.Empty;
			}
		}

		private static double GetDoubleFieldValue(DataRowView dataRowView, string fieldName, double defaultValue)
		{
			return Convert.ToDouble(GetFieldValue(dataRowView, fieldName, defaultValue));
		}

		private static double? GetNullableDoubleFieldValue(DataRowView dataRowView, string fieldName)
		{
			// A stored double is returned as is. Otherwise the column is assumed to hold text,
			// such as "12.5", and is parsed.
			if (dataRowView[fieldName] == DBNull.Value) return null;
			try
			{
				return (double?)dataRowView[fieldName];
			}
			catch
			{
				return double.Parse((string)dataRowView[fieldName]);
			}
		}

		private static DateTime GetDateTimeFieldValue(DataRowView dataRowView, string fieldName, DateTime defaultValue)
		{

			try
			{
				// A stored DateTime or the DBNull default is returned directly. Any other value is
				// treated as text and parsed.
				return (DateTime)GetFieldValue(dataRowView, fieldName, defaultValue);
			}
			catch
			{
				return DateTime.Parse((string)GetFieldValue(dataRowView, fieldName, defaultValue));
			}
		}

		private static DateTime? GetNullableDateTimeFieldValue(DataRowView dataRowView, string fieldName)
		{
			if (dataRowView[fieldName] == DBNull.Value) return null;
			try
			{
				return (DateTime?)dataRowView[fieldName];
			}
			catch
			{
				return DateTime.Parse((string)dataRowView[fieldName]);
			}
		}
		private static object GetFieldValue(DataRowView dataRowView, string fieldName, object defaultValue = null)
		{
			// Comparing with DBNull.Value keeps absent values distinct from stored ones and
			// substitutes the caller's default.
			if (dataRowView[fieldName] == DBNull.Value) return defaultValue;

			return dataRowView[fieldName];
		}
	}
}
