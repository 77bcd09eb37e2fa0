/*
 * Reads per-property choice lists from text files under the DataDir setting's Properties\Upload
 * folder and renders them as HTML option markup or as hand-built JSON-style text. It also mirrors
 * library component values stored on models in the database. ReadChoicesFile is shared by the HTML
 * and JSON paths, and it creates an empty file when one is missing. The GetJson overloads rename
 * two properties to colon-prefixed legacy names, and GetAllowedValues maps those names back. The
 * database methods narrow library components to models that sit in folders the user can read, and
 * can optionally add models that sit in no folder.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using DraroTra.EFContext.Application;
using DraroTra.EFContext.XlationAssets;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.XlationAssets;
using DraroTra.Models;

namespace DraroTra.Logic
{
    public static class PredefinedProperties
    {
        /// <summary>
        /// Creates HTML markup to render the available choices as options of a select element.
        /// </summary>
        /// <param name="propertyName">The name of the predefined property.</param>
        /// <param name="selected">The name of the property value that should be selected (or null if no value is selected).</param>
        public static string GetHtmlMarkup(string propertyName, string selected)
        {
            // The markup always starts with a "--- Not Specified ---" option. The selected value
            // is compared against the trimmed line from the file, not against the HTML-encoded
            // text.
            return MakeHtmlChoiceMarkup(ReadChoicesFile(propertyName), selected);
        }

        /// <summary>
        /// Gets names of all predefined properties.
        /// </summary>
        /// <returns>An array of predefined property names.</returns>
        public static string[] GetPropertyNames()
        {
            // The order of this array sets the order of the entries in the parameterless GetJson
            // output.
            return new string[] { "LibraryComponent", "BinContent"};
        }

        /// <summary>
        /// Gets the list of allowed values of a predefined property.
        /// </summary>
        /// <param name="name">The name of the predefined property.</param>
        public static string[] GetAllowedValues(string name)
        {
            // Be backwards-compatible with previous client versions:
            if (name == ":Lib_Component")
                name = "LibraryComponent";
            if (name == ":Bin_Contents")
                name = "BinContent";

            // Any other name, including an unknown one, is passed through unchanged. For an
            // unknown name the file does not exist yet, so ReadChoicesFile creates it and returns
            // an empty array.
            return ReadChoicesFile(name);
        }

        /// <summary>
        /// Returns a JSON string with the names of the predefined properties and their corresponding allowed values.
        /// </summary>
        public static string GetJson()
        {
            // The output is an array of {"name": ..., "value": [...]} objects, one per name
            // returned by GetPropertyNames.
            var json = new StringBuilder();

            json.Append("[");
            string[] propertyNames = GetPropertyNames();
            for (var i = 0; i < propertyNames.Length; i++)
            {
                string propertyName = propertyNames[i];
                // The file is read before the rename, so the lookup uses LibraryComponent.txt
                // while the emitted name becomes ":Lib_Component".
                string[] choices = ReadChoicesFile(propertyName);

                // Be backwards-compatible with previous client versions:
                if (propertyName == "LibraryComponent")
                    propertyName = ":Lib_Component";
                if (propertyName == "BinContent")
                    propertyName = ":Bin_Contents";

                string defaultChoiceName = "--- Not Specified ---";
                string defaultChoiceValue = null;
                // AppendFormat renders the null default value as an empty string. For choices
                // ["A"] this gives [{value: "", text: "--- Not Specified ---"}, {value: "A", text:
                // "A"}].
                string choicesJson = MakeJsonString2(choices, defaultChoiceName, defaultChoiceValue);

                json.Append("{");
                // The choices text is inserted as-is, without quotes, as the value of the "value"
                // key.
                json.AppendFormat("\"name\": \"{0}\", \"value\": {1}", propertyName, choicesJson);
                json.Append("}");

                // A separator is written only between entries, so an empty names list yields "[]".
                if (i < propertyNames.Length - 1)
                    json.Append(", ");
            }
            json.Append("]");

            return json.ToString();
        }

        /// <summary>
        /// Returns a JSON string with the names of the requested predefined properties and their corresponding allowed values.
        /// </summary>
        public static string GetJson(string[] predefinedPropertyNames)
        {
            var json = new StringBuilder();

            json.Append("[");
            // Works like the parameterless overload but over the caller's names. A null array
            // throws NullReferenceException when Length is read.
            for (var i = 0; i < predefinedPropertyNames.Length; i++)
            {
                string propertyName = predefinedPropertyNames[i];
                // Caller-supplied names go straight into the file path. ReadChoicesFile's folder
                // check alone decides whether a file is read or created.
                string[] choices = ReadChoicesFile(propertyName);

                // Be backwards-compatible with previous client versions:
                if (propertyName == "LibraryComponent")
                    propertyName = ":Lib_Component";

                if (propertyName == "BinContent")
                    propertyName = ":Bin_Contents";

                string defaultChoiceName = "--- Not Specified ---";
                string defaultChoiceValue = null;
                string choicesJson = MakeJsonString2(choices, defaultChoiceName, defaultChoiceValue);

                json.Append("{");
                json.AppendFormat("\"name\": \"{0}\", \"value\": {1}", propertyName, choicesJson);
                json.Append("}");

                if (i < predefinedPropertyNames.Length - 1)
                    json.Append(", ");
            }
            json.Append("]");

            return json.ToString();
        }

        /// <summary>
        /// Reads the file with the allowed values of a predefined property.
        /// </summary>
        /// <param name="propertyName">The name of the predefined property.</param>
        public static string[] ReadChoicesFile(string propertyName)
        {
            // The empty array is returned when the path falls outside the folder and when the file
            // is newly created.
            string[] choices = new string[] { };

            // If the DataDir setting is absent, Path.Combine receives null and throws
            // ArgumentNullException.
            string folderPath = System.IO.Path.Combine(ConfigurationManager.AppSettings["DataDir"], "Properties", "Upload");
            string filePath = Path.Combine(folderPath, propertyName + ".txt");
            // This check runs before any file system access. A name such as "..\x" resolves
            // outside the folder, so the method returns an empty array and creates no file.
            if (!IsInsideFolder(folderPath, filePath))
                return choices;

            if (File.Exists(filePath))
            {
                // Blank and whitespace-only lines are skipped and the rest are trimmed. File order
                // and duplicates are kept.
                choices = (from line in File.ReadAllLines(filePath)
                           where !string.IsNullOrWhiteSpace(line)
                           select line.Trim()).ToArray();
            }
            else
            {
                // On a missing file the folder and an empty file are created. Later calls
                // therefore find the file and return an empty array until lines are added.
                if (!Directory.Exists(folderPath))
                    Directory.CreateDirectory(folderPath);

                // File.Create returns an open stream. Disposing it at once releases the handle,
                // which later reads and writes need.
                File.Create(filePath).Dispose();
            }

            return choices;
        }

        private static bool IsInsideFolder(string folderPath, string filePath)
        {
            // Both paths are made absolute and a single trailing separator is appended to the
            // folder. This stops a sibling folder such as "UploadX" from passing the prefix test,
            // which ignores case.
            string fullFolder = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullFile = Path.GetFullPath(filePath);
            return fullFile.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        private static string MakeHtmlChoiceMarkup(string[] choices, string selected)
        {
            var choicesHtml = new StringBuilder();

            var defaultChoice = "--- Not Specified ---";
            // The default option has an empty value and is never marked selected. The browser
            // shows it when no other option carries "selected".
            choicesHtml.AppendFormat("<option value='{1}'>{0}</option>", defaultChoice, "");

            if (choices != null)
            {
                foreach (var choice in choices)
                {
                    var choiceHtmlEncoded = HttpUtility.HtmlEncode(choice);
                    // string.Compare here is case-sensitive and culture-aware. A null selected
                    // value leaves every option unselected.
                    bool isSelected = (selected != null && string.Compare(choice, selected) == 0);
                    // The value attribute is the encoded text with its spaces removed, while the
                    // display text keeps them: "Core Lib" gives value 'CoreLib' and text "Core
                    // Lib". A null third argument renders as nothing.
                    choicesHtml.AppendFormat("<option value='{1}'{2}>{0}</option>", choiceHtmlEncoded, choiceHtmlEncoded.Replace(" ", ""), (isSelected ? " selected" : null));
                }
            }

            return choicesHtml.ToString();
        }

        /// <summary>
        /// Dynamically creates a JSON string with name/value pairs::
        ///   {"name1": "value1", "name2": "value2"} 
        /// The element names from the 'choices' parameter are used as the values.
        /// </summary>
        public static string MakeJsonString(string[] choices, string defaultChoiceName, string defaultChoiceValue)
        {
            // Each choice is both key and value, and the default pair comes first, keyed by
            // defaultChoiceValue. For choices ["A"], name "None" and value null, the result is
            // {"": "None", "A": "A"}.
            var choicesJson = new StringBuilder();

            choicesJson.Append("{");
            if (defaultChoiceName != null)
            {
                choicesJson.AppendFormat("\"{0}\": \"{1}\"", defaultChoiceValue, defaultChoiceName);

                // choices must not be null: its Length is read here and in the loop below. The
                // comma is written only if entries follow.
                if (choices.Length > 0)
                    choicesJson.Append(", ");
            }

            for (var i = 0; i < choices.Length; i++)
            {
                var choiceName = choices[i];
                var choiceValue = choices[i];
                choicesJson.AppendFormat("\"{0}\": \"{1}\"", choiceValue, choiceName);

                if (i < choices.Length - 1)
                    choicesJson.Append(", ");
            }
            choicesJson.Append("}");

            return choicesJson.ToString();
        }

        /// <summary>
        /// Dynamically creates a JSON string to feed fields, value/text pairs:
        /// [..., {value: "value", text: "name"}]
        /// </summary>
        public static string MakeJsonString2(string[] choices, string defaultChoiceName, string defaultChoiceValue)
        {
            // The keys value and text are written without quotes, so the result is a JavaScript
            // array literal rather than strict JSON. Choice text is inserted without escaping.
            var choicesJson = new StringBuilder();

            choicesJson.Append("[");

            if (defaultChoiceName != null)
            {
                choicesJson.Append("{");
                choicesJson.AppendFormat("value: \"{0}\", text: \"{1}\"", defaultChoiceValue, defaultChoiceName);
                choicesJson.Append("}");
                if (choices.Length > 0)
                    choicesJson.Append(", ");
            }

            for (var i = 0; i < choices.Length; i++)
            {
                var choiceName = choices[i];
                var choiceValue = choices[i];
                choicesJson.Append("{");
                choicesJson.AppendFormat("value: \"{0}\", text: \"{1}\"", choiceValue, choiceName);
                choicesJson.Append("}");
                if (i < choices.Length - 1)
                    choicesJson.Append(", ");
            }

            choicesJson.Append("]");

            return choicesJson.ToString();
        }

        public static Dictionary<string, int> GetLibraryComponentsFromModelsWithCounts(ApplicationDbContext context)
        {
            // This selects the ":Lib_Component" recommendations whose Value is the component name;
            // Id links them to models.
            var ids = context.RendererRecommendations.Where(a => a.Name == ":Lib_Component").Select(a => new { Id = a.Id, Value = a.Value });

            // Each recommendation is joined to its linked model ids and grouped by Value; each
            // count is the number of those recommendation-model pairs. A recommendation with no
            // linked models adds nothing, so it has no key.
            return ids.SelectMany(rr => context.ModelRendererRecommendations.Where(a => a.RendererRecommendationId == rr.Id).Select(a => a.ModelId), (rr,mid) => new { rr = rr, mid = mid}).GroupBy(g => g.rr.Value, g=>g.mid).Select(g => new { Library = g.Key, ModelCount = g.Count() }).ToDictionary(a=> a.Library, b=> b.ModelCount);
        }

        /// <summary>
        /// The library components that the user sees (as GetLibraryComponentsFromModels picks them),
        /// each with the number of models that use it.
        /// </summary>
        public static Dictionary<string, int> GetLibraryComponentsFromModelsWithCounts(ApplicationDbContext context, string userId, bool hideCommonFolderContent, bool includeAllUsers, bool includeOrphaned)
        {
            // The visible set comes from the folder-filtered query below.
            string[] visible = GetLibraryComponentsFromModels(context, userId, hideCommonFolderContent, includeAllUsers, includeOrphaned);
            // Counts are computed over all models and only then filtered by component name. A
            // visible component's count can therefore include models outside the user's folders.
            return GetLibraryComponentsFromModelsWithCounts(context).Where(a => visible.Contains(a.Key)).ToDictionary(a => a.Key, a => a.Value);
        }

        public static string[] GetLibraryComponentsFromModels(ApplicationDbContext context)
        {
            // Only recommendation values with at least one linked model survive the SelectMany;
            // Distinct then removes repeated values.
            var ids = context.RendererRecommendations.Where(a => a.Name == ":Lib_Component").Select(a => new { Id = a.Id, Value = a.Value });

            return ids.SelectMany(rr => context.ModelRendererRecommendations.Where(a => a.RendererRecommendationId == rr.Id).Select(a => a.ModelId), (rr,mid) => new { rr = rr.Value, mid = mid}).Select(a =>a.rr).Distinct().ToArray();
        }

        public static string[] GetLibraryComponentsFromModels(ApplicationDbContext context, string userId, bool hideCommonFolderContent, bool includeAllUsers, bool includeOrphaned)
        {
            // The columns are added without a type, so they default to string. The folder tables
            // merged below are matched into this schema by column name.
            System.Data.DataTable folderDataTable = new System.Data.DataTable("ArrayOfFolder");

            folderDataTable.Columns.Add("Id");
            folderDataTable.Columns.Add("Name");
            folderDataTable.Columns.Add("Description");
            folderDataTable.Columns.Add("ParentId");
            folderDataTable.Columns.Add("Type");

            // Common folders are included at read permission unless the caller hides them. The
            // user's own folders and project folders are always added.
            if (hideCommonFolderContent == false)
            {
                var commonFolderTable = FolderHelper.GetCommonFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.Read);
                folderDataTable.Merge(commonFolderTable);
            }

            var currentUserFoldersTable = FolderHelper.GetCurrentUserFoldersTreeDataTableForUser(context, userId);

            folderDataTable.Merge(currentUserFoldersTable);

            if (includeAllUsers)
            {
                var otherUserFoldersTable = FolderHelper.GetOtherUserFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.Read);

                folderDataTable.Merge(otherUserFoldersTable);
            }

            var projectUserFoldersTable = FolderHelper.GetProjectFoldersTreeDataTableForUser(context, userId, FolderHelper.FolderPermissionLevel.Read);

            folderDataTable.Merge(projectUserFoldersTable);

            // A row whose Id is DBNull yields null through the "as string" cast.
            var folderIds = folderDataTable.Rows.Cast<System.Data.DataRow>().Select(a => a["Id"] as string).ToArray();

            var ids = context.RendererRecommendations.Where(a => a.Name == ":Lib_Component").Select(a => new { Id = a.Id, Value = a.Value });

            // For each recommendation-model pair, one row is produced per folder content entry
            // that places the model in a visible folder. Distinct then collapses these rows to
            // component names.
            var res = new List<string>(ids.SelectMany(rr => context.ModelRendererRecommendations.Where(a => a.RendererRecommendationId == rr.Id).Select(a => a.ModelId), (rr, mid) => new { rr = rr, mid = mid})
                .SelectMany(item => context.FolderContents.Where(a => a.ContentId == item.mid && folderIds.Contains(a.FolderId)).Select(a => a.FolderId), (item, fid) => item.rr.Value).Distinct().ToList());
            // Orphaned models are those with no FolderContents row at all. Their component values
            // are appended without Distinct, so a name can appear more than once in the result.
            if (includeOrphaned)
            {
                var ids2 = context.RendererRecommendations.Where(a => a.Name == ":Lib_Component").Select(a => new { Id = a.Id, Value = a.Value });

                var res2 = ids2.SelectMany(rr => context.ModelRendererRecommendations.Where(a => a.RendererRecommendationId == rr.Id).Where(a => !context.FolderContents.Where(b => b.ContentId == a.ModelId).Any()).Select(a => a.ModelId), (rr, mid) => rr.Value);
                res.AddRange(res2);
            }
            // The result is unordered, and with includeOrphaned set it may hold duplicates.
            return res.ToArray();
        }
    }
}
