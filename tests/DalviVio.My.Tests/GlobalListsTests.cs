/*
 * Runs GlobalLists.FetchList against the TestCountries list and several data-bound lists. It
 * checks the columns returned, which language's rows are picked, string conversion, sorting,
 * filtering by column and comparison name or by inline expressions, and the errors raised. Filter
 * fixes the code column and the en-US language, so each case varies only the condition. Column
 * turns one column into invariant-culture strings for comparison. The last case loads GlobalLists
 * in a separate AppDomain whose config file is empty, to show that creating it there fails with a
 * configuration error.
 */
using System;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DalviVio.My.Integration;
using Xunit;

namespace DalviVio.My.Tests
{
    public class GlobalListsTests
    {
        private const string List = "TestCountries";
        private const string AllColumns = "Code,Name,Population,Founded,Rank";
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own GlobalLists.
        /// </summary>
        private readonly GlobalLists globalLists = new GlobalLists();

        private static string[] Column(DataTable table, string column)
        {
            // Invariant culture keeps numbers and dates comparable whatever the thread culture is.
            // Tables that are already converted to strings pass through unchanged.
            return table.Rows.Cast<DataRow>().Select(row => Convert.ToString(row[column], CultureInfo.InvariantCulture)).ToArray();
        }

        private DataTable Filter(string column, string comparison, string value1, string value2 = null)
        {
            // When no second value is given, value1 is passed again as the second value. Only the
            // Between cases give two distinct bounds.
            return globalLists.FetchList(List, "Code", "en-US", column, comparison, value1, value2 ?? value1, false);
        }

        [Fact]
        public void WholeListTakesTheRowsOfTheBestLanguage()
        {
            // Column names come back lower-cased, and the quotes and space around Name are
            // accepted. For fr-CA, per code, a fr-CA row beats a fr row, which beats the plain
            // row: Canada has all three, France only fr, Japan only the plain row.
            var table = globalLists.FetchList(List, "Code, 'Name'", "fr-CA", false);

            Assert.Equal(new[] { "code", "name" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "Canada (fr-CA)", "France (fr)", "Japan" }, Column(table, "name"));
            Assert.Equal(new[] { "Canada", "France", "Japan" }, Column(globalLists.FetchList(List, "Name", "en", false), "name"));
            // fr-FR has no rows of its own, so it falls back to fr and then to the plain row.
            Assert.Equal(new[] { "Canada (fr)", "France (fr)", "Japan" }, Column(globalLists.FetchList(List, "Name", "fr-FR", false), "name"));
        }

        [Fact]
        public void ConvertAllColumnsToStringFormatsNumbersAndDatesInTheCurrentCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // The conversion formats in the thread culture, so the test fixes it to invariant and
            // restores it in finally so other tests keep their own.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var table = globalLists.FetchList(List, AllColumns, "en", true);

                Assert.All(table.Columns.Cast<DataColumn>(), c => Assert.Equal(typeof(string), c.DataType));
                Assert.Equal(new[] { "38.2", "68.1", "125.7" }, Column(table, "population"));
                Assert.Equal(new[] { "07/01/1867", "09/22/1792", "05/03/1947" }, Column(table, "founded"));
                // Without conversion, the population column keeps its float type.
                Assert.Equal(typeof(float), globalLists.FetchList(List, AllColumns, "en", false).Columns["population"].DataType);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SortedListComesAscendingOrDescending()
        {
            // Sorting on Population with false gives descending order: JP 125.7, FR 68.1, CA 38.2.
            // Founded with true gives ascending order: FR 1792, CA 1867, JP 1947.
            Assert.Equal(new[] { "JP", "FR", "CA" }, Column(globalLists.FetchList(List, "Code", "en", "Population", false, false), "code"));
            Assert.Equal(new[] { "FR", "CA", "JP" }, Column(globalLists.FetchList(List, "Code", "en", "Founded", true, false), "code"));
            // A sort column that the list lacks raises ArgumentException.
            Assert.Throws<ArgumentException>(() => globalLists.FetchList(List, "Code", "en", "Unknown", true, false));
        }

        [Fact]
        public void FilterKeepsTheRowsThatMatchOnTextNumericAndDateColumns()
        {
            // Comparison names match regardless of case, as "contains" shows; "ap" matches only
            // Japan.
            Assert.Equal(new[] { "FR" }, Column(Filter("Code", "Equals", "FR"), "code"));
            Assert.Equal(new[] { "JP" }, Column(Filter("Name", "contains", "ap"), "code"));
            // GreaterThan 50 keeps FR (68.1) and JP (125.7); dates are given as yyyy-MM-dd text.
            Assert.Equal(new[] { "FR", "JP" }, Column(Filter("Population", "GreaterThan", "50"), "code"));
            Assert.Equal(new[] { "CA", "JP" }, Column(Filter("Founded", "GreaterThan", "1800-01-01"), "code"));
            // Between 30 and 100 keeps CA (38.2) and FR (68.1), but drops JP (125.7).
            Assert.Equal(new[] { "CA", "FR" }, Column(Filter("Population", "Between", "30", "100"), "code"));
            Assert.Equal(new[] { "CA", "JP" }, Column(Filter("Founded", "Between", "1800-01-01", "1950-01-01"), "code"));
            // In takes a quoted list for a text column, NotIn an unquoted list for a numeric one.
            // Excluding ranks 1 and 3 leaves FR, so FR has rank 2.
            Assert.Equal(new[] { "CA", "JP" }, Column(Filter("Code", "In", "'CA','JP'"), "code"));
            Assert.Equal(new[] { "FR" }, Column(Filter("Rank", "NotIn", "1, 3"), "code"));
        }

        [Fact]
        public void SortedAndFilteredListAppliesBoth()
        {
            // The filter Rank LowerThan 3 keeps ranks 1 and 2, which are CA and FR. Sorting Rank
            // descending then puts FR (2) before CA (1).
            var table = globalLists.FetchList(List, "Code", "en", "Rank", false, "Rank", "LowerThan", "3", false);

            Assert.Equal(new[] { "FR", "CA" }, Column(table, "code"));
        }

        [Fact]
        public void InlineSortAndFilterAreAppliedAsWritten()
        {
            // Sort and filter are given as written expressions, in lower case with DESC. rank < 3
            // keeps FR and CA, and population descending puts FR (68.1) first.
            var table = globalLists.FetchList(List, "Code", "en", "population DESC", "rank < 3", false);

            Assert.Equal(new[] { "FR", "CA" }, Column(table, "code"));
        }

        [Fact]
        public void DataBoundListsReadTheirOwnSelect()
        {
            // These lists run the select stored with them; both return only CA and FR.
            Assert.Equal(new[] { "Canada", "France" }, Column(globalLists.FetchList("TestBoundByName", "code,name", "en", false), "name"));
            Assert.Equal(new[] { "CA", "FR" }, Column(globalLists.FetchList("TestBoundByString", "code", "en", false), "code"));
        }

#pragma warning disable CS0618
        [Fact]
        public void ObsoleteFetchListFormsReachTheSameLists()
        {
            // The lower-case fetchList overloads are marked obsolete, so warning CS0618 is
            // silenced around this test. Each call mirrors a FetchList form above.
            Assert.Equal(new[] { "Canada (fr)", "France (fr)", "Japan" }, Column(globalLists.fetchList(List, "Name", "fr", false), "name"));
            Assert.Equal(new[] { "JP" }, Column(globalLists.fetchList(List, "Code", "en", "Code", "Equals", "JP", false), "code"));
            // Rank >= 2 keeps FR and JP, and the descending sort on Code puts JP first.
            Assert.Equal(new[] { "JP", "FR" }, Column(globalLists.fetchList(List, "Code", "en", "Code", false, "Rank", "GreaterThanOrEquals", "2", false), "code"));
            Assert.Equal(new[] { "CA", "FR" }, Column(globalLists.fetchList(List, "Code", "en", "code", "rank <= 2", false), "code"));
        }
#pragma warning restore CS0618

        [Fact]
        public void ErrorsNameTheirCause()
        {
            // Each BusinessRuleException message carries a key naming its cause: an unknown list,
            // a bound command without SELECT, or one containing a semicolon.
            Assert.Contains("CantFindTheProvidedListName", Assert.Throws<BusinessRuleException>(() => globalLists.FetchList("Unknown", "Code", "en", false)).Message);
            Assert.Contains("CommandDoesNotContainsSelect", Assert.Throws<BusinessRuleException>(() => globalLists.FetchList("TestBoundDelete", "code", "en", false)).Message);
            Assert.Contains("NoSemicolonAreAllowed", Assert.Throws<BusinessRuleException>(() => globalLists.FetchList("TestBoundSemicolon", "code", "en", false)).Message);
            // Filter problems raise ArgumentException. This includes an unknown comparison or
            // column, GreaterThan on the text Code column, and a non-numeric value for Rank.
            Assert.Contains("Near", Assert.Throws<ArgumentException>(() => Filter("Code", "Near", "FR")).Message);
            Assert.Contains("Unknown", Assert.Throws<ArgumentException>(() => Filter("Unknown", "Equals", "FR")).Message);
            Assert.Throws<ArgumentException>(() => Filter("Code", "GreaterThan", "FR"));
            Assert.Throws<ArgumentException>(() => Filter("Rank", "Equals", "first"));
        }

        [Fact]
        public void NoMainDbSourceIsAConfigurationError()
        {
            var configPath = Path.Combine(TestFiles.NewFolder(), "empty.config");
            File.WriteAllText(configPath, "<configuration />");
            // The new domain reads only the given config file, which has no settings, so
            // GlobalLists is created there without a main database source.
            var domain = AppDomain.CreateDomain("NoMainDbSource", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configPath });
            try
            {
                var exception = Record.Exception(() => domain.CreateInstanceAndUnwrap("DalviVio.My", typeof(GlobalLists).FullName));
                // Creating the instance across domains may wrap the constructor's exception, so
                // the inner exception is checked when there is one.
                Assert.IsType<ConfigurationErrorsException>(exception.InnerException ?? exception);
            }
            finally
            {
                // The domain is unloaded whether or not the assertion passed.
                AppDomain.Unload(domain);
            }
        }
    }
}
