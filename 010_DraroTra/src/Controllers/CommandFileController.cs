/*
 * Serves two GET endpoints for command files. The first maps an id to a product-structure XML file
 * under the configured data directory and walks its Part/Fsol element tree recursively into nested
 * jsTree-style JSON node dictionaries. The second reads a command-option definitions XML under the
 * install directory, turns each option element's attributes into one typed DataTable row, sorts
 * the rows by name and hands the table to WebApiHelper to build the JSON response. Failures become
 * 404 or 500 responses, and the second endpoint writes a usage-log entry before each of its error
 * responses.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Xml;
using Microsoft.AspNet.Identity;
using Newtonsoft.Json;
using DraroTra.Logic;

namespace DraroTra.Controllers
{
    [RoutePrefix("CommandFile")]
    public class CommandFileController : ApiController
    {
        /// <summary>
        /// Handles GET CommandFile/{id}. It returns 404 when the id is not a Guid or the file is
        /// absent, 200 with a JSON array on success, and 500 when loading or converting the file
        /// throws.
        /// </summary>
        [Route("{id}")]
        [HttpGet]
        [EnableCors("*", "*", "*", "ETag")]
        public HttpResponseMessage ReturnJsTreeJsonOfModelProductStructure( string id, HttpRequestMessage request )
        {
            HttpResponseMessage response = null;
            string dataDir = ConfigurationManager.AppSettings["DataDir"];

            Guid guid;
            // Guid.TryParse accepts several layouts, such as braced or unhyphenated, and the path
            // is rebuilt from guid.ToString(). For example, "{A1B2...}" becomes the plain
            // hyphenated form, so no other text from the id reaches the file path.
            if( !Guid.TryParse( id, out guid ) )
            {
                response = new HttpResponseMessage( HttpStatusCode.NotFound );
                return response;
            }

            // Resolves to DataDir/VRData/<guid>/ProductStructure.xml.
            FileInfo file = new FileInfo( Path.Combine( Path.Combine( dataDir, "VRData", guid.ToString() ), "ProductStructure.xml" ) );
            if( !file.Exists )
            {
                response = new HttpResponseMessage( HttpStatusCode.NotFound );
                return response;
            }

            XmlDocument xml = new XmlDocument();
            // Everything that can fail inside the conversion is caught here too. A Part or Fsol
            // element without a tag or id attribute throws while its node is built, so the whole
            // request answers 500 rather than returning a partial tree.
            try
            {
                xml.Load( file.FullName );
                // Only the root's descendants are emitted; the root element itself never appears
                // as a node.
                var root = xml.DocumentElement;

                string jsonStringResult = ReadProductStructureXmlAsJsTreeJson( root );

                response = new HttpResponseMessage( HttpStatusCode.OK );
                response.Content = new StringContent( jsonStringResult, Encoding.UTF8, "application/json" );
            }
            catch( Exception )
            {
                response = new HttpResponseMessage( HttpStatusCode.InternalServerError );
                response.Content = new StringContent( "Failed to read assembly structure.", Encoding.UTF8 );
                return response;
            }
            return response;
        }

        /// <summary>
        /// Handles GET CommandFile/AvailableCommands. Every failure branch below logs the reason
        /// with the current user's id, then returns a short fixed message to the client.
        /// </summary>
        [Route( "AvailableCommands" )]
        [HttpGet]
        [EnableCors( "*", "*", "*", "ETag" )]
        public HttpResponseMessage GetListOfAvailableCommands( HttpRequestMessage request )
        {
            XmlDocument xmlInputs = new XmlDocument();
            string instDir = ConfigurationManager.AppSettings["InstDir"];
            // Resolves to InstDir/TPM/Utilities/DR/all_command_file_options.xml.
            FileInfo allOptionsDefinitionXmlPath = new FileInfo( Path.Combine( new string[] { instDir, @"TPM", @"Utilities", @"DR", @"all_command_file_options.xml" } ) );

            if( !allOptionsDefinitionXmlPath.Exists )
            {
                string error = "File 'all_command_file_options.xml' wasn't found.";
                UsageLogHelper.AddUsageLogEntry( "CommandFile", "GetAvailableCommands", true, 2, User.Identity.GetUserId(), error );
                return new HttpResponseMessage( HttpStatusCode.NotFound ) { Content = new StringContent( "Missing command file definitions xml.", Encoding.UTF8 ) };
            }

            try
            {
                xmlInputs.Load( allOptionsDefinitionXmlPath.FullName );
            }
            catch( Exception ex )
            {
                string error = string.Format( "Exception loading 'all_command_file_options.xml'. {0}:{1}.", ex.GetType().Name, ex.Message );
                UsageLogHelper.AddUsageLogEntry( "CommandFile", "GetAvailableCommands", true, 2, User.Identity.GetUserId(), error );
                return new HttpResponseMessage( HttpStatusCode.InternalServerError ) { Content = new StringContent( "Failed to parse command file definitions xml.", Encoding.UTF8 ) };
            }

            var docRoot = xmlInputs.DocumentElement;
            if( docRoot == null )
            {
                string error = "File 'all_command_file_options.xml' has no root element.";
                UsageLogHelper.AddUsageLogEntry( "CommandFile", "GetAvailableCommands", true, 2, User.Identity.GetUserId(), error );
                return new HttpResponseMessage( HttpStatusCode.InternalServerError ) { Content = new StringContent( "Failed to parse command file definitions xml.", Encoding.UTF8 ) };
            }

            // "//option" matches option elements at any depth in the document, in document order,
            // not just the root's direct children.
            var optionNodes = docRoot.SelectNodes( "//option" );
            if( optionNodes == null || optionNodes.Count == 0 )
            {
                string error = "File 'all_command_file_options.xml' contains no options.";
                UsageLogHelper.AddUsageLogEntry( "CommandFile", "GetAvailableCommands", true, 2, User.Identity.GetUserId(), error );
                return new HttpResponseMessage( HttpStatusCode.InternalServerError ) { Content = new StringContent( "No commands found in command file definitions xml.", Encoding.UTF8 ) };
            }

            // These columns fix the JSON property set of each command. MinValue and MaxValue allow
            // DBNull so that an absent or unparsable limit can stay empty.
            DataTable dtCommands = new DataTable( "ArrayOfCommands" );
            dtCommands.Columns.Add( "Name", typeof( string ) );
            dtCommands.Columns.Add( "Category", typeof( string ) );
            dtCommands.Columns.Add( "Description", typeof( string ) );
            dtCommands.Columns.Add( "TargetTypes", typeof( string[] ) );
            dtCommands.Columns.Add( "TargetValueTypes", typeof( string[] ) );
            dtCommands.Columns.Add( "TargetMultiple", typeof( bool ) );
            dtCommands.Columns.Add( "ValueRequired", typeof( bool ) );
            dtCommands.Columns.Add( "InitialValue", typeof( string ) );
            dtCommands.Columns.Add( new DataColumn() { ColumnName = "MinValue", DataType = typeof( float ), AllowDBNull = true } );
            dtCommands.Columns.Add( new DataColumn() { ColumnName = "MaxValue", DataType = typeof( float ), AllowDBNull = true } );
            dtCommands.Columns.Add( "Units", typeof( string ) );
            dtCommands.Columns.Add( "Pattern", typeof( string ) );
            dtCommands.Columns.Add( "PatternDescription", typeof( string ) );
            dtCommands.Columns.Add( "ReqDataType", typeof( string ) );

            foreach( XmlNode node in optionNodes )
            {
                // The two collapse options are left out of the list. The name match is exact and
                // case-sensitive, so "collapse" would still be listed.
                if( node.Attributes.Cast<XmlAttribute>().Where( a => a.Name == "name" && a.Value == "COLLAPSE" ).Any() )
                    continue;

                if( node.Attributes.Cast<XmlAttribute>().Where( a => a.Name == "name" && a.Value == "EXTERNALISE_COLLAPSE" ).Any() )
                    continue;

                var newRow = dtCommands.Rows.Add();
                // Every attribute lookup takes the first attribute with that exact, case-sensitive
                // name. Missing text attributes become empty strings.
                newRow["Name"] = node.Attributes.Cast<XmlAttribute>().Where( a => a.Name == "name" ).Select( a => a.Value ).FirstOrDefault() ?? string.Empty;
                newRow["Category"] = node.Attributes.Cast<XmlAttribute>().Where( a => a.Name == "category" ).Select( a => a.Value ).FirstOrDefault() ?? string.Empty;
                newRow["Description"] = node.Attributes.Cast<XmlAttribute>().Where( a => a.Name == "hint" ).Select( a => a.Value ).FirstOrDefault() ?? string.Empty;

                // targetType is read as bit flags: 1 = Fsol, 2 = Part, 4 = Assy. For example, "5"
                // = 4 + 1 gives Assy and Fsol. A missing attribute leaves the cell DBNull; any
                // other value, such as "0" or "8", gives an empty array.
                switch( node.Attributes.Cast<XmlAttribute>().Where( a => a.Name == "targetType" ).Select( a => a.Value ).FirstOrDefault() )
                {
                    case null:
                        break;
                    case "1":
                        newRow["TargetTypes"] = new string[] { "Fsol" };
                        break;
                    case "2":
                        newRow["TargetTypes"] = new string[] { "Part" };
                        break;
                    case "3":
                        newRow["TargetTypes"] = new string[] { "Part", "Fsol" };
                        break;
                    case "4":
                        newRow["TargetTypes"] = new string[] { "Assy" };
                        break;
                    case "5":
                        newRow["TargetTypes"] = new string[] { "Assy", "Fsol" };
                        break;
                    case "6":
                        newRow["TargetTypes"] = new string[] { "Assy", "Part" };
                        break;
                    case "7":
                        newRow["TargetTypes"] = new string[] { "Assy", "Part", "Fsol" };
                        break;
                    default:
                        newRow["TargetTypes"] = new string[] { };
                        break;
                }

                // Uses the same bit layout: 1 = Id, 2 = Name, 4 = "*". For example, "6" = 4 + 2
                // gives "*" and Name. Unlike targetType, a missing attribute falls to the default
                // case and gets an empty array, not DBNull.
                switch( node.Attributes.Cast<XmlAttribute>().Where( a => a.Name == "targetValueType" ).Select( a => a.Value ).FirstOrDefault() )
                {
                    case "1":
                        newRow["TargetValueTypes"] = new string[] { "Id" };
                        break;
                    case "2":
                        newRow["TargetValueTypes"] = new string[] { "Name" };
                        break;
                    case "3":
                        newRow["TargetValueTypes"] = new string[] { "Name", "Id" };
                        break;
                    case "4":
                        newRow["TargetValueTypes"] = new string[] { "*" };
                        break;
                    case "5":
                        newRow["TargetValueTypes"] = new string[] { "*", "Id" };
                        break;
                    case "6":
                        newRow["TargetValueTypes"] = new string[] { "*", "Name" };
                        break;
                    case "7":
                        newRow["TargetValueTypes"] = new string[] { "*", "Name", "Id" };
                        break;
                    default:
                        newRow["TargetValueTypes"] = new string[] { };
                        break;
                }

                bool b = false;
                // bool.TryParse accepts only "true" or "false" in any case. "1", "yes" or a
                // missing attribute leaves b false, because TryParse sets its out value to false
                // on failure.
                bool.TryParse( node.Attributes.Cast<XmlAttribute>().Where( a => a.Name == "targetMultiple" ).Select( a => a.Value ).FirstOrDefault() ?? string.Empty, out b );
                newRow["TargetMultiple"] = b;

                b = false;
                bool.TryParse( node.Attributes.Cast<XmlAttribute>().Where( a => a.Name == "valReq" ).Select( a => a.Value ).FirstOrDefault() ?? string.Empty, out b );
                newRow["ValueRequired"] = b;

                var sValue = node.Attributes.Cast<XmlAttribute>().Where( a => a.Name == "initialValue" ).Select( a => a.Value ).FirstOrDefault();
                newRow["InitialValue"] = sValue ?? string.Empty;

                // Fills MinValue and MaxValue from the lowercase "min" and "max" attributes.
                var minMax = new string[] { "Min", "Max" };
                for( int i = 0; i < minMax.Length; i++ )
                {
                    var m = minMax[i];
                    // NaN marks "no value". A blank or missing attribute keeps NaN. A failed parse
                    // is reset to NaN because TryParse would otherwise leave 0. For example,
                    // max="2.5" stores 2.5, while min="abc" stores DBNull. Parsing uses the
                    // server's current culture, so the expected decimal separator depends on it.
                    var fValue = float.NaN;
                    var n = node.Attributes.Cast<XmlAttribute>().Where( a => a.Name == m.ToLower() ).Select( a => a.Value ).FirstOrDefault();
                    if( !String.IsNullOrWhiteSpace( n ) && !float.TryParse( n, out fValue ) )
                    {
                        fValue = float.NaN;
                    }
                    newRow[m + "Value"] = !float.IsNaN( fValue ) ? (object)fValue : DBNull.Value;
                }

                newRow["Units"] = node.Attributes.Cast<XmlAttribute>().Where( a => a.Name == "units" ).Select( a => a.Value ).FirstOrDefault() ?? string.Empty;
                newRow["Pattern"] = node.Attributes.Cast<XmlAttribute>().Where( a => a.Name == "pattern" ).Select( a => a.Value ).FirstOrDefault() ?? string.Empty;
                newRow["PatternDescription"] = node.Attributes.Cast<XmlAttribute>().Where( a => a.Name == "patternDescription" ).Select( a => a.Value ).FirstOrDefault() ?? string.Empty;
                newRow["ReqDataType"] = node.Attributes.Cast<XmlAttribute>().Where( a => a.Name == "dataType" ).Select( a => a.Value ).FirstOrDefault() ?? string.Empty;
                newRow.AcceptChanges();
            }

            // Sort by name and return the data as JSON.
            dtCommands.DefaultView.Sort = "Name";
            // Setting the view's Sort does not reorder the table's rows; ToTable copies the rows
            // in sorted order into a new table, so the JSON comes out ordered by Name.
            dtCommands = dtCommands.DefaultView.ToTable();
            return WebApiHelper.DataTableToJsonResponse( dtCommands, false, dtCommands.Rows.Count, true );
        }

        /// <summary>
        /// Collects the root's matching children into a list, which the recursion nests, then
        /// serializes it as indented JSON. A root with no Part or Fsol children yields an empty
        /// JSON array.
        /// </summary>
        private string ReadProductStructureXmlAsJsTreeJson( XmlNode root )
        {
            var nodes = new List<Dictionary<string,object>>();
            AddDescendentsToJSTree( root, nodes );
            return JsonConvert.SerializeObject( nodes, Newtonsoft.Json.Formatting.Indented );
        }

        /// <summary>
        /// Only Part and Fsol children are converted. Any other child element is skipped together
        /// with everything beneath it, even if Part elements sit deeper inside it.
        /// </summary>
        private void AddDescendentsToJSTree( XmlNode root, List<Dictionary<string, object>> nodes )
        {
            string[] sectionPartElementNames = { "Part", "Fsol" };
            foreach( XmlNode childNode in root.ChildNodes )
            {
                if( sectionPartElementNames.Contains( childNode.Name ) )
                {
                    // An Fsol element always becomes "Fsol". A Part element becomes "Part" or
                    // "Assy", decided below.
                    string type = "Assy";
                    if( childNode.Name == "Fsol" )
                    {
                        type = "Fsol";
                    }
                    else if( childNode.Name == "Part" )
                    {
                        // has_geom is read as "1" = true and "0" = false; any other non-blank text
                        // goes through bool.TryParse, so "yes" ends up false. A blank or missing
                        // value leaves this null and hands the decision to the MPARTNAME check.
                        bool? bvHasGeom = null;
                        var sHas_Geom = childNode.Attributes.Cast<XmlAttribute>().Where( a => a.Name == "has_geom" ).Select( a => a.Value ).FirstOrDefault();
                        if( !string.IsNullOrWhiteSpace( sHas_Geom ) )
                        {
                            bool tfHasGeom = false;
                            if( sHas_Geom == "1" )
                                bvHasGeom = true;
                            else if( sHas_Geom == "0" )
                                bvHasGeom = false;
                            else
                            {
                                Boolean.TryParse( sHas_Geom, out tfHasGeom );
                                bvHasGeom = tfHasGeom;
                            }
                        }

                        if( bvHasGeom.HasValue )
                        {
                            // Simple values, best available data
                            type = bvHasGeom.Value == true ? "Part" : "Assy";
                        }
                        else
                        {
                            // Without a has_geom value, assume there is geometry if a file reference exists.
                            var vaultId = childNode.Attributes.Cast<XmlAttribute>().Where( a => a.Name == "MPARTNAME" ).Select( a => a.Value ).FirstOrDefault() ?? string.Empty;
                            // For example, with no has_geom, MPARTNAME="X" makes the node a Part,
                            // while a missing or blank MPARTNAME makes it an Assy.
                            if( string.IsNullOrWhiteSpace( vaultId ) )
                            {
                                type = "Assy";
                            }
                            else
                            {
                                type = "Part";
                            }
                        }
                    }

                    var node = new Dictionary<string, object>();
                    // The id is a new Guid on every request, so node ids are not stable between
                    // calls. The element's own id travels in li_attr.gco_id.
                    node["id"] = Guid.NewGuid().ToString();
                    node["text"] = childNode.Attributes["tag"].Value;
                    node["type"] = type;
                    // HasChildNodes counts any child node, including text, comments or
                    // non-Part/Fsol elements. Such a node gets a "children" list that can stay
                    // empty.
                    if( childNode.HasChildNodes )
                    {
                        node["children"] = new List<Dictionary<string, object>>();
                        AddDescendentsToJSTree( childNode, node["children"] as List<Dictionary<string, object>> );
                    }
                    var li_attr = new Dictionary<string, object>();
                    li_attr["gco_id"] = childNode.Attributes["id"].Value;
                    node["li_attr"] = li_attr;
                    nodes.Add( node );
                }
            }
        }
    }
}
