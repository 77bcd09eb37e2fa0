/*
 * Counts uploaded files by uncompressed size into seven fixed size brackets for a chart, over a
 * window of days ending now. The result list starts with every bracket at zero. One of four
 * database queries then fills in the counts: files of one user, files whose uploaders have no
 * country, files whose uploaders have a given country, or all files. Each query groups files by
 * the smallest bracket bound that covers the file's size in rounded-up kilobytes. Each group's
 * count is matched back to its starting entry by rebuilding the same label text.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Http;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion;

namespace DraroTra.Controllers
{
    public partial class GraphDataController : ApiController
    {
        /// <summary>
        /// Returns seven name/value dictionaries in ascending bracket order. A non-empty userFilter
        /// takes priority, and countryCode is then ignored. days must be an integer string, because
        /// int.Parse throws a FormatException on anything else.
        /// </summary>
        private List<Dictionary<string, Object>> CurrentInputFileSizeData(string countryCode, string days, string userFilter)
        {
            List<Dictionary<string, Object>> usersData = new List<Dictionary<string, Object>>();

            // Upper bounds in kilobytes, in ascending order. The order matters because each file
            // takes the first bound at or above its size. long.MaxValue catches every file above
            // 1024*1024 KB.
            long[] sizeKbRanges = new long[] { 100, 1024, 1024 * 10, 1024 * 50, 1024 * 100, 1024 * 1024, long.MaxValue };

            if (string.IsNullOrEmpty(countryCode))
            {
                // "All" later leaves hasUserFilter false, which selects the unfiltered query.
                countryCode = "All";
            }

            if (string.IsNullOrEmpty(days))
            {
                days = "30";
            }

            // Seeds one zero-count entry per bound so the chart also shows empty brackets. For
            // example, 100 gives "<= 100Kb", 10240 gives "<= 10Mb" and 1048576 gives "<= 1024Mb".
            foreach (var sizeKbRange in sizeKbRanges)
            {
                String sizeRange = "<= ";
                if (sizeKbRange >= 1024)
                {
                    // Integer division; every bound from 1024 up to 1024*1024 is an exact multiple
                    // of 1024, so nothing is lost.
                    var sizeRangeMb = sizeKbRange / 1024;
                    sizeRange += sizeRangeMb.ToString() + "Mb";
                }
                else
                {
                    sizeRange += sizeKbRange.ToString() + "Kb";
                }

                // Replaces the label built above, since long.MaxValue / 1024 would otherwise print
                // as a huge number of Mb.
                if (sizeKbRange == long.MaxValue)
                {
                    sizeRange = "> 1Gb";
                }

                var userData = new Dictionary<string, Object>
                {
                    { "name",  sizeRange },
                    { "value",  0 }
                };

                usersData.Add(userData);
            }

            DateTime datetimeNow = DateTime.Now;
            // The window is inclusive at both ends and uses local time; days "30" covers uploads
            // from exactly 30 days before now up to now.
            DateTime datetimeDaysAgo = datetimeNow.Subtract(new TimeSpan(int.Parse(days), 0, 0, 0));

            // True means a branch below has already filled in the counts; false sends control to
            // the all-files query at the end.
            bool hasUserFilter = false;

            using (var context = new ApplicationDbContext())
            {
                if (!string.IsNullOrEmpty(userFilter))
                {
                    hasUserFilter = true;
                    // With user filter?...
                    var userEmail = context.UserProfiles.Where(a => a.Id.Equals(userFilter)).Select(a => a.EmailAddress).FirstOrDefault();

                    // Files are linked to the user through the uploader's email, which is looked
                    // up from the profile whose Id equals userFilter.
                    var queryble = context.UploadedFiles.Where(uf => uf.UploadedBy.Equals(userEmail) && datetimeDaysAgo <= uf.UploadDateTime && uf.UploadDateTime <= datetimeNow);

                    // Example: 150000 bytes is 146.48 KB, rounded up to 147; the first bound at or
                    // above 147 is 1024, so the file counts toward "<= 1Mb". Exactly 102400 bytes
                    // is 100 KB and lands in "<= 100Kb".
                    var groupBySizeKbRanges = queryble.GroupBy(a => new { SizeBracket = sizeKbRanges.Where(r => r >= Math.Ceiling(a.FileSizeNonCompressed / (decimal)1024)).FirstOrDefault() })
                                                                                            .Select(a => new { SizeBracket = a.Key.SizeBracket, Count = a.Count() });

                    foreach (var sizeFileCount in groupBySizeKbRanges.Select(j => new { j.SizeBracket, j.Count }))
                    {
                        String sizeRange = "<= ";
                        String sizeRangeKbOrMb;
                        // This label must be built exactly as in the seeding loop. The same logic
                        // appears in four places below; if one copy changes without the others,
                        // that branch's counts no longer find their entry and are silently
                        // dropped.
                        if (sizeFileCount.SizeBracket >= 1024)
                        {
                            var sizeRangeMb = sizeFileCount.SizeBracket / 1024;
                            sizeRangeKbOrMb = sizeRangeMb.ToString() + "Mb";
                        }
                        else
                        {
                            var sizeRangeKb = sizeFileCount.SizeBracket;
                            sizeRangeKbOrMb = sizeRangeKb.ToString() + "Kb";
                        }
                        String sizeBracketDisplay = sizeRange + sizeRangeKbOrMb;

                        if (sizeFileCount.SizeBracket == long.MaxValue)
                        {
                            sizeBracketDisplay = "> 1Gb";
                        }

                        // Finds the seeded entry by its label text. The count replaces the zero
                        // rather than adding to it, which works because grouping yields at most
                        // one row per bracket.
                        var bySizeBracket = usersData.Where(a => a["name"].ToString() == sizeBracketDisplay).FirstOrDefault();

                        if (bySizeBracket != null)
                        {
                            bySizeBracket["value"] = sizeFileCount.Count;
                        }
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(countryCode))
                    {
                        // Leaves hasUserFilter false so the all-files query below runs.
                        if (countryCode.Equals("All"))
                        {
                            // all countries...
                            hasUserFilter = false;
                        }
                        else if (countryCode.Equals("Unspecified"))
                        {
                            // without countries...
                            hasUserFilter = true;

                            // A file qualifies when no profile with the uploader's email has a
                            // country code. This also includes uploaders who have no profile at
                            // all.
                            var queryble = context.UploadedFiles.Where(uf => context.UserProfiles.All(a => !a.EmailAddress.Equals(uf.UploadedBy) || a.CountryCode == null)
                              && datetimeDaysAgo <= uf.UploadDateTime && uf.UploadDateTime <= datetimeNow);

                            var groupBySizeKbRanges = queryble.GroupBy(a => new { SizeBracket = sizeKbRanges.Where(r => r >= Math.Ceiling(a.FileSizeNonCompressed / (decimal)1024)).FirstOrDefault() })
                                                                                            .Select(a => new { SizeBracket = a.Key.SizeBracket, Count = a.Count() });

                            foreach (var sizeFileCount in groupBySizeKbRanges.Select(j => new { j.SizeBracket, j.Count }))
                            {
                                String sizeRange = "<= ";
                                String sizeRangeKbOrMb;
                                if (sizeFileCount.SizeBracket >= 1024)
                                {
                                    var sizeRangeMb = sizeFileCount.SizeBracket / 1024;
                                    sizeRangeKbOrMb = sizeRangeMb.ToString() + "Mb";
                                }
                                else
                                {
                                    var sizeRangeKb = sizeFileCount.SizeBracket;
                                    sizeRangeKbOrMb = sizeRangeKb.ToString() + "Kb";
                                }
                                String sizeBracketDisplay = sizeRange + sizeRangeKbOrMb;

                                if (sizeFileCount.SizeBracket == long.MaxValue)
                                {
                                    sizeBracketDisplay = "> 1Gb";
                                }

                                var bySizeBracket = usersData.Where(a => a["name"].ToString() == sizeBracketDisplay).FirstOrDefault();

                                if (bySizeBracket != null)
                                {
                                    bySizeBracket["value"] = sizeFileCount.Count;
                                }
                            }
                        }
                        else
                        {
                            // with countries...
                            hasUserFilter = true;

                            // A file qualifies only when at least one profile has the uploader's
                            // email and a country code equal to countryCode.
                            var queryble = context.UploadedFiles.Where(uf => context.UserProfiles.Any(a => a.EmailAddress.Equals(uf.UploadedBy) && a.CountryCode.Equals(countryCode))
                              && datetimeDaysAgo <= uf.UploadDateTime && uf.UploadDateTime <= datetimeNow);

                            var groupBySizeKbRanges = queryble.GroupBy(a => new { SizeBracket = sizeKbRanges.Where(r => r >= Math.Ceiling(a.FileSizeNonCompressed / (decimal)1024)).FirstOrDefault() })
                                                                                            .Select(a => new { SizeBracket = a.Key.SizeBracket, Count = a.Count() });

                            foreach (var sizeFileCount in groupBySizeKbRanges.Select(j => new { j.SizeBracket, j.Count }))
                            {
                                String sizeRange = "<= ";
                                String sizeRangeKbOrMb;
                                if (sizeFileCount.SizeBracket >= 1024)
                                {
                                    var sizeRangeMb = sizeFileCount.SizeBracket / 1024;
                                    sizeRangeKbOrMb = sizeRangeMb.ToString() + "Mb";
                                }
                                else
                                {
                                    var sizeRangeKb = sizeFileCount.SizeBracket;
                                    sizeRangeKbOrMb = sizeRangeKb.ToString() + "Kb";
                                }
                                String sizeBracketDisplay = sizeRange + sizeRangeKbOrMb;

                                if (sizeFileCount.SizeBracket == long.MaxValue)
                                {
                                    sizeBracketDisplay = "> 1Gb";
                                }

                                var bySizeBracket = usersData.Where(a => a["name"].ToString() == sizeBracketDisplay).FirstOrDefault();

                                if (bySizeBracket != null)
                                {
                                    bySizeBracket["value"] = sizeFileCount.Count;
                                }
                            }
                        }
                    }
                    else
                    {
                        hasUserFilter = false;
                    }

                    // Reached for "All", so the counts cover every upload in the window.
                    if (!hasUserFilter)
                    {
                        var queryble = context.UploadedFiles.Where(uf => datetimeDaysAgo <= uf.UploadDateTime && uf.UploadDateTime <= datetimeNow);

                        var groupBySizeKbRanges = queryble.GroupBy(a => new { SizeBracket = sizeKbRanges.Where(r => r >= Math.Ceiling(a.FileSizeNonCompressed / (decimal)1024)).FirstOrDefault() })
                                                                                            .Select(a => new { SizeBracket = a.Key.SizeBracket, Count = a.Count() });

                        // Wraps each grouped row as j; labelling and lookup are the same as in the
                        // branches above.
                        foreach (var gitem in groupBySizeKbRanges.Select(j => new
                        {
                            j
                        }))
                        {
                            String sizeRange = "<= ";
                            String sizeRangeKbOrMb;
                            if (gitem.j.SizeBracket >= 1024)
                            {
                                var sizeRangeMb = gitem.j.SizeBracket / 1024;
                                sizeRangeKbOrMb = sizeRangeMb.ToString() + "Mb";
                            }
                            else
                            {
                                var sizeRangeKb = gitem.j.SizeBracket;
                                sizeRangeKbOrMb = sizeRangeKb.ToString() + "Kb";
                            }
                            String sizeBracketDisplay = sizeRange + sizeRangeKbOrMb;

                            if (gitem.j.SizeBracket == long.MaxValue)
                            {
                                sizeBracketDisplay = "> 1Gb";
                            }

                            var bySizeBracket = usersData.Where(a => a["name"].ToString() == sizeBracketDisplay).FirstOrDefault();

                            if (bySizeBracket != null)
                            {
                                bySizeBracket["value"] = gitem.j.Count;
                            }
                        }
                    }
                }
            }

            // Brackets with no matching files keep the value 0; the others hold the file count for
            // that bracket.
            return usersData;
        }
    }
}
