/*
 * Reads and writes a catalogue of tag keys, each with named values, and the links between models
 * and those values, all through ApplicationDbContext. GetJson and GetTagsForModel only read. The
 * first exports every key with its values nested as a DataTable handed to JsonHelper, and the
 * second flattens one model's tags. ParseTagsFromFormDataNvc turns posted form fields into the
 * list of name/value pairs that UpdateModelTags takes, and UpdateModelTags matches those pairs by
 * key name and value name against stored rows. The two UpdateTagDefinitions methods import a key
 * list from XML or JSON, adding or updating by name, then optionally delete stored keys and values
 * absent from the input along with their model links, appending a readable line to notes for each
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using DraroTra.EFModels.OrganizationalTag;
using System.Collections.Specialized;
using DraroTra.EFContext.Application;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace DraroTra.Logic
{
    /// <summary>
    /// Holds no state. GetJson, GetTagsForModel and both import methods open and dispose their own
    /// ApplicationDbContext, so their changes are committed apart from any caller's context.
    /// </summary>
    public static class TagHelper
    {
        public static string GetJson()
        {
            // ReturnExtraInfo evaluates to true, so the TagValues column and the per-key value
            // tables below are always built.
            var options = new
            {
                ReturnExtraInfo = 1 == 1
            };
            var tbl = new DataTable("ArrayOfTagKey");
            tbl.Columns.Add("Id", typeof(string));
            tbl.Columns.Add("Name", typeof(string));
            tbl.Columns.Add("Description", typeof(string));
            // subTbl is only a schema template; it is cloned per key and never filled itself.
            DataTable subTbl = null;
            if (options.ReturnExtraInfo)
            {
                // A column of type DataTable lets each key row carry its own table of values,
                // which the serializer then receives as nested tables.
                tbl.Columns.Add("TagValues", typeof(DataTable));
                subTbl = new DataTable("TagValue");
                subTbl.Columns.Add("Id", typeof(string));
                subTbl.Columns.Add("Name", typeof(string));
                subTbl.Columns.Add("Description", typeof(string));
            }
            using (var context = new ApplicationDbContext())
            {
                foreach (var tk in context.TagKeys)
                {
                    // Adding an empty object array appends a row with every column unset, and the
                    // fields are then assigned on the row already in the table.
                    var dr = tbl.Rows.Add(new object[] { });
                    dr["Id"] = tk.Id;
                    dr["Name"] = tk.Name;
                    dr["Description"] = tk.Description;
                }
                if (options.ReturnExtraInfo)
                {
                    // Values are loaded in a second pass after the key enumeration has finished,
                    // issuing one TagValues query per key row.
                    foreach (DataRow dr in tbl.Rows)
                    {
                        // Id was written into a string column, so the cast recovers the key id
                        // used to filter that key's values.
                        var tki = dr["Id"] as string;
                        // Clone copies only the columns, giving every key a fresh empty table, so
                        // a key with no values still gets an empty table rather than an empty
                        // cell.
                        var stbl = subTbl.Clone();
                        foreach (var tv in context.TagValues.Where(a => a.TagKeyId == tki))
                        {
                            var sdr = stbl.Rows.Add(new object[] { });
                            sdr["Id"] = tv.Id;
                            sdr["Name"] = tv.Name;
                            sdr["Description"] = tv.Description;
                        }
                        dr["TagValues"] = stbl;
                    }
                }
            }
            // The four flags are forwarded unchanged to JsonHelper, which builds the returned
            // string from the key table and its nested value tables.
            return JsonHelper.SerializeDataTableAsJsonString(tbl, false, true, false, true);
        }
        public static DataTable GetTagsForModel(string modelId)
        {
            // Columns added without a type hold string data.
            var tbl = new DataTable();
            tbl.Columns.Add("Id");
            tbl.Columns.Add("Name");
            tbl.Columns.Add("Value");
            using (var context = new ApplicationDbContext())
            {
                // The chained from/where clauses act as inner joins, so a model tag whose value or
                // key row is missing is left out. Each result pairs the link id with the key name
                // and the value name.
                var query = from mt in context.ModelTags
                            where mt.ModelId == modelId
                            from tv in context.TagValues
                            where tv.Id == mt.TagValueId
                            from tk in context.TagKeys
                            where tk.Id == tv.TagKeyId
                            select new { mt, tv, tk };
                foreach(var result in query)
                {
                    var dr = tbl.Rows.Add(new object[] { });
                    dr["Id"] = result.mt.Id;
                    dr["Name"] = result.tk.Name;
                    dr["Value"] = result.tv.Name;
                }
            }
            // An unknown modelId or a model with no tags gives an empty table that still has the
            // three columns.
            return tbl;
        }
        /// <summary>
        /// Reads pairs posted as Tag_Name_0/Tag_Value_0, Tag_Name_1/Tag_Value_1 and so on. The
        /// indices are taken from the name fields present in the form, in ascending order, so
        /// gaps and indices above the number of form entries are allowed.
        /// </summary>
        public static List<KeyValuePair<string,string>> ParseTagsFromFormDataNvc(NameValueCollection nvc)
        {
            var tags = new List<KeyValuePair<string, string>>();
            foreach (int i in WebApiHelper.GetIndicesFromNvc(nvc, "Tag_Name_"))
            {
                var nameKey = string.Format("Tag_Name_{0}", i);
                var valueKey = string.Format("Tag_Value_{0}", i);
                // FirstOrDefault keeps the first of repeated values for a field and gives null
                // when none come back.
                var tagName = WebApiHelper.GetValuesFromNvc(nvc, nameKey).FirstOrDefault();
                var tagValue = WebApiHelper.GetValuesFromNvc(nvc, valueKey).FirstOrDefault();
                // Only the name decides whether a pair is kept; a blank value still produces a
                // pair.
                if (!string.IsNullOrWhiteSpace(tagName))
                {
                    var kvp = new KeyValuePair<string, string>(tagName, tagValue);
                    tags.Add(kvp);
                }
            }
            return tags;
        }
        /// <summary>
        /// Works in the caller's context and leaves it open. Each pair is matched by key name to
        /// the model's existing link for that key, and the value is looked up by name within that
        /// key only. Pairs naming an unknown key or value add nothing and are not counted. Added
        /// and edited links are saved one pair at a time, and deletions are saved together at the
        /// end.
        /// </summary>
        public static void UpdateModelTags(ApplicationDbContext context, string modelId, List<KeyValuePair<string, string>> kvps, bool removeExisting, out int added, out int edited, out int deleted)
        {
            added = 0;
            edited = 0;
            deleted = 0;
            // Ids of the model's links that the input confirmed or created; only these survive the
            // removal pass.
            var modelTagIdList = new List<string>();
            if (kvps != null)
            {
                foreach (var kvp in kvps)
                {
                    // The model's link that already carries this key name, if any; when several
                    // exist, only the first is used.
                    var mtKvps = (from a in context.ModelTags
                                  where a.ModelId == modelId
                                  from tv in context.TagValues
                                  where tv.Id == a.TagValueId
                                  from tk in context.TagKeys
                                  where tk.Id == tv.TagKeyId && tk.Name == kvp.Key
                                  select new { mt = a, tv, tk }).FirstOrDefault();
                    var tk0 = context.TagKeys.Where(a => a.Name == kvp.Key).FirstOrDefault();
                    var tv0 = tk0 == null ? null : context.TagValues.Where(a => a.Name == kvp.Value && a.TagKeyId == tk0.Id).FirstOrDefault();
                    if (mtKvps != null)
                    {
                        // An existing link is repointed only when the posted value differs and
                        // exists under the same key. An unknown value leaves the old value in
                        // place but still marks the link as kept.
                        if (mtKvps.tv.Name != kvp.Value && tv0 != null)
                        {
                            mtKvps.mt.TagValueId = tv0.Id;
                            edited++;
                        }
                        modelTagIdList.Add(mtKvps.mt.Id);
                    }
                    else if (tv0 != null)
                    {
                        // A new link is created only when the value resolved, and its Id is a
                        // fresh GUID string.
                        var mt0 = new ModelTag()
                        {
                            Id = Guid.NewGuid().ToString(),
                            ModelId = modelId,
                            TagValueId = tv0.Id
                        };
                        context.ModelTags.Add(mt0);
                        modelTagIdList.Add(mt0.Id);
                        added++;
                    }
                    // Saving after each pair lets the next pair's query see this one's change. For
                    // example, take the pairs (Color, Red) then (Color, Blue), both defined, on a
                    // model without a Color link. The first adds a link (added = 1), and the
                    // second finds that link and repoints it to Blue (edited = 1), leaving one
                    // link.
                    context.SaveChanges();
                }
            }
            if (removeExisting)
            {
                // The same inner join is used here, so links whose value or key row is missing are
                // not touched or counted.
                var mtDeleteKvps = from a in context.ModelTags
                                   where a.ModelId == modelId
                                   from tv in context.TagValues
                                   where tv.Id == a.TagValueId
                                   from tk in context.TagKeys
                                   where tk.Id == tv.TagKeyId
                                   select new { mt = a, tv, tk };
                foreach (var del in mtDeleteKvps)
                {
                    // With kvps null or empty, the keep list is empty, so every joined link of the
                    // model is removed.
                    if (!modelTagIdList.Contains(del.mt.Id))
                    {
                        context.ModelTags.Remove(del.mt);
                        deleted++;
                    }
                }
                context.SaveChanges();
            }
        }
        /// <summary>
        /// Expects a root ArrayOfTagKey with TagKey children, each holding Name, Description and a
        /// TagValues element whose child nodes are the values. Keys and values are matched by exact
        /// name, added when absent and updated when the stored name or description differs, with
        /// each change saved at once and noted. With removeExisting, stored keys and values not
        /// named in the document are then deleted together with their model links.
        /// </summary>
        public static void UpdateTagDefinitionsFromXml(XmlDocument xDoc, bool removeExisting, List<string> notes)
        {
            foreach(XmlNode node in xDoc.SelectNodes("ArrayOfTagKey/TagKey"))
            {
                // Child elements are matched case-insensitively here and in the removal pass
                // further down.
                var tagKeyName = node.ChildNodes.Cast<XmlNode>().Where(a => string.Compare(a.Name, "Name", true) == 0).Select(a => a.InnerText).FirstOrDefault();
                var tagKeyDesc = node.ChildNodes.Cast<XmlNode>().Where(a => string.Compare(a.Name, "Description", true) == 0).Select(a => a.InnerText).FirstOrDefault();
                var tagKeyValues = node.ChildNodes.Cast<XmlNode>().Where(a => string.Compare(a.Name, "TagValues", true) == 0).Select(a=>a.ChildNodes).FirstOrDefault();
                // A nameless key node only adds a note, and its values are skipped.
                if (string.IsNullOrWhiteSpace(tagKeyName))
                {
                    notes.Add("Tag key names can't be null or whitespace");
                }
                else
                {
                    // A fresh context per key node keeps each node's changes in their own unit of
                    // work.
                    using (var context = new ApplicationDbContext())
                    {
                        TagKey tagKey = null;
                        tagKey = context.TagKeys.Where(a => a.Name == tagKeyName).FirstOrDefault();
                        if (tagKey == null)
                        {
                            // A new key is saved at once so its Id exists before values are
                            // attached under it.
                            tagKey = context.TagKeys.Add(new TagKey() { Id = Guid.NewGuid().ToString(), Name = tagKeyName, Description = tagKeyDesc });
                            context.TagKeys.Add(tagKey);
                            context.SaveChanges();
                            notes.Add(string.Format("Added tag key '{0}'", tagKeyName));
                        }
                        else
                        {
                            // Nothing is saved or noted when both fields already match, so
                            // importing the same document twice adds no notes for unchanged keys.
                            if (tagKey.Name != tagKeyName || tagKey.Description != tagKeyDesc)
                            {
                                tagKey.Name = tagKeyName;
                                tagKey.Description = tagKeyDesc;
                                context.SaveChanges();
                                notes.Add(string.Format("Updated tag key name or description"));
                            }
                        }
                        if (tagKeyValues == null)
                        {
                            // continue leaves the using block, which disposes the context, and
                            // moves to the next key node.
                            continue;
                        }
                        // Every child node is read as a value; one without a Name child, such as a
                        // comment node, only adds a note.
                        foreach(XmlNode tvNode in tagKeyValues)
                        {
                            var tagValueName = tvNode.ChildNodes.Cast<XmlNode>().Where(a => string.Compare(a.Name, "Name", true) == 0).Select(a => a.InnerText).FirstOrDefault();
                            var tagValueDesc = tvNode.ChildNodes.Cast<XmlNode>().Where(a => string.Compare(a.Name, "Description", true) == 0).Select(a => a.InnerText).FirstOrDefault();
                            if (string.IsNullOrWhiteSpace(tagValueName))
                            {
                                notes.Add("Tag value names can't be null or whitespace");
                                continue;
                            }
                            TagValue tagValue = null;
                            // The value lookup is scoped to this key's Id, so the same value name
                            // may exist under several keys.
                            tagValue = context.TagValues.Where(a => a.TagKeyId == tagKey.Id && a.Name == tagValueName).FirstOrDefault();
                            if(tagValue == null)
                            {
                                tagValue = context.TagValues.Add(new TagValue() { Id = Guid.NewGuid().ToString(), Name = tagValueName, TagKeyId = tagKey.Id, Description = tagValueDesc });
                                context.TagValues.Add(tagValue);
                                context.SaveChanges();
                                notes.Add(string.Format("Added tag value '{0}' for key '{1}'", tagValueName, tagKeyName));
                            }
                            else
                            {
                                if (tagValue.Name != tagValueName || tagValue.Description != tagValueDesc)
                                {
                                    tagValue.Name = tagValueName;
                                    tagValue.Description = tagValueDesc;
                                    context.SaveChanges();
                                    notes.Add(string.Format("Updated tag value name or description for key '{0}'", tagKeyName));
                                }
                            }
                        }
                    }
                }
            }
            // Runs after all additions, so keys and values just added are also named in the
            // document and kept.
            if (removeExisting)
            {
                using (var context = new ApplicationDbContext())
                {
                    var tagKeysForDeletion = new List<TagKey>();
                    // ToList loads all keys first so rows can be removed while walking them.
                    foreach (var tk in context.TagKeys.ToList())
                    {
                        // The match is on exact name text. A key whose name text differs only
                        // in case from the stored name is treated as missing and deleted.
                        var tagKeyNode = xDoc.SelectNodes("ArrayOfTagKey/TagKey").Cast<XmlNode>().FirstOrDefault(a => a.ChildNodes.Cast<XmlNode>().Any(nameNode => string.Compare(nameNode.Name, "Name", true) == 0 && nameNode.InnerText == tk.Name));
                        if (tagKeyNode == null)
                        {
                            // Each value's links are removed and saved before the value itself.
                            // count is the number of rows that first save wrote, which is the link
                            // count reported in the note.
                            foreach(var tv in context.TagValues.Where(a => a.TagKeyId == tk.Id).ToList())
                            {
                                context.ModelTags.RemoveRange(context.ModelTags.Where(a => a.TagValueId == tv.Id));
                                var count = context.SaveChanges();
                                context.TagValues.Remove(tv);
                                context.SaveChanges();
                                notes.Add(string.Format("Removed tag key '{0}' value '{1}' and the {2} mappings to models", tk.Name, tv.Name, count));
                            }
                            // The key itself is only collected here; it is removed after the loop
                            // in a single save.
                            tagKeysForDeletion.Add(tk);
                        }
                        else
                        {
                            foreach(var tv in context.TagValues.Where(a => a.TagKeyId == tk.Id).ToList())
                            {
                                // When the key node has no TagValues children, nothing matches
                                // here, so every stored value of the key is removed.
                                var tagValueNode = tagKeyNode.ChildNodes.Cast<XmlNode>().Where(a => string.Compare(a.Name, "TagValues", true) == 0).SelectMany(a => a.ChildNodes.Cast<XmlNode>()).FirstOrDefault(a => a.ChildNodes.Cast<XmlNode>().Any(nameNode => string.Compare(nameNode.Name, "Name", true) == 0 && nameNode.InnerText == tv.Name));
                                if(tagValueNode == null)
                                {
                                    context.ModelTags.RemoveRange(context.ModelTags.Where(a => a.TagValueId == tv.Id));
                                    var count = context.SaveChanges();
                                    context.TagValues.Remove(tv);
                                    context.SaveChanges();
                                    notes.Add(string.Format("Removed tag key '{0}' value '{1}' and the {2} mappings to models", tk.Name, tv.Name, count));
                                }
                            }
                        }
                    }
                    context.TagKeys.RemoveRange(tagKeysForDeletion);
                    // SaveChanges returns the number of rows written, and earlier changes are
                    // already saved, so this note appears only when at least one key was deleted.
                    // Names are wrapped in single quotes.
                    if(context.SaveChanges() > 0)
                    {
                        notes.Add(string.Format("Removed tag keys: {0}", string.Join(",", tagKeysForDeletion.Select(a=>"'"+a.Name+"'"))));
                    }
                }
            }
        }
        /// <summary>
        /// Follows the same flow as the XML import, over a JSON array of key objects whose Name,
        /// Description and TagValues properties are found case-insensitively. Each element must be
        /// an object, because the foreach casts it to JObject.
        /// </summary>
        public static void UpdateTagDefinitionsFromJson(JArray jsonData, bool removeExisting, List<string> notes)
        {
            foreach (JObject obj in jsonData)
            {
                var tagKeyName = obj.Properties().Where(a => string.Compare(a.Name, "Name", true) == 0).Select(a => a.Value.Value<string>()).FirstOrDefault();
                var tagKeyDesc = obj.Properties().Where(a => string.Compare(a.Name, "Description", true) == 0).Select(a => a.Value.Value<string>()).FirstOrDefault();
                // A key object without a TagValues property leaves tagKeyValues null, and its
                // values are skipped in this pass.
                var tagKeyValues = obj.Properties().Where(a => string.Compare(a.Name, "TagValues", true) == 0).Select(a => a.Value.Value<JArray>()).FirstOrDefault();
                if (string.IsNullOrWhiteSpace(tagKeyName))
                {
                    notes.Add("Tag key names can't be null or whitespace");
                }
                else
                {
                    using (var context = new ApplicationDbContext())
                    {
                        TagKey tagKey = null;
                        tagKey = context.TagKeys.Where(a => a.Name == tagKeyName).FirstOrDefault();
                        if (tagKey == null)
                        {
                            tagKey = context.TagKeys.Add(new TagKey() { Id = Guid.NewGuid().ToString(), Name = tagKeyName, Description = tagKeyDesc });
                            context.TagKeys.Add(tagKey);
                            context.SaveChanges();
                            notes.Add(string.Format("Added tag key '{0}'", tagKeyName));
                        }
                        else
                        {
                            if (tagKey.Name != tagKeyName || tagKey.Description != tagKeyDesc)
                            {
                                tagKey.Name = tagKeyName;
                                tagKey.Description = tagKeyDesc;
                                context.SaveChanges();
                                notes.Add(string.Format("Updated tag key name or description"));
                            }
                        }
                        if (tagKeyValues == null)
                        {
                            continue;
                        }
                        foreach (JObject tv in tagKeyValues)
                        {
                            var tagValueName = tv.Properties().Where(a => string.Compare(a.Name, "Name", true) == 0).Select(a => a.Value.Value<string>()).FirstOrDefault();
                            var tagValueDesc = tv.Properties().Where(a => string.Compare(a.Name, "Description", true) == 0).Select(a => a.Value.Value<string>()).FirstOrDefault();
                            if (string.IsNullOrWhiteSpace(tagValueName))
                            {
                                notes.Add("Tag value names can't be null or whitespace");
                                continue;
                            }
                            TagValue tagValue = null;
                            tagValue = context.TagValues.Where(a => a.TagKeyId == tagKey.Id && a.Name == tagValueName).FirstOrDefault();
                            if (tagValue == null)
                            {
                                tagValue = context.TagValues.Add(new TagValue() { Id = Guid.NewGuid().ToString(), TagKeyId = tagKey.Id, Name = tagValueName, Description = tagValueDesc });
                                context.TagValues.Add(tagValue);
                                context.SaveChanges();
                                notes.Add(string.Format("Added tag value '{0}' for key '{1}'", tagValueName, tagKeyName));
                            }
                            else
                            {
                                if (tagValue.Name != tagValueName || tagValue.Description != tagValueDesc)
                                {
                                    tagValue.Name = tagValueName;
                                    tagValue.Description = tagValueDesc;
                                    context.SaveChanges();
                                    notes.Add(string.Format("Updated tag value name or description for key '{0}'", tagKeyName));
                                }
                            }
                        }
                    }
                }
            }
            if (removeExisting)
            {
                using (var context = new ApplicationDbContext())
                {
                    var tagKeysForDeletion = new List<TagKey>();
                    foreach (var tk in context.TagKeys.ToList())
                    {
                        // A stored key is kept when some object element's Name property, with the
                        // property name matched case-insensitively, equals tk.Name exactly.
                        // Non-object elements are ignored here.
                        var tkJson = jsonData.Where(a => a.Type == JTokenType.Object && ((JObject)a).Properties().Where(p => string.Compare(p.Name, "Name", true) == 0).Select(p => p.Value.Value<string>()).FirstOrDefault() == tk.Name).Select(a => (JObject)a).FirstOrDefault();
                        if (tkJson == null)
                        {
                            foreach (var tv in context.TagValues.Where(a => a.TagKeyId == tk.Id).ToList())
                            {
                                context.ModelTags.RemoveRange(context.ModelTags.Where(a => a.TagValueId == tv.Id));
                                var count = context.SaveChanges();
                                context.TagValues.Remove(tv);
                                context.SaveChanges();
                                notes.Add(string.Format("Removed tag key '{0}' value '{1}' and the {2} mappings to models", tk.Name, tv.Name, count));
                            }
                            tagKeysForDeletion.Add(tk);
                        }
                        else
                        {
                            foreach (var tv in context.TagValues.Where(a => a.TagKeyId == tk.Id).ToList())
                            {
                                bool removeValue = false;
                                // Unlike the XML import, values are removed only when the key
                                // object has a property named exactly TagValues holding an array.
                                // Property looks names up case-sensitively, so a key sent with
                                // tagvalues gets its values imported in the first pass, but this
                                // check keeps every stored value of that key.
                                if (tkJson.Property("TagValues") != null && tkJson.Property("TagValues").Value.Type == JTokenType.Array)
                                {
                                    var tvJsonArray = tkJson.Property("TagValues").Value.Value<JArray>();
                                    // Value names are matched through a property named exactly
                                    // Name and by exact text, so an object lacking that property
                                    // never matches.
                                    var tvJsonObject = tvJsonArray.Where(a => a.Type == JTokenType.Object && ((JObject)a).Property("Name") != null && ((JObject)a).Property("Name").Value.Value<string>() == tv.Name).Select(a => (JObject)a).FirstOrDefault();
                                    if (tvJsonObject == null) removeValue = true;
                                }
                                if (removeValue)
                                {
                                    context.ModelTags.RemoveRange(context.ModelTags.Where(a => a.TagValueId == tv.Id));
                                    var count = context.SaveChanges();
                                    context.TagValues.Remove(tv);
                                    context.SaveChanges();
                                    notes.Add(string.Format("Removed tag key '{0}' value '{1}' and the {2} mappings to models", tk.Name, tv.Name, count));
                                }
                            }
                        }
                    }
                    context.TagKeys.RemoveRange(tagKeysForDeletion);
                    if (context.SaveChanges() > 0)
                    {
                        // Gives the same summary as the XML import, but names are wrapped in
                        // double quotes.
                        notes.Add(string.Format("Removed tag keys: {0}", string.Join(",", tagKeysForDeletion.Select(a => "\"" + a.Name + "\""))));
                    }
                }
            }
        }
    }
}
