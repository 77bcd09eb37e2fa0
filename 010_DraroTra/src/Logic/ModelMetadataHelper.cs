/*
 * Imports model metadata rows from a DataTable into the ModelMetadataEntries table and reads them
 * back as DataTables or category/item XML. UpdateModelData first maps the input's headers to the
 * five roles through CheckDatatableColumns and drops duplicate keys. It then deletes, updates or
 * inserts rows with provider-specific raw SQL inside one transaction. The read methods query
 * through Entity Framework into a three-column CategoryName/ItemName/ItemValue table.
 * MetadataTableToCategoryItemXml expects exactly that table, sorted by category.
 */
using System;
using System.Linq;
using System.Data;
using System.Xml;

using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using System.Configuration;
using System.Web.UI;
using DraroTra.Models;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Data.Entity;

namespace DraroTra.Logic
{
    public static class ModelMetadataHelper
    {
        /// <summary>
        /// Reads one cell as a string, turning DBNull, non-string values and empty or
        /// whitespace-only text into null. Any exception from the indexer, such as a missing column
        /// when the existence check is off, also yields null.
        /// </summary>
        private static string ReadValueFromDataRow(DataRow dr, string colName, bool checkColExistsFirst, bool whitespaceToNull)
        {
            string sRetVal = null;

            // When the row has no table or column collection, the existence check is dropped and
            // the indexer's own failure is left to the catch below.
            if (checkColExistsFirst)
            { 
                if (dr.Table == null || dr.Table.Columns == null)
                {
                    checkColExistsFirst = false;
                }
            }

            if (checkColExistsFirst && !dr.Table.Columns.Contains(colName))
            {
                return sRetVal;
            }

            try
            {
                // The "as string" cast gives null for non-string cells, so a numeric column reads
                // as null rather than its text.
                sRetVal = ((dr[colName] != System.DBNull.Value) ? dr[colName] as string : null);

                if(string.IsNullOrWhiteSpace(sRetVal) && sRetVal != null)
                {
                    sRetVal = null;
                }
            }
            catch
            {
                sRetVal = null;
            }

            return sRetVal;
        }

        /// <summary>
        /// Writes each row of dt under modelId and reports outcomes through the ref counters. These
        /// are added to, never reset, so a caller can total several calls. It returns false for a
        /// null table or when a required column is missing, and true once the transaction commits.
        /// </summary>
        public static bool UpdateModelData(ApplicationDbContext context, System.Data.DataTable dt,
            string modelId, string updateType, ref int added, ref int updated, ref int removed, ref int ignored,
            ref string message)
        {
            bool bSuccess = true;

            if (dt == null)
            {
                return false;
            }

            bool bOverwriteExisting = false;
            bool bRemoveExisting = false;

            // An unrecognised updateType leaves both flags false, which behaves like
            // "appendexisting": every row is inserted.
            switch(updateType.ToLower())
            {
                case "appendexisting": bOverwriteExisting = false; bRemoveExisting = false; break;
                case "overwriteexisting": bOverwriteExisting = true; bRemoveExisting = false; break;
                case "removeexisting": bOverwriteExisting = false; bRemoveExisting = true; break;
            }

            string partCol = null;
            string partInstCol = null;
            string catCol = null;
            string nameCol = null;
            string valueCol = null;

            // The five column variables start null so that CheckDatatableColumns fills each one
            // with the first matching header.
            if (!CheckDatatableColumns(dt, ref partCol, ref partInstCol, ref catCol, ref nameCol, ref valueCol))
            {
                bSuccess = false;
                message = string.Format("Input data table is missing required columns.");
                return bSuccess;
            }

            // Handle possible duplicate rows - these might be a problem due to the unique key on the table
            int dupCnt = 0;
            DataTable dt_Filtered = dt.Clone();
            // Rows are keyed on the raw values of the four key columns, joined with commas. For
            // example, rows (A,1,Dims,Len,5) and (A,1,Dims,Len,7) form one group.
            var groups = dt.AsEnumerable().GroupBy(a => string.Format("{0},{1},{2},{3}", a[partCol], a[partInstCol], a[catCol], a[nameCol]));
            foreach(var group in groups)
            {

                int grpCnt = group.Count();
                // Every group has at least one row. Only its first row is copied, so in the
                // example the value 5 is kept and 7 is dropped.
                if (grpCnt >= 1)
                {
                    dt_Filtered.Rows.Add(group.FirstOrDefault().ItemArray);
                }

                if (grpCnt > 1)
                {
                    // A group of n rows adds n-1 to the ignored count. The example adds 1.
                    dupCnt += grpCnt - 1;
                }
            }

            dt = dt_Filtered;
            ignored = ignored + dupCnt;

            // The provider name of the "DefaultConnection" connection string selects the parameter
            // class, because raw SQL through ExecuteSqlCommand needs provider-specific parameter
            // objects.
            string provider = ConfigurationManager.ConnectionStrings["DefaultConnection"].ProviderName;

            // The delete runs in the same transaction as the inserts below, so the removed rows
            // come back if the inserts throw. A provider name other than the two handled here
            // deletes nothing.
            DbContextTransaction dbContextTransaction = context.Database.BeginTransaction();
            if (bRemoveExisting)
            {
                switch (provider)
                {
                    case "System.Data.SQLite":
                        // ExecuteSqlCommand returns the affected row count, so removed grows by
                        // the number of entries deleted for this model.
                        removed = removed + context.Database.ExecuteSqlCommand(
                        "DELETE FROM ModelMetadataEntries WHERE ModelId = @m;",
                            new SQLiteParameter("@m", modelId)
                        );
                        break;
                    case "System.Data.SqlClient":
                        removed = removed + context.Database.ExecuteSqlCommand(
                        "DELETE FROM ModelMetadataEntries WHERE ModelId = @m;",
                            new SqlParameter("@m", modelId)
                        );
                        break;
                }
            }

            // The delete, updates and inserts share one transaction, so an exception before Commit
            // leaves none of this table's rows written or removed.
            using (dbContextTransaction)
            {
                // Matches on the full key (model, part, instance, category, name) and changes only
                // the value.
                string updateCmd =
                "UPDATE ModelMetadataEntries\r\n" +
                "SET Value = @Value\r\n" +
                "WHERE ModelId = @ModelId\r\n" +
                "AND PART = @Part\r\n" +
                "AND PartInstance = @PartInstance\r\n" +
                "AND Category = @Category\r\n" +
                "AND Name = @Name";

                string insertCmd =
                "INSERT INTO ModelMetadataEntries \r\n" +
                "(ModelId, Part, PartInstance, Category, Name, Value)\r\n" +
                "VALUES\r\n" +
                "(@ModelId, @Part, @PartInstance, @Category, @Name, @Value)";



                // Values are read after deduplication and normalised to null when blank, so the
                // SQL receives NULL rather than empty strings.
                foreach (DataRow dr in dt.Rows)
                {
                    string rowValuePart = ReadValueFromDataRow(dr, partCol, false, true);
                    string rowValuePartInst = ReadValueFromDataRow(dr, partInstCol, false, true);
                    string rowValueCat = ReadValueFromDataRow(dr, catCol, false, true);
                    string rowValueName = ReadValueFromDataRow(dr, nameCol, false, true);
                    string rowValueValue = ReadValueFromDataRow(dr, valueCol, false, true);

                    // Starts as an empty array, and a provider outside the two handled cases keeps
                    // it that way.
                    Object[] sqlParams = new Object[] { };

                    switch (provider)
                    {
                        case "System.Data.SQLite":
                            sqlParams = new SQLiteParameter[] {
                        new SQLiteParameter("@ModelId", modelId),
                        new SQLiteParameter("@Part", (object)rowValuePart),
                        new SQLiteParameter("@PartInstance", (object)rowValuePartInst),
                        new SQLiteParameter("@Category", (object)rowValueCat),
                        new SQLiteParameter("@Name", (object)rowValueName),
                        new SQLiteParameter("@Value", (object)rowValueValue)
                    };
                            break;
                        case "System.Data.SqlClient":
                            sqlParams = new SqlParameter[] {
                        new SqlParameter("@ModelId", modelId),
                        new SqlParameter("@Part", (object)rowValuePart),
                        new SqlParameter("@PartInstance", (object)rowValuePartInst),
                        new SqlParameter("@Category", (object)rowValueCat),
                        new SqlParameter("@Name", (object)rowValueName),
                        new SqlParameter("@Value", (object)rowValueValue)
                    };
                            break;
                    }

                    // In overwrite mode an update is tried first. If it touches no row, the code
                    // falls through to the insert, so new keys are still added.
                    if (bOverwriteExisting)
                    {
                        // The same parameter array serves both statements because each statement
                        // names all six parameters.
                        int result = context.Database.ExecuteSqlCommand(updateCmd, sqlParams);
                        if (result > 0)
                        {
                            updated = updated + result;
                            continue;
                        }
                    }

                    added = added + context.Database.ExecuteSqlCommand(insertCmd, sqlParams);
                }

                // Commit happens only after every row succeeds. Leaving the using block without it
                // disposes the transaction, and the earlier statements are not kept.
                dbContextTransaction.Commit();
            }


            return bSuccess;
        }

        /// <summary>
        /// Finds which input column plays each role by comparing every header, case-insensitively,
        /// against the role's accepted names. For example, headers "Part Name", "Instance",
        /// "Category", "Item" and "Value" fill all five roles. It returns true only when all five
        /// are found.
        /// </summary>
        public static bool CheckDatatableColumns(DataTable dt, 
            ref string partCol, ref string partInstCol, 
            ref string catCol, ref string nameCol, ref string valueCol)
        {
            var dtCols = dt.Columns.Cast<DataColumn>().Select(a => a.ColumnName).ToArray();

            string[] modelPartColNames = new string[] { "PartId", "Part Id", "PartName", "Part Name", "Part" };
            string[] modelPartInstanceColNames = new string[] { "PartInstance", "Part Instance", "PartInstanceId",
                "Part Instance Id", "PartInstanceName", "Part Instance Name", "PartInst", "Part Inst", "PartInstId", "Part Inst Id", "PartInstName", "Part Inst Name",
                "Instance", "InstanceId", "Instance Id", "InstanceName", "Instance Name"
            };
            string[] modelMetaCategoryColNames = new string[] { "CategoryName", "Category Name", "Category" };
            string[] modelMetaNameColNames = new string[] { "ItemName", "Item Name", "Item", "Name" };
            string[] modelMetaValueColNames = new string[] { "ItemValue", "Item Value", "Value" };


            // Columns are scanned in table order, and the null checks keep the first match, so a
            // later header for the same role is ignored.
            foreach (string dtCol in dtCols)
            {
                if (partCol == null && modelPartColNames.Where(a => string.Compare(a, dtCol, true) == 0).Any())
                {
                    partCol = dtCol;
                }
                if (partInstCol == null && modelPartInstanceColNames.Where(a => string.Compare(a, dtCol, true) == 0).Any())
                {
                    partInstCol = dtCol;
                }
                if (catCol == null && modelMetaCategoryColNames.Where(a => string.Compare(a, dtCol, true) == 0).Any())
                {
                    catCol = dtCol;
                }
                if (nameCol == null && modelMetaNameColNames.Where(a => string.Compare(a, dtCol, true) == 0).Any())
                {
                    nameCol = dtCol;
                }
                if (valueCol == null && modelMetaValueColNames.Where(a => string.Compare(a, dtCol, true) == 0).Any())
                {
                    valueCol = dtCol;
                }
            }

            return partCol != null && partInstCol != null && catCol != null &&
                   nameCol != null && valueCol != null;
        }

        /// <summary>
        /// Returns the metadata of one part, sorted by category and then name. With
        /// includeAllInstanceDataForPart false, only part-level rows (PartInstance null) are
        /// returned. With it true, rows of every instance of the part are included as well.
        /// </summary>
        public static DataTable ReadMetadataForModelPart(ApplicationDbContext context, string modelId, string partId,
              bool includeAllInstanceDataForPart)
        { 
            // These column names are the ones MetadataTableToCategoryItemXml checks for.
            DataTable metadataDataTable = new DataTable("MetaData");
            metadataDataTable.Columns.Add("CategoryName", typeof(string));
            metadataDataTable.Columns.Add("ItemName", typeof(string));
            metadataDataTable.Columns.Add("ItemValue", typeof(string));

            var typeSelectList = context.ModelMetadata.Where(md => md.ModelId == modelId && md.Part == partId).Select(md => md);
            if(!includeAllInstanceDataForPart)
            {
                typeSelectList = typeSelectList.Where(md => md.PartInstance == null);
            }
            // Sorting by category keeps each category's rows together, which the XML conversion
            // relies on to emit one element per category.
            typeSelectList = typeSelectList.OrderBy(a => a.Category).ThenBy(a => a.Name);

            foreach (ModelMetadataEntries md in typeSelectList)
            { 
                DataRow dr = metadataDataTable.Rows.Add();
                dr["CategoryName"] = md.Category;
                dr["ItemName"] = md.Name;
                dr["ItemValue"] = md.Value;
                // AcceptChanges marks the new row as unchanged, so the returned table reports no
                // pending additions.
                dr.AcceptChanges();
            }

            return metadataDataTable;
        }

        /// <summary>
        /// Selects by instance id and model only, without the part. Rows come back in the same
        /// shape and order as ReadMetadataForModelPart.
        /// </summary>
        public static DataTable ReadMetadataForModelPartInstance(ApplicationDbContext context, string modelId, string partInstanceId)
        {
            DataTable metadataDataTable = new DataTable("MetaData");
            metadataDataTable.Columns.Add("CategoryName", typeof(string));
            metadataDataTable.Columns.Add("ItemName", typeof(string));
            metadataDataTable.Columns.Add("ItemValue", typeof(string));

            var typeSelectList = context.ModelMetadata.Where(md => md.ModelId == modelId &&
                                                                   md.PartInstance == partInstanceId)
                                                      .Select(md => md)
                                                      .OrderBy(a => a.Category).ThenBy(a => a.Name);

            foreach (ModelMetadataEntries md in typeSelectList)
            {
                DataRow dr = metadataDataTable.Rows.Add();
                dr["CategoryName"] = md.Category;
                dr["ItemName"] = md.Name;
                dr["ItemValue"] = md.Value;
                dr.AcceptChanges();
            }

            return metadataDataTable;
        }

        /// <summary>
        /// Picks one stored entry by a random offset and returns all metadata for that entry's
        /// part, or for its instance when it has no part. It returns an empty three-column table
        /// when the table is empty or nothing is found.
        /// </summary>
        public static DataTable GetMetadataForRandomPartOrInstance(ApplicationDbContext context)
        {
            var metadataDataTable = new DataTable("MetaData");
            metadataDataTable.Columns.Add("CategoryName", typeof(string));
            metadataDataTable.Columns.Add("ItemName", typeof(string));
            metadataDataTable.Columns.Add("ItemValue", typeof(string));

            Random rnd = new Random();

            int count = context.ModelMetadata.Count();
            if (count > 0)
            {
                ModelMetadataEntries mmEntry = null;

                // For example, with count 10 this gives a value from 0 to 8, which is then used as
                // the Skip offset over entries ordered by Id.
                int rndSkipIdx = rnd.Next(0, count - 1);

                // Avoid getting a null entry back - loop around if this happens
                for (int lp = 0, cap = 10; mmEntry == null && lp < cap; lp++)
                {
                    // Each retry uses the same offset, so a retry returns another result only if
                    // the table changes between queries.
                    mmEntry = context.ModelMetadata.OrderBy(a => a.Id).Skip(rndSkipIdx).FirstOrDefault();
                }

                if (mmEntry != null)
                {
                    string modelId = mmEntry.ModelId;
                    string partId = mmEntry.Part;
                    string partInstanceId = mmEntry.PartInstance;

                    // A part takes precedence: part-level data is read without instance rows, and
                    // the instance is used only when the part is null.
                    if (partId != null)
                    {
                        metadataDataTable = ReadMetadataForModelPart(context, modelId, partId, false);
                    }
                    else if (partInstanceId != null)
                    {
                        metadataDataTable = ReadMetadataForModelPartInstance(context, modelId, partInstanceId);
                    }
                }
            }

            return metadataDataTable;
        }


        /// <summary>
        /// Builds a Data root with a Category element per run of equal CategoryName values and an
        /// Item per row, carrying the name, type "Text" and the value as text. Anything other than
        /// a table with the three expected columns and at least one row yields an empty Data
        /// element.
        /// </summary>
        public static XmlDocument MetadataTableToCategoryItemXml(DataTable dt)
        {
            XmlDocument xdRetVal = new XmlDocument();
            XmlElement root = xdRetVal.CreateElement("Data");
            xdRetVal.AppendChild(root);

            if(dt != null &&
               dt.Columns.Contains("CategoryName") &&
               dt.Columns.Contains("ItemName") &&
               dt.Columns.Contains("ItemValue") &&
               dt.Rows.Count >= 1)
            {
                string previousCatName = null;
                XmlElement category = null;

                foreach(DataRow dr in dt.Rows)
                {
                    // Only a change from the previous row's category starts a new element. Sorted
                    // input such as (Dims,Len),(Dims,Wid),(Mat,Type) gives two Category elements,
                    // while unsorted input repeats a category.
                    if(category == null || previousCatName != (dr["CategoryName"] as string))
                    {
                        category = xdRetVal.CreateElement("Category");
                        category.SetAttribute("name", dr["CategoryName"] as string);
                        root.AppendChild(category);
                    }

                    XmlElement item = xdRetVal.CreateElement("Item");
                    item.SetAttribute("name", dr["ItemName"] as string);
                    item.SetAttribute("type", "Text");
                    item.InnerText = dr["ItemValue"] as string;
                    category.AppendChild(item);

                    // The name is remembered after the item is added, so the next row is compared
                    // against this row's category.
                    previousCatName = (dr["CategoryName"] as string);
                }
            }

            return xdRetVal;
        }
    }
}
