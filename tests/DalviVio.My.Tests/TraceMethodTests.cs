/*
 * Tests TraceMethod's output by sending a TraceSource to a TextWriterTraceListener over a
 * StringWriter and searching the captured text. Each record is a JSON-like object with evt, met
 * and a payload field such as arg, ret, exc or inf. Return values of collection types are written
 * with their count and, for some kinds, their items. The source's switch level decides which
 * events are written at all.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using DalviVio.My.Collections;
using DalviVio.My.Diagnostics;
using Xunit;

namespace DalviVio.My.Tests
{
    public class TraceMethodTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test starts with an
        /// empty writer.
        /// </summary>
        private readonly StringWriter output = new StringWriter();

        private TraceMethod NewTrace(SourceLevels level, DateTime? classCreatedAt = null)
        {
            // A unique source name keeps each trace's switch level and listener set separate from
            // other sources.
            var source = new TraceSource("Tests." + Guid.NewGuid().ToString("N"), level);
            // Removing the default listener leaves the StringWriter as the only output.
            source.Listeners.Clear();
            source.Listeners.Add(new TextWriterTraceListener(output));
            return new TraceMethod(source, "Method", new List<KeyValuePair<string, object>>
            {
                new KeyValuePair<string, object>("number", 1),
                new KeyValuePair<string, object>("text", "a \"b\"\nc")
            }, "class", classCreatedAt ?? DateTime.Now);
        }

        [Fact]
        public void EnterReturnAndThrowAreWrittenAsJsonLikeObjects()
        {
            // The class creation time is set 2.5 seconds in the past, so the etc field must be at
            // least 2500.
            var trace = NewTrace(SourceLevels.All, DateTime.Now.AddSeconds(-2.5));
            trace.TraceEnter();
            trace.TraceReturnValue(true);
            trace.TraceThrow(new InvalidOperationException("boom"));

            var text = output.ToString();
            // Quotes and newlines inside string arguments are escaped as \" and \n.
            Assert.Contains("\"evt\": \"Enter\", \"met\": \"Method\", \"arg\": { \"number\": 1, \"text\": \"a \\\"b\\\"\\nc\" } }", text);
            Assert.Contains("\"evt\": \"Return\", \"met\": \"Method\", \"ret\": true }", text);
            Assert.Contains("\"evt\": \"Throw\", \"met\": \"Method\", \"exc\": { \"message\": \"boom\", \"stackTrace\": null } }", text);
            Assert.Contains("\"etm\": 0,", text);
            Assert.True(int.Parse(Regex.Match(text, "\"etc\": (\\d+)").Groups[1].Value) >= 2500);
        }

        [Fact]
        public void CollectionsAreWrittenWithTheirCountAndItems()
        {
            var trace = NewTrace(SourceLevels.Information);
            var dataSet = new DataSet();
            dataSet.Tables.Add("T");
            dataSet.Tables[0].Columns.Add("a", typeof(int));
            dataSet.Tables[0].Rows.Add(5);
            var keyedList = new KeyedList { { "x", 1 }, { "y", 2 } };

            trace.TraceReturnValue(dataSet);
            trace.TraceReturnValue(new Hashtable { { "k", "v" } });
            trace.TraceReturnValue(new Hashtable());
            trace.TraceReturnValue(keyedList);

            var text = output.ToString();
            // A DataSet is written as its table count and tables, and each row as an object keyed
            // by column name.
            Assert.Contains("\"ret\": { \"count\": 1, \"tables\": [ { \"count\": 1, \"rows\": [ { \"a\": 5 } ] } ] }", text);
            Assert.Contains("\"ret\": { \"count\": 1, \"items\": [ [\"k\",\"v\"] ] }", text);
            // An empty Hashtable gives a count of 0 and null items instead of an empty array.
            Assert.Contains("\"ret\": { \"count\": 0, \"items\": null }", text);
            // A KeyedList is written with its count only, without items.
            Assert.Contains("\"ret\": { \"count\": 2 }", text);
        }

        [Fact]
        public void SwitchLevelDecidesWhatIsWritten()
        {
            // At Off, even an error writes nothing.
            NewTrace(SourceLevels.Off).TraceError("off");
            Assert.Equal("", output.ToString());

            // At Error level, Enter and information records are dropped while the error record is
            // still written.
            var trace = NewTrace(SourceLevels.Error);
            trace.TraceEnter();
            trace.TraceInformation("info");
            trace.TraceError("failed");
            trace.TraceReturn();

            var text = output.ToString();
            Assert.DoesNotContain("Enter", text);
            Assert.DoesNotContain("info", text);
            Assert.Contains("\"evt\": \"Error\", \"met\": \"Method\", \"inf\": \"failed\" }", text);
        }
    }
}
