/*
 * Serves one model's metadata entries over HTTP GET as a filtered, sorted and optionally paged
 * list, in JSON or XML. The action picks the output format from the Accept header and reads
 * paging, sort, search and column-filter values through WebApiHelper. It checks with VRData that
 * the signed-in user may see the model, then builds one Entity Framework query over ModelMetadata.
 * That query is counted before paging, then sorted, sliced with Skip/Take and copied into a
 * DataTable. WebApiHelper turns the table into the response, along with the filtered total.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using DraroTra.EFContext.Application;
using DraroTra.EFModels;
using DraroTra.Logic;
using System.Net.Http.Formatting;
using System.Web.Http.Cors;
using Newtonsoft.Json;
using Microsoft.AspNet.Identity;

namespace DraroTra.Controllers
{
    /// <summary>
    /// Combined with the action's route, the endpoint is GET Metadata/{id}, where id is the model
    /// id used for both the access check and the metadata query.
    /// </summary>
    [RoutePrefix("Metadata")]
    public class MetadataController : ApiController
    {
        // Metadata route for a single model
        [HttpGet]
        [Route("{id}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnAllMetadataForModel(string id)
        {
            HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
            string format = "application/xml";

            if (Request.Headers.Accept != null)
            {
                if (Request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    format = "application/json";
                }
            }

            // These locals are defaults passed by ref, so ParseBootstrapTableQueryValues may
            // replace them. For start and max, -1 means "not supplied" and is tested again before
            // Skip and Take.
            int start = -1;
            int max = -1;
            string sortBy = "PartInstance";
            string order = "asc";
            string search = null;
            Dictionary<string, object> filter = null;

            WebApiHelper.ParseBootstrapTableQueryValues(this.Request, ref start, ref max, ref sortBy, ref order, ref search, ref filter);

            if (string.IsNullOrWhiteSpace(sortBy))
            {
                //Protection against a bad sort field
                sortBy = "PartInstance";
            }

            // Only a value starting with "desc" sorts descending below, so an empty value or
            // anything else such as "ASC" or "down" sorts ascending.
            if (string.IsNullOrWhiteSpace(order))
            {
                order = "asc";
            }

            // Count is assigned only on the access-granted path; the forbidden path returns before
            // count is read.
            int count;
            using (ApplicationDbContext _db = new ApplicationDbContext())
            {
                // The DataTable columns set what gets serialized. Id is not copied, although Id is
                // accepted as a sort field.
                DataTable table = new DataTable("Metadata");
                table.Columns.Add("Part");
                table.Columns.Add("PartInstance");
                table.Columns.Add("Category");
                table.Columns.Add("Name");
                table.Columns.Add("Value");

                string userId = base.User.Identity.GetUserId();

                VRData api = new VRData(Encoding.UTF8);
                // Access is checked before any metadata is queried. On denial an empty 403 is
                // returned, and the using block still disposes the context.
                if (!api.DoesUserHaveAccessToModel(_db, userId, id))
                {
                    result = new HttpResponseMessage(HttpStatusCode.Forbidden);
                    return result;
                }
                else
                {
                    // This is a deferred query, and Where, OrderBy, Skip and Take keep composing
                    // it. No SQL runs until the Count below.
                    var entries = _db.ModelMetadata.Where(a => a.ModelId == id);

                    //Handle search filter if there is one
                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        // Both sides are lowercased, so matching ignores case. A null PartInstance
                        // is coalesced to an empty string so the Contains test can still run.
                        search = search.ToLower();
                        //add the where cause to the query
                        entries = entries.Where(a => (a.PartInstance ?? "").ToLower().Contains(search) || (a.Name.ToLower().Contains(search)));
                    }

                    //Add in specific filers
                    //We're going to add a column filter for each of these that match on "contains"
                    //Name, Category, PartInstance
                    if (filter != null)
                    {
                        // Each present key adds another Where, so filters combine with AND. For
                        // example, Name "temp" with Category "therm" keeps only entries matching
                        // both. Each block declares its own filterValue, so every lambda captures
                        // its own value.
                        if (filter.ContainsKey("Name"))
                        {
                            //add the where cause to the query
                            string filterValue = filter["Name"].ToString();
                            entries = entries.Where(a => a.Name.ToLower().Contains(filterValue.ToLower()));
                        }

                        if (filter.ContainsKey("Category"))
                        {
                            //add the where cause to the query
                            string filterValue = filter["Category"].ToString();
                            entries = entries.Where(a => a.Category.ToLower().Contains(filterValue.ToLower()));
                        }

                        if (filter.ContainsKey("PartInstance"))
                        {
                            //add the where cause to the query
                            string filterValue = filter["PartInstance"].ToString();
                            entries = entries.Where(a => a.PartInstance.ToLower().Contains(filterValue.ToLower()));
                        }
                    }

                    // The count is taken after search and filters but before Skip and Take. It is
                    // the total number of matches used for paging, not the number of rows
                    // returned.
                    count = entries.Count();

                    //Handle sorting
                    if (order.StartsWith("desc"))
                    {
                        //Descending order sort
                        switch (sortBy)
                        {
                            // Every case orders the query, which Entity Framework requires before
                            // Skip. Apart from Id, the chosen column is followed by the other four
                            // columns as tie-breakers, so paging stays consistent between
                            // requests. An unknown sortBy falls back to the Part ordering.
                            case "Id":
                                entries = entries.OrderByDescending(a => a.Id);
                                break;
                            case "Part":
                                entries = entries.OrderByDescending(a => a.Part).ThenByDescending(a => a.PartInstance).ThenByDescending(a => a.Category).ThenByDescending(a => a.Name).ThenByDescending(a => a.Value);
                                break;
                            case "PartInstance":
                                entries = entries.OrderByDescending(a => a.PartInstance).ThenByDescending(a => a.Part).ThenByDescending(a => a.Category).ThenByDescending(a => a.Name).ThenByDescending(a => a.Value);
                                break;
                            case "Category":
                                entries = entries.OrderByDescending(a => a.Category).ThenByDescending(a => a.Part).ThenByDescending(a => a.PartInstance).ThenByDescending(a => a.Name).ThenByDescending(a => a.Value);
                                break;
                            case "Name":
                                entries = entries.OrderByDescending(a => a.Name).ThenByDescending(a => a.Part).ThenByDescending(a => a.PartInstance).ThenByDescending(a => a.Category).ThenByDescending(a => a.Value);
                                break;
                            case "Value":
                                entries = entries.OrderByDescending(a => a.Value).ThenByDescending(a => a.Part).ThenByDescending(a => a.PartInstance).ThenByDescending(a => a.Category).ThenByDescending(a => a.Name);
                                break;
                            default:
                                entries = entries.OrderByDescending(a => a.Part).ThenByDescending(a => a.PartInstance).ThenByDescending(a => a.Category).ThenByDescending(a => a.Name).ThenByDescending(a => a.Value);
                                break;
                        }
                    }
                    else
                    {
                        //Ascending order sort
                        switch (sortBy)
                        {
                            // This mirrors the descending switch, with the same tie-breaker chains
                            // in ascending order.
                            case "Id":
                                entries = entries.OrderBy(a => a.Id);
                                break;
                            case "Part":
                                entries = entries.OrderBy(a => a.Part).ThenBy(a => a.PartInstance).ThenBy(a => a.Category).ThenBy(a => a.Name).ThenBy(a => a.Value);
                                break;
                            case "PartInstance":
                                entries = entries.OrderBy(a => a.PartInstance).ThenBy(a => a.Part).ThenBy(a => a.Category).ThenBy(a => a.Name).ThenBy(a => a.Value);
                                break;
                            case "Category":
                                entries = entries.OrderBy(a => a.Category).ThenBy(a => a.Part).ThenBy(a => a.PartInstance).ThenBy(a => a.Name).ThenBy(a => a.Value);
                                break;
                            case "Name":
                                entries = entries.OrderBy(a => a.Name).ThenBy(a => a.Part).ThenBy(a => a.PartInstance).ThenBy(a => a.Category).ThenBy(a => a.Value);
                                break;
                            case "Value":
                                entries = entries.OrderBy(a => a.Value).ThenBy(a => a.Part).ThenBy(a => a.PartInstance).ThenBy(a => a.Category).ThenBy(a => a.Name);
                                break;
                            default:
                                entries = entries.OrderBy(a => a.Part).ThenBy(a => a.PartInstance).ThenBy(a => a.Category).ThenBy(a => a.Name).ThenBy(a => a.Value);
                                break;
                        }
                    }

                    //Add limits if we have them
                    if (start != -1)
                    {
                        // Start is a zero-based row offset into the sorted result. For example,
                        // start=20 with max=10 returns the 21st through 30th matches. If only max
                        // is given, the first max rows come back.
                        entries = entries.Skip(start);
                    }

                    if (max != -1)
                    {
                        entries = entries.Take(max);
                    }

                    // Enumerating the query runs the SQL here, and each entity is copied field by
                    // field into a new row.
                    foreach (ModelMetadataEntries entry in entries)
                    {
                        DataRow row = table.Rows.Add();
                        row["Part"] = entry.Part;
                        row["PartInstance"] = entry.PartInstance;
                        row["Category"] = entry.Category;
                        row["Name"] = entry.Name;
                        row["Value"] = entry.Value;

                        // This marks the freshly added row as Unchanged, so the table holds no
                        // rows in the Added state when it is serialized.
                        row.AcceptChanges();
                    }
                }

                // Format is one of two fixed strings, so Contains acts as an equality test here.
                if (format.Contains("application/json"))
                {
                    // The flag is true only when both start and max were supplied. If just one was
                    // supplied, Skip or Take was still applied, but the helper is told there are
                    // no limits.
                    bool hasStartLimits = ((start != -1) && (max != -1));
                    result = WebApiHelper.DataTableToJsonResponse(table, hasStartLimits, count, true);
                }
                else
                {
                    bool hasStartLimits = ((start != -1) && (max != -1));
                    // The XML helper receives the same table, limit flag and count as the JSON
                    // helper, but in a different argument order, plus "Entry".
                    result = WebApiHelper.DataTableToXmlResponse(table, "Entry", true, hasStartLimits, count);
                }

            }

            // Result is the serialized response from one of the two helpers; the forbidden case
            // has already returned.
            return result;
        }
    }
}
