/*
 * Reads the first worksheet of an .xlsx file into a DataTable of strings, and writes a DataTable
 * out as an in-memory .xlsx workbook. Reading streams the rows with OpenXmlReader, takes the
 * non-blank cells of row 1 as column names, and places each later cell by matching its column
 * letters against the header's positions. Writing streams one worksheet with OpenXmlWriter while
 * collecting distinct strings into a shared string list, then writes that list into its own part
 * once every index is known. Two converters move between column letters and numbers: the reader
 * uses the 1-based one, the writer the 0-based one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace DraroTra.Logic
{
    public  static class MsExcelHelper
    {
        public static DataTable ReadExcelFileToDataTable(string fileName, ref string excelParseError)
        {
            DataTable dt = new DataTable();
            // FileShare.ReadWrite lets the file be opened even while another process holds it open
            // for writing.
            using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                using (SpreadsheetDocument doc = SpreadsheetDocument.Open(fs, false))
                {
                    //Read the first Sheets 
                    var worksheetPart = doc.WorkbookPart.WorksheetParts.First();
                    // The reader walks the sheet XML one element at a time instead of loading the
                    // whole worksheet, and each Row is loaded on its own below.
                    OpenXmlReader reader = OpenXmlReader.Create(worksheetPart);

                    // Holds the 1-based sheet column number of each non-blank header cell, in
                    // order, so position i here is DataTable column i; for example a header in A
                    // and C gives [1, 3], and a data cell in C goes to column 1.
                    List<int> columnsFromHeaderRow = new List<int>();

                    // read rows
                    while (reader.Read())
                    {
                        if (reader.ElementType == typeof(Row))
                        {
                            Row instance = (Row)reader.LoadCurrentElement();
                            DataRow row = null;

                            //Start a new row
                            if (instance.RowIndex != 1)
                            {
                                // Every row after the first gets a DataRow even if all its cells
                                // are blank, so empty sheet rows become rows of nulls.
                                row = dt.Rows.Add();
                            }

                            //Loop through cells in the row.
                            foreach(Cell cell in instance.Elements<Cell>())
                            {
                                // avoid skip cell issue
                                // get the out number column number from current column cell and add null values.
                                // so fix for cells with skeped values
                                int thisColumnIndex = -1;
                                // CellReference looks like "C7": group 1 is the column letters and
                                // group 2 the row number. If it is missing or does not match, the
                                // column stays -1.
                                Regex regex = new Regex("([a-zA-Z]+)(\\d+)");
                                Match match = regex.Match(cell.CellReference?.Value ?? string.Empty);
                                if (match.Success)
                                {
                                    thisColumnIndex = GetColumnIndexFromLetters(match.Groups[1].Value);
                                    var rowIndex = int.Parse(match.Groups[2].Value);
                                }

                                // get the cell value as a string
                                string cellValue = ReadCellValueAsString(cell, doc.WorkbookPart.SharedStringTablePart?.SharedStringTable);

                                //Add a new column to the dataset
                                if (!string.IsNullOrWhiteSpace(cellValue))
                                {
                                    // DataTable rejects a duplicate column name with an exception,
                                    // so two header cells with the same text stop the read.
                                    if (instance.RowIndex == 1)
                                    {
                                        dt.Columns.Add(cellValue, typeof(string));  // header row cells 
                                        columnsFromHeaderRow.Add(thisColumnIndex);
                                    }
                                    else if (columnsFromHeaderRow.Contains(thisColumnIndex))
                                    {
                                        // data cells
                                        int thisColumnIndexInDataRow = columnsFromHeaderRow.IndexOf(thisColumnIndex);
                                        // Cells whose column had a blank or missing header are
                                        // dropped, because that column number never entered the
                                        // list.
                                        row[thisColumnIndexInDataRow] = cellValue;
                                    }
                                }
                            }

                            // Checked after the whole first row is read: if none of its cells held
                            // text, the method stops and reports through the ref parameter, which
                            // is otherwise left unchanged.
                            if (instance.RowIndex == 1 && columnsFromHeaderRow.Count == 0)
                            {
                                // was not able to get a column list
                                excelParseError = "Expected to find column names in the first row.";
                                return null;
                            }

                            // AcceptChanges marks the new row Unchanged, so callers see the loaded
                            // data as the baseline rather than as pending additions.
                            if (row != null)
                                row.AcceptChanges();
                           

                        }
                    }
                }
            }
            return dt;
        }

        /// <summary>
        /// Returns the text of a shared string cell, whose value is a 0-based index into the
        /// workbook's string table. It returns null for other cell types or a null table, and
        /// int.Parse or ElementAt throw if the value is not a number or is past the end of the
        /// table.
        /// </summary>
        public static string GetSharedStringValue(Cell cell, SharedStringTable sharedStringTable)
        {
            string returnValue = null;
            if (cell != null && sharedStringTable != null)
            {
                if (cell.DataType != null && cell.DataType == CellValues.SharedString)
                {
                    // get the record at the index
                    SharedStringItem stringItem = sharedStringTable.Elements<SharedStringItem>().ElementAt(int.Parse(cell.CellValue.InnerText));
                    if (stringItem != null && stringItem.InnerText != null)
                    {
                        returnValue = stringItem.InnerText;
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Gives the text stored in a cell, resolving shared string indexes through the table.
        /// Other types, numbers included, come back as the raw value text, so no number formatting
        /// is applied. A missing cell or value yields null, and so does a shared string cell read
        /// without a table, which the reader then treats as blank.
        /// </summary>
        public static string ReadCellValueAsString(Cell cell, SharedStringTable sharedStringTable)
        {
            string returnValue = null;
            if(cell != null && cell.CellValue != null)
            {
                if(cell.DataType != null && cell.DataType == CellValues.SharedString)
                {
                    // its a shared string (most likely text words in excel)
                    returnValue = GetSharedStringValue(cell, sharedStringTable);
                }
                else
                {
                    // if there is a value attached read it
                    returnValue = cell.CellValue.InnerText;
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Turns column letters into a 1-based number in base 26 where A is 1: "AB" gives 1 * 26 +
        /// 2 = 28. Upper-casing lets lowercase letters count too, and scanning stops at the first
        /// character below 'A', so "AB12" also gives 28. An empty string gives 0.
        /// </summary>
        public static int GetColumnIndexFromLetters(string reference)
        {
            int num = 0;
            reference = reference.ToUpper();
            for (int i = 0; i < reference.Length; i++)
            {
                if (reference[i] < 'A')
                {
                    break;
                }

                num = (num * 26) + reference[i] - 'A' + 1;
            }
            return num;
        }

        /// <summary>
        /// Turns a 0-based column number into letters, the reverse numbering of
        /// GetColumnIndexFromLetters shifted by one. For example 27 becomes index 28: (28 - 1) % 26
        /// = 1 gives "B", then (28 - 1) / 26 = 1 gives "A", so the result is "AB". The range check
        /// matches the sheet's 16,384 columns, so writing a table with more columns throws here.
        /// </summary>
        public static string GetColumnLettersFromIndex(int colIndex)
        {
            if (colIndex < 0 || colIndex > 16383)
            {
                throw new ArgumentOutOfRangeException(nameof(colIndex), colIndex, "Column index must be between 0 and 16383 (Excel's maximum column count is 16,384).");
            }

            // Excel is 1-indexed, so we start by adding 1
            int index = colIndex + 1;
            string columnLetter = string.Empty;

            while (index > 0)
            {
                int remainder = (index - 1) % 26;
                columnLetter = Convert.ToChar('A' + remainder) + columnLetter;
                index = (index - 1) / 26;
            }

            return columnLetter;
        }
        /// <summary>
        /// Builds a one-sheet workbook from the table and returns its bytes: row 1 holds the column
        /// names and each DataRow follows from row 2. A null table still produces a valid workbook
        /// with an empty sheet.
        /// </summary>
        public static byte[] CreateExcelFileFromDataTable(DataTable dataTable)
        {
            byte[] data = null;
            using (var stream = new MemoryStream())
            {
                string sheetName = "Sheet1";
                // The sheet takes the table's name when it has one, and "Sheet1" otherwise.
                if (dataTable != null && !string.IsNullOrWhiteSpace(dataTable.TableName))
                    sheetName = dataTable.TableName;

                using (SpreadsheetDocument document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
                {
                    // Add the WorkbookPart
                    WorkbookPart workbookPart = document.AddWorkbookPart();
                    workbookPart.Workbook = new Workbook();
                    WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();

                    // Add Sheets to the workbook
                    Sheets sheets = document.WorkbookPart.Workbook.AppendChild(new Sheets());

                    var sheet = new Sheet()
                    {
                        Id = document.WorkbookPart.GetIdOfPart(worksheetPart),
                        SheetId = 1,
                        Name = sheetName
                    };
                    sheets.Append(sheet);

                    // Create the Shared String Table part
                    SharedStringTablePart sharedStringTablePart = workbookPart.AddNewPart<SharedStringTablePart>();

                    // We'll use a dictionary to quickly look up if a string exists in our list
                    Dictionary<string, int> sharedStringLookup = new Dictionary<string, int>();
                    List<string> sharedStringValues = new List<string>();


                    using (OpenXmlWriter writer = OpenXmlWriter.Create(worksheetPart))
                    {
                        writer.WriteStartElement(new Worksheet());
                        writer.WriteStartElement(new SheetData());

                        if (dataTable != null)
                        {
                            // Process Header Row
                            writer.WriteStartElement(new Row() { RowIndex = 1 });
                            for (int col = 0; col < dataTable.Columns.Count; col++)
                            {
                                int stringIndex = GetOrAddSharedStringIndex(dataTable.Columns[col].ColumnName, sharedStringLookup, sharedStringValues);
                                // Header cells are always stored as shared strings, whatever the
                                // column's type.
                                writer.WriteElement(new Cell()
                                {
                                    CellReference = GetColumnLettersFromIndex(col) + "1",
                                    DataType = CellValues.SharedString,
                                    CellValue = new CellValue(stringIndex.ToString())
                                });
                            }
                            writer.WriteEndElement();

                            // Process Data Rows
                            for (int rowIndex = 0; rowIndex < dataTable.Rows.Count; rowIndex++)
                            {
                                // For example the first DataRow, index 0, becomes sheet row 2, and
                                // its cell in column 0 gets the reference "A2".
                                uint excelRowIndex = (uint)(rowIndex + 2); // +2 because Excel is 1-based and has the header
                                writer.WriteStartElement(new Row() { RowIndex = excelRowIndex });

                                for (int col = 0; col < dataTable.Columns.Count; col++)
                                {
                                    string columnLetter = GetColumnLettersFromIndex(col);
                                    Type dataType = dataTable.Columns[col].DataType;
                                    object value = dataTable.Rows[rowIndex][col];

                                    // Handle DBNull
                                    if (value == DBNull.Value) value = null;

                                    // A null or DBNull value still produces a cell, but one with
                                    // only a reference and no value or type, so the sheet shows it
                                    // as empty.
                                    Cell cell = new Cell()
                                    {
                                        CellReference = columnLetter + excelRowIndex.ToString(),
                                    };


                                    if(value != null)
                                    {
                                        // Only these four types are written as numbers. The
                                        // invariant culture keeps '.' as the decimal separator
                                        // that the file format expects, so 1.5 is stored as "1.5"
                                        // whatever the machine's locale. Other types such as long,
                                        // DateTime or bool become text.
                                        if (dataType == typeof(Int32) || dataType == typeof(float) || dataType == typeof(double) || dataType == typeof(decimal))
                                        {
                                            cell.CellValue = new CellValue(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                                            cell.DataType = CellValues.Number;
                                        }
                                        else
                                        {
                                            // A column whose type is DataTable is turned into one
                                            // string by WebApiHelper.FlattenNestedDataTable, and
                                            // every other value goes through Convert.ToString. In
                                            // both cases equal text shares a single table entry.
                                            int stringIndex = GetOrAddSharedStringIndex((dataType == typeof(DataTable) ? WebApiHelper.FlattenNestedDataTable((DataTable)value) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)), sharedStringLookup, sharedStringValues);
                                            cell.CellValue = new CellValue(stringIndex.ToString());
                                            cell.DataType = CellValues.SharedString;
                                        }
                                    }

                                    writer.WriteElement(cell);
                                }
                                writer.WriteEndElement();
                            }
                        }

                        writer.WriteEndElement(); // SheetData
                        writer.WriteEndElement(); // Worksheet
                    }

                    // Write the shared strings we collected during the loop
                    using (OpenXmlWriter writer = OpenXmlWriter.Create(sharedStringTablePart))
                    {
                        writer.WriteStartElement(new SharedStringTable());
                        foreach (var item in sharedStringValues)
                        {
                            writer.WriteElement(new SharedStringItem(new Text(item)));
                        }
                        writer.WriteEndElement();
                    }

                    workbookPart.Workbook.Save();
                }

                // The bytes are copied only after the document's using block has closed it, which
                // is when the package contents have been written to the stream; copying inside
                // that block could give a partial file.
                stream.Position = 0;
                data = new byte[stream.Length];
                stream.Read(data, 0, data.Length);
            }
            return data;
        }

        /// <summary>
        /// Returns the existing index for text already seen, or appends it and returns its new
        /// position. For example "a", "b", "a" get 0, 1, 0 and leave a two-item list.
        /// </summary>
        private static int GetOrAddSharedStringIndex(string text, Dictionary<string, int> sharedStringLookup, List<string> sharedStringValues)
        {
            if (sharedStringLookup.TryGetValue(text, out int index)) return index;

            int nextIndex = sharedStringValues.Count;
            sharedStringValues.Add(text);
            sharedStringLookup[text] = nextIndex;
            return nextIndex;
        }

        /// <summary>
        /// Adds a styles part with one font, the two fills, one border, one base style format and
        /// two cell formats: index 0 is plain, and index 1 centers text both ways.
        /// </summary>
        private static void AddMinimalStyleSheetPart(WorkbookPart workbookPart)
        {
            WorkbookStylesPart stylesPart = workbookPart.AddNewPart<WorkbookStylesPart>();
            stylesPart.Stylesheet = new Stylesheet();

            // 1. Fonts Collection
            stylesPart.Stylesheet.Fonts = new Fonts();
            var font = stylesPart.Stylesheet.Fonts.AppendChild(new Font());
            font.FontName = new FontName() { Val = "Calibri" };
            font.FontSize = new FontSize() { Val = 11 };
            // Each Count attribute is set by hand to the number of children appended just above,
            // so it has to change whenever an entry is added or removed.
            stylesPart.Stylesheet.Fonts.Count = 1;

            // 2. Fills Collection (Excel requires at least two default fills: none and gray125)
            stylesPart.Stylesheet.Fills = new Fills();
            stylesPart.Stylesheet.Fills.AppendChild(new Fill() { PatternFill = new PatternFill() { PatternType = PatternValues.None } });
            stylesPart.Stylesheet.Fills.AppendChild(new Fill() { PatternFill = new PatternFill() { PatternType = PatternValues.Gray125 } });
            stylesPart.Stylesheet.Fills.Count = 2;

            // 3. Borders Collection
            stylesPart.Stylesheet.Borders = new Borders();
            var border = stylesPart.Stylesheet.Borders.AppendChild(new Border());
            border.AppendChild(new LeftBorder());
            border.AppendChild(new RightBorder());
            border.AppendChild(new TopBorder());
            border.AppendChild(new BottomBorder());
            border.AppendChild(new DiagonalBorder());
            stylesPart.Stylesheet.Borders.Count = 1;

            // 4. CellStyleFormats Setup
            stylesPart.Stylesheet.CellStyleFormats = new CellStyleFormats();
            var cellStyleFormat = stylesPart.Stylesheet.CellStyleFormats.AppendChild(new CellFormat());
            cellStyleFormat.BorderId = 0;
            cellStyleFormat.FillId = 0;
            cellStyleFormat.FontId = 0;
            cellStyleFormat.NumberFormatId = 0;
            stylesPart.Stylesheet.CellStyleFormats.Count = 1;

            // 5. CellFormat Setup (Index 0 is default, Index 1 is your custom style)
            stylesPart.Stylesheet.CellFormats = new CellFormats();

            // Index 0 - Default Cell Style
            stylesPart.Stylesheet.CellFormats.AppendChild(new CellFormat()
            {
                BorderId = 0,
                FillId = 0,
                FontId = 0,
                NumberFormatId = 0
            });

            // Index 1 - Selected Format (Assign this index to your cells)
            var cellFormat = stylesPart.Stylesheet.CellFormats.AppendChild(new CellFormat()
            {
                BorderId = 0,             // Index into the Borders collection
                FillId = 0,               // Index into the Fills collection
                FontId = 0,               // Index into the Fonts collection
                NumberFormatId = 0        // 0 = General Format
            });

            // Applying Alignment (center text)
            cellFormat.Alignment = new Alignment()
            {
                Vertical = VerticalAlignmentValues.Center,
                Horizontal = HorizontalAlignmentValues.Center
            };
            // ApplyAlignment marks the alignment as set on this format, so cells given style index
            // 1 use the centered alignment.
            cellFormat.ApplyAlignment = true;

            stylesPart.Stylesheet.CellFormats.Count = 2;

            // 6. CellStyles Setup
            stylesPart.Stylesheet.CellStyles = new CellStyles();
            // The single "Normal" style points at CellStyleFormats entry 0 through FormatId.
            stylesPart.Stylesheet.CellStyles.AppendChild(new CellStyle()
            {
                FormatId = 0,
                CustomBuiltin = false,
                Name = "Normal"
            });
            stylesPart.Stylesheet.CellStyles.Count = 1;
        }

    }

}
