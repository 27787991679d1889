using System;
using System.Collections;
using System.Data;
using System.Data.Common;

namespace DalviVio.My.Data
{
	/// <summary>
	/// Runs parameterized queries through the provider that DbProviderFactories gives for a
	/// provider name.
	/// </summary>
	public class DataAccess
	{
		private readonly DbProviderFactory providerFactory;
		private readonly string connectionString;

		public DataAccess(string providerName, string connectionString)
		{
			providerFactory = DbProviderFactories.GetFactory(providerName);
			this.connectionString = connectionString;
		}

		/// <summary>
		/// Runs the query and returns its rows in a new DataSet, in a table of the given name.
		/// </summary>
		public DataSet ExecuteQuery(string sql, Hashtable parameters, string tableName)
		{
			DataSet dataSet = new DataSet();
			FillTableFromQuery(sql, parameters, dataSet, tableName);
			return dataSet;
		}

		/// <summary>
		/// Runs the query and adds its rows to the table of the given name in the DataSet.
		/// </summary>
		public void FillTableFromQuery(string sql, Hashtable parameters, DataSet dataSet, string tableName)
		{
			using (DbConnection connection = providerFactory.CreateConnection())
			using (DbCommand command = providerFactory.CreateCommand())
			using (DbDataAdapter adapter = providerFactory.CreateDataAdapter())
			{
				connection.ConnectionString = connectionString;
				command.Connection = connection;
				command.CommandType = CommandType.Text;
				command.CommandText = sql;

				if (parameters != null)
				{
					foreach (DictionaryEntry entry in parameters)
					{
						DbParameter parameter = command.CreateParameter();
						parameter.ParameterName = entry.Key.ToString();
						parameter.Value = entry.Value ?? DBNull.Value;
						command.Parameters.Add(parameter);
					}
				}

				adapter.SelectCommand = command;
				adapter.Fill(dataSet, tableName);
			}
		}

		/// <summary>
		/// Joins the column names into the column list of a SELECT statement.
		/// </summary>
		public string BuildSelectStatement(string[] columns)
		{
			return string.Join(", ", columns);
		}

		/// <summary>
		/// Gets a column's value as a string; DBNull gives null.
		/// </summary>
		public static string GetStringFieldValue(DataRow row, string column)
		{
			return row[column] == DBNull.Value ? null : Convert.ToString(row[column]);
		}

		/// <summary>
		/// Gets a column's value as an integer; DBNull gives the default value.
		/// </summary>
		public static int GetInt32FieldValue(DataRow row, string column, int defaultValue)
		{
			return row[column] == DBNull.Value ? defaultValue : Convert.ToInt32(row[column]);
		}
	}
}
