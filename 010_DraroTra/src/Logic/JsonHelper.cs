/*
 * Reads properties from Json.NET objects and turns ADO.NET DataTables into JSON text. The three
 * readers look keys up case-insensitively. The string-array reader reuses the string reader and
 * reparses its text as a JSON array. The serializer builds one dictionary per row, converting each
 * value according to the column's type and the caller's flags. It can then wrap the array in an
 * object named after the table.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;

namespace DraroTra.Logic
{
    public static class JsonHelper
    {
        public static string GetValueStringFromJobject(JObject jsonData, string key)
        {
            string value = null;
            JToken propArray = null;
            // A missing key returns null. ToString gives a string token's raw text but gives
            // formatted JSON for objects and arrays.
            if (jsonData.TryGetValue(key, StringComparison.InvariantCultureIgnoreCase, out propArray))
            {
                value = propArray.ToString();
            }
            return value;
        }

        public static bool GetPropertyValueFromJobject<T>(JObject jsonData, string key, ref T value)
        {
            bool hasValue = false;
            JToken propToken = null;
            if (jsonData.TryGetValue(key, StringComparison.InvariantCultureIgnoreCase, out propToken))
            {
                // When the token is an array, a value is produced only if T is an array type.
                // Otherwise the method returns false and leaves value as it was.
                if (propToken.Type == JTokenType.Array)
                {
                    if (typeof(T).IsArray)
                    {
                        JArray jArray = (JArray)propToken;
                        Type elementType = typeof(T).GetElementType();
                        Array array = Array.CreateInstance(elementType, jArray.Count);
                        int count = 0;
                        foreach (JToken t in jArray)
                        {
                            // Nested arrays and objects are skipped and leave the element type's
                            // default in that slot. The count still advances, so the remaining
                            // elements keep their original positions.
                            if (t.Type != JTokenType.Array && t.Type != JTokenType.Object && t.Type != JTokenType.Property)
                            {
                                array.SetValue(t.ToObject(elementType), count);
                            }
                            count++;
                        }
                        value = (T)(object)array;

                        hasValue = true;
                    }
                }
                else
                {
                    // Value<T> converts the scalar token to T, so a token that cannot convert
                    // throws here rather than returning false.
                    value = propToken.Value<T>();
                    hasValue = true;
                }
            }
            return hasValue;
        }

        public static string[] GetValueStringArrayFromJobject(JObject jsonData, string key)
        {
            // The key must be present and hold a JSON array. CRLF line breaks are removed from the
            // token's text before it is parsed again.
            JArray propArray = JArray.Parse(GetValueStringFromJobject(jsonData, key).Replace("\r\n", ""));
            string[] stringArray = new string[propArray.Count];
            for (int i = 0; i < propArray.Count; i++)
            {
                // Each element's ToString is taken, so string elements come out without quotes and
                // nested values come out as JSON text.
                stringArray[i] = propArray[i].ToString();
            }
            return stringArray;
        }

        public static string SerializeDataTableAsJsonString(DataTable dt, bool titleAsObject = true, bool returnDateTimeAsInt = true, bool returnDateTimeAsUnixInt = false, bool htmlEncodeStrings = true)
        {
            if (dt == null)
            {
                // A null table yields an empty JSON array, even when titleAsObject is set.
                return "[]";
            }

            // The explicit Formatting.None passed to SerializeObject below applies in place of the
            // Indented setting here. The date format string shapes DateTime values that are passed
            // through unchanged.
            var serializerSettings = new JsonSerializerSettings
            {
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateParseHandling = DateParseHandling.DateTimeOffset,
                DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind,
                DateFormatString = "yyyy-MM-ddTHH:mm:ss.fffffffzzz",
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                StringEscapeHandling = StringEscapeHandling.Default,
                Formatting = Newtonsoft.Json.Formatting.Indented
            };

            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            foreach (DataRow row in dt.Rows)
            {
                Dictionary<string, object> record = new Dictionary<string, object>();
                foreach (DataColumn col in dt.Columns)
                {
                    if (col.DataType == typeof(DateTime))
                    {
                        // A false returnDateTimeAsInt takes priority over the Unix flag. The date
                        // is then written with DateTime.ToString in the current culture, and an
                        // empty string stands in for DBNull.
                        if (!returnDateTimeAsInt)
                        {
                            string elvStr = row[col] == DBNull.Value ? "" : ((DateTime)row[col]).ToString();
                            record.Add(col.ColumnName, elvStr);
                        }
                        else if (returnDateTimeAsInt && !returnDateTimeAsUnixInt)
                        {
                            // The raw value is left for the serializer, so it is formatted by the
                            // settings' date format string.
                            record.Add(col.ColumnName, row[col]);
                        }
                        else if (returnDateTimeAsUnixInt && row[col] != DBNull.Value)
                        {
                            // The result is milliseconds since 1970-01-01 with no time-zone
                            // conversion, e.g. 1970-01-02 00:00 gives 86400000. A DBNull value in
                            // this mode adds no key for the column in that row.
                            DateTime dt_value = (DateTime)row[col];
                            TimeSpan elapsed = dt_value.Subtract(new DateTime(1970, 1, 1));
                            long dt_num = (long)elapsed.TotalMilliseconds;
                            record.Add(col.ColumnName, dt_num);
                        }
                    }
                    else if (col.DataType == typeof(string))
                    {
                        var stringVal = row[col] != DBNull.Value ? row[col].ToString() : null;
                        if (htmlEncodeStrings) { stringVal = HttpUtility.HtmlEncode(stringVal); }
                        record.Add(col.ColumnName, stringVal);
                    }
                    else if (col.DataType == typeof(string[]))
                    {
                        var stringArrayVal = row[col] != DBNull.Value ? (string[])row[col] : null;
                        // Each element is HTML-encoded separately, and a null array stays null.
                        if (htmlEncodeStrings && stringArrayVal != null) { stringArrayVal = stringArrayVal.Select(a => HttpUtility.HtmlEncode(a)).ToArray(); }
                        record.Add(col.ColumnName, stringArrayVal);
                    }
                    else
                    {
                        record.Add(col.ColumnName, row[col]);
                    }
                }
                rows.Add(record);
            }
            var j = Newtonsoft.Json.JsonConvert.SerializeObject(rows, Newtonsoft.Json.Formatting.None, serializerSettings).ToString();
            if (titleAsObject && !string.IsNullOrWhiteSpace(dt.TableName))
            {
                // Wraps the array as the only property of an object, e.g. table "Users" gives
                // {"Users":[...]}. The table name is inserted as-is.
                j = "{\"" + dt.TableName + "\":" + j + "}";
            }
            return j;
        }

    }
}
