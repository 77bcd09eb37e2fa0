/*
 * Builds seed data and imports per-part metadata through a database context. The default category,
 * item and enrollment lists describe two categories and nine items. GenerateRandomDataForParts
 * walks the stored enrollment-item-category join and fills each generated part with random values
 * from the GetRandom helpers. UpdateModelData reads a DataTable of category, item, value and part
 * or part-instance rows. It first calls AddCategoryAndItemsToDb so the categories and items named
 * there exist, optionally clears a model's parts and instances, then adds one DataValue and one
 * enrollment per accepted row. Many steps call SaveChanges at once so new rows have ids before
 * other rows refer to them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.WebData;

namespace DraroTra.Logic
{
    /// <summary>
    /// Every member is static; the only state used is the context and Random passed in, or the
    /// Random made inside GenerateRandomDataForParts.
    /// </summary>
    public static class PartMetadataHelper
    {
        /// <summary>
        /// Ids are left unset; GetDefaultCategoryItemEnrollments refers to these two categories by
        /// their list position as 1 and 2.
        /// </summary>
        public static List<Category> GetDefaultCategories()
        {
            return new List<Category>()
            {
                new Category()
                {
                    Name = "Requirements"
                },
                new Category()
                {
                    Name = "Engineering"
                },
            };
        }

        /// <summary>
        /// Each item has Type Text except Link to Rule, which is URL. The names are the exact
        /// strings GenerateRandomDataForParts switches on, so renaming one here sends its generated
        /// values to that method's default branches.
        /// </summary>
        public static List<CategoryItem> GetDefaultCategoryItems()
        {
            return new List<CategoryItem>()
            {
                new CategoryItem()
                {
                    Name= "Design Rules",
                    Type="Text"
                },
                new CategoryItem()
                {
                    Name= "Parameters Type",
                    Type="Text"
                },
                new CategoryItem()
                {
                    Name= "Parameters Value",
                    Type="Text"
                },
                new CategoryItem()
                {
                    Name= "Link to Rule",
                    Type="URL"
                },
                new CategoryItem()
                {
                    Name= "Stress",
                    Type="Text"
                },
                new CategoryItem()
                {
                    Name= "Weight",
                    Type="Text"
                },
                new CategoryItem()
                {
                    Name= "Tolerance",
                    Type="Text"
                },
                new CategoryItem()
                {
                    Name= "Failure Rate",
                    Type="Text"
                },
                new CategoryItem()
                {
                    Name= "IMDS",
                    Type="Text"
                },
            };
        }

        /// <summary>
        /// Pairs categories and items by hardcoded ids: CategoryId 1 gets items 1 to 4 and
        /// CategoryId 2 gets items 5 to 9, following the order of the two default lists above. They
        /// point at the intended rows only if those lists are stored with ids 1 and 2, and 1 to 9,
        /// in list order.
        /// </summary>
        public static List<CategoryItemEnrollment> GetDefaultCategoryItemEnrollments()
        {
            return new List<CategoryItemEnrollment>()
            {
                //System Design Rules
                new CategoryItemEnrollment()
                {
                    CategoryId = 1,
                    CategoryItemId=1
                },
                //Parameters Type
                new CategoryItemEnrollment()
                {
                    CategoryId = 1,
                    CategoryItemId=2
                },
                //Parameters Value
                new CategoryItemEnrollment()
                {
                    CategoryId = 1,
                    CategoryItemId=3
                },
                //Link to Rule
                new CategoryItemEnrollment()
                {
                    CategoryId = 1,
                    CategoryItemId=4
                },
                //Stress
                new CategoryItemEnrollment()
                {
                    CategoryId = 2,
                    CategoryItemId=5
                },
                //Weight
                new CategoryItemEnrollment()
                {
                    CategoryId = 2,
                    CategoryItemId=6
                },
                //Tolerance
                new CategoryItemEnrollment()
                {
                    CategoryId = 2,
                    CategoryItemId=7
                },
                //Failure Rate
                new CategoryItemEnrollment()
                {
                    CategoryId = 2,
                    CategoryItemId=8
                },
                //IMDS
                new CategoryItemEnrollment()
                {
                    CategoryId = 2,
                    CategoryItemId=9
                },
            };
        }

        /// <summary>
        /// Pounds come from Next(0, 60), so 0 to 59, and pence from Next(0, 99), so 0 to 98, padded
        /// to two digits; 7 and 5 give £7.05.
        /// </summary>
        public static string GetRandomPriceString(Random random)
        {
            return string.Format("£{0}.{1:00}", random.Next(0, 60), random.Next(0, 99));
        }

        /// <summary>
        /// Next(0, 5) yields 0 to 4, so one of the five fixed names is returned, each with equal
        /// chance.
        /// </summary>
        public static string GetRandomManufByString(Random random)
        {
            var style = "";
            switch (random.Next(0, 5))
            {
                case 0:
                    style = "Caparo";
                    break;
                case 1:
                    style = "Landers";
                    break;
                case 2:
                    style = "AEG";
                    break;
                case 3:
                    style = "ProSpot";
                    break;
                case 4:
                    style = "TRS Engineering";
                    break;
                default:
                    break;
            }
            
            return style;
        }

        /// <summary>
        /// Next(0, Int32.MaxValue) is at most 2147483646, which has ten digits, so the format gives
        /// exactly ten digits after PR; 42 becomes PR0000000042.
        /// </summary>
        public static string GetRandomPurchaseRefString(Random random)
        {
            return string.Format("PR{0:0000000000}", random.Next(0, Int32.MaxValue));
        }

        /// <summary>
        /// NextDouble is in [0, 1), so about 85 percent of calls return Passed and the rest return
        /// Failed.
        /// </summary>
        public static string GetRandomDesginRuleStatusString(Random random)
        {
            var style = "";
            if (random.NextDouble() >= 0.15)
            {
                style = "Passed";
            }
            else
            {
                style = "Failed";
            }
            return style;
        }

        /// <summary>
        /// Next(0, 2) is 0 or 1, giving each of the two type names half the time.
        /// </summary>
        public static string GetRandomParamTypeString(Random random)
        {
            var style = "";
            switch (random.Next(0, 2))
            {
                case 0:
                    style = "Distance";
                    break;
                case 1:
                    style = "Weight";
                    break;
            }

            return style;
        }

        /// <summary>
        /// Appends a ruleId query parameter from 0 to 999 to a fixed base address.
        /// </summary>
        public static string GetRandomRuleUrlString(Random random)
        {
            var style = "";
            style = "http://www.rules.example";
            style += "?ruleId=" + random.Next(0, 1000);
            return style;
        }

        /// <summary>
        /// Unitless whole number from 0 to 199, as text.
        /// </summary>
        public static string GetRandomParamValueString(Random random)
        {
            return string.Format("{0}", random.Next(0, 200));
        }

        /// <summary>
        /// 0 to 199 followed by kPa, e.g. 150kPa.
        /// </summary>
        public static string GetRandomStressString(Random random)
        {
            return string.Format("{0}kPa", random.Next(0, 200));
        }

        /// <summary>
        /// 0 to 499 followed by g, e.g. 320g.
        /// </summary>
        public static string GetRandomWeightString(Random random)
        {
            return string.Format("{0}g", random.Next(0, 500));
        }

        /// <summary>
        /// Next(1, 10) gives 1 to 9, and the 00 format pads it, so results run from ±0.01% to
        /// ±0.09%; 3 gives ±0.03%.
        /// </summary>
        public static string GetRandomToleranceString(Random random)
        {
            return string.Format("±0.{0:00}%", random.Next(1, 10));
        }

        /// <summary>
        /// NextDouble divided by 100 lies in [0, 0.01) and is rounded to four decimals, so 0.5
        /// gives 0.0050 and anything under 0.00005 shows as 0.0000.
        /// </summary>
        public static string GetRandomFailureRateString(Random random)
        {
            return string.Format("{0:0.0000}", random.NextDouble() / 100);
        }
        /// <summary>
        /// Same range and ten-digit padding as GetRandomPurchaseRefString, with a # prefix instead
        /// of PR.
        /// </summary>
        public static string GetRandomImdsString(Random random)
        {
            return string.Format("#{0:0000000000}", random.Next(0, Int32.MaxValue));
        }

        /// <summary>
        /// Adds nParts parts with Ids 0 to nParts - 1. For each stored category item enrollment,
        /// each part may get one random DataValue, linked to the part through a
        /// PartDataValueEnrollment. Part, DataValue and enrollment Ids are all assigned here rather
        /// than read back after saving.
        /// </summary>
        public static void GenerateRandomDataForParts(int nParts, ApplicationDbContext context)
        {
            // Seeding from the millisecond field allows only 1000 seeds, so two runs started at
            // the same millisecond value produce identical data.
            var random = new Random(DateTime.Now.Millisecond);
            
            // Each enrollment row is joined to its item and category by id. The query is deferred,
            // so the foreach below runs it against the database again for every part.
            var query = from e in context.CategoryItemEnrollments
                        from ci in context.CategoryItems.Where(ci => ci.Id == e.CategoryItemId).DefaultIfEmpty()
                        from c in context.Categories.Where(c => c.Id == e.CategoryId).DefaultIfEmpty()
                        select new
                        {
                            categoryItemId = ci.Id,
                            categoryItemName = ci.Name,
                            categoryName = c.Name
                        };
            // One counter supplies both the DataValue Id and its enrollment Id, so the two share a
            // number. It advances only when a value is created, which keeps the Ids contiguous
            // across all parts.
            int valId = 1;
            for (int i = 0; i < nParts; i++)
            {
                var part = new Part()
                {
                    Id = i
                };
                context.Parts.Add(part);

                foreach (var item in query)
                {
                    int categoryItemId = item.categoryItemId;
                    string categoryItemName = item.categoryItemName;
                    string categoryName = item.categoryName;

                    DataValue dataValue = null;

                    // Requirements items always get a value object. An item name that matches no
                    // case keeps that object with Value left unset.
                    if (categoryName == "Requirements")
                    {
                        dataValue = new DataValue();
                        dataValue.Id = valId;
                        dataValue.CategoryItemId = categoryItemId;

                        switch (categoryItemName)
                        {
                            case "Design Rules":
                                dataValue.Value = GetRandomDesginRuleStatusString(random);
                                break;
                            case "Parameters Type":
                                dataValue.Value = GetRandomParamTypeString(random);
                                break;
                            case "Parameters Value":
                                dataValue.Value = GetRandomParamValueString(random);
                                break;
                            case "Link to Rule":
                                dataValue.Value = GetRandomRuleUrlString(random);
                                break;
                            default:
                                break;
                        }
                    }
                    else
                    {

                        // Items of every other category are filled about 85 percent of the time.
                        // With the default data, each part gets four Requirements values and, on
                        // average, about 4.25 of the five Engineering values.
                        if (random.NextDouble() >= 0.15)
                        {
                            dataValue = new DataValue();
                            dataValue.Id = valId;
                            dataValue.CategoryItemId = categoryItemId;
                            switch (categoryItemName)
                            {
                                // Price, Manufactured By and Purchase Ref are not among the
                                // default items, so they match only stored items with those names;
                                // any other unmatched name gets the constant 123.
                                case "Price":
                                    dataValue.Value = GetRandomPriceString(random);
                                    break;
                                case "Manufactured By":
                                    dataValue.Value = GetRandomManufByString(random);
                                    break;
                                case "Purchase Ref":
                                    dataValue.Value = GetRandomPurchaseRefString(random);
                                    break;
                                case "Stress":
                                    dataValue.Value = GetRandomStressString(random);
                                    break;
                                case "Weight":
                                    dataValue.Value = GetRandomWeightString(random);
                                    break;
                                case "Tolerance":
                                    dataValue.Value = GetRandomToleranceString(random);
                                    break;
                                case "Failure Rate":
                                    dataValue.Value = GetRandomFailureRateString(random);
                                    break;
                                case "IMDS":
                                    dataValue.Value = GetRandomImdsString(random);
                                    break;

                                default:
                                    dataValue.Value = "123";
                                    break;
                            }
                        }
                    }

                    // dataValue is null only when the 15 percent skip above applied; otherwise the
                    // value is added first, then an enrollment carrying the same valId.
                    if (dataValue != null)
                    {
                        context.DataValues.Add(dataValue);

                        var partDataValue = new PartDataValueEnrollment();
                        partDataValue.Id = valId;
                        partDataValue.PartId = part.Id;
                        partDataValue.DataValueId = dataValue.Id;
                        context.PartDataValueEnrollment.Add(partDataValue);
                        valId++;
                    }

                }
                // Saves once per part, so a failure partway through leaves the earlier parts
                // stored.
                context.SaveChanges();
            }
        }
        /// <summary>
        /// Imports rows of dt into the model named by modelId and returns false only when dt is
        /// null; every other path returns true. The ref counters are incremented, not reset, so
        /// callers must initialise them.
        /// </summary>
        public static bool UpdateModelData(ApplicationDbContext context, DataTable dt,
            string modelId, string updateType, ref int partsAdded, ref int partsRemoved, 
            ref int partDataAdded, ref int partDataRemoved,
            ref int partInstancesAdded, ref int partInstancesRemoved,
            ref int partInstanceDataAdded, ref int partInstanceDataRemoved,
            ref string message)
        {
            bool result = true;

            if (dt == null)
            {
                return false;
            }

            bool overwriteExisting = false;
            bool removeExisting = false;

            // Matching is case-insensitive. Any other string leaves both flags false and acts as
            // append, and a null updateType throws on ToLower.
            switch (updateType.ToLower())
            {
                case "appendexisting":
                    overwriteExisting = false;
                    removeExisting = false;
                    break;
                case "overwriteexisting":
                    overwriteExisting = true;
                    removeExisting = false;
                    break;
                case "removeexisting":
                    overwriteExisting = false;
                    removeExisting = true;
                    break;
            }

            // Without both CategoryName and ItemName columns, nothing is read and the method still
            // returns true. Categories, items and their enrollments are created first so the
            // per-row lookups below can find them.
            if (dt.Columns.Contains("CategoryName") &&
                dt.Columns.Contains("ItemName"))
            {
                AddCategoryAndItemsToDb(context, dt);
                // Clears everything the model owns before importing: the DataValues behind each
                // part enrollment, those enrollments and the parts, then the same for part
                // instances. Enrollments are collected before their parts are removed because the
                // queries join through the parts, and one SaveChanges commits it all. After this,
                // every part and instance named in dt is created anew below.
                if (removeExisting)
                {
                    var pdveToDelete = (from p in context.Parts
                                        where (p.ModelId == modelId)
                                        from e in context.PartDataValueEnrollment.Where(e => e.PartId == p.Id)
                                        select e).ToArray();

                    foreach (var rpdve in pdveToDelete)
                    {
                        var avToDelete = (from a in context.DataValues where a.Id == rpdve.DataValueId select a).ToArray();
                        context.DataValues.RemoveRange(avToDelete);
                    }

                    context.PartDataValueEnrollment.RemoveRange(pdveToDelete);
                    partDataRemoved += pdveToDelete.Length;

                    var partsToRemove = (from a in context.Parts where a.ModelId == modelId select a).ToArray();
                    context.Parts.RemoveRange(partsToRemove);
                    partsRemoved += partsToRemove.Length;

                    var partInstancesToRemove = (from p in context.PartInstances
                                                 where (p.ModelId == modelId)
                                                 from e in context.PartInstanceDataValueEnrollment.Where(e => e.PartInstanceId == p.Id)
                                                 select e).ToArray();

                    foreach (var rpidve in partInstancesToRemove)
                    {
                        var avToDelete = (from a in context.DataValues where a.Id == rpidve.DataValueId select a).ToArray();
                        context.DataValues.RemoveRange(avToDelete);
                    }
                    context.PartInstanceDataValueEnrollment.RemoveRange(partInstancesToRemove);
                    partInstanceDataRemoved += partInstancesToRemove.Length;


                    var partInstances = (from a in context.PartInstances where a.ModelId == modelId select a).ToArray();
                    context.PartInstances.RemoveRange(partInstances);
                    partInstancesRemoved += partInstances.Length;

                    context.SaveChanges();

                }

                // Each row needs an ItemValue column too, since DataRow's indexer throws for a
                // missing column. DBNull becomes null for the three text fields.
                foreach (DataRow r in dt.Rows)
                {
                    var catName = r["CategoryName"] != DBNull.Value ? (r["CategoryName"].ToString()) : null;
                    var itemName = r["ItemName"] != DBNull.Value ? (r["ItemName"].ToString()): null;
                    var itemValue = r["ItemValue"] != DBNull.Value ? (r["ItemValue"].ToString()) : null;
                    // The first column present wins: PartId before Part, and PartInstId, PartInst,
                    // PartInstance, PartInstanceId in that order. The as cast turns any non-string
                    // cell, DBNull included, into null.
                    string partId = null;
                    if (dt.Columns.Contains("PartId"))
                    {
                        partId = r["PartId"] as string;
                    }
                    else if (dt.Columns.Contains("Part"))
                    {
                        partId =  r["Part"] as string;
                    }
                    string partInstId = null;
                    if (dt.Columns.Contains("PartInstId"))
                    {
                        partInstId = r["PartInstId"] as string;
                    }
                    else if (dt.Columns.Contains("PartInst"))
                    {
                        partInstId = r["PartInst"] as string;
                    }
                    else if (dt.Columns.Contains("PartInstance"))
                    {
                        partInstId = r["PartInstance"] as string;
                    }
                    else if (dt.Columns.Contains("PartInstanceId"))
                    {
                        partInstId = r["PartInstanceId"] as string;
                    }
                    //substitute null if empty string

                    if (string.IsNullOrWhiteSpace(partId) && partId != null)
                    {
                        partId = null;
                    }
                    if (string.IsNullOrWhiteSpace(partInstId) && partInstId != null)
                    {
                        partInstId = null;
                    }
                    // A row is imported only when exactly one of partId and partInstId is set;
                    // rows with both set pass through the branches below without change.
                    if (partId != null || partInstId != null)
                    {
                        // Category and item are matched by name alone. cie is the enrollment
                        // linking the two, and its Id is what new DataValues store as
                        // CategoryItemId.
                        var category = (from a in context.Categories where a.Name == catName select a).FirstOrDefault();
                        var item = (from a in context.CategoryItems where a.Name == itemName select a).FirstOrDefault();

                        CategoryItemEnrollment cie = null;
                        if(category != null && item != null)
                        {
                            cie = (from a in context.CategoryItemEnrollments where (a.CategoryId == category.Id && a.CategoryItemId == item.Id) select a).FirstOrDefault();
                        }

                        if (partId != null && partInstId == null)
                        {
                            // Parts are matched by Name within modelId. A new part is saved at
                            // once so part.Id is set before an enrollment uses it.
                            var part = (from a in context.Parts where (a.Name == partId && a.ModelId == modelId) select a).FirstOrDefault();
                            if (part == null)
                            {
                                part = new Part() { Name = partId, ModelId = modelId };
                                context.Parts.Add(part);
                                context.SaveChanges();
                                partsAdded++;
                            }
                            else
                            {
                                // Looks for a value on this part with the same category item and
                                // the same text. In append mode such a duplicate skips the row,
                                // while a different value for the same item is added beside the
                                // old one, so Weight 12 followed by Weight 15 keeps both.
                                var dvToDelete = from a in context.PartDataValueEnrollment.Where(a => a.PartId == part.Id)
                                                 from dv in context.DataValues
                                                 .Where(dv => (dv.Id == a.DataValueId && dv.CategoryItemId == cie.Id && dv.Value == itemValue))
                                                 select dv.Id;

                                if (dvToDelete.Count() > 0 && !overwriteExisting && !removeExisting)
                                {
                                    continue;
                                }
                                
                            }

                            // Overwrite removes every value this part holds for the row's category
                            // item, together with its enrollment, before the new value is added;
                            // in the Weight example, 12 is dropped and only 15 remains. The
                            // removals are committed by the next SaveChanges.
                            if (overwriteExisting)
                            {

                                var partDataValuesToDelete = context.PartDataValueEnrollment.Where(a => a.PartId == part.Id).ToArray();

                                var partDataValuesCollection = new List<PartDataValueEnrollment>();
                                foreach (var e in partDataValuesToDelete)
                                {
                                    var dvToDelete = (from dv in context.DataValues
                                                      where (dv.Id == e.DataValueId && dv.CategoryItemId == cie.Id)
                                                      select dv).ToArray();

                                    if (dvToDelete.Length > 0)
                                    {
                                        context.DataValues.RemoveRange(dvToDelete);
                                        partDataValuesCollection.Add(e);
                                    }
                                }
                                context.PartDataValueEnrollment.RemoveRange(partDataValuesCollection);
                                partDataRemoved += partDataValuesCollection.Count();
                            }

                            // The value is saved first so its Id is available when the enrollment
                            // below refers to it.
                            var dataValue = new DataValue() { CategoryItemId = cie.Id, Value = itemValue };
                            context.DataValues.Add(dataValue);
                            context.SaveChanges();
                            partDataAdded++;

                            var rpdve = new PartDataValueEnrollment() { PartId = part.Id, DataValueId = dataValue.Id};
                            context.PartDataValueEnrollment.Add(rpdve);
                            context.SaveChanges();
                        }

                        else if (partId == null && partInstId != null)
                        {
                            // find part instance with part inst id 

                            int partId2 = -1;

                            // Instances are matched by Name within modelId. partId2 is never
                            // reassigned, so every instance created here gets PartId -1.
                            var partInstance = (from a in context.PartInstances where (a.Name == partInstId && a.ModelId == modelId) select a).FirstOrDefault();
                            if (partInstance == null)
                            {
                                partInstance = new PartInstance() { Name = partInstId, ModelId = modelId, PartId = partId2 };
                                context.PartInstances.Add(partInstance);
                                context.SaveChanges();
                                partInstancesAdded++;
                            }
                            else
                            {
                                // Same duplicate check as in the part branch, run over the
                                // instance's enrollments.
                                var dvToDelete = from a in context.PartInstanceDataValueEnrollment.Where(a => a.PartInstanceId == partInstance.Id)
                                                 from dv in context.DataValues
                                                 .Where(dv => (dv.Id == a.DataValueId && dv.CategoryItemId == cie.Id && dv.Value == itemValue))
                                                 select dv.Id;

                                if (dvToDelete.Count() > 0 && !overwriteExisting && !removeExisting)
                                {
                                    continue;
                                }
                            }

                            // Same overwrite rule as in the part branch, with removals counted in
                            // partInstanceDataRemoved.
                            if (overwriteExisting)
                            {

                                var partInstanceDataValuesToDelete = context.PartInstanceDataValueEnrollment.Where(a => a.PartInstanceId == partInstance.Id).ToArray();

                                var partInstanceDataValuesCollection = new List<PartInstanceDataValueEnrollment>();
                                foreach (var e in partInstanceDataValuesToDelete)
                                {
                                    var dvToDelete = (from dv in context.DataValues
                                                      where (dv.Id == e.DataValueId && dv.CategoryItemId == cie.Id)
                                                      select dv).ToArray();

                                    if (dvToDelete.Length > 0)
                                    {
                                        context.DataValues.RemoveRange(dvToDelete);
                                        partInstanceDataValuesCollection.Add(e);
                                    }
                                }
                                context.PartInstanceDataValueEnrollment.RemoveRange(partInstanceDataValuesCollection);
                                partInstanceDataRemoved += partInstanceDataValuesCollection.Count();
                            }

                            // Saved before linking, as in the part branch; each accepted row adds
                            // one value and one enrollment.
                            var dataValue = new DataValue() { CategoryItemId = cie.Id, Value = itemValue };
                            context.DataValues.Add(dataValue);
                            context.SaveChanges();
                            partInstanceDataAdded++;

                            var partInstanceDataValue = new PartInstanceDataValueEnrollment() { PartInstanceId = partInstance.Id, DataValueId = dataValue.Id };
                            context.PartInstanceDataValueEnrollment.Add(partInstanceDataValue);
                            context.SaveChanges();                          
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Creates any category, item or category-item enrollment named in dt that is not already
        /// stored, and always returns true. Both the CategoryName and ItemName columns must exist.
        /// Items are looked up by name across all categories, so an item name used under two
        /// categories yields one CategoryItem enrolled in each. New items get no Type.
        /// </summary>
        public static bool AddCategoryAndItemsToDb(ApplicationDbContext context, DataTable dt)
        {
            bool result = true;

            // The as cast maps DBNull and non-string cells to null, so a null name can appear
            // among the distinct names and is looked up like any other.
            var categoryNames = dt.Rows.Cast<DataRow>().Select(a => a["CategoryName"] as string).Distinct().ToArray();
            for (int i = 0; i < categoryNames.Length; i++)
            {
                string catName = categoryNames[i];

                {
                    var cat = (from b in context.Categories where b.Name == catName select b).FirstOrDefault();
                    if (cat == null)
                    {
                        cat = new Category() { Name = catName };

                        context.Categories.Add(cat);
                        // Saved at once so cat.Id is set for the enrollment below.
                        context.SaveChanges();
                    }
                    // Item names come only from rows of this category, and Distinct stops repeated
                    // rows from creating anything twice.
                    var itemNames = dt.Rows.Cast<DataRow>().Where(a => (a["CategoryName"] as string) == catName).Select(a => a["ItemName"] as string).Distinct().ToArray();
                    for (int j = 0; j < itemNames.Length; j++)
                    {
                        string catItemName = itemNames[j];
                        {
                            var cati = (from c in context.CategoryItems where c.Name == catItemName select c).FirstOrDefault();
                            if (cati == null)
                            {
                                cati = new CategoryItem() { Name = catItemName };

                                context.CategoryItems.Add(cati);
                                context.SaveChanges();
                            }

                            // Checking the pair keeps one enrollment per category and item, so
                            // rerunning the import adds no duplicate links.
                            var cie = (from d in context.CategoryItemEnrollments where (d.CategoryId == cat.Id && d.CategoryItemId == cati.Id) select d).FirstOrDefault();
                            if (cie == null)
                            {
                                cie = new CategoryItemEnrollment() { CategoryId = cat.Id, CategoryItemId = cati.Id };

                                context.CategoryItemEnrollments.Add(cie);
                                context.SaveChanges();
                            }
                        }
                    }
                }

            }
            return result;
        }
    }
}
