using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Xml;

namespace DalviVio.My.Globalization
{
    /// <summary>
    /// Represents the time zone information used on electronic forms platform.
    /// </summary>
    public class TimeZoneInformation : IComparable
    {
        /// <summary>
        /// Lazily filled cache keyed by Identifier. It holds the only instances handed out by
        /// GetTimeZone, so every caller shares the same mutable objects.
        /// </summary>
        private static Dictionary<int, TimeZoneInformation> timeZones;
        private TimeZoneStructure nativeStructure;

        /// <summary>
        /// Gets or sets the time zone identifier.
        /// </summary>
        /// <value>
        /// The time zone identifier.
        /// </value>
        public int Identifier { get; set; }

        /// <summary>
        /// Gets or sets the name of the display.
        /// </summary>
        /// <value>
        /// The name of the display.
        /// </value>
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets the native structure.
        /// </summary>
        /// <value>
        /// The native structure.
        /// </value>
        public TimeZoneStructure NativeStructure
        {
            get { return this.nativeStructure; }
            set
            {
                // Bias drives GetHashCode and CompareTo, so replacing the structure changes both.
                // Xml and DisplayName are left as loaded.
                this.nativeStructure = value;
            }
        }

        /// <summary>
        /// Gets a value indicating whether [observes daylight time].
        /// </summary>
        /// <value>
        /// <c>true</c> if [observes daylight time]; otherwise, <c>false</c>.
        /// </value>
        public bool ObservesDaylightTime
        {
            // A month of 0 marks a zone with no daylight rule. It is the same value GetChangeDate
            // treats as "no transition".
            get { return this.nativeStructure.DaylightDate.Month != 0; }
        }

        /// <summary>
        /// Gets the XML string.
        /// </summary>
        /// <value>
        /// The XML string.
        /// </value>
        public string Xml { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="TimeZoneInformation"/> class.
        /// </summary>
        /// <param name="timeZoneXml">The time zone XML.</param>
        public TimeZoneInformation(string timeZoneXml)
        {
            XmlDocument document = new XmlDocument();
            // LoadXml throws XmlException on malformed text. The document element is taken as the
            // zone node.
            document.LoadXml(timeZoneXml);

            LoadTimeZoneInformation(document.DocumentElement);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TimeZoneInformation"/> class.
        /// </summary>
        /// <param name="timeZoneNode">The time zone node.</param>
        public TimeZoneInformation(XmlNode timeZoneNode)
        {
            this.LoadTimeZoneInformation(timeZoneNode);
        }

        /// <summary>
        /// Loads the time zone information.
        /// </summary>
        /// <param name="timeZoneNode">The time zone node.</param>
        private void LoadTimeZoneInformation(XmlNode timeZoneNode)
        {
            this.DisplayName = string.Empty;
            this.nativeStructure = new TimeZoneStructure();

            // Any attribute or child that is absent keeps the default set above. A missing Id
            // leaves Identifier at 0.
            if (timeZoneNode.Attributes?["Id"] != null)
            {
                this.Identifier = int.Parse(timeZoneNode.Attributes["Id"].Value);
            }

            if (timeZoneNode.Attributes?["Name"] != null)
            {
                this.DisplayName = timeZoneNode.Attributes["Name"].Value;
                // Name fills the display name, the standard name and the daylight name.
                this.nativeStructure.StandardName = timeZoneNode.Attributes["Name"].Value;
                this.nativeStructure.DaylightName = timeZoneNode.Attributes["Name"].Value;
            }

            XmlNode biasNode = timeZoneNode.SelectSingleNode("Bias");

            if (biasNode != null)
            {
                // Bias is in minutes with UTC = local + Bias, as ToUtcTime applies it. For
                // example, 300 means UTC-5.
                int bias = int.Parse(biasNode.InnerText);
                this.nativeStructure.Bias = bias;
            }

            // Captured before the early return below, so a zone that has only a Bias still keeps
            // its XML.
            this.Xml = timeZoneNode.OuterXml;

            // Check for standard time and daylight saving time.
            if (timeZoneNode.ChildNodes.Count <= 1) { return; }

            XmlNode standardTimeNode = timeZoneNode.SelectSingleNode("StandardTime");

            if (standardTimeNode != null)
            {
                // A Bias child is required here, because int.Parse throws on the null from a
                // missing node.
                int deviation = int.Parse(standardTimeNode.SelectSingleNode("Bias")?.InnerText);
                this.nativeStructure.StandardBias = deviation;

                XmlNode standardDateNode = standardTimeNode.SelectSingleNode("Date");
                if (standardDateNode != null)
                {
                    // Month and Day must form a valid date in the current year, or the DateTime
                    // constructor throws. Day is later read as a week ordinal (1 to 4, or 5 for
                    // last), not as a calendar day.
                    int month = int.Parse(standardDateNode.SelectSingleNode("Month")?.InnerText);
                    int week = int.Parse(standardDateNode.SelectSingleNode("Day")?.InnerText);
                    XmlNode standardTimeHour = standardDateNode.SelectSingleNode("Hour");
                    // A missing Hour means midnight.
                    int hour = int.Parse(standardTimeHour == null ? "0" : standardTimeHour.InnerText);
                    this.nativeStructure.StandardDate = SystemTime.FromDateTime(new DateTime(DateTime.Now.Year, month, week, hour, 0, 0));
                }
            }

            XmlNode daylightTimeNode = timeZoneNode.SelectSingleNode("DaylightTime");
            // Without a DaylightTime node, DaylightDate keeps its default from new
            // TimeZoneStructure(), which ObservesDaylightTime tests.
            if (daylightTimeNode == null) return;

            int daylightDifference = int.Parse(daylightTimeNode.SelectSingleNode("Bias")?.InnerText);
            this.nativeStructure.DaylightBias = daylightDifference;

            XmlNode daylightDateNode = daylightTimeNode.SelectSingleNode("Date");
            if (daylightDateNode == null) { return; }

            // Same rules as the standard date: Month and Day are required, Hour defaults to 0, and
            // the year is the current one.
            int daylightMonth = int.Parse(daylightDateNode.SelectSingleNode("Month")?.InnerText);
            int daylightWeek = int.Parse(daylightDateNode.SelectSingleNode("Day")?.InnerText);
            XmlNode daylightTimeHour = daylightDateNode.SelectSingleNode("Hour");
            int daylightHour = int.Parse(daylightTimeHour == null ? "0" : daylightTimeHour.InnerText);
            this.nativeStructure.DaylightDate = SystemTime.FromDateTime(new DateTime(DateTime.Now.Year, daylightMonth, daylightWeek, daylightHour, 0, 0));
        }

        /// <summary>
        ///  Returns a string that represents the time zone in descriptive form.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return this.DisplayName;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table. </returns>
        public override int GetHashCode()
        {
            // Zones with equal Bias share a hash, which matches CompareTo. Equals is not
            // overridden, so equality stays by reference.
            return this.NativeStructure.Bias;
        }

        /// <summary>
        /// Compares this instance with a specified object.
        /// </summary>
        /// <param name="obj">An object that evaluates to <see cref="TimeZoneInformation" />.</param>
        /// <returns>
        /// A signed number indicating the relative values of this instance and the <paramref name="obj" /> parameter.
        /// </returns>
        /// <exception cref="ArgumentException">
        /// The parameter <paramref name="obj" /> is not of type <see cref="TimeZoneInformation" />.
        /// </exception>
        public int CompareTo(object obj)
        {
            if (obj == null) return 1;

            if (!(obj is TimeZoneInformation))
            {
                throw new ArgumentException("The parameter object to compare is not of type TimeZoneInformation");
            }

            // Other minus this sorts larger biases first. Example: with this.Bias 300 and other
            // -60, the result is -360, so UTC-5 comes before UTC+1.
            return ((TimeZoneInformation)obj).nativeStructure.Bias - this.nativeStructure.Bias;
        }

        private static string GetTimeZonesXmlStructure()
        {
            ResourceManager resourceManager = new ResourceManager(typeof(Resource));
            // A missing resource yields null, and LoadXml then throws rather than producing an
            // empty table.
            return (string)resourceManager.GetObject("TimeZones");
        }

        private static void LoadTimeZones()
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(GetTimeZonesXmlStructure());

            // Matches TimeZone elements at any depth in the resource.
            XmlNodeList timeZoneNodes = document.GetElementsByTagName("TimeZone");
            Dictionary<int, TimeZoneInformation> result = new Dictionary<int, TimeZoneInformation>();

            for (int i = 0; i < timeZoneNodes.Count; i++)
            {
                TimeZoneInformation timeZoneInformation = new TimeZoneInformation(timeZoneNodes[i]);
                // A duplicate Id throws ArgumentException and aborts the load. Several zones
                // without an Id all collide at 0. The cache then stays null, so the next call
                // retries.
                result.Add(timeZoneInformation.Identifier, timeZoneInformation);
            }

            // Assigned only once every node has parsed, so readers never see a partial table.
            timeZones = result;
        }

        /// <summary>
        /// Gets the time zones sorted by difference.
        /// </summary>
        /// <returns>The time zone information collection.</returns>
        public static TimeZoneInformation[] GetTimeZones()
        {
            return GetTimeZones(true);
        }

        /// <summary>
        /// Gets the time zones.
        /// </summary>
        /// <param name="sortByBias">if set to <c>true</c> [sort by bias].</param>
        /// <returns>
        /// The time zone information collection.
        /// </returns>
        public static TimeZoneInformation[] GetTimeZones(bool sortByBias)
        {
            // There is no lock here. Concurrent first calls may each build a table, and each one
            // assigns a complete dictionary.
            if (timeZones == null) LoadTimeZones();
            if (timeZones == null) return null;

            TimeZoneInformation[] result = new TimeZoneInformation[timeZones.Count];
            // This is a copy, so sorting never reorders the cache. The elements are still the
            // shared instances.
            timeZones.Values.CopyTo(result, 0);

            if (sortByBias)
            {
                Array.Sort(result);
            }

            return result;
        }

        /// <summary>
        /// Gets a specified time zone from its unique identifier.
        /// </summary>
        /// <param name="timezoneIdentifier">The time zone identifier.</param>
        /// <returns>
        /// The <see cref="TimeZoneInformation" /> that matches the time zone identifier.
        /// </returns>
        public static TimeZoneInformation GetTimeZone(int timezoneIdentifier)
        {
            if (timeZones == null) LoadTimeZones();
            if (timeZones == null || !timeZones.ContainsKey(timezoneIdentifier)) return null;

            return timeZones[timezoneIdentifier];
        }

        /// <summary>
        /// Gets the default time zone.
        /// </summary>
        /// <returns>The <see cref="TimeZoneInformation"/>.</returns>
        public static TimeZoneInformation GetDefaultTimeZone()
        {
            // Returns null when the table has no zone with Id 1.
            return GetTimeZone(1);
        }

        /// <summary>
        /// Gets the time zone XML.
        /// </summary>
        /// <param name="timezoneIdentifier">The time zone identifier.</param>
        /// <returns>
        /// The XML in string format.
        /// </returns>
        public static string GetTimeZoneXml(int timezoneIdentifier)
        {
            if (timeZones == null) LoadTimeZones();
            if (timeZones == null || !timeZones.ContainsKey(timezoneIdentifier)) return null;

            return timeZones[timezoneIdentifier].Xml;
        }

        /// <summary>
        /// Gets the time zone JSON.
        /// </summary>
        /// <param name="timezoneIdentifier">The time zone identifier.</param>
        /// <returns>The Json string.</returns>
        public static string GetTimeZoneJson(int timezoneIdentifier)
        {
            TimeZoneInformation timeZoneInformation = GetTimeZone(timezoneIdentifier);
            if (timeZoneInformation == null) return null;

            // These property names become the JSON keys, so renaming one changes the output. The d
            // value is the stored week ordinal, not a calendar day.
            object timeZoneInfo = new
            {
                timeZone = new
                {
                    Id = timeZoneInformation.Identifier,
                    std = timeZoneInformation.NativeStructure.StandardName,
                    bias = timeZoneInformation.NativeStructure.Bias,
                    standard = new
                    {
                        bias = timeZoneInformation.NativeStructure.StandardBias,
                        date = new
                        {
                            M = timeZoneInformation.NativeStructure.StandardDate.Month,
                            d = timeZoneInformation.NativeStructure.StandardDate.Day,
                            h = timeZoneInformation.NativeStructure.StandardDate.Hour,
                        }
                    },
                    daylight = new
                    {
                        bias = timeZoneInformation.NativeStructure.DaylightBias,
                        date = new
                        {
                            M = timeZoneInformation.NativeStructure.DaylightDate.Month,
                            d = timeZoneInformation.NativeStructure.DaylightDate.Day,
                            h = timeZoneInformation.NativeStructure.DaylightDate.Hour,
                        }
                    }
                }
            };

            return JsonConvert.SerializeObject(timeZoneInfo);
        }

        /// <summary>
        /// Converts a date and time from a source time zone to a destination time zone.
        /// </summary>
        /// <param name="source">The time zone of the source date and time.</param>
        /// <param name="destination">The time zone to convert the source date and time to.</param>
        /// <param name="sourceLocalTime">The source date and time to convert.</param>
        /// <returns>
        /// A <see cref="DateTime"/> instance that represents the converted time from the source to the specified destination time zone.
        /// </returns>
        public static DateTime Convert(TimeZoneInformation source, TimeZoneInformation destination, DateTime sourceLocalTime)
        {
            // Goes through UTC. Each step applies the daylight rule of its own zone.
            return ToLocalTime(destination, ToUtcTime(source, sourceLocalTime));
        }

        /// <summary>
        /// Converts a Coordinated Universal Time (UTC) to a local time based on the specified time zone.
        /// </summary>
        /// <param name="destination">Local <see cref="TimeZoneInformation"/> class used to convert the time.</param>
        /// <param name="utcTime">The Coordinated Universal Time (UTC).</param>
        /// <returns>The date and time in local time based on the time zone specified.</returns>
        public static DateTime ToLocalTime(TimeZoneInformation destination, DateTime utcTime)
        {
            // Daylight time is tested on the value shifted by Bias alone, before the daylight or
            // standard offset is added. Example: with Bias 300 and DaylightBias -60, 14:00 UTC
            // gives 09:00 for the test and 10:00 as the result when daylight applies.
            utcTime = utcTime.AddMinutes(-destination.nativeStructure.Bias);
            return destination.IsDaylightSavingTime(utcTime) ? utcTime.AddMinutes(-destination.nativeStructure.DaylightBias) : utcTime.AddMinutes(-destination.nativeStructure.StandardBias);
        }

        /// <summary>
        /// Converts a local time based on a time zone to Coordinated Universal Time.
        /// </summary>
        /// <param name="source">Local <see cref="TimeZoneInformation"/> class taken as reference for the conversion.</param>
        /// <param name="sourceLocalTime">Local time based on a time zone.</param>
        /// <returns>The Coordinated Universal Time.</returns>
        public static DateTime ToUtcTime(TimeZoneInformation source, DateTime sourceLocalTime)
        {
            // Example: with Bias 300 and DaylightBias -60, 10:00 local in daylight time gives
            // 10:00 + 240 min = 14:00. AddMinutes keeps the input Kind, so the result is not
            // marked Utc.
            return source.IsDaylightSavingTime(sourceLocalTime) ? sourceLocalTime.AddMinutes(source.nativeStructure.Bias + source.nativeStructure.DaylightBias) : sourceLocalTime.AddMinutes(source.nativeStructure.Bias + source.nativeStructure.StandardBias);
        }

        /// <summary>
        /// Gets the change date.
        /// </summary>
        /// <param name="year">The year.</param>
        /// <param name="changeTime">The change time.</param>
        /// <returns>A date time instance.</returns>
        private static DateTime GetChangeDate(int year, SystemTime changeTime)
        {
            // No rule for this change, so MinValue is returned as the sentinel.
            if (changeTime.Month == 0) return DateTime.MinValue;

            DateTime result;

            // Day 1 to 4 selects the nth occurrence of DayOfWeek. Example: March 2024 starts on
            // Friday (5). For Sunday (0) the offset is 7 - 5 = 2, giving March 3, and Day 2 adds 7
            // for March 10.
            if (changeTime.Day < 5)
            {
                result = new DateTime(year, changeTime.Month, 1, changeTime.Hour, 0, 0);
                int deviation = changeTime.DayOfWeek < (short)result.DayOfWeek ? 7 - ((short)result.DayOfWeek - changeTime.DayOfWeek) : changeTime.DayOfWeek - (int)result.DayOfWeek;
                result = result.AddDays(deviation + 7 * (changeTime.Day - 1));
            }
            else
            {
                // Day 5 or more selects the last occurrence, stepping back from the first of the
                // next month. Example: November 1, 2024 is a Friday, so Sunday is 5 days back, on
                // October 27. If that first day already falls on the target weekday, it steps back
                // a full 7 days.
                result = new DateTime(year, changeTime.Month, 1, changeTime.Hour, 0, 0).AddMonths(1);
                result = ((short)result.DayOfWeek > changeTime.DayOfWeek) ? result.AddDays(-((int)result.DayOfWeek - changeTime.DayOfWeek)) : result.AddDays(-(7 - (changeTime.DayOfWeek - (int)result.DayOfWeek)));
            }

            return result;
        }

        /// <summary>
        /// Converts a date and time from the current time zone to a destination time zone.
        /// </summary>
        /// <param name="destination">Local <see cref="TimeZoneInformation"/> class used to convert the time.</param>
        /// <param name="localTime">Local time based on the current time zone.</param>
        /// <returns>The date and time in local time based on the destination time zone.</returns>
        public DateTime Convert(TimeZoneInformation destination, DateTime localTime)
        {
            return TimeZoneInformation.Convert(this, destination, localTime);
        }

        /// <summary>
        /// Converts a local time based on the current time zone to a Coordinated Universal Time.
        /// </summary>
        /// <param name="sourceLocalTime">Local time based on the current time zone.</param>
        /// <returns>The Coordinated Universal Time.</returns>
        public DateTime ToUtcTime(DateTime sourceLocalTime)
        {
            return TimeZoneInformation.ToUtcTime(this, sourceLocalTime);
        }

        /// <summary>
        /// Converts a Coordinated Universal Time (UTC) to a local time based on the current time zone.
        /// </summary>
        /// <param name="utcTime">The Coordinated Universal Time (UTC).</param>
        /// <returns>The date and time in local time based on the current time zone.</returns>
        public DateTime ToLocalTime(DateTime utcTime)
        {
            return TimeZoneInformation.ToLocalTime(this, utcTime);
        }

        /// <summary>
        /// Determines whether the specified time is daylight saving time.
        /// </summary>
        /// <param name="time">A date and time.</param>
        /// <returns>
        ///   <c>true</c> if the specified time is daylight saving time; otherwise, <c>false</c>.
        /// </returns>
        public bool IsDaylightSavingTime(DateTime time)
        {
            DaylightTime daylightTime = GetDaylightChanges(time.Year);
            return daylightTime != null && IsDaylightSavingTime(time, daylightTime);
        }

        /// <summary>
        /// Determines whether the specified time is daylight saving time.
        /// </summary>
        /// <param name="time">A date and time.</param>
        /// <param name="daylightTime">A daylight time.</param>
        /// <returns>
        ///   <c>true</c> if the specified time is daylight saving time; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsDaylightSavingTime(DateTime time, DaylightTime daylightTime)
        {
            // System.TimeZone.IsDaylightSavingTime reports false for any Utc-kind value.
            // Relabeling with the same ticks compares the wall clock against the change dates.
            // ToLocalTime passes Utc-kind values here.
            var dateTimeToCheck = time.Kind == DateTimeKind.Utc ? new DateTime(time.Ticks, DateTimeKind.Local) : time;
            return System.TimeZone.IsDaylightSavingTime(dateTimeToCheck, daylightTime);
        }

        /// <summary>
        /// Gets the start date of the standard time in the selected year.
        /// </summary>
        /// <param name="year">The year.</param>
        /// <returns>The start date in a date time instance.</returns>
        public DateTime GetStandardDateTime(int year)
        {
            // This writes to the stored date, but GetChangeDate never reads Year. Only the year
            // argument decides the result.
            this.nativeStructure.StandardDate.Year = (short)DateTime.Now.Year;
            return GetChangeDate(year, this.nativeStructure.StandardDate);
        }

        /// <summary>
        /// Gets the start date of the daylight time in the selected year.
        /// </summary>
        /// <param name="year">The year.</param>
        /// <returns>The start date in a date time instance.</returns>
        public DateTime GetDaylightDateTime(int year)
        {
            this.nativeStructure.DaylightDate.Year = (short)DateTime.Now.Year;
            return GetChangeDate(year, this.nativeStructure.DaylightDate);
        }

        /// <summary>
        /// Gets the daylight changes for the selected year.
        /// </summary>
        /// <param name="year">The year.</param>
        /// <returns>The <see cref="DaylightTime" /> object that represents the changes to and from daylight saving time for the selected year.</returns>
        public DaylightTime GetDaylightChanges(int year)
        {
            // Runs from the daylight date to the standard date with delta -DaylightBias. Example:
            // a DaylightBias of -60 gives +1 hour. Returns null when no daylight rule exists.
            return this.ObservesDaylightTime ? new DaylightTime(this.GetDaylightDateTime(year), this.GetStandardDateTime(year), TimeSpan.FromMinutes(-this.nativeStructure.DaylightBias)) : null;
        }

        /// <summary>
        /// Gets the time zone name.
        /// </summary>
        /// <param name="time">A date and time.</param>
        /// <returns>
        /// The time zone name for the specified time.
        /// </returns>
        public string GetTimeZoneName(DateTime time)
        {
            return !this.IsDaylightSavingTime(time) ? this.nativeStructure.StandardName : this.nativeStructure.DaylightName;
        }
    }
}
