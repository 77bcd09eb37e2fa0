/*
 * Builds XML documents from one Entity Framework context. One document lists every category with
 * its enrolled items. The other describes a single part, its enrolled data values and the
 * categories of each value's item. The constructor creates the context, both query methods share
 * it, and Dispose releases it, so the object must be disposed after use and not queried
 * afterwards.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Text;
using System.Xml;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.WebData;

namespace DraroTra.Logic
{
    public class GetXmlDataFromDatabase : IDisposable
    {
        private Encoding _encoding;
        /// <summary>
        /// Owned by this instance for its whole life and released only in Dispose.
        /// </summary>
        private ApplicationDbContext _Context;

        public GetXmlDataFromDatabase(Encoding encoding)
        {
            _encoding = encoding;
            _Context = new ApplicationDbContext();
        }

        /// <summary>
        /// Get all the Categories and thier Items for 
        /// building a Category section.
        /// </summary>
        /// <returns></returns>
        public XmlDocument GetWebDataCategoryItems()
        {
            XmlDocument categories = new XmlDocument();
            XmlElement rootCategories = categories.CreateElement("Categories");
            categories.AppendChild(rootCategories);

            var enrollment = _Context.CategoryItemEnrollments;
            // Inner joins through the enrollment table, so an enrollment whose category or item
            // row is missing yields no row. The outer orderby on category id then item id keeps
            // each category's rows together, which the grouping loop below depends on.
            var results = from cie in enrollment
                          from c in _Context.Categories
                                       .Where(c => c.Id == cie.CategoryId)
                          from ci in _Context.CategoryItems
                                       .Where(ci => ci.Id == cie.CategoryItemId)
                                       .OrderBy(c => c.Id)                                       
                                       .ThenBy(ci => ci.Id)
                          orderby c.Id, ci.Id
                          select new
                          {
                              CategoryId = c.Id,
                              CategoryName = c.Name,
                              CategoryItemId = ci.Id,
                              CategoryItemName = ci.Name,
                              CategoryItemType = ci.Type
                          };

            // Count() sends its own query and the foreach sends the query again. With no rows, the
            // document holds only an empty Categories root.
            if (results.Count() >= 1)
            {
                // The sentinel -1 makes the first row always open a Category element. For example,
                // rows (1,a), (1,b), (2,c) give Category 1 holding items a and b, then Category 2
                // holding item c.
                int tmpCatId = -1;
                XmlElement category = null;
                foreach (var item in results)
                {
                    if (tmpCatId != item.CategoryId)
                    {
                        category = categories.CreateElement("Category");
                        category.SetAttribute("name", item.CategoryName);
                        rootCategories.AppendChild(category);
                    }
                    XmlElement categoryItem = categories.CreateElement("Item");
                    categoryItem.SetAttribute("name", item.CategoryItemName);
                    categoryItem.SetAttribute("type", item.CategoryItemType);
                    category.AppendChild(categoryItem);
                    tmpCatId = item.CategoryId;
                }
            }
            return categories;
        }

        /// <summary>
        /// The data values enrolled for one part, each with its item name and type and the
        /// categories of the item; null when there is no part with this id.
        /// </summary>
        public XmlDocument GetWebDataForPart(int partId)
        {
            // With no matching part, the caller gets null rather than an empty document.
            Part part = _Context.Parts.Where(p => p.Id == partId).FirstOrDefault();
            if (part == null)
            {
                return null;
            }

            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("Part");
            root.SetAttribute("id", part.Id.ToString());
            root.SetAttribute("name", part.Name);
            root.SetAttribute("modelId", part.ModelId);
            doc.AppendChild(root);

            // One row per enrolled data value, ordered by item id then value id. An item with two
            // enrolled values therefore produces two Item elements.
            var values = from pdve in _Context.PartDataValueEnrollment.Where(e => e.PartId == partId)
                         from dv in _Context.DataValues.Where(v => v.Id == pdve.DataValueId)
                         from ci in _Context.CategoryItems.Where(i => i.Id == dv.CategoryItemId)
                         orderby ci.Id, dv.Id
                         select new { ItemId = ci.Id, ItemName = ci.Name, ItemType = ci.Type, dv.Value };

            // ToList reads all rows before the loop, so the per-item category query below is not
            // issued while this result is still being read.
            foreach (var v in values.ToList())
            {
                XmlElement item = doc.CreateElement("Item");
                item.SetAttribute("name", v.ItemName);
                item.SetAttribute("type", v.ItemType);
                item.SetAttribute("value", v.Value);
                // One extra query per value, returning the names of every category the item is
                // enrolled in. It has no ordering clause.
                var categoryNames = from cie in _Context.CategoryItemEnrollments.Where(e => e.CategoryItemId == v.ItemId)
                                    from c in _Context.Categories.Where(c => c.Id == cie.CategoryId)
                                    select c.Name;
                foreach (string categoryName in categoryNames.ToList())
                {
                    XmlElement category = doc.CreateElement("Category");
                    category.SetAttribute("name", categoryName);
                    item.AppendChild(category);
                }
                root.AppendChild(item);
            }
            return doc;
        }

        public void Dispose()
        {
            // Releases the shared context, after which neither query method can run.
            _Context.Dispose();
        }
    }
}
