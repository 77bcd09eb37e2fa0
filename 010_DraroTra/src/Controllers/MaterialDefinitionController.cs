/*
 * Serves HTTP endpoints that list, export, create, edit and delete material mappings, where each
 * mapping has one definition per application name and each definition has a set of name/value
 * properties. Create and edit read the request body into a name/value collection. They turn flat
 * keys such as FBX_Diffuse_RGBA_R into properties through the per-application Read methods and
 * ParseMaterialDefinitionProperties, then write them with AddOrUpdateApplicationMaterialDefinition
 * and UpdateMaterialProperty, which save after each change. Colours are stored as text such as
 * "R:0.5 G:1 B:0 A:1", and the XML export parses that text back into comma-separated numbers.
 * Every handler opens its own ApplicationDbContext.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Xml.Serialization;
using Microsoft.AspNet.Identity;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.FileConversion.Machina;
using DraroTra.EFModels.FileConversion.Materials;
using DraroTra.Logic;
using DraroTra.Models;

namespace DraroTra.Controllers
{
    /// <summary>
    /// All routes share the MaterialDefinitions prefix. List, create and delete use the empty route
    /// and differ only by HTTP verb, while edit takes the mapping id from the path.
    /// </summary>
    [RoutePrefix("MaterialDefinitions")]
    public class MaterialDefinitionController : ApiController
    {
        /// <summary>
        /// Returns one page of material mappings as JSON or XML, with the total match count for
        /// paging. Each row holds the mapping's Id, Name and Refs. For each known application it
        /// also holds a Defn_ sub-table of property names and values and a MapOn_ flag copied from
        /// that definition's Active value.
        /// </summary>
        [HttpGet]
        [Route("")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnMaterailDefinitions(HttpRequestMessage request)
        {
            String dr = "application/xml";

            if (request.Headers.Accept != null)
            {
                if (request.Headers.Accept.Where(a => a.MediaType == "application/json").Any())
                {
                    dr = "application/json";
                }
            }

            var userId = User.Identity.GetUserId();
            var userName = User.Identity.GetUserName();

            // A value of -1 means no paging value was given, and Skip and Take are applied only
            // when the parser replaces it. The sort defaults are passed by ref, so the parser can
            // overwrite them.
            int skip = -1;
            int take = -1;
            string sortName = "Name";
            string sortType = "asc";
            string jsonData = null;
            Dictionary<string, object> oFilters = null;
            WebApiHelper.ParseBootstrapTableQueryValues(request, ref skip, ref take, ref sortName, ref sortType, ref jsonData, ref oFilters);

            // A blank sort name becomes ModifiedDate. That value matches neither Id nor Refs in
            // the sort below, so the rows end up ordered by lower-cased Name.
            if (String.IsNullOrWhiteSpace(sortName))
                sortName = "ModifiedDate";

            // A blank sort type becomes desc. Below, any value that starts with desc sorts
            // descending, and every other value, such as asc, sorts ascending.
            if (String.IsNullOrWhiteSpace(sortType))
                sortType = "desc";


            // This is the table the helpers serialise. The four DataTable-typed columns each hold
            // one nested table per application, and the four MapOn_ columns hold booleans.
            DataTable dt = new DataTable("Materials");
            dt.Columns.Add("Id", typeof(String));
            dt.Columns.Add("Name", typeof(String));
            dt.Columns.Add("Refs", typeof(String));
            dt.Columns.Add("Defn_GLTF", typeof(DataTable));//sub table w/ name,value
            dt.Columns.Add("Defn_FBX", typeof(DataTable));//sub table w/ name,value
            dt.Columns.Add("Defn_VRED", typeof(DataTable));//sub table w/ name,value
            dt.Columns.Add("Defn_ALIAS", typeof(DataTable));//sub table w/ name,value
            dt.Columns.Add("MapOn_GLTF", typeof(bool));
            dt.Columns.Add("MapOn_FBX", typeof(bool));
            dt.Columns.Add("MapOn_VRED", typeof(bool));
            dt.Columns.Add("MapOn_ALIAS", typeof(bool));
            // matCount stays 0 when nothing matches and is sent as the total for the pager.
            int matCount = 0;
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // Rows are filled first and the definitions are read in a second pass over the
                // table, so the MaterialMappings query has finished before the per-row queries run
                // on the same context. The search, the Name and Refs filters, the sort and the
                // paging are applied to the query; matCount is the number of matches before paging.
                IQueryable<MaterialMapping> mmQuery = context.MaterialMappings;
                // The search text is lower-cased once and compared with lower-cased Name and
                // RefNames, so it matches case-insensitively as a substring of either. For
                // example, "chrome" finds a mapping named "Matte Chrome".
                if (!String.IsNullOrWhiteSpace(jsonData))
                {
                    jsonData = jsonData.ToLower();
                    mmQuery = mmQuery.Where(m => m.Name.ToLower().Contains(jsonData) || m.RefNames.ToLower().Contains(jsonData));
                }
                // The column filters combine with the search and with each other by AND. Each
                // filter value is converted to a lower-case string and matched as a substring.
                if (oFilters != null && oFilters.ContainsKey("Name"))
                {
                    string name = oFilters["Name"].ToString().ToLower();
                    mmQuery = mmQuery.Where(m => m.Name.ToLower().Contains(name));
                }
                if (oFilters != null && oFilters.ContainsKey("Refs"))
                {
                    string refs = oFilters["Refs"].ToString().ToLower();
                    mmQuery = mmQuery.Where(m => m.RefNames.ToLower().Contains(refs));
                }
                matCount = mmQuery.Count();
                bool descending = sortType.StartsWith("desc");
                if (sortName == "Id")
                    mmQuery = descending ? mmQuery.OrderByDescending(m => m.Id) : mmQuery.OrderBy(m => m.Id);
                else if (sortName == "Refs")
                    mmQuery = descending ? mmQuery.OrderByDescending(m => m.RefNames) : mmQuery.OrderBy(m => m.RefNames);
                else
                    mmQuery = descending ? mmQuery.OrderByDescending(m => m.Name.ToLower()) : mmQuery.OrderBy(m => m.Name.ToLower());
                // Skip runs before Take on the sorted query, so skip 20 with take 10 returns
                // matches 21 to 30.
                if (skip != -1)
                    mmQuery = mmQuery.Skip(skip);
                if (take != -1)
                    mmQuery = mmQuery.Take(take);
                // Only the three plain columns are set in this loop. The definition columns remain
                // DBNull until the pass below.
                foreach (var mm in mmQuery)
                {
                    DataRow dr2 = dt.Rows.Add(); 
                    dr2["Id"] = mm.Id;
                    dr2["Name"] = mm.Name;
                    dr2["Refs"] = mm.RefNames;
                }

                foreach (DataRow dri in dt.Rows)
                {
                    // Id is a string column, so the cast yields the mapping id that the
                    // definitions reference.
                    String materialId = dri["Id"] as String;
                    var amdQuery = from amd in context.ApplicationMaterialDefinitions
                                   where amd.MaterialMappingId == materialId
                                   select amd;

                    // The definitions are copied into a list first, so their query has finished
                    // before the property query for each definition runs on the same context.
                    List<ApplicationMaterialDefinition> amds = new List<ApplicationMaterialDefinition>();
                    foreach (var iter in amdQuery)
                    {
                        amds.Add(iter);
                    }

                    foreach (var amd in amds)
                    {
                        // Only the four known application names have MapOn_ and Defn_ columns, so
                        // a definition with any other name is skipped.
                        if (amd.ApplicationName == "GLTF" || amd.ApplicationName == "FBX" || amd.ApplicationName == "VRED" || amd.ApplicationName == "ALIAS")
                        {
                            dri["MapOn_" + amd.ApplicationName] = amd.Active;

                            // The nested table lists the definition's properties ordered by name.
                            // A definition with no properties still gets an empty nested table.
                            DataTable amd_dt = new DataTable();
                            amd_dt.Columns.Add("Name", typeof(String));
                            amd_dt.Columns.Add("Value", typeof(String));

                            var amdpQuery = from amdp in context.ApplicationMaterialDefinitionProperties
                                            where amdp.AppMatDefinitionId == amd.Id
                                            orderby amdp.Name
                                            select amdp;

                            foreach (var amdp in amdpQuery)
                            {
                                DataRow amd_dr = amd_dt.Rows.Add();
                                amd_dr["Name"] = amdp.Name;
                                amd_dr["Value"] = amdp.Value;
                            }

                            dri["Defn_" + amd.ApplicationName] = amd_dt;
                        }
                    }

                    // An application with no definition leaves MapOn_ as DBNull, so it is set to
                    // false here, while its Defn_ column stays DBNull.
                    if (dri["MapOn_GLTF"] == DBNull.Value)
                        dri["MapOn_GLTF"] = false;

                    if (dri["MapOn_FBX"] == DBNull.Value)
                        dri["MapOn_FBX"] = false;

                    if (dri["MapOn_VRED"] == DBNull.Value)
                        dri["MapOn_VRED"] = false;

                    if (dri["MapOn_ALIAS"] == DBNull.Value)
                        dri["MapOn_ALIAS"] = false;

                }
            }
            // Both branches send the count taken before paging. The pagination flag is true only
            // when both skip and take were given, so with only one of them the rows are paged but
            // the flag is false.
            if (dr.Contains("application/json"))
            {
                bool showPagination = (skip != -1) && (take != -1);

                return WebApiHelper.DataTableToJsonResponse(dt, showPagination, matCount, true);
            }
            else
            {
                bool showPagination = (skip != -1) && (take != -1);

                return WebApiHelper.DataTableToXmlResponse(dt, "Material", true, showPagination, matCount);
            }
        }



        /// <summary>
        /// Builds a MaterialDB XML document of every mapping that has at least one active
        /// definition and returns it as a file download. Each mapping becomes a MaterialMapping
        /// element whose MasterName attribute holds its RefNames, with one Mapping child per active
        /// definition.
        /// </summary>
        [HttpGet]
        [Route("MaterialDbXml")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage ReturnXmlFile(HttpRequestMessage request)
        {

            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();

            System.Xml.XmlElement mlRoot = xmlDoc.CreateElement("MaterialDB");
            xmlDoc.AppendChild(mlRoot);

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                foreach (MaterialMapping mm in context.MaterialMappings)
                {
                    System.Xml.XmlElement materialEl = XmlHelper.CreateAndAddChildElement(xmlDoc, mlRoot, "MaterialMapping", null);
                    // Counts the Mapping elements written for this material. If it stays 0, the
                    // element is removed again after the loop.
                    int activeMappings = 0;

                    XmlHelper.CreateAndAddAttribute(xmlDoc, materialEl, "MasterName", mm.RefNames);

                    // Inactive definitions are filtered out by this query, so every definition in
                    // the loop below is active.
                    var amdQuery = from amd in context.ApplicationMaterialDefinitions
                                   where amd.Active == true && amd.MaterialMappingId == mm.Id
                                   select amd;

                    foreach (var amd in amdQuery)
                    {
                        System.Xml.XmlElement mappingEl = XmlHelper.CreateAndAddChildElement(xmlDoc, materialEl, "Mapping", null);

                        XmlHelper.CreateAndAddAttribute(xmlDoc, mappingEl, "Application", amd.ApplicationName);

                        if (amd.Active)
                        {
                            // VRED and ALIAS mappings carry only a name, taken from their
                            // MaterialName property rather than from the definition's own
                            // MaterialName. If no such property exists, the query yields null.
                            if (amd.ApplicationName == "VRED" || amd.ApplicationName == "ALIAS")
                            {
                                activeMappings++;
                                string materialName = (from amdp in context.ApplicationMaterialDefinitionProperties
                                                       where amdp.AppMatDefinitionId == amd.Id
                                                       && amdp.Name == "MaterialName"
                                                       select amdp.Value).FirstOrDefault();
                                XmlHelper.CreateAndAddAttribute(xmlDoc, mappingEl, "Name", materialName);
                            }
                            else
                            {
                                // Other applications (GLTF, FBX or any other name) take the name
                                // from the definition. Each of their properties is written as a
                                // child element named after the property, such as Diffuse.
                                activeMappings++;
                                XmlHelper.CreateAndAddAttribute(xmlDoc, mappingEl, "Name", amd.MaterialName);

                                var amdpQuery = from amdp in context.ApplicationMaterialDefinitionProperties
                                                where amdp.AppMatDefinitionId == amd.Id
                                                select amdp;
                                foreach (var amdp in amdpQuery)
                                {

                                    // The RGBA pattern is tried first because the unanchored RGB
                                    // pattern also matches the first three channels of an RGBA
                                    // value and would drop the alpha. Stored colours come from
                                    // CombineRGBA, which formats with the current culture and may
                                    // write comma decimals. Commas are therefore turned into dots,
                                    // so "R:0,5 G:1 B:0 A:1" becomes "0.5,1,0,1".
                                    Regex reRGB = new Regex(@"R:\s?([\d\.,]+)\s?G:\s?([\d\.,]+)\s?B:\s?([\d\.,]+)\s?");
                                    Regex reRGBA = new Regex(@"R:\s?([\d\.,]+)\s?G:\s?([\d\.,]+)\s?B:\s?([\d\.,]+)\s?A:\s?([\d\.,]+)\s?");

                                    var mrgba = reRGBA.Match(amdp.Value);
                                    if (mrgba.Success)
                                    {
                                        string R = mrgba.Groups[1].Value.Replace(',', '.');
                                        string G = mrgba.Groups[2].Value.Replace(',', '.');
                                        string B = mrgba.Groups[3].Value.Replace(',', '.');
                                        string A = mrgba.Groups[4].Value.Replace(',', '.');
                                        var material_value = String.Format("{0},{1},{2},{3}", R, G, B, A);
                                        XmlHelper.CreateAndAddChildElement(xmlDoc, mappingEl, amdp.Name, material_value);
                                    }
                                    else
                                    {
                                        var mrgb = reRGB.Match(amdp.Value);
                                        if (mrgb.Success)
                                        {
                                            string R = mrgb.Groups[1].Value.Replace(',', '.');
                                            string G = mrgb.Groups[2].Value.Replace(',', '.');
                                            string B = mrgb.Groups[3].Value.Replace(',', '.');

                                            var material_value = String.Format("{0},{1},{2}", R, G, B);
                                            XmlHelper.CreateAndAddChildElement(xmlDoc, mappingEl, amdp.Name, material_value);
                                        }
                                        else
                                        {
                                            // Values that are not colours, such as Shininess, Type
                                            // or TwoSided, are copied unchanged.
                                            XmlHelper.CreateAndAddChildElement(xmlDoc, mappingEl, amdp.Name, amdp.Value);
                                        }
                                    }

                                }
                            }
                        }
                    }

                    if (activeMappings == 0)
                    {
                        mlRoot.RemoveChild(materialEl);
                    }
                }
            }

            String xmlDocStr = XmlHelper.WriteXmlToString(xmlDoc, Encoding.UTF8);

            HttpResponseMessage msg = new HttpResponseMessage(HttpStatusCode.OK);
            msg.Content = new StringContent(xmlDocStr.ToString(), Encoding.UTF8, "application/xml");
            // The text content type set by StringContent is replaced with application/octet-stream
            // plus an attachment disposition, so clients save the body as MATERIAL_DB_DR.xml
            // instead of showing it.
            msg.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            msg.Content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment")
            {
                FileName = "MATERIAL_DB_DR.xml"
            };
            return msg;
        }

        /// <summary>
        /// Creates a material mapping with a fresh GUID id and a definition for each of GLTF, FBX,
        /// VRED and ALIAS, then stores the properties parsed from the request. Callers outside the
        /// Admin and SubAdmin roles, and requests without content, are turned away before any
        /// parsing.
        /// </summary>
        [HttpPost]
        [Route("")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage CreateMaterialDefinition(HttpRequestMessage request)
        {
            HttpResponseMessage errorResponse = null;

            String[] allowedRoles = new string[] { "Admin", "SubAdmin" };
            errorResponse = WebApiHelper.RedirectUnlessInAnyListedRole(User, allowedRoles);
            if (errorResponse != null)
            {
                return errorResponse;
            }

            errorResponse = WebApiHelper.RedirectNullContent(request);
            if (errorResponse != null)
            {
                return errorResponse;
            }

            var userId = User.Identity.GetUserId();

            // The body is read as URL-encoded form, multipart form or JSON, checked in that order.
            // JSON is recognised only by the exact media type application/json, which excludes
            // charset parameters. Any other type leaves nvc null.
            var ct = request.Content.Headers.ContentType;
            string contentType = ct != null && ct.MediaType != null ? ct.MediaType : "";
            NameValueCollection nvc = null;
            if (request.Content.IsFormData())
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (request.Content.IsMimeMultipartContent())
                nvc = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            else if (contentType == "application/json")
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);

            String materialName = WebApiHelper.GetValuesFromNvc(nvc, "Name").FirstOrDefault();
            String materialRefs = WebApiHelper.GetValuesFromNvc(nvc, "Refs").FirstOrDefault();
            String mapGltf = WebApiHelper.GetValuesFromNvc(nvc, "MAP_GLTF").FirstOrDefault();
            String mapFbx = WebApiHelper.GetValuesFromNvc(nvc, "MAP_FBX").FirstOrDefault();
            String mapVred = WebApiHelper.GetValuesFromNvc(nvc, "MAP_VRED").FirstOrDefault();
            String mapAlias = WebApiHelper.GetValuesFromNvc(nvc, "MAP_ALIAS").FirstOrDefault();
            // The MAP_ flags accept true or false in any case, or "on" as sent by a checked HTML
            // checkbox. A missing flag or any other value means inactive, so "On" gives true and
            // "1" gives false.
            bool mapGltfOn = ParseTrueFalseOnOffAsBool(mapGltf);
            bool mapFbxOn = ParseTrueFalseOnOffAsBool(mapFbx);
            bool mapVredOn = ParseTrueFalseOnOffAsBool(mapVred);
            bool mapAliasOn = ParseTrueFalseOnOffAsBool(mapAlias);

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // Names must be unique. A mapping whose name the database finds equal returns 409
                // Conflict before anything is written.
                if (context.MaterialMappings.Where(a => a.Name == materialName).Any())
                {
                    errorResponse = new HttpResponseMessage(HttpStatusCode.Conflict);
                    errorResponse.Content = new StringContent("A material definition already exists with this name", Encoding.UTF8);

                    return errorResponse;
                }

                MaterialMapping newMM = new MaterialMapping()
                {
                    Id = Guid.NewGuid().ToString(),
                    Name = materialName,
                    RefNames = materialRefs
                };
                context.MaterialMappings.Add(newMM);
                context.SaveChanges();



                // The mapping is new, so each AddOrUpdate call here creates its definition. The
                // definition is stored even when its flag is off, with Active false, so every
                // created mapping gets all four.
                ApplicationMaterialDefinition amd_gltf = AddOrUpdateApplicationMaterialDefinition(context, newMM.Id, "GLTF", mapGltfOn, materialName);

                // Each parsed property is upserted with its own SaveChanges. GLTF always yields a
                // TwoSided entry, so TwoSided is stored even when the request had none.
                NameValueCollection gltfProps = ReadGltfMaterialProperties(nvc);
                foreach (var k in gltfProps.AllKeys)
                {
                    var v_gltf = gltfProps.GetValues(k).FirstOrDefault();
                    UpdateMaterialProperty(context, amd_gltf, k, v_gltf);
                }



                ApplicationMaterialDefinition amd_fbx = AddOrUpdateApplicationMaterialDefinition(context, newMM.Id, "FBX", mapFbxOn, materialName);

                NameValueCollection fbxProps = ReadFbxMaterialProperties(nvc);
                foreach (var k in fbxProps.AllKeys)
                {
                    var v_fbx = fbxProps.GetValues(k).FirstOrDefault();
                    UpdateMaterialProperty(context, amd_fbx, k, v_fbx);
                }



                ApplicationMaterialDefinition amd_vred = AddOrUpdateApplicationMaterialDefinition(context, newMM.Id, "VRED", mapVredOn, materialName);

                NameValueCollection vredProps = ReadVredMaterialProperties(nvc);
                foreach (var k in vredProps.AllKeys)
                {
                    var v_vred = vredProps.GetValues(k).FirstOrDefault();
                    UpdateMaterialProperty(context, amd_vred, k, v_vred);
                }


                ApplicationMaterialDefinition amd_alias = AddOrUpdateApplicationMaterialDefinition(context, newMM.Id, "ALIAS", mapAliasOn, materialName);

                NameValueCollection aliasProps = ReadAliasMaterialProperties(nvc);
                foreach (var k in aliasProps.AllKeys)
                {
                    var v_alias = aliasProps.GetValues(k).FirstOrDefault();
                    UpdateMaterialProperty(context, amd_alias, k, v_alias);
                }
            }


            string usageId = null;
            UsageLogHelper.AddUsageLogEntry("MaterialDefinition", "Create", true, 1, userId, usageId);

            errorResponse = new HttpResponseMessage(HttpStatusCode.OK);
            errorResponse.Content = new StringContent("Material Definition Creation Successful", Encoding.UTF8);
            return errorResponse;
        }

        /// <summary>
        /// Replaces the name, refs and application flags of an existing mapping and upserts the
        /// properties parsed from the request. Properties absent from the request keep their stored
        /// values, with two exceptions: GLTF TwoSided is reset to 0 when not sent, and FBX
        /// properties outside the current FBX list are deleted.
        /// </summary>
        [HttpPut]
        [Route("{materialId}")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage EditMaterialDefinition(HttpRequestMessage request, String materialId)
        {
            HttpResponseMessage errorResponse = null;

            String[] allowedRoles = new string[] { "Admin", "SubAdmin" };
            errorResponse = WebApiHelper.RedirectUnlessInAnyListedRole(User, allowedRoles);
            if (errorResponse != null)
            {
                return errorResponse;
            }

            errorResponse = WebApiHelper.RedirectNullContent(request);
            if (errorResponse != null)
            {
                return errorResponse;
            }

            var userId = User.Identity.GetUserId();

            var ct = request.Content.Headers.ContentType;
            string contentType = ct != null && ct.MediaType != null ? ct.MediaType : "";
            NameValueCollection nvc = null;
            if (request.Content.IsFormData())
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (request.Content.IsMimeMultipartContent())
                nvc = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            else if (contentType == "application/json")
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);

            String materialName = WebApiHelper.GetValuesFromNvc(nvc, "Name").FirstOrDefault();
            String materialRefs = WebApiHelper.GetValuesFromNvc(nvc, "Refs").FirstOrDefault();
            String mapGltf = WebApiHelper.GetValuesFromNvc(nvc, "MAP_GLTF").FirstOrDefault();
            String mapFbx = WebApiHelper.GetValuesFromNvc(nvc, "MAP_FBX").FirstOrDefault();
            String mapVred = WebApiHelper.GetValuesFromNvc(nvc, "MAP_VRED").FirstOrDefault();
            String mapAlias = WebApiHelper.GetValuesFromNvc(nvc, "MAP_ALIAS").FirstOrDefault();
            bool mapGltfOn = ParseTrueFalseOnOffAsBool(mapGltf);
            bool mapFbxOn = ParseTrueFalseOnOffAsBool(mapFbx);
            bool mapVredOn = ParseTrueFalseOnOffAsBool(mapVred);
            bool mapAliasOn = ParseTrueFalseOnOffAsBool(mapAlias);

            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                // The route id must match an existing mapping, or 404 is returned before any
                // change is made.
                MaterialMapping localMaterial = (from mm in context.MaterialMappings
                                                 where mm.Id == materialId
                                                 select mm).FirstOrDefault();

                if (localMaterial == null)
                {
                    errorResponse = new HttpResponseMessage(HttpStatusCode.NotFound);
                    errorResponse.Content = new StringContent("A material definition doesn't exists with this Id", Encoding.UTF8);

                    return errorResponse;
                }

                // Name and Refs are overwritten with whatever the request held and saved before
                // the definitions are touched.
                localMaterial.Name = materialName;
                localMaterial.RefNames = materialRefs;
                context.SaveChanges();


                // An existing definition for the application gets new Active and MaterialName
                // values, and a missing one is created.
                ApplicationMaterialDefinition amd_gltf = AddOrUpdateApplicationMaterialDefinition(context, materialId, "GLTF", mapGltfOn, materialName);

                NameValueCollection gltfProps = ReadGltfMaterialProperties(nvc);
                foreach (var k in gltfProps.AllKeys)
                {
                    var v_gltf = gltfProps.GetValues(k).FirstOrDefault();
                    UpdateMaterialProperty(context, amd_gltf, k, v_gltf);
                }



                ApplicationMaterialDefinition amd_fbx = AddOrUpdateApplicationMaterialDefinition(context, materialId, "FBX", mapFbxOn, materialName);

                NameValueCollection fbxProps = ReadFbxMaterialProperties(nvc);
                foreach (var k in fbxProps.AllKeys)
                {
                    var v_fbx = fbxProps.GetValues(k).FirstOrDefault();
                    UpdateMaterialProperty(context, amd_fbx, k, v_fbx);
                }

                // These names are exactly the property names ReadFbxMaterialProperties can
                // produce: its nine RGBA sets, its RGB set and its two single values. The two
                // lists must stay in step, or properties saved just above would be deleted right
                // after saving.
                String[] validFbxProperties = new String[] {
                    "Emissive",
                    "Ambient",
                    "Diffuse",
                    "Bump",
                    "TransparentColor",
                    "DisplacementColor",
                    "VectorDisplacementColor",
                    "Specular",
                    "Reflection",
                    "NormalMap",
                    "Shininess",
                    "Type"
                };
                //We need to remove any outdated fbx properties
                foreach (var pName in (from amdp in context.ApplicationMaterialDefinitionProperties
                                       where amdp.AppMatDefinitionId == amd_fbx.Id
                                       select amdp.Name).Distinct().Where(a => !validFbxProperties.Contains(a)).ToArray())
                {
                    // The stale names are copied to an array before removal, so their query has
                    // finished before RemoveRange runs. The removals are only staged here and
                    // reach the database at the SaveChanges inside the VRED AddOrUpdate call
                    // below.
                    RemoveMaterialProperty(context, amd_fbx, pName);
                }



                ApplicationMaterialDefinition amd_vred = AddOrUpdateApplicationMaterialDefinition(context, materialId, "VRED", mapVredOn, materialName);

                NameValueCollection vredProps = ReadVredMaterialProperties(nvc);
                foreach (var k in vredProps.AllKeys)
                {
                    var v_vred = vredProps.GetValues(k).FirstOrDefault();
                    UpdateMaterialProperty(context, amd_vred, k, v_vred);
                }


                ApplicationMaterialDefinition amd_alias = AddOrUpdateApplicationMaterialDefinition(context, materialId, "ALIAS", mapAliasOn, materialName);

                NameValueCollection aliasProps = ReadAliasMaterialProperties(nvc);
                foreach (var k in aliasProps.AllKeys)
                {
                    var v_alias = aliasProps.GetValues(k).FirstOrDefault();
                    UpdateMaterialProperty(context, amd_alias, k, v_alias);
                }
            }


            string usageId = null;
            UsageLogHelper.AddUsageLogEntry("MaterialDefinition", "Create", true, 1, userId, usageId);

            errorResponse = new HttpResponseMessage(HttpStatusCode.OK);
            errorResponse.Content = new StringContent("Material Definition Creation Successful", Encoding.UTF8);
            return errorResponse;
        }

        /// <summary>
        /// Finds the definition for a mapping and application name, or creates one with a new GUID
        /// id, and sets Active and MaterialName either way. It saves immediately and returns the
        /// tracked entity, whose Id the callers use as the owner of the properties they write next.
        /// If several rows match, only the first is updated.
        /// </summary>
        private ApplicationMaterialDefinition AddOrUpdateApplicationMaterialDefinition(ApplicationDbContext context, String materialId, String app, bool active, String materialName)
        {
            ApplicationMaterialDefinition amd = context.ApplicationMaterialDefinitions
                                                 .Where(a => a.MaterialMappingId == materialId && a.ApplicationName == app).FirstOrDefault();
            if (amd == null)
            {
                amd = new ApplicationMaterialDefinition()
                {
                    Id = Guid.NewGuid().ToString(),
                    Active = active,
                    ApplicationName = app,
                    MaterialMappingId = materialId,
                    MaterialName = materialName
                };
                context.ApplicationMaterialDefinitions.Add(amd);
                context.SaveChanges();
            }
            else
            {
                amd.Active = active;
                amd.MaterialName = materialName;
                context.SaveChanges();
            }
            return amd;
        }

        /// <summary>
        /// GLTF reads the RGBA set (keys GLTF_RGBA_RGBA_R to _A), the EmissiveRGB set
        /// (GLTF_EmissiveRGB_RGB_R to _B) and the Metal, Roughness and TwoSided values. TwoSided is
        /// normalised to "1" or "0": "on" or "true" give "1", and anything else or a missing key
        /// gives "0".
        /// </summary>
        private NameValueCollection ReadGltfMaterialProperties(NameValueCollection nvc)
        {
            String app = "GLTF";
            String[] rgbaPropertySets = { "RGBA" };
            String[] rgbPropertySets = { "EmissiveRGB" };
            String[] singleValuedProperties = { "Metal", "Roughness", "TwoSided" };

            var ret = ParseMaterialDefinitionProperties(nvc, app, rgbaPropertySets, rgbPropertySets, singleValuedProperties);

            if (ret.AllKeys.Where(a => a == "TwoSided").Any())
                ret["TwoSided"] = ParseTrueFalseOnOffAsBool(ret["TwoSided"]) ? "1" : "0";
            else
                ret["TwoSided"] = "0";

            return ret;
        }

        /// <summary>
        /// FBX reads nine RGBA colour sets, NormalMap as an RGB set, and Shininess and Type as
        /// single values. For example, FBX_Diffuse_RGBA_R, _G, _B and _A become one Diffuse
        /// property.
        /// </summary>
        private NameValueCollection ReadFbxMaterialProperties(NameValueCollection nvc)
        {
            String app = "FBX";
            String[] rgbaPropertySets = { "Emissive", "Ambient", "Diffuse", "Bump", "TransparentColor",
                                         "DisplacementColor", "VectorDisplacementColor", "Specular",
                                         "Reflection"  };
            String[] rgbPropertySets = { "NormalMap" };
            String[] singleValuedProperties = { "Shininess", "Type" };


            var ret = ParseMaterialDefinitionProperties(nvc, app, rgbaPropertySets, rgbPropertySets, singleValuedProperties);

            return ret;
        }

        /// <summary>
        /// VRED definitions hold only a MaterialName, read from the key VRED_MaterialName, and the
        /// XML export writes it as the Mapping name.
        /// </summary>
        private NameValueCollection ReadVredMaterialProperties(NameValueCollection nvc)
        {
            String app = "VRED";
            String[] rgbaPropertySets = { };
            String[] rgbPropertySets = { };
            String[] singleValuedProperties = { "MaterialName" };

            var ret = ParseMaterialDefinitionProperties(nvc, app, rgbaPropertySets, rgbPropertySets, singleValuedProperties);

            return ret;
        }

        /// <summary>
        /// Same shape as the VRED reader, using the key ALIAS_MaterialName.
        /// </summary>
        private NameValueCollection ReadAliasMaterialProperties(NameValueCollection nvc)
        {
            String app = "ALIAS";
            String[] rgbaPropertySets = { };
            String[] rgbPropertySets = { };
            String[] singleValuedProperties = { "MaterialName" };

            var ret = ParseMaterialDefinitionProperties(nvc, app, rgbaPropertySets, rgbPropertySets, singleValuedProperties);

            return ret;
        }


        /// <summary>
        /// Turns flat request keys into property name/value pairs for one application, keyed by the
        /// bare property name. A colour set is considered only when all its channel keys are
        /// present, and it is left out when any channel fails float parsing; the 0 to 1 range is
        /// checked later in CombineRGBA or CombineRGB. Single values are left out when blank.
        /// </summary>
        private NameValueCollection ParseMaterialDefinitionProperties(NameValueCollection nvc, String app, String[] rgbaProperties, String[] rgbProperties, String[] singleValuedProperties)
        {
            NameValueCollection nvc2 = new NameValueCollection();


            foreach (var p in rgbaProperties)
            {
                String pattern = String.Format("{0}_{1}", app, p);// GLTF_BaseColor
                Regex re1 = new Regex(@"^" + pattern + @"_RGBA_([RGBA])$"); // GLTF_BaseColor_RGBA_[R|G|B|A]
                // Each key is matched against ^APP_NAME_RGBA_([RGBA])$, and the set counts only
                // with exactly four matches. Because keys are distinct, that means one key per
                // channel. For example, FBX_Ambient_RGBA_R to _A set to 0.2, 0.2, 0.2 and 1 give
                // Ambient = "R:0.2 G:0.2 B:0.2 A:1".
                var matched = nvc.AllKeys.Select(a => re1.Match(a)).Where(m => m.Success).ToArray();
                if (matched.Length == 4)
                {
                    String R = matched.Where(m => m.Groups[1].Value == "R").Select(m => nvc.GetValues(m.Groups[0].Value).FirstOrDefault()).FirstOrDefault();
                    String G = matched.Where(m => m.Groups[1].Value == "G").Select(m => nvc.GetValues(m.Groups[0].Value).FirstOrDefault()).FirstOrDefault();
                    String B = matched.Where(m => m.Groups[1].Value == "B").Select(m => nvc.GetValues(m.Groups[0].Value).FirstOrDefault()).FirstOrDefault();
                    String A = matched.Where(m => m.Groups[1].Value == "A").Select(m => nvc.GetValues(m.Groups[0].Value).FirstOrDefault()).FirstOrDefault();

                    // temp is only a parse target. The parsed numbers are discarded, and
                    // CombineRGBA parses the strings again along with the range check.
                    float temp = 0;
                    if (float.TryParse(R, out temp) &&
                        float.TryParse(G, out temp) &&
                        float.TryParse(B, out temp) &&
                        float.TryParse(A, out temp))
                    {
                        nvc2.Add(p, CombineRGBA(R, G, B, A));
                    }
                }
            }

            foreach (var p in rgbProperties)
            {
                String pattern = String.Format("{0}_{1}", app, p);// GLTF_BaseColor
                Regex re1 = new Regex(@"^" + pattern + @"_RGB_([RGB])$"); // GLTF_BaseColor_RGB_[R|G|B]
                // Same rule with three channels. For example, FBX_NormalMap_RGB_R, _G and _B set
                // to 0.5, 0.5 and 1 give NormalMap = "R:0.5 G:0.5 B:1".
                var matched = nvc.AllKeys.Select(a => re1.Match(a)).Where(m => m.Success).ToArray();
                if (matched.Length == 3)
                {
                    String R = matched.Where(m => m.Groups[1].Value == "R").Select(m => nvc.GetValues(m.Groups[0].Value).FirstOrDefault()).FirstOrDefault();
                    String G = matched.Where(m => m.Groups[1].Value == "G").Select(m => nvc.GetValues(m.Groups[0].Value).FirstOrDefault()).FirstOrDefault();
                    String B = matched.Where(m => m.Groups[1].Value == "B").Select(m => nvc.GetValues(m.Groups[0].Value).FirstOrDefault()).FirstOrDefault();


                    float temp = 0;
                    if (float.TryParse(R, out temp) &&
                        float.TryParse(G, out temp) &&
                        float.TryParse(B, out temp))
                    {
                        nvc2.Add(p, CombineRGB(R, G, B));
                    }
                }
            }

            foreach (var p in singleValuedProperties)
            {
                String key = String.Format("{0}_{1}", app, p);
                // The key must equal APP_NAME exactly. The collection indexer returns all values
                // of a repeated key joined by commas.
                String v = nvc.AllKeys.Where(a => a == key).Select(k => nvc[k]).FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(v))
                {
                    nvc2.Add(p, v);
                }
            }

            return nvc2;
        }


        /// <summary>
        /// Deletes every mapping whose id appears among the Id values in the body, together with
        /// its definitions and their properties. Ids that match nothing are passed over without an
        /// error response.
        /// </summary>
        [HttpDelete]
        [Route("")]
        [EnableCors(origins: "*", headers: "*", methods: "*", exposedHeaders: "ETag")]
        public HttpResponseMessage DeleteMaterialDefinition(HttpRequestMessage request)
        {
            HttpResponseMessage errorResponse = null;

            String[] allowedRoles = new string[] { "Admin", "SubAdmin" };
            errorResponse = WebApiHelper.RedirectUnlessInAnyListedRole(User, allowedRoles);
            if (errorResponse != null)
            {
                return errorResponse;
            }

            errorResponse = WebApiHelper.RedirectNullContent(request);
            if (errorResponse != null)
            {
                return errorResponse;
            }

            var userId = User.Identity.GetUserId();

            var ct = request.Content.Headers.ContentType;
            string contentType = ct != null && ct.MediaType != null ? ct.MediaType : "";
            NameValueCollection nvc = null;
            if (request.Content.IsFormData())
                nvc = WebApiHelper.ParseHttpContentAsFormData(request.Content);
            else if (request.Content.IsMimeMultipartContent())
                nvc = WebApiHelper.ParseHttpMultipartContentAsFormData(request.Content);
            else if (contentType == "application/json")
                nvc = WebApiHelper.ParseHttpContentAsJsonFormData(request.Content);

            // Every value of the Id field is taken, so one request can delete several mappings.
            String[] ids = WebApiHelper.GetValuesFromNvc(nvc, "Id").ToArray();

            int count = 0;
            using (ApplicationDbContext context = new ApplicationDbContext())
            {
                foreach (var id in ids)
                {
                    // The mapping row is removed and saved first. Its definitions are then found
                    // through MaterialMappingId, which still holds the deleted id.
                    context.MaterialMappings.RemoveRange(context.MaterialMappings.Where(a => a.Id == id));
                    context.SaveChanges();


                    // The definition ids are copied to an array before any removal. The first pass
                    // removes its definition's properties and every definition of the mapping.
                    // After that save, later passes find no definitions and remove only the
                    // properties of their own id.
                    foreach (var amd_id in context.ApplicationMaterialDefinitions.Where(a => a.MaterialMappingId == id).Select(a => a.Id).ToArray())
                    {
                        context.ApplicationMaterialDefinitionProperties.RemoveRange(
                            context.ApplicationMaterialDefinitionProperties.Where(a => a.AppMatDefinitionId == amd_id)
                            );

                        context.ApplicationMaterialDefinitions.RemoveRange(
                            context.ApplicationMaterialDefinitions.Where(a => a.MaterialMappingId == id)
                            );

                        context.SaveChanges();
                    }

                    // count counts requested ids whether or not a mapping matched, and goes into
                    // the log text; three ids give "Deleted 3 material definitions".
                    count++;
                }
            }

            String usageId = String.Format(@"Deleted {0} material definitions", count);
            UsageLogHelper.AddUsageLogEntry("MaterialDefinition", "Delete", true, 1, userId, usageId);

            errorResponse = new HttpResponseMessage(HttpStatusCode.OK);
            errorResponse.Content = new StringContent("Material Definition Deletions Successful", Encoding.UTF8);
            return errorResponse;
        }

        /// <summary>
        /// Upserts one property of a definition by name. An existing row gets the new value,
        /// otherwise a new row is added, and both paths save at once. Only the first row with that
        /// name is updated.
        /// </summary>
        private static void UpdateMaterialProperty(ApplicationDbContext context, ApplicationMaterialDefinition amd, String pName, String pValue)
        {

            ApplicationMaterialDefinitionProperty amdp = (from a in context.ApplicationMaterialDefinitionProperties
                                                          where a.AppMatDefinitionId == amd.Id && a.Name == pName
                                                          select a).FirstOrDefault();
            if (amdp == null)
            {
                amdp = new ApplicationMaterialDefinitionProperty()
                {
                    AppMatDefinitionId = amd.Id,
                    Name = pName,
                    Value = pValue
                };
                context.ApplicationMaterialDefinitionProperties.Add(amdp);
                context.SaveChanges();
            }
            else
            {
                amdp.Value = pValue;
                context.SaveChanges();
            }
        }

        private static void RemoveMaterialProperty(ApplicationDbContext context, ApplicationMaterialDefinition amd, String pName)
        {
            // This only stages removal of every row with this name for the definition. Nothing
            // reaches the database until the context's next SaveChanges.
            context.ApplicationMaterialDefinitionProperties.RemoveRange(context.ApplicationMaterialDefinitionProperties.Where(a => a.AppMatDefinitionId == amd.Id && a.Name == pName));
        }

        /// <summary>
        /// Returns "R:r G:g B:b A:a" when all four channels are present, parse as floats and lie in
        /// 0 to 1 inclusive, otherwise null. For example, 1, 0.5, 0 and 1 give "R:1 G:0.5 B:0 A:1",
        /// while an R of 1.5 gives null. Numbers are parsed and formatted with the current culture.
        /// </summary>
        private static String CombineRGBA(String R, String G, String B, String A)
        {
            String ret = null;
            float R1, G1, B1, A1;
            if ((R != null && float.TryParse(R, out R1) && 0 <= R1 && R1 <= 1) &&
                (G != null && float.TryParse(G, out G1) && 0 <= G1 && G1 <= 1) &&
                (B != null && float.TryParse(B, out B1) && 0 <= B1 && B1 <= 1) &&
                (A != null && float.TryParse(A, out A1) && 0 <= A1 && A1 <= 1))
            {
                ret = String.Format("R:{0} G:{1} B:{2} A:{3}", R1, G1, B1, A1);
            }

            return ret;
        }
        /// <summary>
        /// Three-channel form of CombineRGBA with the same 0 to 1 rule. For example, 0, 0 and 1
        /// give "R:0 G:0 B:1".
        /// </summary>
        private static String CombineRGB(String R, String G, String B)
        {
            String ret = null;
            float R1, G1, B1;
            if ((R != null && float.TryParse(R, out R1) && 0 <= R1 && R1 <= 1) &&
                (G != null && float.TryParse(G, out G1) && 0 <= G1 && G1 <= 1) &&
                (B != null && float.TryParse(B, out B1) && 0 <= B1 && B1 <= 1))
            {
                ret = String.Format("R:{0} G:{1} B:{2}", R1, G1, B1);
            }

            return ret;
        }

        /// <summary>
        /// Returns the string unchanged when it parses as a float from 0 to 1 inclusive, and null
        /// otherwise; null input stays null. For example, "0.3" is returned as is, while "2" and
        /// "abc" give null.
        /// </summary>
        private static String NullIfNotBetweenZeroAndOne(String F)
        {
            if (F != null)
            {
                float F1;
                if (float.TryParse(F, out F1))
                {
                    if (!(0 <= F1 && F1 <= 1))
                        F = null;
                }
                else
                {
                    F = null;
                }
            }

            return F;
        }



        /// <summary>
        /// bool.TryParse accepts true or false in any case, with surrounding whitespace. When it
        /// fails, "on" in any case counts as true, and null, empty or any other text gives false.
        /// </summary>
        private static bool ParseTrueFalseOnOffAsBool(string B)
        {
            bool ret = false;
            if (!bool.TryParse(B, out ret) &&
               B != null && B.ToLower() == "on")
            {
                ret = true;
            }

            return ret;
        }
    }
}
