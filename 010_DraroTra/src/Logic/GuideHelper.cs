/*
 * Creates and maintains guide data. One method allocates a fresh GUID-named folder under the
 * configured DataDir's GuideData directory, packs a Name/Description XML document into a zip named
 * Guide.exp, and returns the GUID as the guide id. The other two use ApplicationDbContext on
 * GuideOwners rows keyed by that id. One reads owners with their email and profile into a
 * DataTable, and the other syncs the owner rows to a given list of user ids.
 */
using DraroTra.EFContext.Application;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO.Compression;

namespace DraroTra.Logic
{
    public static class GuideHelper
    {
        public static string CreateGuideFile(string name, string desc, out string filePath)
        {
            var dataDir = Path.Combine(ConfigurationManager.AppSettings["DataDir"], "GuideData");
            string guideId = null;
            string guideDir;
            bool found = false;
            // Draws new GUIDs until no directory of that name exists, so a new guide never writes
            // into another guide's folder.
            do
            {
                guideId = Guid.NewGuid().ToString();
                guideDir = Path.Combine(dataDir, guideId);
                found = Directory.Exists(guideDir);
            } while (found);
            Directory.CreateDirectory(guideDir);

            var xml = new XmlDocument();
            var guideNode = xml.CreateElement("Guide");
            xml.AppendChild(guideNode);

            var nameNode = XmlHelper.CreateElement(xml, "Name", name);
            var descNode = XmlHelper.CreateElement(xml, "Description", desc);
            guideNode.AppendChild(nameNode);
            guideNode.AppendChild(descNode);

            var tmpXmlFile = Path.Combine(guideDir, "guide.xml");
            var txtXml = XmlHelper.WriteXmlToString(xml, Encoding.UTF8);
            File.WriteAllText(tmpXmlFile, txtXml, Encoding.UTF8);

            // guide.xml is only a staging file: it becomes the single entry of Guide.exp and is
            // then deleted, leaving the archive as the folder's only file.
            filePath = Path.Combine(guideDir, "Guide.exp");
            using (var zipFile = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                using (var zipWriter = new ZipArchive(zipFile, ZipArchiveMode.Create))
                {
                    zipWriter.CreateEntryFromFile(tmpXmlFile, Path.GetFileName(tmpXmlFile));
                }
            }
            File.Delete(tmpXmlFile);
            return guideId;
        }

        public static DataTable GetOwnerDataTable(ApplicationDbContext context, string guideId)
        {
            var dt = new DataTable("Owner");
            dt.Columns.Add("Id");
            dt.Columns.Add("ContactName");
            dt.Columns.Add("CompanyName");
            dt.Columns.Add("Email");

            // The chained from clauses behave as inner joins, so an owner whose user or profile
            // row is missing gets no table row. A guide with no owners yields an empty four-column
            // table.
            var q0 = from o in context.GuideOwners where o.GuideId == guideId select o.UserId;
            var q2 = from uid in q0 from u in context.Users.Where(a => a.Id == uid).Select(a => a.Email) select new { uid = uid, u = u };
            var q3 = from ut in q2 from up in context.UserProfiles.Where(a => a.Id == ut.uid) select new { Id = up.Id, ContactName = up.ContactName, u = ut.u, CompanyName = up.CompanyName };
            foreach (var p in q3)
            {
                var r = dt.Rows.Add();
                r["Id"] = p.Id;
                r["ContactName"] = p.ContactName;
                r["CompanyName"] = p.CompanyName;
                // Email comes from Users, and the other fields come from UserProfiles, matched on
                // the same user id.
                r["Email"] = p.u;
            }

            return dt;
        }

        public static void UpdateGuideOwners(ApplicationDbContext context, string guideId, string[] ownerUserIds)
        {
            var delOwners = new List<EFModels.GuideOwner>();
            var owners = from o in context.GuideOwners where o.GuideId == guideId select o;
            foreach (var owner in owners)
            {
                // Existing owners not in ownerUserIds are collected and removed together, while
                // listed ones are left as they are.
                if (!ownerUserIds.Contains(owner.UserId))
                {
                    delOwners.Add(owner);
                }
            }
            context.GuideOwners.RemoveRange(delOwners);

            foreach (var uid in ownerUserIds)
            {
                // Adds a row only when the database holds none for this guide and user, so
                // existing owners are not duplicated.
                var q = from o in context.GuideOwners where o.GuideId == guideId && o.UserId == uid select o;
                if (!q.Any())
                    context.GuideOwners.Add(new EFModels.GuideOwner { GuideId = guideId, UserId = uid });
            }

            // Removals and additions are only tracked until this point, where one SaveChanges
            // commits them together.
            context.SaveChanges();
        }
    }
}
