/*
 * Checks ContextParameters and ContextHelper on a context with one parameter of each type: TEXT1,
 * NUM1, DATE1 and FILE1. FILE1 points at a three-byte text file in a new folder. The tests cover
 * reading from XML and JSON, round-trips through GetJson, GetXml and Save, and the file checks
 * made when JSON is read. They also cover filtering by name, type and direction, and the typed
 * fallbacks of GetParameterValue.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using DalviVio.My.Data;
using Xunit;

namespace DalviVio.My.Tests
{
    public class ContextTests
    {
        /// <summary>
        /// Each call returns a fresh context, so filtering or changes in one test don't reach
        /// another. filePath is FILE1's target.
        /// </summary>
        private static ContextParameters LoadFourTypes(out string filePath)
        {
            filePath = TestFiles.TextFile(TestFiles.NewFolder());
            return new ContextParameters(TestFiles.FourTypesContext(filePath));
        }

        [Fact]
        public void ContextFromXmlHoldsEachTypeOfParameter()
        {
            var context = LoadFourTypes(out var filePath);

            Assert.Equal(4, context.Count);
            Assert.Equal("hello", context["TEXT1"].Value);
            Assert.Equal(12.5, context["NUM1"].Value);
            Assert.Equal(ContextParameter.Directions.InOut, context["NUM1"].Direction);
            // The date is compared in UTC, so the test holds in any local time zone.
            Assert.Equal(new DateTime(2024, 3, 10, 12, 0, 0, DateTimeKind.Utc), ((DateTime)context["DATE1"].Value).ToUniversalTime());
            var file = (ContextFileReference)context["FILE1"].Value;
            Assert.Equal(filePath, file.Path);
            Assert.Equal(3, file.Size);
            Assert.Equal(7, context.ProcessInstanceId);
            Assert.Equal(8, context.ActivityInstanceId);
        }

        [Fact]
        public void ContextFromJsonReadsBackWhatGetJsonWrote()
        {
            var json = LoadFourTypes(out var filePath).GetJson();
            Assert.DoesNotContain("textValue\": null", json);

            var context = new ContextParameters(json);

            Assert.Equal(4, context.Count);
            Assert.Equal("hello", context["TEXT1"].Value);
            Assert.Equal(12.5, context["NUM1"].Value);
            // The expected value here has Unspecified kind. DateTime equality compares ticks only,
            // so it still matches the UTC instant.
            Assert.Equal(new DateTime(2024, 3, 10, 12, 0, 0), ((DateTime)context["DATE1"].Value).ToUniversalTime());
            var file = (ContextFileReference)context["FILE1"].Value;
            Assert.Equal(new FileInfo(filePath).FullName, file.Path);
            Assert.Equal("text/plain", file.ContentType);
            Assert.Equal(7, context.ProcessInstanceId);
        }

        [Fact]
        public void JsonContextRefusesAMissingFileOrAWrongSize()
        {
            var json = LoadFourTypes(out var filePath).GetJson();

            // A size of 4 fails the size check, and deleting the file fails the existence check.
            // Assert.Throws wants exactly Exception, not a subclass.
            Assert.Throws<Exception>(() => ContextHelper.GetContextFromJson(json.Replace("\"size\": 3", "\"size\": 4")));
            File.Delete(filePath);
            Assert.Throws<Exception>(() => ContextHelper.GetContextFromJson(json));
        }

        [Fact]
        public void ChangedValueIsSavedInTheFormatTheContextCameIn()
        {
            var context = LoadFourTypes(out var filePath);
            context["TEXT1"].Value = "changed";
            // The change is pushed with Update and then saved. The test expects XML here and JSON
            // below, matching the format each context was read from.
            context.Update("TEXT1");
            var xmlPath = Path.Combine(Path.GetDirectoryName(filePath), "context.xml");
            context.Save(xmlPath);
            Assert.Equal("changed", new ContextParameters(File.ReadAllText(xmlPath))["TEXT1"].Value);

            // A date held as text counts as a value and is saved as a date.
            context["DATE1"].Value = "2024-03-11T12:00:00Z";
            // A string assigned to a DATE parameter counts as a value. After Update and a reload
            // from XML, it reads back as a DateTime.
            Assert.True(context["DATE1"].HasValue);
            context.Update("DATE1");
            Assert.Equal(new DateTime(2024, 3, 11, 12, 0, 0, DateTimeKind.Utc), ((DateTime)new ContextParameters(context.GetXml())["DATE1"].Value).ToUniversalTime());

            // A context read from GetJson saves as JSON, which starts with {. The TEXT1 change
            // survives both conversions.
            var jsonContext = new ContextParameters(context.GetJson());
            jsonContext["NUM1"].Value = 3.0;
            jsonContext.Update();
            var jsonPath = Path.Combine(Path.GetDirectoryName(filePath), "context.json");
            jsonContext.Save(jsonPath);
            var saved = File.ReadAllText(jsonPath);
            Assert.StartsWith("{", saved);
            Assert.Equal(3.0, new ContextParameters(saved)["NUM1"].Value);
            Assert.Equal("changed", new ContextParameters(saved)["TEXT1"].Value);
        }

        [Fact]
        public void FiltersKeepTheParametersThatMatchByNameTypeAndDirection()
        {
            var context = LoadFourTypes(out _);

            // A hashtable criterion maps a criteria type to a value and operator pair. "text" with
            // BeginsWith keeps TEXT1, so name matching ignores case.
            context.ApplyFilter(new Hashtable { { ContextParameters.CriteriaTypes.Name, new object[] { "text", ContextParameters.ComparisonOperators.BeginsWith } } });
            Assert.Equal(new[] { "TEXT1" }, context.Cast<ContextParameter>().Select(p => p.Name));

            // ResetFilter brings back all four parameters: the type filter then finds NUM1, which
            // the name filter had hidden.
            context.ResetFilter();
            context.ApplyFilter(typeof(double), ContextParameters.ComparisonOperators.Equals);
            Assert.Equal(new[] { "NUM1" }, context.Cast<ContextParameter>().Select(p => p.Name));

            context.ResetFilter();
            context.ApplyFilter(ContextParameter.Directions.In, ContextParameters.ComparisonOperators.DoesNotEqual);
            // TEXT1 and FILE1 are In, NUM1 is InOut and DATE1 is Out. DoesNotEqual In therefore
            // keeps two, and Equals Out keeps one, in context order.
            Assert.Equal(new[] { "NUM1", "DATE1" }, context.Cast<ContextParameter>().Select(p => p.Name));

            context.ResetFilter();
            context.ApplyFilter(new Hashtable { { ContextParameters.CriteriaTypes.Direction, new object[] { ContextParameter.Directions.Out, ContextParameters.ComparisonOperators.Equals } } });
            Assert.Equal(new[] { "DATE1" }, context.Cast<ContextParameter>().Select(p => p.Name));
        }

        [Fact]
        public void UpdateAfterAFilterDropsTheFilteredParametersFromTheSavedContext()
        {
            var context = LoadFourTypes(out _);
            // Update while filtered keeps only the visible NUM1. After RemoveFilter, the other
            // three are gone from both the context and its XML.
            context.ApplyFilter("NUM1", ContextParameters.ComparisonOperators.Equals);
            context.Update();
            context.RemoveFilter();

            Assert.Equal(1, context.Count);
            Assert.Equal(1, new ContextParameters(context.GetXml()).Count);
        }

        [Fact]
        public void GetParameterValueFallsBackToTheDefault()
        {
            // EMPTY has no value element, WORD holds text that is neither a number nor a flag,
            // FLAG holds y, and NUM holds 4.
            var context = new ContextParameters(TestFiles.Context(
                TestFiles.Parameter("EMPTY", "TEXT", "IN", ""),
                TestFiles.Parameter("WORD", "TEXT", "IN", "<textValue>abc</textValue>"),
                TestFiles.Parameter("FLAG", "TEXT", "IN", "<textValue>y</textValue>"),
                TestFiles.Parameter("NUM", "NUMERIC", "IN", "<numericValue>4</numericValue>")));

            // The default's type picks the conversion. A missing or empty parameter gives the
            // default, and so does unconvertible text for a number. 4 converts to int or double, y
            // reads as true and abc as false.
            Assert.Equal("none", ContextHelper.GetParameterValue(context, "MISSING", "none"));
            Assert.Equal("none", ContextHelper.GetParameterValue(context, "EMPTY", "none"));
            Assert.Equal(-1, ContextHelper.GetParameterValue(context, "WORD", -1));
            Assert.Equal(4, ContextHelper.GetParameterValue(context, "NUM", -1));
            Assert.Equal(4.0, ContextHelper.GetParameterValue(context, "NUM", -1.0));
            Assert.True(ContextHelper.GetParameterValue(context, "FLAG", false));
            Assert.False(ContextHelper.GetParameterValue(context, "WORD", true));
        }

        [Fact]
        public void UpdateContextParametersKeepsTheDirectionOrRefusesAnUnknownName()
        {
            var destination = LoadFourTypes(out _);
            var source = new ContextParameters();
            // The source's TEXT1 is Out, while the destination's is In.
            source.Add(new ContextParameter(typeof(string), "new", "TEXT1", ContextParameter.Directions.Out));

            // With true, the value is copied but the destination keeps its own In direction. The
            // XML reload shows the value reached the saved context.
            ContextHelper.UpdateContextParameters(source, destination, true);
            Assert.Equal("new", new ContextParameters(destination.GetXml())["TEXT1"].Value);
            Assert.Equal(ContextParameter.Directions.In, destination["TEXT1"].Direction);

            source.Add(new ContextParameter(typeof(string), "x", "UNKNOWN", ContextParameter.Directions.In));
            // Called without the third argument, a source name missing from the destination throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => ContextHelper.UpdateContextParameters(source, destination));
        }

        [Fact]
        public void InvalidXmlContextIsRefused()
        {
            // Unclosed XML throws exactly Exception.
            Assert.Throws<Exception>(() => new ContextParameters("<NewDataSet><parameter>"));
        }
    }
}
