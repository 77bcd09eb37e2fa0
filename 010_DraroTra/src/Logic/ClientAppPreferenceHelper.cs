/*
 * Loads client preference entries from an XML file into a four-column DataTable and syncs them
 * into the context's ClientApplicationPreferences set. UpdateClientAppPreferencesFromXml reads the
 * table first. Then, entry by entry, it matches database rows on ClientType and Name, editing or
 * adding them, and it can finally delete every row the XML did not touch. Changes are saved per
 * row, and a usage-log entry records the counts whenever anything changed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;

namespace DraroTra.Logic
{
    /// <summary>
    /// Contains helper routines to operate on ClientApplicationPreference objects.
    /// These apply to the SWC Installer, but may be applicable to other clients in the future.
    /// </summary>
    public static class ClientAppPreferenceHelper
    {
        /// <summary>
        /// Converts the XML config string to a more easily parseable format indexed by column names, like a datarow.
        /// A parse error is logged, and thrown on only when throwOnParseError is set.
        /// </summary>
        public static DataTable ReadClientAppPrefsConfigAsDataTable(string clientAppPrefsXml, bool throwOnParseError = false)
        {
            // These column names are the keys that UpdateClientAppPreferencesFromXml reads back.
            DataTable clientAppPrefsTable = new DataTable();
            clientAppPrefsTable.Columns.Add("ClientType", typeof(string));
            clientAppPrefsTable.Columns.Add("Name", typeof(string));
            clientAppPrefsTable.Columns.Add("Value", typeof(string));
            clientAppPrefsTable.Columns.Add("Description", typeof(string));

            XmlReaderSettings xrss = new XmlReaderSettings();
            // clientAppPrefsXml is a file path, not XML text; a missing file throws here, outside
            // the XmlException handler.
            using (FileStream stream = new FileStream(clientAppPrefsXml, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                using (XmlReader configReader = XmlReader.Create(stream, xrss))
                {
                    XmlDocument config = new XmlDocument();
                    try
                    {
                        config.Load(configReader);

                        // The // path finds ClientAppPreference elements at any depth, giving one
                        // row each in document order.
                        XmlNodeList prefNodes = config.SelectNodes("//ClientAppPreference");

                        foreach (XmlElement prefNode in prefNodes)
                        {
                            // A missing child element gives null instead of throwing.
                            string? type = ReadTextFromXmlElement(prefNode.SelectSingleNode("ClientType"));
                            string? name = ReadTextFromXmlElement(prefNode.SelectSingleNode("Name"));
                            string? value = ReadTextFromXmlElement(prefNode.SelectSingleNode("Value"));
                            string? description = ReadTextFromXmlElement(prefNode.SelectSingleNode("Description"));

                            DataRow row = clientAppPrefsTable.Rows.Add();
                            row["ClientType"] = type;
                            row["Name"] = name;
                            row["Value"] = value;
                            row["Description"] = description;
                        }
                    }
                    catch (XmlException x)
                    {
                        // Load parses the whole document before any row is added, so a parse error
                        // leaves the table empty; when the error is not rethrown, that empty table
                        // is returned.
                        UsageLogHelper.AddUsageLogEntry("Startup", "XmlParse", false, 1, null, clientAppPrefsXml + " " + x.InnerException?.ToString() );
                        if (throwOnParseError)
                            throw;
                    }


                }
            }
                
            return clientAppPrefsTable;
        }

        /// <summary>
        /// Adds the client preferences in the XML config file to the database.
        /// The same structure is re-used here.
        /// </summary>
        public static void UpdateClientAppPreferencesFromXml(ApplicationDbContext context, string clientAppPrefsXml, bool replaceExistingValues, bool removeEntriesNotInXml)
        {
            int numAdded = 0;
            int numEdited = 0;
            int numDeleted = 0;

            // Holds the ids of database rows that the XML matched or created; with
            // removeEntriesNotInXml, every row not in this list is deleted.
            List<string> inDbAndXmlIds = new List<string>();

            // A malformed file must not lead to removing the entries it was meant to keep.
            DataTable configTable = ReadClientAppPrefsConfigAsDataTable(clientAppPrefsXml, removeEntriesNotInXml);
            foreach (DataRow dr in configTable.Rows)
            {
                // Load preference entry from DataRow.
                string? type = dr["ClientType"] as string;
                string? name = dr["Name"] as string;
                string? value = dr["Value"] as string;

                // Several database rows can share a ClientType and Name, and all of them are
                // matched. Because each add is saved at once, a later XML entry repeating the same
                // pair finds the row just added.
                ClientApplicationPreference[] matchedEntries = (from a in context.ClientApplicationPreferences
                                  where a.ClientType == type
                                  && a.Name == name
                                  select a).ToArray();

                inDbAndXmlIds.AddRange(matchedEntries.Select(a => a.Id));

                // Without replaceExistingValues a matched row keeps its value, and the XML only
                // supplies values for new rows.
                if (replaceExistingValues)
                {
                    // Edit any existing values.
                    foreach (ClientApplicationPreference? existingEntry in matchedEntries)
                    {
                        existingEntry.Value = value;
                        context.SaveChanges();
                        // Counted per matched row, even when the value does not change.
                        numEdited++;
                    }
                }

                if (matchedEntries.Count() == 0)
                {
                    // Add new value in db.
                    string newId = Guid.NewGuid().ToString();
                    context.ClientApplicationPreferences.Add(new ClientApplicationPreference()
                    {
                        Id = newId,
                        ClientType = type!,
                        Name = name!,
                        Value = value,
                    });
                    context.SaveChanges();
                    inDbAndXmlIds.Add(newId);
                    numAdded++;
                }
            }

            // Runs only after every XML entry has been applied, and only when parsing succeeded,
            // because a parse error rethrows in this mode. A well-formed file with no entries
            // therefore deletes every preference row. Repeated XML entries add the same id more
            // than once, which Distinct removes.
            if (removeEntriesNotInXml)
            {
                // trim double items
                inDbAndXmlIds = inDbAndXmlIds.Distinct().ToList();

                IQueryable<ClientApplicationPreference> notInDbAndXmlPrefs = from a in context.ClientApplicationPreferences
                                                                             where !inDbAndXmlIds.Contains(a.Id)
                                                                             select a;

                // Count runs the filtered query once, and RemoveRange then enumerates the same
                // query again.
                numDeleted = notInDbAndXmlPrefs.Count();
                context.ClientApplicationPreferences.RemoveRange(notInDbAndXmlPrefs);
                context.SaveChanges();
            }


            // No log entry is written when nothing was added, edited or deleted.
            if(numAdded > 0 || numEdited > 0 || numDeleted > 0)
            {
                UsageLogHelper.AddUsageLogEntry("ClientAppPrefs", "UpdateFromXml", false, 0, null, $"Added {numAdded}, edited {numEdited}, deleted {numDeleted} entries");
            }
        }

        /// <summary>
        /// Returns the concatenated text of the node and its descendants, or null for a missing
        /// node.
        /// </summary>
        private static string? ReadTextFromXmlElement(XmlNode? xe)
        {
            if (xe != null)
            {
                return xe.InnerText;
            }
            else
            {
                return null;
            }
        }


    }
}
