/*
 * Loads named lists from a database and returns them as DataTables that data-bound controls can
 * consume. Each public FetchList overload runs the same steps in the same order. First,
 * FetchListDataTable reads the list's header row. It then builds the items either by merging
 * per-language item rows or by running a select command against another connection. Next comes an
 * optional filter, then an optional sort, and then trimming to the requested columns. Last, date
 * and float columns can be converted to culture-formatted strings. Connection strings from
 * configuration are cached in ConnectionDataCollection when the object is built, and every later
 * database call depends on them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace DalviVio.My.Integration
{
    /// <summary>
    /// Marked as a data object so that design-time data source tools list the class, with the
    /// FetchList overloads flagged as its default select methods.
    /// </summary>
    [DataObject()]
    public class GlobalLists
    {
        /// <summary>
        /// Access object for the main database, built once in Init. It serves the list header and
        /// item queries, but not data-bound items, which use their own connections.
        /// </summary>
        private Data.DataAccess myDataAccess;
        /// <summary>
        /// Configuration key that must exist in the connection strings. Dictionary lookups are
        /// case-sensitive, so the configured name must match exactly.
        /// </summary>
        readonly string mainDbSourceName = "MainDbSource";
        /// <summary>
        /// Upper bound for the FIELDn_NAME/FIELDn_TYPE header columns scanned in
        /// ExtractWflistFromDataSet. It matches FIELD1 to FIELD20 in the select lists below.
        /// </summary>
        readonly int maxNumColumns = 20;
        /// <summary>
        /// Maps each configured connection string name to a two-item list: index 0 is the provider
        /// name and index 1 is the connection string. Init and ConnectToDataBase read those
        /// positions directly.
        /// </summary>
        public Dictionary<string, List<string>> ConnectionDataCollection { get; set; }

        #region Constructor(s)

        /// <summary>
        /// Construction reads configuration immediately, so creating an instance fails if the main
        /// connection string is absent.
        /// </summary>
        public GlobalLists()
        {
            Init();
        }

        /// <summary>
        /// The collection must be filled before the main-source check and before myDataAccess is
        /// created, because both read from it.
        /// </summary>
        private void Init()
        {
            ConnectionDataCollection = new Dictionary<string, List<string>>();

            InitConnectionDataCollection();

            // Fails at construction rather than on the first query when the main source is not
            // configured.
            if (!ConnectionDataCollection.ContainsKey(mainDbSourceName))
                throw new ConfigurationErrorsException("The required connection string '" + mainDbSourceName + "' was not found.");

            // Passes provider name (index 0) then connection string (index 1), following the order
            // the lists are built in.
            myDataAccess = new Data.DataAccess(ConnectionDataCollection[mainDbSourceName][0], ConnectionDataCollection[mainDbSourceName][1]);
        }

        /// <summary>
        /// Loads the provider name and the connection string of every configured connection string
        /// </summary>
        private void InitConnectionDataCollection()
        {
            // Each call replaces the previous dictionary, so entries reflect the configuration at
            // the time of the call.
            ConnectionDataCollection = new Dictionary<string, List<string>>();

            foreach (ConnectionStringSettings connectionStringSettings in ConfigurationManager.ConnectionStrings)
            {
                List<string> connectionData = new List<string> { connectionStringSettings.ProviderName, connectionStringSettings.ConnectionString };
                // Dictionary.Add throws on a name that is already present, so each name yields
                // exactly one entry.
                ConnectionDataCollection.Add(connectionStringSettings.Name, connectionData);
            }
        }

        #endregion Constructor(s)

        #region Public Methods

        #region Methods that fetch the entire global list

        /// <summary>
        /// Unfiltered, unsorted form: only column trimming and optional string conversion are
        /// applied to the fetched items.
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Select, true)]
        public DataTable FetchList(string listName, string columns, string language, bool convertAllColumnsToString)
        {
            DataTable wflistItemsDataTable = FetchListDataTable(listName, language);

            // Columns not named in the comma-separated list are dropped. An empty list leaves a
            // table with rows but no columns.
            wflistItemsDataTable = RemoveUnwantedColumns(wflistItemsDataTable, columns);

            if (convertAllColumnsToString)
                wflistItemsDataTable = ConvertAllColumnsToStringFunction(wflistItemsDataTable);

            return wflistItemsDataTable;
        }
        #endregion

        #region Methods that fetch a sorted global list

        /// <summary>
        /// Sorting happens before column trimming, so a list can be sorted by a column the caller
        /// does not ask to receive.
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Select, true)]
        public DataTable FetchList(string listName, string columns, string language, string sortBy, bool sortAscending, bool convertAllColumnsToString)
        {
            DataTable wflistItemsDataTable = FetchListDataTable(listName, language);

            // Throws ArgumentException if sortBy is not a column of the fetched items, and
            // ArgumentNullException if it is null.
            wflistItemsDataTable = SortDataTable(wflistItemsDataTable, sortBy, sortAscending);

            wflistItemsDataTable = RemoveUnwantedColumns(wflistItemsDataTable, columns);

            if (convertAllColumnsToString)
                wflistItemsDataTable = ConvertAllColumnsToStringFunction(wflistItemsDataTable);

            return wflistItemsDataTable;
        }
        #endregion

        #region Methods that fetch a filtered global list
        /// <summary>
        /// Single-value filter form. The value is passed as both bounds, so Between with "5"
        /// becomes "&gt;=5 AND &lt;=5", which is an equality test.
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Select, true)]
        public DataTable FetchList(string listName, string columns, string language, string filterColumnName, string filterComparison, string filterValue, bool convertAllColumnsToString)
        {
            return FetchList(listName, columns, language, filterColumnName, filterComparison, filterValue, filterValue, convertAllColumnsToString);
        }

        /// <summary>
        /// Filters on typed values before trimming, so the filter column need not be among the
        /// returned columns.
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Select, true)]
        public DataTable FetchList(string listName, string columns, string language, string filterColumnName, string filterComparison, string filterValue1, string filterValue2, bool convertAllColumnsToString)
        {
            DataTable wflistItemsDataTable = FetchListDataTable(listName, language);

            // Returns an empty table (columns kept) when either value is null, unless the operator
            // is IsNull or IsNotNull.
            wflistItemsDataTable = FilterDataTable(wflistItemsDataTable, filterColumnName, filterComparison, filterValue1, filterValue2);
            
            wflistItemsDataTable = RemoveUnwantedColumns(wflistItemsDataTable, columns);

            if (convertAllColumnsToString)
                wflistItemsDataTable = ConvertAllColumnsToStringFunction(wflistItemsDataTable);

            return wflistItemsDataTable;
        }
        #endregion

        #region Methods that fetch a sorted and filtered global list

        /// <summary>
        /// Single-value form of the sorted and filtered fetch, duplicating the value into both
        /// bounds like the filter-only form.
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Select, true)]
        public DataTable FetchList(string listName, string columns, string language, string sortBy, bool sortAscending, string filterColumnName, string filterComparison, string filterValue, bool convertAllColumnsToString)
        {
            return FetchList(listName, columns, language, sortBy, sortAscending, filterColumnName, filterComparison, filterValue, filterValue, convertAllColumnsToString);
        }

        /// <summary>
        /// Filter, then sort, then trim, then convert. The filter and sort need columns that
        /// trimming might remove, and they need the original types so that numbers and dates
        /// compare by value rather than as text.
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Select, true)]
        public DataTable FetchList(string listName, string columns, string language, string sortBy, bool sortAscending, string filterColumnName, string filterComparison, string filterValue1, string filterValue2, bool convertAllColumnsToString)
        {
            DataTable wflistItemsDataTable = FetchListDataTable(listName, language);

            // Filtering first also means the sort only reorders the rows that remain.
            wflistItemsDataTable = FilterDataTable(wflistItemsDataTable, filterColumnName, filterComparison, filterValue1, filterValue2);
            
            wflistItemsDataTable = SortDataTable(wflistItemsDataTable, sortBy, sortAscending);

            wflistItemsDataTable = RemoveUnwantedColumns(wflistItemsDataTable, columns);

            if (convertAllColumnsToString)
                wflistItemsDataTable = ConvertAllColumnsToStringFunction(wflistItemsDataTable);

            return wflistItemsDataTable;
        }
        #endregion

        #region Methods that fetch a sorted and inline filtered global list

        /// <summary>
        /// The inline filter and sort are DataTable expression strings passed through unchanged. An
        /// invalid expression makes the underlying DataTable call throw.
        /// </summary>
        [DataObjectMethod(DataObjectMethodType.Select, true)]
        public DataTable FetchList(string listName, string columns, string language, string inlineSort, string inlineFilter, bool convertAllColumnsToString)
        {
            DataTable wflistItemsDataTable = FetchListDataTable(listName, language);

            // Yields a new table holding copies of the matching rows, so later steps never touch
            // the fetched table.
            wflistItemsDataTable = FilterDataTable(wflistItemsDataTable, inlineFilter);

            wflistItemsDataTable = SortDataTable(wflistItemsDataTable, inlineSort);

            wflistItemsDataTable = RemoveUnwantedColumns(wflistItemsDataTable, columns);

            if (convertAllColumnsToString)
                wflistItemsDataTable = ConvertAllColumnsToStringFunction(wflistItemsDataTable);

            return wflistItemsDataTable;
        }

        #endregion

        // Marked as a select method that is not the default one, so that a data source
        // resolving "FetchList" by name in any letter case picks FetchList over these forms.
        [Obsolete("This method is obsolete and will be removed in future release. Use FetchList instead.")]
        [DataObjectMethod(DataObjectMethodType.Select, false)]
        public DataTable fetchList(string listName, string columns, string language, bool convertAllColumnsToString)
        {
            // Each lower-case form forwards its arguments unchanged to the FetchList overload with
            // the same parameter list.
            return FetchList(listName, columns, language, convertAllColumnsToString);
        }

        [Obsolete("This method is obsolete and will be removed in future release. Use FetchList instead.")]
        [DataObjectMethod(DataObjectMethodType.Select, false)]
        public DataTable fetchList(string listName, string columns, string language, string sortBy, bool sortAscending, bool convertAllColumnsToString)
        {
            return FetchList(listName, columns, language, sortBy, sortAscending, convertAllColumnsToString);
        }

        [Obsolete("This method is obsolete and will be removed in future release. Use FetchList instead.")]
        [DataObjectMethod(DataObjectMethodType.Select, false)]
        public DataTable fetchList(string listName, string columns, string language, string filterColumnName, string filterComparison, string filterValue, bool convertAllColumnsToString)
        {
            return FetchList(listName, columns, language, filterColumnName, filterComparison, filterValue, convertAllColumnsToString);
        }

        [Obsolete("This method is obsolete and will be removed in future release. Use FetchList instead.")]
        [DataObjectMethod(DataObjectMethodType.Select, false)]
        public DataTable fetchList(string listName, string columns, string language, string filterColumnName, string filterComparison, string filterValue1, string filterValue2, bool convertAllColumnsToString)
        {
            return FetchList(listName, columns, language, filterColumnName, filterComparison, filterValue1, filterValue2, convertAllColumnsToString);
        }
        [Obsolete("This method is obsolete and will be removed in future release. Use FetchList instead.")]
        [DataObjectMethod(DataObjectMethodType.Select, false)]
        public DataTable fetchList(string listName, string columns, string language, string sortBy, bool sortAscending, string filterColumnName, string filterComparison, string filterValue, bool convertAllColumnsToString)
        {
            return FetchList(listName, columns, language, sortBy, sortAscending, filterColumnName, filterComparison, filterValue, convertAllColumnsToString);
        }

        [Obsolete("This method is obsolete and will be removed in future release. Use FetchList instead.")]
        [DataObjectMethod(DataObjectMethodType.Select, false)]
        public DataTable fetchList(string listName, string columns, string language, string sortBy, bool sortAscending, string filterColumnName, string filterComparison, string filterValue1, string filterValue2, bool convertAllColumnsToString)
        {
            return FetchList(listName, columns, language, sortBy, sortAscending, filterColumnName, filterComparison, filterValue1, filterValue2, convertAllColumnsToString);
        }
        [Obsolete("This method is obsolete and will be removed in future release. Use FetchList instead.")]
        [DataObjectMethod(DataObjectMethodType.Select, false)]
        public DataTable fetchList(string listName, string columns, string language, string inlineSort, string inlineFilter, bool convertAllColumnsToString)
        {
            return FetchList(listName, columns, language, inlineSort, inlineFilter, convertAllColumnsToString);
        }

        #endregion Public Methods

        #region Private Methods

        #region DataTable Manipulation Methods

        /// <summary>
        /// Helper method to convert float and date/time columns into string columns
        /// </summary>
        /// <param name="dataTable">The data table to parse</param>
        /// <returns>The DataTable when all columns now contain strings </returns>
        private static DataTable ConvertAllColumnsToStringFunction(DataTable dataTable)
        {
            // The column lists are taken before any column is added or removed. Because they are
            // snapshots, the loops below can change dataTable.Columns without breaking the
            // enumeration.
            IEnumerable<DataColumn> dateTimeColumnEnumerable = GetColumnsOfType(dataTable, typeof(DateTime));
            IEnumerable<DataColumn> floatColumnEnumerable = GetColumnsOfType(dataTable, typeof(float));

            // Each converted column ends up last in the table. With columns [date, name, price],
            // date is moved first, then price, giving [name, date, price]. Date columns always end
            // before float columns.
            foreach(DataColumn dateTimeColumn in dateTimeColumnEnumerable)
            {
                // The temporary column takes the original name only after the original is removed,
                // since two columns cannot share a name.
                DataColumn tempColumn = new DataColumn("temp", typeof(string));
                dataTable.Columns.Add(tempColumn);
                foreach(DataRow dataRow in dataTable.Rows)
                {
                    DateTime dateTimeValue;
                    // DBNull.ToString() is an empty string, so null dates fail TryParse and become
                    // "" rather than a formatted date.
                    if (dataRow[dateTimeColumn] != null && DateTime.TryParse(dataRow[dateTimeColumn].ToString(), out dateTimeValue))
                        dataRow[tempColumn] = dateTimeValue.ToString(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern);
                    else
                        dataRow[tempColumn] = "";
                }

                // Removing the column by reference is valid here because the snapshot holds the
                // same DataColumn objects.
                dataTable.Columns.Remove(dateTimeColumn);
                tempColumn.ColumnName = dateTimeColumn.ColumnName;
            }

            // Same replace-and-rename pattern as for dates, applied to columns typed float (the
            // type FilterRowsForLanguage gives "numeric" fields).
            foreach (DataColumn floatColumn in floatColumnEnumerable)
            {
                DataColumn tempColumn = new DataColumn("temp", typeof(string));
                dataTable.Columns.Add(tempColumn);
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    float floatValue;
                    // The value is formatted with the current culture's number format, so "1.5"
                    // may come out as "1,5" under some cultures.
                    if (dataRow[floatColumn] != null && float.TryParse(dataRow[floatColumn].ToString(), out floatValue))
                        dataRow[tempColumn] = floatValue.ToString(System.Globalization.CultureInfo.CurrentCulture.NumberFormat);
                    else
                        dataRow[tempColumn] = "";
                }

                dataTable.Columns.Remove(floatColumn);
                tempColumn.ColumnName = floatColumn.ColumnName;
            }

            // The same table instance is modified and returned.
            return dataTable;

        }
        /// <summary>
        /// Helper method to retrieve all columns that match a specific type 
        /// </summary>
        /// <param name="dataTable">The data table to search</param>
        /// <param name="type">The column data type</param>
        /// <returns>An enumerator of column that match the type given</returns>
        private static IEnumerable<DataColumn> GetColumnsOfType(DataTable dataTable, Type type)
        {
            // Copies matches into a new list instead of yielding them, which is what lets the
            // caller remove columns while iterating.
            List<DataColumn> columnsOfType = new List<DataColumn>();
            foreach (DataColumn dataColumn in dataTable.Columns)
            {
                if (dataColumn.DataType == type)
                {
                    columnsOfType.Add(dataColumn);
                }
            }
            return columnsOfType;
        }

        /// <summary>
        /// Helper method that remove the unwanted columns
        /// </summary>
        /// <param name="dataTable">The data table that contains all columns</param>
        /// <param name="columns">The columns to keep, separated by commas</param>
        /// <returns>The updated DataTable</returns>
        private static DataTable RemoveUnwantedColumns(DataTable dataTable, string columns)
        {
            // Splits on commas, dropping empty entries. The loop below trims spaces and single
            // quotes and lowercases each name, so "'Code', Label" becomes ["code", "label"].
            List<string> columnList = new List<string>(columns.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
            for (int i = 0; i < columnList.Count; i ++)
                columnList[i] = columnList[i].Trim().Trim(new []{'\''}).ToLower();

            return RemoveUnwantedColumns(dataTable, columnList);
        }

        /// <summary>
        /// Helper method that remove the unwanted columns
        /// </summary>
        /// <param name="dataTable">The data table that contains all columns</param>
        /// <param name="columns">The columns to keep in a List</param>
        /// <returns>The updated DataTable</returns>
        private static DataTable RemoveUnwantedColumns(DataTable dataTable, List<string> columns)
        {
            // Walks backwards so that removing column i does not shift the indices of columns
            // still to be visited. Comparison is case-insensitive because both sides are
            // lowercased.
            for (int i = dataTable.Columns.Count - 1; i >= 0; i--)
                if (!columns.Contains(dataTable.Columns[i].ColumnName.ToLower()))
                    dataTable.Columns.Remove(dataTable.Columns[i]);
            return dataTable;
        }

        /// <summary>
        /// Helper method to sort a DataTable
        /// </summary>
        /// <param name="dataTable">The DataTable to sort</param>
        /// <param name="sortBy">the sorting column </param>
        /// <param name="sortAscending">The sorting mode (ascending or descending)</param>
        /// <returns>The sorted DataTable</returns>
        private static DataTable SortDataTable(DataTable dataTable, string sortBy, bool sortAscending)
        {
            if (sortBy == null)
                throw new ArgumentNullException("sortBy");

            // Validates the column first so that a clear ArgumentException is raised instead of a
            // DataView sort error.
            if (!dataTable.Columns.Contains(sortBy))
                throw new ArgumentException("Can't find column '" + sortBy + "'.");

            string sortOrder;

            sortOrder = sortAscending ? "ASC" : "DESC"; // Get the sort order
            // Builds an expression such as "[Name] ASC". Brackets allow spaces in the column name,
            // and single quotes are doubled, so "O'Neil" becomes "[O''Neil] DESC" for a descending
            // sort.
            return SortDataTable(dataTable, "[" + ParseSpecialsChars(sortBy) + "] " + sortOrder);

        }

        /// <summary>
        /// Helper method to sort a data table from an inline statement
        /// </summary>
        /// <param name="dataTable">The DataTable to sort</param>
        /// <param name="inlineSort">The sorting statement</param>
        /// <returns>The sorted DataTable</returns>
        private static DataTable SortDataTable(DataTable dataTable, string inlineSort)
        {

            dataTable.DefaultView.Sort = inlineSort;
            // ToTable copies rows in view order into a new table. The input table keeps its
            // original row order.
            return dataTable.DefaultView.ToTable();

        }
        
        /// <summary>
        /// Builds a DataTable filter expression from a column, an operator name and up to two
        /// values, then delegates to the inline overload. The operator string is parsed
        /// case-insensitively into ComparisonOperators. Unknown operators and unknown columns throw
        /// ArgumentException.
        /// </summary>
        private static DataTable FilterDataTable(DataTable dataTable, string filterColumnName, string sFilterComparison, string filterValue1, string filterValue2)
        {
            string filterStatement, filterValue1Text, comparisonStatement;
            string filterValue2Text = null;

            // Check if filterColumnName is null
            if (filterColumnName == null)
                throw new ArgumentNullException("filterColumnName");

            // Check if filterComparison is null
            if (sFilterComparison == null)
                throw new ArgumentNullException("sFilterComparison");

            // Check if comparison operators are supported and build a ComparisonOperators
            Data.ComparisonOperators filterComparison;
            try
            {
                // Enum.Parse with ignoreCase true accepts "between", "Between" or "BETWEEN". Its
                // ArgumentException is rethrown with a clearer message.
                filterComparison = (Data.ComparisonOperators)Enum.Parse(typeof(Data.ComparisonOperators), sFilterComparison, true);
            }
            catch (ArgumentException)
            {
                throw new ArgumentException("Could not load operator '" + sFilterComparison + "'. Try a supported operator.");
            }

            // Check if the column exist
            DataColumn filterColumn;
            // The column's data type chooses both the validation rules and how the values are
            // quoted below.
            if (dataTable.Columns.Contains(filterColumnName))
            {
                filterColumn = dataTable.Columns[filterColumnName];
            }
            else
            {
                throw new ArgumentException("Can't find column '" + filterColumnName + "'.");
            }

            Type columnType = filterColumn.DataType;

            // Check if business rules filter are met
            CheckFilterBusinessRules(filterComparison, filterValue1, filterValue2, columnType);

            // Support non available statement
            if ((filterComparison != Data.ComparisonOperators.IsNull) && (filterComparison != Data.ComparisonOperators.IsNotNull))
            {
                // A null value for any other operator means nothing can match. Clear removes all
                // rows but keeps the schema, so the caller's trimming and conversion still run.
                if (filterValue1 == null || filterValue2 == null)
                {
                    dataTable.Clear();
                    return dataTable;
                }
            }

            // Escape the quotes of the filter values
            if (filterComparison != Data.ComparisonOperators.In && filterComparison != Data.ComparisonOperators.NotIn)
            {
                // Single quotes are doubled for the literal forms below. In and NotIn values are
                // left untouched because they are inserted into the expression as written.
                filterValue1 = ParseSpecialsChars(filterValue1);
                filterValue2 = ParseSpecialsChars(filterValue2);
            }

            // Format the filter value for the filter statement
            if (columnType == typeof(string))
            {
                // For string columns, BeginsWith, Contains and EndsWith wrap the value in %
                // wildcards inside quotes. For example, Contains "ab" gives '%ab%'.
                switch (filterComparison)
                {
                    case Data.ComparisonOperators.BeginsWith:
                        filterValue1Text = "'" + filterValue1 + "%'";
                        break;

                    case Data.ComparisonOperators.Contains:
                        filterValue1Text = "'%" + filterValue1 + "%'";
                        break;

                    case Data.ComparisonOperators.EndsWith:
                        filterValue1Text = "'%" + filterValue1 + "'";
                        break;

                    // In and NotIn insert the values exactly as supplied, so the caller provides
                    // the list syntax the operator's format expects.
                    case Data.ComparisonOperators.In:
                    case Data.ComparisonOperators.NotIn:
                        filterValue1Text = filterValue1;
                        filterValue2Text = filterValue2;
                        break;

                    default:
                        // Other string comparisons quote both values. With IsNull and null values
                        // this yields empty quotes, which the IsNull format may ignore.
                        filterValue1Text = "'" + filterValue1 + "'";
                        filterValue2Text = "'" + filterValue2 + "'";
                        break;
                }

            }
            else if (columnType == typeof(DateTime))
            {
                // Date literals in DataTable expressions are delimited with #, for example
                // #2020-01-31#. The values were already checked to parse under the invariant
                // culture.
                filterValue1Text = "#" + filterValue1 + "#";
                filterValue2Text = "#" + filterValue2 + "#";
            }
            else
            {
                // Numeric and other types are inserted unquoted. For float columns they have
                // already been validated as invariant-culture numbers.
                filterValue1Text = filterValue1;
                filterValue2Text = filterValue2;
            }


            // Transform the filterComparison in a filter statement such as "< {0}" or "= {0}"
            try
            {
                // Reads the operator's literal, a format string with {0} and, for two-value
                // operators, {1} placeholders. Any failure is reported as an unknown operator.
                comparisonStatement = Enums.EnumsHelper.GetEnumLiteral(filterComparison);
            }
            catch (Exception)
            {
                throw new ArgumentException("Can't find operator '" + filterComparison.ToString() + "'.");
            }

            // Build the filter statement, differ between two filter value operators and one filter value operators
            if (filterComparison == Data.ComparisonOperators.In || filterComparison == Data.ComparisonOperators.NotIn)
            {
                // In and NotIn use only the first value in the format.
                filterStatement = "[" + ParseSpecialsChars(filterColumnName) + "] " + string.Format(comparisonStatement, filterValue1Text);
            }
            else if (filterComparison == Data.ComparisonOperators.Between)
            {
                // Between is built explicitly as an inclusive range. For column Price with 10 and
                // 20 the result is "[Price] >=10 AND [Price] <=20".
                filterStatement = "[" + ParseSpecialsChars(filterColumnName) + "] >=" + filterValue1Text + " AND [" + ParseSpecialsChars(filterColumnName) + "] <=" + filterValue2Text;
            }
            else
            {
                // Both values are supplied to Format. Single-value literals simply leave {1}
                // unused.
                filterStatement = string.Format(comparisonStatement, filterValue1Text, filterValue2Text);
                filterStatement = "[" + ParseSpecialsChars(filterColumnName) + "] " + filterStatement;
            }

            // The inline overload returns a new table containing only the matching rows.
            return FilterDataTable(dataTable, filterStatement);
        }

        /// <summary>
        /// Throws ArgumentException when the operator does not fit the column's type, or when a
        /// value cannot be parsed as that type. Returns silently when there is nothing to check.
        /// </summary>
        private static void CheckFilterBusinessRules(Data.ComparisonOperators filterComparison, string filterValue1, string filterValue2, Type columnType)
        {
            // First check column type
            switch (filterComparison)
            {
                // Pattern operators are allowed only on string columns.
                case Data.ComparisonOperators.Contains:
                case Data.ComparisonOperators.BeginsWith:
                case Data.ComparisonOperators.EndsWith:
                    if (columnType != typeof(string))
                        throw new ArgumentException("Filter not supported by the column data type.");
                    break;

                // Set membership is rejected only for date columns.
                case Data.ComparisonOperators.In:
                case Data.ComparisonOperators.NotIn:
                    if (columnType == typeof(DateTime))
                        throw new ArgumentException("Filter not supported by the column data type.");
                    break;

                // Ordering and range operators are rejected on string columns. Float, date and any
                // other types pass this check.
                case Data.ComparisonOperators.GreaterThan:
                case Data.ComparisonOperators.GreaterThanOrEquals:
                case Data.ComparisonOperators.LowerThan:
                case Data.ComparisonOperators.LowerThanOrEquals:
                case Data.ComparisonOperators.Between:
                    if (columnType == typeof(string))
                        throw new ArgumentException("Filter not supported by the column data type.");
                    break;
            }

            // Second, check column choosen value
            if (filterValue1 == null || filterValue2 == null)
                return;

            // Null checks ignore their values, and In/NotIn values are free-form lists, so neither
            // is parsed.
            if (filterComparison == Data.ComparisonOperators.IsNull || filterComparison == Data.ComparisonOperators.IsNotNull ||
                 filterComparison == Data.ComparisonOperators.In || filterComparison == Data.ComparisonOperators.NotIn)
                return;

            // Float values must parse with NumberStyles.Float under the invariant culture, which
            // means "." is the decimal separator whatever the current culture is.
            if (columnType == typeof(float))
            {
                float floatValue;
                if (!float.TryParse(filterValue1, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out floatValue) ||
                    !float.TryParse(filterValue2, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out floatValue))
                    throw new ArgumentException("Filter value is not supported by the column data type.");
            }

            DateTime dateTimeValue;
            // Date values must parse under the invariant culture. Columns of other types, such as
            // int columns from data-bound tables, get no value check.
            if (columnType == typeof(DateTime) && (!DateTime.TryParse(filterValue1, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dateTimeValue) ||
                !DateTime.TryParse(filterValue2, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dateTimeValue)))
                throw new ArgumentException("Filter value is not supported by the column data type.");

        }

        /// <summary>
        /// Helper method to filter a DataTable from an inline statement
        /// </summary>
        /// <param name="dataTable">The DataTable to filter</param>
        /// <param name="inlineFilter">The filtering statement</param>
        /// <returns>The filtered DataTable</returns>
        private static DataTable FilterDataTable(DataTable dataTable, string inlineFilter)
        {
            // Select evaluates the expression against every row. Clone copies the schema without
            // rows, and ImportRow copies each match into the new table.
            DataRow[] filteredRows = dataTable.Select(inlineFilter);
            // The result is a separate table, so the input table is left with all its rows.
            DataTable filteredDataTable = dataTable.Clone();

            foreach (var row in filteredRows)
            {
                filteredDataTable.ImportRow(row);
            }
            return filteredDataTable;

        }
        #endregion DataTable Manipulation Methods

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted DataTable literal or bracketed
        /// name: "O'Neil" becomes "O''Neil". Null and empty strings are returned unchanged.
        /// </summary>
        private static string ParseSpecialsChars(string input)
        {
            string output = input;

            if (!String.IsNullOrEmpty(input))
                output = output.Replace("'", "''");

            return output;
        }

        /// <summary>
        /// Reads the list's header from the main database. Data-bound lists take their items from
        /// the configured external query. Other lists have their item rows loaded and merged by
        /// language. The language argument affects only non-bound lists.
        /// </summary>
        private DataTable FetchListDataTable(string listName, string language)
        {
            DataSet listDataSet = FetchDataSetList(listName);
            DataTable wflistItemsDataTable;

            // FetchDataSetList throws when no row matches, so Rows[0] always exists here. Only the
            // first matching row is used.
            GlobalList wflist = ExtractWflistFromDataSet(listDataSet.Tables["wflist"].Rows[0]);

            // Data-bound items come back with whatever columns and types the external query
            // returns. Stored items get columns named from the header.
            if (wflist.IsListDataBound())
            {
                wflistItemsDataTable = FetchDataBindItems(wflist);
            }
            else
            {
                listDataSet = FetchDataSetListItems(listDataSet);
                // Item rows are added to the same DataSet as the header under "wflist_items"
                // before being merged.
                wflistItemsDataTable = FilterRowsForLanguage(wflist, language, listDataSet);
            }

            return wflistItemsDataTable;
        }

        /// <summary>
        /// Turns stored item rows into one table with one row per display order. For each display
        /// order, the values come from the row whose LANGUAGE best matches the requested language.
        /// </summary>
        private static DataTable FilterRowsForLanguage(GlobalList wflist, string language, DataSet dataSetList)
        {
            Dictionary<string, int> languagePriority = CreateLanguagePriorityList(language);

            DataTable items = new DataTable();

            // Header keys must run from col1 to colN without gaps, because columns are looked up
            // by number up to Header.Count.
            int numColumns = wflist.Header.Count;
            int numRows = 0;

            // Count number of rows
            foreach (DataRow row in dataSetList.Tables["wflist_items"].Rows)
            {
                // The row count is the largest DISP_ORDER, not the number of item rows. Display
                // orders 1, 2 and 5 give five rows, and rows 3 and 4 stay all-null.
                int disp_order = int.Parse(row["DISP_ORDER"].ToString());

                if (disp_order > numRows)
                    numRows = disp_order;
            }

            // Create  columns
            for (int colNum = 1; colNum <= numColumns; colNum++)
            {
                Type type = typeof(string);
                // "numeric" becomes a float column and "date" a DateTime column. Any other type,
                // including "text", stays string.
                string columnType = wflist.Header["col" + colNum.ToString()].Type.ToLower();
                switch (columnType)
                {
                    case "numeric":
                        type = typeof(float);
                        break;

                    case "date":
                        type = typeof(DateTime);
                        break;
                }

                // Column names are lowercased titles, which is the form RemoveUnwantedColumns
                // compares against.
                items.Columns.Add(wflist.Header["col" + colNum.ToString()].Title.ToLower(), type);
            }

            // Build a list holding the language priority of each row
            List<int> itemsLanguagePriority = new List<int>(numRows);

            // Create empty rows
            for (int rowNum = 0; rowNum < numRows; rowNum++)
            {
                // Every slot starts at priority -1, so the first item row for a display order
                // always fills it, even one whose language scores 0.
                itemsLanguagePriority.Add(-1);
                items.Rows.Add();
            }

            // Fill the columns the rows based on the language
            foreach (DataRow row in dataSetList.Tables["wflist_items"].Rows)
            {

                // DISP_ORDER is 1-based, so it is shifted to a 0-based row index. Values below 1
                // fall outside the list.
                int disp_order = int.Parse(row["DISP_ORDER"].ToString()) - 1;
                string language_row = row["LANGUAGE"].ToString();

                // A row replaces the slot only when its language priority is strictly higher. At
                // equal priority, the first row read wins. With "fr-CA", rows in en (0), default
                // (1) and fr (2) end with the fr values.
                if (itemsLanguagePriority[disp_order] < GetLanguagePriority(language_row, languagePriority))
                {
                    itemsLanguagePriority[disp_order] = GetLanguagePriority(language_row, languagePriority);

                    // For each field
                    for (int colNum = 1; colNum <= numColumns; colNum++)
                    {
                        // Only the field kind named in the header is read, so FIELDn_TEXT,
                        // FIELDn_NUMERIC or FIELDn_DATE is chosen per column.
                        switch (wflist.Header["col" + colNum.ToString()].Type.ToLower())
                        {
                            case "text":
                                // Empty fields are skipped. A higher-priority row with a blank
                                // field therefore keeps the value written by a lower-priority row.
                                // Title is used in its original case because DataRow column lookup
                                // by name falls back to a case-insensitive match.
                                if (!String.IsNullOrEmpty(row["FIELD" + colNum.ToString() + "_TEXT"].ToString()))
                                    items.Rows[disp_order][wflist.Header["col" + colNum.ToString()].Title] = row["FIELD" + colNum.ToString() + "_TEXT"];
                                break;
                            case "numeric":
                                if (!String.IsNullOrEmpty(row["FIELD" + colNum.ToString() + "_NUMERIC"].ToString()))
                                    items.Rows[disp_order][wflist.Header["col" + colNum.ToString()].Title] = row["FIELD" + colNum.ToString() + "_NUMERIC"];
                                break;
                            case "date":
                                if (!String.IsNullOrEmpty(row["FIELD" + colNum.ToString() + "_DATE"].ToString()))
                                    items.Rows[disp_order][wflist.Header["col" + colNum.ToString()].Title] = row["FIELD" + colNum.ToString() + "_DATE"];
                                break;
                        }
                    }


                }
            }

            return items;

        }

        /// <summary>
        /// Ranks item languages for FilterRowsForLanguage. "fr-CA" gives {default:1, fr:2,
        /// fr-CA:3}, "fr" gives {default:1, fr:2}, and null gives only {default:1}.
        /// </summary>
        private static Dictionary<string, int> CreateLanguagePriorityList(string language)
        {
            Dictionary<string, int> languagePriority = new Dictionary<string, int>
            {
                {"default", 1}
            };

            if (language == null)
                return languagePriority;

            string languageString = language.Trim();

            // The first two characters are always added, so "fra" also yields "fr" at priority 2.
            if (languageString.Length >= 2)
                languagePriority.Add(languageString.Substring(0, 2), 2);

            // Only a five-character code such as "fr-CA" gets the top priority. Longer or shorter
            // codes stop at the two-letter entry.
            if (languageString.Length == 5)
                languagePriority.Add(languageString, 3);

            return languagePriority;
        }

        /// <summary>
        /// Languages absent from the table score 0. That is still above the initial -1, so such
        /// rows fill empty slots but are replaced by any listed language.
        /// </summary>
        private static int GetLanguagePriority(string language, Dictionary<string, int> languagePriority)
        {
            if (!languagePriority.ContainsKey(language))
                return 0;

            return languagePriority[language];
        }

        private DataSet FetchDataSetList(string listName)
        {
            string selectStatement = BuildFetchListSelect();
            selectStatement += " where wflist.NAME = @NAME";

            Hashtable parameters = new Hashtable
            {
                {"@NAME", listName}
            };

            // Results land in a table named "wflist", which FetchListDataTable and
            // FetchDataSetListItems read by that name.
            DataSet wflistDataSet = myDataAccess.ExecuteQuery(selectStatement, parameters, "wflist");

            // An unknown list name becomes a BusinessRuleException with the
            // CantFindTheProvidedListName rule instead of an empty result.
            if (wflistDataSet.Tables["wflist"].Rows.Count == 0)
                throw new Integration.BusinessRuleException(Integration.BusinessRules.CantFindTheProvidedListName, "Could not find global list " + listName);

            return wflistDataSet;

        }

        /// <summary>
        /// Adds the list's item rows to the given DataSet as "wflist_items". It reads every FIELD1
        /// to FIELD20 text, numeric and date column, plus DISP_ORDER and LANGUAGE. When the header
        /// table is empty, the DataSet is returned without items.
        /// </summary>
        private DataSet FetchDataSetListItems(DataSet dataSetList)
        {
            Hashtable parameters = new Hashtable();

            if (dataSetList.Tables["wflist"].Rows.Count > 0)
            {
                int idList = int.Parse(dataSetList.Tables["wflist"].Rows[0]["ID_LIST"].ToString());
                parameters.Add("@ID_LIST", idList);

                string sqlStatement = "select DISP_ORDER, LANGUAGE, " +
                                      "FIELD1_TEXT, FIELD1_NUMERIC, FIELD1_DATE, " +
                                      "FIELD2_TEXT, FIELD2_NUMERIC, FIELD2_DATE, " +
                                      "FIELD3_TEXT, FIELD3_NUMERIC, FIELD3_DATE, " +
                                      "FIELD4_TEXT, FIELD4_NUMERIC, FIELD4_DATE, " +
                                      "FIELD5_TEXT, FIELD5_NUMERIC, FIELD5_DATE, " +
                                      "FIELD6_TEXT, FIELD6_NUMERIC, FIELD6_DATE, " +
                                      "FIELD7_TEXT, FIELD7_NUMERIC, FIELD7_DATE, " +
                                      "FIELD8_TEXT, FIELD8_NUMERIC, FIELD8_DATE, " +
                                      "FIELD9_TEXT, FIELD9_NUMERIC, FIELD9_DATE, " +
                                      "FIELD10_TEXT, FIELD10_NUMERIC, FIELD10_DATE, " +
                                      "FIELD11_TEXT, FIELD11_NUMERIC, FIELD11_DATE, " +
                                      "FIELD12_TEXT, FIELD12_NUMERIC, FIELD12_DATE, " +
                                      "FIELD13_TEXT, FIELD13_NUMERIC, FIELD13_DATE, " +
                                      "FIELD14_TEXT, FIELD14_NUMERIC, FIELD14_DATE, " +
                                      "FIELD15_TEXT, FIELD15_NUMERIC, FIELD15_DATE, " +
                                      "FIELD16_TEXT, FIELD16_NUMERIC, FIELD16_DATE, " +
                                      "FIELD17_TEXT, FIELD17_NUMERIC, FIELD17_DATE, " +
                                      "FIELD18_TEXT, FIELD18_NUMERIC, FIELD18_DATE, " +
                                      "FIELD19_TEXT, FIELD19_NUMERIC, FIELD19_DATE, " +
                                      "FIELD20_TEXT, FIELD20_NUMERIC, FIELD20_DATE";
                sqlStatement += "  from WFLIST_ITEMS where ID_LIST = @ID_LIST";
                myDataAccess.FillTableFromQuery(sqlStatement, parameters, dataSetList, "wflist_items");

                // The key on (DISP_ORDER, LANGUAGE) requires at most one item row per display
                // order and language. Setting it throws if the loaded rows repeat a pair. The
                // upper-case name resolves to "wflist_items" because DataSet table lookup ignores
                // case when only one table matches.
                dataSetList.Tables["WFLIST_ITEMS"].PrimaryKey = new DataColumn[] { dataSetList.Tables["WFLIST_ITEMS"].Columns["DISP_ORDER"], dataSetList.Tables["WFLIST_ITEMS"].Columns["LANGUAGE"] };
            }

            return dataSetList;
        }

        /// <summary>
        /// Runs the list's own select command and returns its first result table.
        /// </summary>
        private DataTable FetchDataBindItems(GlobalList wflist)
        {
            DataSet wflistDataSet = new DataSet();

            // Mode "select" uses a named connection from configuration, and "string" uses the
            // connection string and provider stored on the list. Matching is case-sensitive, and
            // any other mode leaves the DataSet empty.
            switch (wflist.DataBindConnectionMode)
            {
                case "select":
                    wflistDataSet = this.ConnectToDataBase(wflist.DataBindConnectionName,
                        wflist.DataBindSelectCommand);
                    break;
                case "string":
                    wflistDataSet = ConnectToDataBase(wflist.DataBindConnectionString, wflist.DataBindProviderName,
                        wflist.DataBindSelectCommand);
                    break;
            }

            // An unrecognised mode, or a query that returns no result set, ends in
            // CouldNotLoadTable.
            if (wflistDataSet.Tables.Count == 0)
                throw new BusinessRuleException(BusinessRules.CouldNotLoadTable);

            return wflistDataSet.Tables[0];
        }
        /// <summary>
        /// Resolves a configured connection name to its provider and connection string. A missing
        /// name is reported as CouldNotLoadProviderNameOrConnectionString.
        /// </summary>
        private DataSet ConnectToDataBase(string connectionName, string selectCommand)
        {
            string connectionString;
            string providerName;

            try
            {
                // A name that is not in the dictionary throws KeyNotFoundException, which the
                // catch turns into the business rule exception.
                providerName = ConnectionDataCollection[connectionName][0];
                connectionString = ConnectionDataCollection[connectionName][1];

            }
            catch
            {
                throw new BusinessRuleException(BusinessRules.CouldNotLoadProviderNameOrConnectionString);
            }

            return ConnectToDataBase(connectionString, providerName, selectCommand);
        }

        /// <summary>
        /// Builds the connection, command and adapter from the provider factory, so any registered
        /// ADO.NET provider can be used. It fills a DataSet with the command's results. The command
        /// text must pass AcceptOnlySelectCommand before a command object is created.
        /// </summary>
        private static DataSet ConnectToDataBase(string connectionString, string providerName, string selectCommand)
        {
            // Get provider factory
            DbProviderFactory dbProviderFactory = DbProviderFactories.GetFactory(providerName);

            // Create a connection object
            DbConnection dataBaseConnection = dbProviderFactory.CreateConnection();

            if (dataBaseConnection == null)
                throw new Exception("Unable to create a DbConnection from ProviderFactory.");

            dataBaseConnection.ConnectionString = connectionString;

            //Only SELECT command is allowed
            AcceptOnlySelectCommand(selectCommand);

            // Create commmand object
            DbCommand dataBaseCommand = dbProviderFactory.CreateCommand();

            if (dataBaseCommand == null)
                throw new Exception("Unable to create a DbCommand from ProviderFactory.");

            dataBaseCommand.CommandType = CommandType.Text;
            // CommandTimeout is in seconds, so 21600 allows up to six hours.
            dataBaseCommand.CommandTimeout = 21600;
            dataBaseCommand.CommandText = selectCommand;
            dataBaseCommand.Connection = dataBaseConnection;

            // Create data adapter object
            DbDataAdapter dataBaseDataAdapter = dbProviderFactory.CreateDataAdapter();

            if (dataBaseDataAdapter == null)
                throw new Exception("Unable to create a DbDataAdapter from ProviderFactory.");

            dataBaseDataAdapter.SelectCommand = dataBaseCommand;

            // Read database
            DataSet wflistDataSet = new DataSet();
            try
            {
                // Fill opens the closed connection for the query and closes it afterwards. The
                // finally block disposes the adapter, command and connection whether Fill succeeds
                // or throws.
                dataBaseDataAdapter.Fill(wflistDataSet);
            }
            finally
            {
                dataBaseDataAdapter.Dispose();
                dataBaseCommand.Dispose();
                dataBaseConnection.Dispose();
            }

            return wflistDataSet;
        }
        /// <summary>
        /// Rejects a command unless, after normalising, it begins with "SELECT " and contains no
        /// semicolon. An empty command fails the first check.
        /// </summary>
        private static void AcceptOnlySelectCommand(string command)
        {
            // Parentheses, quotes, brackets and braces are removed and the text is uppercased.
            // With that done, "(select * from t)" becomes "SELECT * FROM T" and passes, while
            // "select\t*" fails because a space must follow SELECT.
            command = command.Trim();
            command = command.Replace("(", "");
            command = command.Replace(")", "");
            command = command.Replace("\"", "");
            command = command.Replace("'", "");
            command = command.Replace("[", "");
            command = command.Replace("]", "");
            command = command.Replace("{", "");
            command = command.Replace("}", "");
            command = command.ToUpper();

            // The match needs SELECT followed by a space at the very start of the trimmed,
            // stripped text.
            if (!command.StartsWith("SELECT "))
                throw new BusinessRuleException(BusinessRules.CommandDoesNotContainsSelect);

            // A semicolon anywhere is rejected, including one inside a quoted value, since quote
            // stripping leaves semicolons in place.
            if (command.Contains(";"))
                throw new BusinessRuleException(BusinessRules.NoSemicolonAreAllowed);
        }

        /// <summary>
        /// Lists the list header columns (identity, item count, FIELD1 to FIELD20 names and types,
        /// and data-binding settings) for the shared header query.
        /// </summary>
        private string BuildFetchListSelect()
        {
            string[] columns =
{"wflist.ID_LIST", "wflist.NAME", "NB_ITEMS",
"FIELD1_NAME", "FIELD1_TYPE", "FIELD2_NAME", "FIELD2_TYPE", "FIELD3_NAME",
"FIELD3_TYPE", "FIELD4_NAME", "FIELD4_TYPE", "FIELD5_NAME", "FIELD5_TYPE", "FIELD6_NAME", "FIELD6_TYPE",
"FIELD7_NAME", "FIELD7_TYPE", "FIELD8_NAME", "FIELD8_TYPE", "FIELD9_NAME", "FIELD9_TYPE", "FIELD10_NAME",
"FIELD10_TYPE", "CONNECTION_MODE", "CONNECTION_NAME", "CONNECTION_STRING", "PROVIDER_NAME", "SELECT_COMMAND",
"FIELD11_NAME", "FIELD11_TYPE", "FIELD12_NAME", "FIELD12_TYPE", "FIELD13_NAME", "FIELD13_TYPE", "FIELD14_NAME",
"FIELD14_TYPE", "FIELD15_NAME", "FIELD15_TYPE", "FIELD16_NAME", "FIELD16_TYPE", "FIELD17_NAME", "FIELD17_TYPE",
"FIELD18_NAME", "FIELD18_TYPE", "FIELD19_NAME", "FIELD19_TYPE", "FIELD20_NAME", "FIELD20_TYPE"};

            return BuildFetchListSelect(columns);
        }

        private string BuildFetchListSelect(string[] sColumns)
        {
            string sqlStatement = "SELECT ";
            sqlStatement += myDataAccess.BuildSelectStatement(sColumns);
            // Outer joins keep a list row even when it has no matching participant or update user.
            sqlStatement += " FROM wflist LEFT OUTER JOIN wfparticipant ON wfparticipant.ID_PARTICIPANT = wflist.ID_PARTICIPANT" +
                      " LEFT OUTER JOIN users ON users.ID_USER = wflist.ID_USER_UPDATE";

            return sqlStatement;
        }

        /// <summary>
        /// Maps a header row to a GlobalList. Any column that is absent or null yields "" for text
        /// and -1 for numbers rather than an error, except ID_LIST, which must parse as an integer.
        /// </summary>
        private GlobalList ExtractWflistFromDataSet(DataRow row)
        {
            GlobalList wflist = new GlobalList
            {
                // Always in dataset
                Id = int.Parse(row["ID_LIST"].ToString()),
                Name = row["NAME"].ToString(),
                ParticipantName = ReturnValueOrDefault(row, "NAME_PARTICIPANT"),
                ParticipantId = ReturnIntOrDefault(row, "ID_PARTICIPANT"),
                LastUpdateUserId = ReturnIntOrDefault(row, "ID_USER_UPDATE"),
                NbItems = ReturnIntOrDefault(row, "NB_ITEMS"),

                // Data bind not always in dataset
                DataBindConnectionMode = ReturnValueOrDefault(row, "CONNECTION_MODE"),
                DataBindConnectionName = ReturnValueOrDefault(row, "CONNECTION_NAME"),
                DataBindConnectionString = ReturnValueOrDefault(row, "CONNECTION_STRING"),
                DataBindProviderName = ReturnValueOrDefault(row, "PROVIDER_NAME"),
                DataBindSelectCommand = ReturnValueOrDefault(row, "SELECT_COMMAND"),
                Header = new Dictionary<string, GlobalList.HeaderInfo>()
            };

            // Only fields with a non-empty name get a header entry, keyed "colN" with the field's
            // own number. A blank FIELD2_NAME between filled FIELD1 and FIELD3 therefore leaves
            // col1 and col3 but no col2.
            for (int colNum = 1; colNum <= maxNumColumns; colNum++)
            {
                if (ReturnValueOrDefault(row, "FIELD" + colNum.ToString() + "_NAME") != "")
                {
                    wflist.Header.Add("col" + colNum.ToString(),
                        new GlobalList.HeaderInfo(ReturnValueOrDefault(row, "FIELD" + colNum.ToString() + "_NAME"), ReturnValueOrDefault(row, "FIELD" + colNum.ToString() + "_TYPE")));
                }
            }

            // Starts Data as an empty list.
            wflist.Data = new List<Dictionary<string, Dictionary<string, string>>>();

            return wflist;
        }

        /// <summary>
        /// Missing columns throw inside the indexer and become "". DBNull values also become ""
        /// because their ToString is empty.
        /// </summary>
        private static string ReturnValueOrDefault(DataRow row, string column)
        {
            try
            {
                return row[column].ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns -1 for a missing column, a null value or text that does not parse as an int.
        /// </summary>
        private static int ReturnIntOrDefault(DataRow row, string column)
        {
            try
            {
                return int.Parse(row[column].ToString());
            }
            catch
            {
                return -1;
            }
        }
        #endregion Private Methods


    }
}
