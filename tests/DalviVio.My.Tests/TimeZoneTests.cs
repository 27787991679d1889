/*
 * Tests the built-in time zone list and its conversions. Zones come from GetTimeZone by integer
 * identifier, or from XML that lists a bias, a standard rule and a daylight rule. Each rule gives
 * a month, a week number, where 5 means the last week, and an hour. The tests trace how these
 * rules place the yearly change dates and how the bias plus the daylight bias turns local time
 * into UTC. A zone without a daylight rule keeps a single offset.
 */
using System;
using System.Linq;
using DalviVio.My.Globalization;
using Xunit;

namespace DalviVio.My.Tests
{
    public class TimeZoneTests
    {
        /// <summary>
        /// These zones are shared across the tests; Eastern has a bias of 300 minutes, as a later
        /// test asserts.
        /// </summary>
        private static readonly TimeZoneInformation Eastern = TimeZoneInformation.GetTimeZone(8);
        private static readonly TimeZoneInformation Paris = TimeZoneInformation.GetTimeZone(11);
        private static readonly TimeZoneInformation Arizona = TimeZoneInformation.GetTimeZone(5);

        [Fact]
        public void TimeZonesComeSortedByBiasOrByIdentifier()
        {
            var sorted = TimeZoneInformation.GetTimeZones();
            var unsorted = TimeZoneInformation.GetTimeZones(false);

            Assert.Equal(sorted.Length, unsorted.Length);
            Assert.True(sorted.Length >= 12);
            // Bias is minutes added to local time to reach UTC, so sorting by the negated bias
            // orders zones from the westernmost offset to the easternmost.
            Assert.Equal(sorted.Select(z => -z.NativeStructure.Bias).OrderBy(b => b), sorted.Select(z => -z.NativeStructure.Bias));
            // Without sorting, the zones come in identifier order 1, 2, 3 and so on up to the
            // count.
            Assert.Equal(Enumerable.Range(1, unsorted.Length), unsorted.Select(z => z.Identifier));
        }

        [Fact]
        public void TimeZoneIsFoundByIdentifierAsObjectXmlAndJson()
        {
            Assert.Equal(1, TimeZoneInformation.GetDefaultTimeZone().Identifier);
            Assert.Equal(300, Eastern.NativeStructure.Bias);
            Assert.Contains("Eastern Time", Eastern.ToString());
            Assert.Equal(Eastern.DisplayName, new TimeZoneInformation(TimeZoneInformation.GetTimeZoneXml(8)).DisplayName);
            // The date M3 d2 h2 means the second Sunday of March at 2:00, which is 2024-03-10, and
            // M11 d1 h2 means the first Sunday of November, which is 2024-11-03.
            Assert.Contains("\"bias\":300,\"standard\":{\"bias\":0,\"date\":{\"M\":11,\"d\":1,\"h\":2}},\"daylight\":{\"bias\":-60,\"date\":{\"M\":3,\"d\":2,\"h\":2}}", TimeZoneInformation.GetTimeZoneJson(8));

            // All three lookups return null for an unknown identifier rather than throwing.
            Assert.Null(TimeZoneInformation.GetTimeZone(999));
            Assert.Null(TimeZoneInformation.GetTimeZoneXml(999));
            Assert.Null(TimeZoneInformation.GetTimeZoneJson(999));
        }

        [Fact]
        public void ConversionsApplyDaylightTimeOnlyInsideItsDates()
        {
            // In July daylight time applies, so 300 - 60 = 240 minutes and 10:00 becomes 14:00
            // UTC; in January the full 300 minutes gives 15:00.
            Assert.Equal(new DateTime(2024, 7, 1, 14, 0, 0), Eastern.ToUtcTime(new DateTime(2024, 7, 1, 10, 0, 0)));
            Assert.Equal(new DateTime(2024, 1, 15, 15, 0, 0), Eastern.ToUtcTime(new DateTime(2024, 1, 15, 10, 0, 0)));
            Assert.Equal(new DateTime(2024, 7, 1, 10, 0, 0), Eastern.ToLocalTime(new DateTime(2024, 7, 1, 14, 0, 0, DateTimeKind.Utc)));
            Assert.Equal(new DateTime(2024, 1, 15, 10, 0, 0), Eastern.ToLocalTime(new DateTime(2024, 1, 15, 15, 0, 0, DateTimeKind.Utc)));
            // Paris stays six hours ahead of Eastern in both seasons, so 10:00 becomes 16:00 in
            // July and in January alike.
            Assert.Equal(new DateTime(2024, 7, 1, 16, 0, 0), Eastern.Convert(Paris, new DateTime(2024, 7, 1, 10, 0, 0)));
            Assert.Equal(new DateTime(2024, 1, 15, 16, 0, 0), TimeZoneInformation.Convert(Eastern, Paris, new DateTime(2024, 1, 15, 10, 0, 0)));
            // The name returned is DisplayName in both summer and winter.
            Assert.Equal(Eastern.DisplayName, Eastern.GetTimeZoneName(new DateTime(2024, 7, 1, 10, 0, 0)));
            Assert.Equal(Eastern.DisplayName, Eastern.GetTimeZoneName(new DateTime(2024, 1, 15, 10, 0, 0)));
        }

        [Fact]
        public void ChangeDatesFollowTheWeekRules()
        {
            Assert.Equal(new DateTime(2024, 3, 10, 2, 0, 0), Eastern.GetDaylightDateTime(2024));
            Assert.Equal(new DateTime(2024, 11, 3, 2, 0, 0), Eastern.GetStandardDateTime(2024));
            Assert.Equal(new DateTime(2024, 3, 31, 2, 0, 0), Paris.GetDaylightDateTime(2024));
            // Paris falls back at 3:00 on the last Sunday of October, so 1:00 that day is still
            // daylight time and 4:00 is not.
            Assert.Equal(new DateTime(2024, 10, 27, 3, 0, 0), Paris.GetStandardDateTime(2024));
            Assert.Equal(new DateTime(2025, 3, 30, 2, 0, 0), Paris.GetDaylightDateTime(2025));
            Assert.True(Paris.IsDaylightSavingTime(new DateTime(2024, 10, 27, 1, 0, 0)));
            Assert.False(Paris.IsDaylightSavingTime(new DateTime(2024, 10, 27, 4, 0, 0)));

            // The last Sunday of December is found in the same year.
            var lastOfDecember = new TimeZoneInformation("<TimeZone Id=\"99\" Name=\"December\"><Bias>0</Bias><StandardTime><Bias>0</Bias><Date><Month>3</Month><Day>1</Day><Hour>2</Hour></Date></StandardTime>" +
                "<DaylightTime><Bias>-60</Bias><Date><Month>12</Month><Day>5</Day><Hour>2</Hour></Date></DaylightTime></TimeZone>");
            // Week 5 in December 2024 gives the last Sunday, 29 December.
            Assert.Equal(new DateTime(2024, 12, 29, 2, 0, 0), lastOfDecember.GetDaylightDateTime(2024));
        }

        [Fact]
        public void ZoneWithoutDaylightRuleKeepsOneOffset()
        {
            // Without a daylight rule, GetDaylightChanges gives null, the daylight date is
            // DateTime.MinValue, and the single 420-minute bias turns 10:00 into 17:00.
            Assert.False(Arizona.ObservesDaylightTime);
            Assert.Null(Arizona.GetDaylightChanges(2024));
            Assert.Equal(DateTime.MinValue, Arizona.GetDaylightDateTime(2024));
            Assert.Equal(new DateTime(2024, 7, 1, 17, 0, 0), Arizona.ToUtcTime(new DateTime(2024, 7, 1, 10, 0, 0)));
        }
    }
}
