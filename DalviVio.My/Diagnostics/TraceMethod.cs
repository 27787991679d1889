/*
 * Traces one method call as one-line JSON-like records sent to a TraceSource. Each instance gets
 * its own Id and start time. TraceEnter, the return, error and exception methods and the
 * transaction methods all funnel into TraceEvent, which filters by switch level, builds the record
 * and picks an event id. GetTrace turns arguments, return values and exceptions into JSON-like
 * fragments, recursing into arrays, collections and data tables. The static IndentLevel is shared
 * by every instance and copied to each listener, so an Enter or BeginTrans must be matched by a
 * later return, throw, commit or rollback to keep nesting right.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Linq;
using Collection = DalviVio.My.Collections;

namespace DalviVio.My.Diagnostics
{
    public class TraceMethod
    {
        private readonly string classInstanceId;
        private readonly DateTime classInstanceCreatedAt;
        private readonly TraceSource traceSource;

        /// <summary>
        /// Hashtables and DataTables with this many entries or more are traced by count only, and
        /// enumerations stop after this many items.
        /// </summary>
        private const int MaxCollectionItemsToTrace = 30;
        /// <summary>
        /// The Z is a literal, so only UTC values may be formatted with this pattern; callers
        /// convert first.
        /// </summary>
        private const string Iso8601WithMsPattern = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

        public string Id { get; }
        public DateTime CreatedAt { get; }
        public string MethodName { get; }
        /// <summary>
        /// Name and value pairs written as the arg field, on the Enter event only.
        /// </summary>
        private List<KeyValuePair<string, object>> MethodParameters { get; }
        /// <summary>
        /// Static, so one level is shared by all instances and threads and tracks the nesting of
        /// every traced call together.
        /// </summary>
        static private int IndentLevel { get; set; }

        public TraceMethod(TraceSource traceSource, string methodName, List<KeyValuePair<string, object>> methodParameters, string classInstanceId, DateTime classInstanceCreatedAt)
        {
            this.traceSource = traceSource;
            this.classInstanceId = classInstanceId;
            this.classInstanceCreatedAt = classInstanceCreatedAt;
            MethodName = methodName;
            MethodParameters = methodParameters;

            // The N format gives 32 hex digits without hyphens, written as the mid field.
            Id = Guid.NewGuid().ToString("N");
            // Local time, matching the DateTime.Now used when elapsed times are computed.
            CreatedAt = DateTime.Now;
        }

        public void TraceEnter()
        {
            TraceEvent(TraceMethodEventType.Enter);
            // The Enter record is written at the outer level; later records of this call go one
            // level deeper.
            IndentLevel += 1;
        }

        public void TraceError(string message)
        {
            TraceEvent(TraceMethodEventType.Error, message);
        }

        public void TraceInformation(string message)
        {
            TraceEvent(TraceMethodEventType.Info, message);
        }

        public void TraceReturn(string message = null)
        {
            // Decremented before tracing so the Return lines up with its Enter.
            IndentLevel -= 1;
            TraceEvent(TraceMethodEventType.Return, message);
        }

        public void TraceReturnValue(object objectValue)
        {
            IndentLevel -= 1;
            // Passing isVoid false makes a ret field appear even for a null value, as "ret": null.
            TraceEvent(TraceMethodEventType.Return, null, objectValue, false);
        }

        public void TraceCatch(Exception exception)
        {
            // The level is unchanged because the method goes on after catching.
            TraceEvent(TraceMethodEventType.Catch, null, exception);
        }

        public void TraceThrow(Exception exception)
        {
            IndentLevel -= 1;
            TraceEvent(TraceMethodEventType.Throw, null, exception);
        }

        public void TraceBeginTransaction(bool isNewTransaction = true)
        {
            // For a joined transaction nothing is traced and the level stays as it is.
            if (!isNewTransaction)
            {
                return;
            }

            TraceEvent(TraceMethodEventType.BeginTrans);
            IndentLevel += 1;
        }

        public void TraceCommitTransaction()
        {
            IndentLevel -= 1;
            TraceEvent(TraceMethodEventType.CommitTrans);
        }

        public void TraceRollbackTransaction()
        {
            IndentLevel -= 1;
            TraceEvent(TraceMethodEventType.RollbackTrans);
        }

        private void TraceEvent(
            TraceMethodEventType eventType,
            string message = null,
            object objectValue = null,
            bool isVoid = true)
        {
            // Off suppresses everything, and Error passes only Error, Catch, Throw and
            // RollbackTrans. At any other level the record is built, and TraceSource.TraceEvent
            // then applies its own switch check.
            if (traceSource.Switch.Level == SourceLevels.Off)
            {
                return;
            }

            var isErrorOrCatch = eventType == TraceMethodEventType.Error
                || eventType == TraceMethodEventType.Catch
                || eventType == TraceMethodEventType.Throw
                || eventType == TraceMethodEventType.RollbackTrans;

            if (traceSource.Switch.Level == SourceLevels.Error && !isErrorOrCatch)
            {
                return;
            }

            // Without listeners the string is never built.
            if (traceSource.Listeners.Count == 0)
            {
                return;
            }

            // Transaction events report Transaction as met instead of the method name.
            var methodName = eventType == TraceMethodEventType.BeginTrans
                || eventType == TraceMethodEventType.CommitTrans
                || eventType == TraceMethodEventType.RollbackTrans
                ? "Transaction"
                : MethodName;

            // etm is zero on Enter and otherwise the time since this instance was created; etc
            // counts from the timestamp passed in for the calling class instance.
            var etm = eventType == TraceMethodEventType.Enter
                ? new TimeSpan(0)
                : DateTime.Now - CreatedAt;

            var etc = DateTime.Now - classInstanceCreatedAt;

            // etm and etc are whole milliseconds in total, so 2.5 seconds traces as 2500.
            var trace =
                $"{{ \"dte\": \"{DateTime.UtcNow.ToString(Iso8601WithMsPattern)}\", \"cid\": \"{classInstanceId}\", \"mid\": \"{Id}\"," +
                $" \"etm\": {(long)etm.TotalMilliseconds}, \"etc\": {(long)etc.TotalMilliseconds}, \"evt\": \"{eventType}\", \"met\": \"{methodName}\"";

            // Arguments appear only on Enter, so later records stay short.
            if (MethodParameters != null && eventType == TraceMethodEventType.Enter)
            {
                trace += ", \"arg\": " + GetMethodParametersTrace(MethodParameters);
            }

            if (!string.IsNullOrEmpty(message))
            {
                // The message goes through GetTrace, so it is quoted and escaped like any string.
                trace += ", \"inf\": " + GetTrace(message);
            }

            switch (eventType)
            {
                case TraceMethodEventType.Return:
                    if (!isVoid)
                    {
                        trace += ", \"ret\": " + GetTrace(objectValue);
                    }
                    break;
                case TraceMethodEventType.Catch:
                case TraceMethodEventType.Throw:
                    // The exception becomes an object with message and stackTrace fields.
                    trace += ", \"exc\": " + GetTrace(objectValue);
                    break;
            }

            // A finished record looks like { "dte": "...", "cid": "c1", "mid": "...", "etm": 0,
            // "etc": 12, "evt": "Enter", "met": "Save", "arg": { "id": 5 } }.
            trace += " }";

            foreach (TraceListener listener in traceSource.Listeners)
            {
                // Each listener gets the shared level before every write, so indentation follows
                // the nesting at the moment of this event.
                listener.IndentLevel = IndentLevel;
            }

            // Ids group the events: 100 info, 201 and 202 enter and return, 300 to 302 errors, 401
            // and 402 begin and commit, and 501 rollback. Rollback is logged as Error so it passes
            // the Error filter.
            switch (eventType)
            {
                case TraceMethodEventType.Info:
                    traceSource.TraceEvent(TraceEventType.Information, 100, trace);
                    break;
                case TraceMethodEventType.Enter:
                    traceSource.TraceEvent(TraceEventType.Information, 201, trace);
                    break;
                case TraceMethodEventType.Return:
                    traceSource.TraceEvent(TraceEventType.Information, 202, trace);
                    break;
                case TraceMethodEventType.Error:
                    traceSource.TraceEvent(TraceEventType.Error, 300, trace);
                    break;
                case TraceMethodEventType.Catch:
                    traceSource.TraceEvent(TraceEventType.Error, 301, trace);
                    break;
                case TraceMethodEventType.Throw:
                    traceSource.TraceEvent(TraceEventType.Error, 302, trace);
                    break;
                case TraceMethodEventType.BeginTrans:
                    traceSource.TraceEvent(TraceEventType.Information, 401, trace);
                    break;
                case TraceMethodEventType.CommitTrans:
                    traceSource.TraceEvent(TraceEventType.Information, 402, trace);
                    break;
                case TraceMethodEventType.RollbackTrans:
                    traceSource.TraceEvent(TraceEventType.Error, 501, trace);
                    break;
                // Any event type not listed here throws.
                default:
                    throw new InvalidOperationException("The method event type is invalid.");
            }

            // Flushing after each event writes the record out at once.
            traceSource.Flush();
        }

        /// <summary>
        /// Turns a value into a JSON-like fragment, and null and DBNull both give null. The first
        /// matching case wins, so string, Hashtable and the typed lists and dictionaries are
        /// handled before the general IEnumerable case. Cases ending with break put their fields in
        /// items, which are wrapped in braces at the end; the others return directly.
        /// </summary>
        private static string GetTrace(object objectToTrace)
        {
            if (objectToTrace == null || objectToTrace is DBNull)
            {
                return "null";
            }

            string items;

            switch (objectToTrace)
            {
                case string x:
                    {
                        // Backslashes are escaped, then line breaks of any style become the two
                        // characters \n so each event stays on one line, then quotes are escaped.
                        x = Regex.Replace(x.Replace("\\", "\\\\"), @"\r\n?|\n", @"\n");
                        return "\"" + x.Replace("\"", "\\\"") + "\"";
                    }

                case bool x:
                    // A bool gives true or false in lower case, as JSON expects.
                    return x.ToString().ToLower();

                case int x:
                    // Only int is written as a bare number. A long or double falls to the default
                    // case and comes out quoted, for example "2.5", using the current culture's
                    // ToString.
                    return $"{x}";

                case DateTime x:
                    // Converted to UTC first because the pattern appends a literal Z; an
                    // Unspecified kind is treated as local time.
                    return "\"" + x.ToUniversalTime().ToString(Iso8601WithMsPattern) + "\"";

                // Arrays and enumerables
                // ------------------------------------------------------------------------

                case object[] x:
                    {
                        return $"[{string.Join(", ", x.Select(item => GetTrace(item) ?? "").ToArray())}]";
                    }

                case List<int> x:
                    {
                        // Ints need no escaping, so they are joined directly, e.g. [1, 2, 3].
                        return $"[{string.Join(", ", x.ToArray())}]";
                    }

                case List<string> x:
                    {
                        return $"[{string.Join(", ", x.ConvertAll(item => GetTrace(item) ?? "").ToArray())}]";
                    }

                // Gives a count, plus null items when empty, the count alone from 30 entries up,
                // and otherwise key and value pairs. One entry a mapped to 1 gives { "count": 1,
                // "items": [ ["a",1] ] }; keys are inserted with their ToString, unescaped.
                case Hashtable x:
                    {
                        items = "";

                        items += $"\"count\": {x.Count}";

                        if (x.Count == 0)
                        {
                            items += ", \"items\": null";
                            break;
                        }

                        if (x.Count >= MaxCollectionItemsToTrace)
                        {
                            break;
                        }

                        items += ", \"items\": [ ";

                        var itemList = x.Keys.Cast<object>().Select(s => $"[\"{s}\",{GetTrace(x[s])}]").ToList();

                        items += string.Join(", ", itemList);

                        items += " ]";
                        break;
                    }

                // Every table is listed however many there are; the row limit applies per table.
                case DataSet x:
                    {
                        items = $"\"count\": {x.Tables.Count}";

                        if (x.Tables.Count == 0)
                        {
                            items += ", \"tables\": null";
                            break;
                        }

                        var traceList = new List<string>();

                        items += ", \"tables\": [ ";

                        foreach (DataTable dataTable in x.Tables)
                        {
                            traceList.Add(GetTrace(dataTable));
                        }

                        items += string.Join(", ", traceList);

                        items += " ]";
                        break;
                    }

                case DataTable x:
                    {
                        items = $"\"count\": {x.Rows.Count}";

                        if (x.Rows.Count == 0)
                        {
                            items += ", \"rows\": null";
                            break;
                        }

                        // From 30 rows up only the count is written; 29 rows are listed in full.
                        if (x.Rows.Count >= MaxCollectionItemsToTrace)
                        {
                            break;
                        }

                        items += ", \"rows\": [ ";

                        var rowsList = new List<string>();

                        foreach (DataRow dataRow in x.Rows)
                        {
                            rowsList.Add(GetTrace(dataRow));
                        }

                        items += string.Join(", ", rowsList);
                        items += " ]";
                        break;
                    }

                // One field per column, each value traced by its type, e.g. { "Name": "x", "Age":
                // 3 } for a string column and an int column.
                case DataRow dataRow:
                    {
                        var traceList = new List<string>();

                        foreach (DataColumn dataColumn in dataRow.Table.Columns)
                        {
                            traceList.Add($"\"{dataColumn.ColumnName}\": {GetTrace(dataRow[dataColumn.ColumnName])}");
                        }

                        items = string.Join(", ", traceList) ?? "";
                        break;
                    }

                // Only the count is written for a KeyedList.
                case Collection.KeyedList x:
                    {
                        items = $"\"count\": {x.Count}";
                        break;
                    }

                case Exception x:
                    {
                        // Inner exceptions are not included; a never-thrown exception has a null
                        // StackTrace, traced as null.
                        items = $"\"message\": {GetTrace(x.Message)}, \"stackTrace\": {GetTrace(x.StackTrace)}";
                        break;
                    }

                // Dictionary keys are quoted but not escaped; this case writes int values raw, and
                // the cases below trace values recursively.
                case IDictionary<int, int> x:
                    {
                        items = string.Join(", ", x.Select(item => $"\"{item.Key}\": {item.Value}").ToArray()) ?? "";
                        break;
                    }

                case IDictionary<int, string> x:
                    {
                        items = string.Join(", ", x.Select(item => $"\"{item.Key}\": {GetTrace(item.Value)}").ToArray()) ?? "";
                        break;
                    }

                case IDictionary<int, List<int>> x:
                    {
                        items = string.Join(", ", x.Select(item => $"\"{item.Key}\": {GetTrace(item.Value)}").ToArray()) ?? "";
                        break;
                    }

                case IDictionary<string, List<int>> x:
                    {
                        items = string.Join(", ", x.Select(item => "\"" + item.Key + "\": " + GetTrace(item.Value)).ToArray()) ?? "";
                        break;
                    }

                case IDictionary<string, string> x:
                    {
                        items = string.Join(", ", x.Select(item => "\"" + item.Key + "\": " + GetTrace(item.Value)).ToArray()) ?? "";
                        break;
                    }

                case IDictionary<string, object> x:
                    {
                        items = string.Join(", ", x.Select(item => "\"" + item.Key + "\": " + GetTrace(item.Value)).ToArray()) ?? "";
                        break;
                    }

                case System.Collections.IEnumerator x:
                    {
                        var traceItems = new List<string>();
                        var index = 0;
                        while (x.MoveNext() && index < MaxCollectionItemsToTrace)
                        {
                            // Each item is converted to a string first, so numbers come out
                            // quoted; no count is given, and at most 30 items are written.
                            traceItems.Add(GetTrace(Convert.ToString(x.Current)));
                            index++;
                        }
                        return $"[{string.Join(", ", traceItems)}]";
                    }

                case System.Collections.IEnumerable x:
                    {
                        // Other enumerables are traced through their enumerator, with the same
                        // 30-item limit.
                        return GetTrace(x.GetEnumerator());
                    }

                default:
                    {
                        // An overridden ToString result is used: text starting with { " is taken
                        // as already formatted and inserted raw, and anything else is quoted as a
                        // string. Without an override ToString returns the full type name, and
                        // only the short type name is written.
                        var objectString = objectToTrace.ToString();

                        if (objectString != objectToTrace.GetType().FullName)
                        {
                            if (!objectString.StartsWith("{ \""))
                            {
                                return GetTrace(objectString);
                            }

                            return objectString ?? "";
                        }

                        return $"{{ \"objectType\": \"{objectToTrace.GetType().Name}\" }}";
                    }
            }

            return "{ " + items + " }";
        }

        /// <summary>
        /// Each parameter is written followed by a comma, and the final Replace drops the last one:
        /// id 5 gives { "id": 5, } and then { "id": 5 }. No parameters give { }.
        /// </summary>
        private static string GetMethodParametersTrace(List<KeyValuePair<string, object>> parameters)
        {
            var trace = "{ ";

            if (parameters != null)
            {
                foreach (KeyValuePair<string, object> parameter in parameters)
                {
                    trace += "\"" + parameter.Key + "\": " + GetTrace(parameter.Value) + ", ";
                }
            }

            trace += "}";

            return trace.Replace(", }", " }");
        }
    }
}
