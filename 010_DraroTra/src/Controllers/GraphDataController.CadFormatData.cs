/*
 * Builds a two-level tree of upload counts by CAD format for a time window of recent uploads,
 * narrowed either to one user or to uploaders from a country code. One pass groups uploads by
 * checked flag, format and full format string. It places unchecked uploads in a single "Not
 * Checked" leaf and checked ones under a node per format. A second pass counts checked uploads
 * with no format by file extension under an "Unknown" node. A final step folds single nameless
 * children into their parent, and every node shares the name/children/size dictionary shape.
 */
using Microsoft.AspNet.Identity;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Web.Http;
using System.Web.Script.Serialization;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;

namespace DraroTra.Controllers
{
    public partial class GraphDataController : ApiController
    {
        /// <summary>
        /// Returns the root dictionary named "Data"; inner nodes carry "name" and "children",
        /// leaves carry "name" and "size". A non-empty userFilter wins over countryCode; otherwise
        /// "All", "Unspecified" or a specific country code picks the query. Top-level nodes appear
        /// in the order their first row is met, so format nodes follow the CadFormat sort and
        /// "Unknown" is always added after them.
        /// </summary>
        private Dictionary<string, object> CurrentCadFormatData(string countryCode, string days, string userFilter)
        {
            // Root node; every branch below appends to this same "children" list, which is cast
            // back from object each time it is read.
            var dict = new Dictionary<string, object>();
            dict.Add("name", "Data");
            dict.Add("children", new List<Dictionary<string, object>>());

            // Defaults apply to null or empty input only; a non-numeric days value makes int.Parse
            // throw before any query runs.
            if (String.IsNullOrEmpty(days)) days = "30";
            if (String.IsNullOrEmpty(countryCode)) countryCode = "All";

            using (var context = new ApplicationDbContext())
            {
                var datetimeNow = DateTime.Now;
                // The start is cut back to midnight, so the window runs longer than whole days:
                // with days "7" and the current time at 15:00, it starts at 00:00 seven days
                // earlier and spans seven days and fifteen hours, ending at the current moment.
                var datetimeDaysAgo = datetimeNow.Subtract(new TimeSpan(int.Parse(days), 0, 0, 0)).Date;

                // User branch: the profile Id is turned into an email address because uploads
                // record their uploader by email.
                if (!String.IsNullOrEmpty(userFilter))
                {
                    var userEmail = context.UserProfiles
                        .Where(a => a.Id.Equals(userFilter))
                        .Select(a => a.EmailAddress)
                        .FirstOrDefault();

                    // The database groups rows by the checked flag, format and full format and
                    // counts each group. Rows are sorted by format and then full format, so format
                    // nodes and their leaves come out in that order. Null and empty CadFormatFull
                    // values form separate groups and can both become "Unknown" leaves under the
                    // same format.
                    var uploadedFileList = context.UploadedFiles
                        .Where(uf => datetimeDaysAgo <= uf.UploadDateTime 
                            && uf.UploadedBy.Equals(userEmail) 
                            && uf.UploadDateTime <= datetimeNow)
                        .GroupBy(a => new
                        {
                            a.CadFormatChecked,
                            a.CadFormat,
                            a.CadFormatFull
                        })
                        .Select(a => new
                        {
                            a.Key.CadFormatChecked,
                            a.Key.CadFormat,
                            a.Key.CadFormatFull,
                            Count = a.Count()
                        })
                        .OrderBy(x => x.CadFormat).ThenBy(x => x.CadFormatFull)
                        .Select(i => new { i })
                        .ToList();
                    // Each grouped row is routed to exactly one of two places: unchecked rows go
                    // to the "Not Checked" leaf, and checked rows with a non-blank format go under
                    // that format's node. Checked rows whose format is blank are skipped here and
                    // picked up by the extension pass further down.
                    foreach (var res in uploadedFileList)
                    {
                        Dictionary<string, object> node = null;
                        // Unchecked rows are summed no matter what format they carry: rows
                        // counting 3 and 2 give a single "Not Checked" leaf of size 5.
                        if (!res.i.CadFormatChecked)
                        {
                            // Not Checked
                            node = ((List<Dictionary<string, object>>)dict["children"]).FirstOrDefault(a => (((string)a["name"]) ?? "") == "Not Checked");
                            // The count is set when the "Not Checked" node is first created and
                            // added to for each later unchecked row.
                            if (node == null)
                            {
                                node = new Dictionary<string, object>();
                                node.Add("name", "Not Checked");
                                node.Add("size", res.i.Count);
                                ((List<Dictionary<string, object>>)dict["children"]).Add(node);
                            }
                            else
                            {
                                node["size"] = (int)node["size"] + res.i.Count;
                            }
                        }
                        else if (!String.IsNullOrWhiteSpace(res.i.CadFormat))
                        {
                            // Format nodes are matched by exact name. One node is created per
                            // distinct CadFormat, and later rows with the same format append more
                            // leaves to it.
                            node = ((List<Dictionary<string, object>>)dict["children"]).FirstOrDefault(a => ((string)a["name"]) == res.i.CadFormat);
                            if (node == null)
                            {
                                node = new Dictionary<string, object>();
                                node.Add("name", res.i.CadFormat);
                                node.Add("children", new List<Dictionary<string, object>>());
                                ((List<Dictionary<string, object>>)dict["children"]).Add(node);
                            }
                            // The leaf name comes from the full format string, with an empty or
                            // null value shown as "Unknown".
                            var cadFormatFull = String.IsNullOrEmpty(res.i.CadFormatFull) ? "Unknown" : res.i.CadFormatFull;
                            if (cadFormatFull != "Unknown" && cadFormatFull.StartsWith(res.i.CadFormat))
                            {
                                // When the full string begins with the format, the leaf keeps only
                                // the text after the prefix and one more character. With format
                                // "DWG", "DWG 2018" gives "2018". The character right after the
                                // prefix is dropped whatever it is, so "DWG2018" gives "018".
                                var beyondCadFormat = cadFormatFull.Length > res.i.CadFormat.Length ? cadFormatFull.Substring(res.i.CadFormat.Length + 1) : "";
                                if (!String.IsNullOrWhiteSpace(beyondCadFormat))
                                {
                                    cadFormatFull = beyondCadFormat;
                                }
                                else
                                {
                                    // A full string equal to the format, or holding only
                                    // whitespace after it, gives "(RevUnknown)". For example,
                                    // "DWG" yields an empty remainder because the length test
                                    // fails.
                                    cadFormatFull = "(RevUnknown)";
                                }
                            }
                            // Each grouped row becomes its own leaf, so two rows whose names
                            // reduce to the same text become separate sibling leaves.
                            var subdivision = new Dictionary<string, object>();
                            subdivision.Add("name", cadFormatFull);
                            subdivision.Add("size", res.i.Count);
                            ((List<Dictionary<string, object>>)node["children"]).Add(subdivision);
                        }
                    }
                }
                else if (countryCode.Equals("All"))
                {
                    // Same grouping, sort and tree building as the user branch, but with no
                    // uploader filter: every upload inside the window is counted.
                    var uploadedFileList = context.UploadedFiles
                        .Where(uf => datetimeDaysAgo <= uf.UploadDateTime 
                            && uf.UploadDateTime <= datetimeNow)
                        .GroupBy(a => new {
                            a.CadFormatChecked,
                            a.CadFormat,
                            a.CadFormatFull
                        })
                        .Select(a => new {
                            a.Key.CadFormatChecked,
                            a.Key.CadFormat,
                            a.Key.CadFormatFull,
                            Count = a.Count() })
                        .OrderBy(x => x.CadFormat).ThenBy(x => x.CadFormatFull)
                        .Select(i => new { i })
                        .ToList();
                    foreach (var res in uploadedFileList)
                    {
                        Dictionary<string, object> node = null;
                        if (!res.i.CadFormatChecked)
                        {
                            // Not Checked
                            node = ((List<Dictionary<string, object>>)dict["children"]).FirstOrDefault(a => (((string)a["name"]) ?? "") == "Not Checked");
                            if (node == null)
                            {
                                node = new Dictionary<string, object>();
                                node.Add("name", "Not Checked");
                                node.Add("size", res.i.Count);
                                ((List<Dictionary<string, object>>)dict["children"]).Add(node);
                            }
                            else
                            {
                                node["size"] = (int)node["size"] + res.i.Count;
                            }
                        }
                        else if (!String.IsNullOrWhiteSpace(res.i.CadFormat))
                        {
                            node = ((List<Dictionary<string, object>>)dict["children"]).FirstOrDefault(a => ((string)a["name"]) == res.i.CadFormat);
                            if (node == null)
                            {
                                node = new Dictionary<string, object>();
                                node.Add("name", res.i.CadFormat);
                                node.Add("children", new List<Dictionary<string, object>>());
                                ((List<Dictionary<string, object>>)dict["children"]).Add(node);
                            }
                            var cadFormatFull = String.IsNullOrEmpty(res.i.CadFormatFull) ? "Unknown" : res.i.CadFormatFull;
                            if (cadFormatFull != "Unknown" && cadFormatFull.StartsWith(res.i.CadFormat))
                            {
                                var beyondCadFormat = cadFormatFull.Length > res.i.CadFormat.Length ? cadFormatFull.Substring(res.i.CadFormat.Length + 1) : "";
                                if (!String.IsNullOrWhiteSpace(beyondCadFormat))
                                {
                                    cadFormatFull = beyondCadFormat;
                                }
                                else
                                {
                                    cadFormatFull = "(RevUnknown)";
                                }
                            }
                            var subdivision = new Dictionary<string, object>();
                            subdivision.Add("name", cadFormatFull);
                            subdivision.Add("size", res.i.Count);
                            ((List<Dictionary<string, object>>)node["children"]).Add(subdivision);
                        }
                    }
                }
                else if (countryCode.Equals("Unspecified"))
                {

                    // "Unspecified" keeps an upload when no profile with the uploader's email has
                    // a country code set. That covers both uploaders whose profiles have a null
                    // country and uploaders with no matching profile at all. The tree is built as
                    // in the user branch.
                    var uploadedFileList = context.UploadedFiles
                        .Where(uf => context.UserProfiles.All(a => !a.EmailAddress.Equals(uf.UploadedBy) || a.CountryCode == null)
                            && datetimeDaysAgo <= uf.UploadDateTime && uf.UploadDateTime <= datetimeNow
                        )
                        .GroupBy(a => new
                        {
                            a.CadFormatChecked,
                            a.CadFormat,
                            a.CadFormatFull
                        })
                        .Select(a => new
                        {
                            a.Key.CadFormatChecked,
                            a.Key.CadFormat,
                            a.Key.CadFormatFull,
                            Count = a.Count()
                        })
                        .OrderBy(x => x.CadFormat).ThenBy(x => x.CadFormatFull)
                        .Select(i => new { i })
                        .ToList();
                    foreach (var res in uploadedFileList)
                    {
                        Dictionary<string, object> node = null;
                        if (!res.i.CadFormatChecked)
                        {
                            // Not Checked
                            node = ((List<Dictionary<string, object>>)dict["children"]).FirstOrDefault(a => (((string)a["name"]) ?? "") == "Not Checked");
                            if (node == null)
                            {
                                node = new Dictionary<string, object>();
                                node.Add("name", "Not Checked");
                                node.Add("size", res.i.Count);
                                ((List<Dictionary<string, object>>)dict["children"]).Add(node);
                            }
                            else
                            {
                                node["size"] = (int)node["size"] + res.i.Count;
                            }
                        }
                        else if (!String.IsNullOrWhiteSpace(res.i.CadFormat))
                        {
                            node = ((List<Dictionary<string, object>>)dict["children"]).FirstOrDefault(a => ((string)a["name"]) == res.i.CadFormat);
                            if (node == null)
                            {
                                node = new Dictionary<string, object>();
                                node.Add("name", res.i.CadFormat);
                                node.Add("children", new List<Dictionary<string, object>>());
                                ((List<Dictionary<string, object>>)dict["children"]).Add(node);
                            }
                            var cadFormatFull = String.IsNullOrEmpty(res.i.CadFormatFull) ? "Unknown" : res.i.CadFormatFull;
                            if (cadFormatFull != "Unknown" && cadFormatFull.StartsWith(res.i.CadFormat))
                            {
                                var beyondCadFormat = cadFormatFull.Length > res.i.CadFormat.Length ? cadFormatFull.Substring(res.i.CadFormat.Length + 1) : "";
                                if (!String.IsNullOrWhiteSpace(beyondCadFormat))
                                {
                                    cadFormatFull = beyondCadFormat;
                                }
                                else
                                {
                                    cadFormatFull = "(RevUnknown)";
                                }
                            }
                            var subdivision = new Dictionary<string, object>();
                            subdivision.Add("name", cadFormatFull);
                            subdivision.Add("size", res.i.Count);
                            ((List<Dictionary<string, object>>)node["children"]).Add(subdivision);
                        }
                    }
                }
                else
                {
                    // A specific country code keeps uploads whose uploader email matches at least
                    // one profile with that code. Any() means several matching profiles still
                    // count the upload once. The tree is built as in the user branch.
                    var uploadedFileList = context.UploadedFiles
                        .Where(uf => context.UserProfiles.Any(up => up.CountryCode.Equals(countryCode) && uf.UploadedBy.Equals(up.EmailAddress))
                            && datetimeDaysAgo <= uf.UploadDateTime && uf.UploadDateTime <= datetimeNow
                        )
                        .GroupBy(a => new
                        {
                            a.CadFormatChecked,
                            a.CadFormat,
                            a.CadFormatFull
                        })
                        .Select(a => new {
                            a.Key.CadFormatChecked,
                            a.Key.CadFormat,
                            a.Key.CadFormatFull,
                            Count = a.Count()
                        })
                        .OrderBy(x => x.CadFormat).ThenBy(x => x.CadFormatFull)
                        .Select(i => new { i })
                        .ToList();
                    foreach (var res in uploadedFileList)
                    {
                        Dictionary<string, object> node = null;
                        if (!res.i.CadFormatChecked)
                        {
                            // Not Checked
                            node = ((List<Dictionary<string, object>>)dict["children"]).FirstOrDefault(a => (((string)a["name"]) ?? "") == "Not Checked");
                            if (node == null)
                            {
                                node = new Dictionary<string, object>();
                                node.Add("name", "Not Checked");
                                node.Add("size", res.i.Count);
                                ((List<Dictionary<string, object>>)dict["children"]).Add(node);
                            }
                            else
                            {
                                node["size"] = (int)node["size"] + res.i.Count;
                            }
                        }
                        else if (!String.IsNullOrWhiteSpace(res.i.CadFormat))
                        {
                            node = ((List<Dictionary<string, object>>)dict["children"]).FirstOrDefault(a => ((string)a["name"]) == res.i.CadFormat);
                            if (node == null)
                            {
                                node = new Dictionary<string, object>();
                                node.Add("name", res.i.CadFormat);
                                node.Add("children", new List<Dictionary<string, object>>());
                                ((List<Dictionary<string, object>>)dict["children"]).Add(node);
                            }
                            var cadFormatFull = String.IsNullOrEmpty(res.i.CadFormatFull) ? "Unknown" : res.i.CadFormatFull;
                            if (cadFormatFull != "Unknown" && cadFormatFull.StartsWith(res.i.CadFormat))
                            {
                                var beyondCadFormat = cadFormatFull.Length > res.i.CadFormat.Length ? cadFormatFull.Substring(res.i.CadFormat.Length + 1) : "";
                                if (!String.IsNullOrWhiteSpace(beyondCadFormat))
                                {
                                    cadFormatFull = beyondCadFormat;
                                }
                                else
                                {
                                    cadFormatFull = "(RevUnknown)";
                                }
                            }
                            var subdivision = new Dictionary<string, object>();
                            subdivision.Add("name", cadFormatFull);
                            subdivision.Add("size", res.i.Count);
                            ((List<Dictionary<string, object>>)node["children"]).Add(subdivision);
                        }
                    }
                }

                // This second pass collects checked uploads that have no detected format, so they
                // can be grouped by file extension. Like the pass above, a user filter takes
                // precedence over countryCode.
                List<String> CheckedFileNames = null;
                if (countryCode.Equals("All") || !String.IsNullOrEmpty(userFilter))
                {
                    // With "All", every checked upload in the window with an empty format is
                    // included; with a user filter, only that user's.
                    CheckedFileNames = context.UploadedFiles
                        .Where(b => b.CadFormatChecked
                            && String.IsNullOrEmpty(b.CadFormat) 
                            && (String.IsNullOrEmpty(userFilter) || context.UserProfiles.Any(up => up.Id.Equals(userFilter) && b.UploadedBy.Equals(up.EmailAddress)))
                            && datetimeDaysAgo <= b.UploadDateTime && b.UploadDateTime <= datetimeNow)
                        .Select(b => b.FileName)
                        .ToList();
                } 
                else if (countryCode.Equals("Unspecified"))
                {
                    // Same "Unspecified" test as the first pass: no profile with the uploader's
                    // email may have a country code. It is combined with the
                    // checked-and-empty-format condition.
                    CheckedFileNames = context.UploadedFiles
                        .Where(uf => context.UserProfiles.All(a => !a.EmailAddress.Equals(uf.UploadedBy) || a.CountryCode == null)
                            && datetimeDaysAgo <= uf.UploadDateTime && uf.UploadDateTime <= datetimeNow
                            && (uf.CadFormatChecked && String.IsNullOrEmpty(uf.CadFormat))
                        )
                        .Select(i => new { i })
                        .Select(a => a.i.FileName)
                        .ToList();
                }
                else
                {
                    // Country case: the same profile match as the first pass, limited to checked
                    // uploads with a null or empty format.
                    CheckedFileNames = context.UploadedFiles
                        .Where(b => (b.CadFormatChecked && String.IsNullOrEmpty(b.CadFormat))
                            && context.UserProfiles.Any(up => up.CountryCode.Equals(countryCode) && b.UploadedBy.Equals(up.EmailAddress))
                            && datetimeDaysAgo <= b.UploadDateTime && b.UploadDateTime <= datetimeNow
                        )
                        .Select(i => new { i })
                        .Select(a => a.i.FileName)
                        .ToList();
                }
                // Grouping runs in memory on extensions, which are lowercased and include the
                // leading dot. "A.DWG" and "b.dwg" both count toward ".dwg", and a name with no
                // extension groups under the empty string. Results are ordered by extension.
                var CheckedFileNameExt = CheckedFileNames
                    .Select(b => Path.GetExtension(b).ToLower()).ToList()
                    .GroupBy(c => c)
                    .Select(c => new { 
                        FileExt = c.Key,
                        Count = c.Count()
                    })
                    .OrderBy(c => c.FileExt);
                // Each extension becomes one leaf under a shared "Unknown" node. If no file names
                // were found, the loop does nothing and no "Unknown" node is created.
                foreach (var c in CheckedFileNameExt)
                {
                    Dictionary<string, object> node = null;
                    // The node is looked up by name on every pass, so the first extension creates
                    // it and later ones reuse it. A format node already named "Unknown" from the
                    // first pass would receive these leaves too.
                    node = ((List<Dictionary<string, object>>)dict["children"]).FirstOrDefault(a => (((string)a["name"]) ?? "") == "Unknown");
                    if (node == null)
                    {
                        node = new Dictionary<string, object>();
                        node.Add("name", "Unknown");
                        node.Add("children", new List<Dictionary<string, object>>());
                        ((List<Dictionary<string, object>>)dict["children"]).Add(node);
                    }
                    var subdivision = new Dictionary<string, object>();
                    subdivision.Add("name", c.FileExt);
                    subdivision.Add("size", c.Count);
                    ((List<Dictionary<string, object>>)node["children"]).Add(subdivision);
                }

                // Collapse step. It looks at nodes that are not leaves (no "size" key), which
                // keeps the "Not Checked" leaf out because it has no "children" to cast. It picks
                // those whose only child has a null name. The null test compares object
                // references, and the matches are copied with ToList before any node is changed.
                foreach(var a in ((List<Dictionary<string, object>>)dict["children"])
                    .Where(a => !a.ContainsKey("size") && ((List<Dictionary<string, object>>)a["children"]).Count == 1 
                        && ((List<Dictionary<string, object>>)a["children"])[0]["name"] == null).ToList())
                {
                    // The lone child's count moves up to the parent and the child is removed. The
                    // parent then holds a size and an empty children list.
                    var size = (int)((List<Dictionary<string, object>>)a["children"])[0]["size"];
                    a.Add("size", size);
                    ((List<Dictionary<string, object>>)a["children"]).RemoveAt(0);
                }
            }
            // Returned while still made of plain dictionaries and lists. An empty window gives the
            // root with an empty children list.
            return dict;
        }
    }
}
