/*
 * Turns a DataTable into CSV bytes encoded as UTF-8. DataTableToCsvBytes writes fields by hand: it
 * flattens nested DataTable cells, prefixes formula-like text with an apostrophe, doubles embedded
 * quotes and wraps fields that contain a comma, quote or line break. DataTableToCsvBytes2 passes
 * the same rows to CsvHelper's CsvWriter, which applies its own quoting. Both write into a
 * MemoryStream and copy it into an array while the StreamWriter is still open.
 */
using CsvHelper;
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;

namespace DraroTra.Logic
{
    public static class CsvFileHelper
    {
        /// <summary>
        /// Spreadsheet programs can read a cell starting with one of these characters as a formula
        /// when the file is opened.
        /// </summary>
        private static readonly char[] FormulaStartChars = { '=', '+', '-', '@', '\t', '\r' };

        public static byte[] DataTableToCsvBytes(DataTable dt, bool includeHeaders)
        {
            byte[] result = new byte[0];
            using (var ms = new MemoryStream())
            {
                // Encoding.UTF8 makes the StreamWriter emit a byte-order mark, so the returned
                // bytes begin with it.
                using (StreamWriter sw = new StreamWriter(ms, Encoding.UTF8))
                {
                    int iRowCount = dt.Rows.Count;
                    int iColumnCount = dt.Columns.Count;
                    if (includeHeaders)
                    {
                        // Header names are written as they are, without the quoting and escaping
                        // applied to cell values.
                        for (int i = 0; i < iColumnCount; i++)
                        {
                            string sValue = dt.Columns[i].ColumnName;
                            sw.Write(sValue);
                            if (i != iColumnCount - 1)
                            {
                                sw.Write(",");
                            }
                            else
                            {
                                sw.Write("\r\n");
                            }
                        }
                    }

                    for (int i = 0; i < iRowCount; i++)
                    {
                        for (int j = 0; j < iColumnCount; j++)
                        {
                            object rawValue = dt.Rows[i][j];
                            // A DBNull cell becomes an empty field; the separator is still written
                            // below.
                            if (rawValue != DBNull.Value)
                            {
                                string sValue = (dt.Columns[j].DataType == typeof(DataTable)) ? WebApiHelper.FlattenNestedDataTable(rawValue as DataTable) : rawValue.ToString();
                                // For example, =SUM(A1) in a string column is written as
                                // '=SUM(A1), while -5 parses as a number and is left alone.
                                if (IsFormulaLikeText(dt.Columns[j].DataType, sValue))
                                {
                                    sValue = "'" + sValue;
                                }

                                // Quotes are doubled before the field is wrapped, so say "hi", ok
                                // becomes "say ""hi"", ok".
                                if (sValue.Contains("\""))
                                {
                                    sValue = sValue.Replace("\"", "\"\"");
                                }
                                if (sValue.Contains(",") || sValue.Contains("\"") || sValue.Contains("\n") || sValue.Contains("\r"))
                                {
                                    sValue = "\"" + sValue + "\"";
                                }

                                sw.Write(sValue);
                            }

                            if (j != iColumnCount - 1)
                            {
                                sw.Write(",");
                            }
                            else
                            {
                                sw.Write("\r\n");
                            }
                        }
                    }
                    // Flushing pushes buffered text into the MemoryStream; the copy happens inside
                    // the StreamWriter's using block because disposing the writer also closes the
                    // MemoryStream.
                    sw.Flush();
                    ms.Position = 0;
                    result = new byte[ms.Length];
                    ms.Read(result, 0, (int)ms.Length);
                }
            }
            return result;
        }

        private static bool IsFormulaLikeText(Type columnType, string sv)
        {
            // Only text-bearing column types are checked; numeric, date and other typed columns
            // are never prefixed.
            if (columnType != typeof(string) && columnType != typeof(object) && columnType != typeof(DataTable))
            {
                return false;
            }

            // Quick guard: only check strings that start with a formula-injection trigger.
            if (sv.Length == 0 || Array.IndexOf(FormulaStartChars, sv[0]) < 0)
            {
                return false;
            }

            // Values that parse as a number are not escaped.
            return !double.TryParse(sv, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        public static byte[] DataTableToCsvBytes2(DataTable dt, bool includeHeaders)
        {
            byte[] result = new byte[0];
            using (var ms = new MemoryStream())
            {
                using (StreamWriter sw = new StreamWriter(ms, Encoding.UTF8))
                {
                    // CurrentCulture governs how values such as numbers and dates are formatted,
                    // so output can vary between machines. leaveOpen true keeps the StreamWriter
                    // usable after the CsvWriter is disposed, which flushes its buffered fields
                    // into it.
                    using (var csvWriter = new CsvWriter(sw, System.Globalization.CultureInfo.CurrentCulture, true))
                    {
                        if (includeHeaders)
                        {
                            foreach (DataColumn column in dt.Columns)
                            {
                                csvWriter.WriteField(column.ColumnName);
                            }
                            csvWriter.NextRecord();
                        }


                        foreach (DataRow row in dt.Rows)
                        {
                            for (var i = 0; i < dt.Columns.Count; i++)
                            {
                                // The raw cell object goes to CsvWriter, which converts it to text
                                // with its own type conversion.
                                csvWriter.WriteField(row[i]);
                            }
                            csvWriter.NextRecord();
                        }
                    }
                    // Same flush-and-copy step as in DataTableToCsvBytes, done before the writer
                    // closes the stream.
                    sw.Flush();
                    ms.Position = 0;
                    result = new byte[ms.Length];
                    ms.Read(result, 0, (int)ms.Length);
                }
            }
            return result;
        }
    }
}
