#region Using

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Entity;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using Exp.ProductionLayout;
using DraroTra.EFContext.Application;
using DraroTra.EFModels.ExperienceData;
using DraroTra.EFModels.FileConversion;
using DraroTra.EFModels.FolderStructure;
using DraroTra.EFModels.MultiUserSession;

#endregion

namespace DraroTra.Logic
{
  /// <summary>
  /// Static helpers for reading, counting, tagging and creating experience packages. Each .exp
  /// package is a zip archive whose layout content is an XML entry.
  /// </summary>
  public static class ExperienceDataHelper
  {
    // Read the layout XML content for the specified Experience from the .exp file.
    public static bool ReadLayoutXmlFromExperienceFile( string expFilePath, ref Layout layout )
    {
      // Stays false when no XML entry is found, when parsing throws XmlException, or when the root
      // element does not match Layout.
      bool foundLayout = false;

      // Open the experience File.
      using ( FileStream fs = new FileStream( expFilePath, FileMode.Open, FileAccess.Read, FileShare.Read ) )
      {
        // Decompress the zip archive.
        using ( ZipArchive archive = new ZipArchive( fs, ZipArchiveMode.Read ) )
        {
          // Extract the contents of the ProductionLayout.xml or layout.xml entry.
          Stream layoutXml = TdpHelper.GetMemoryStreamForTdpContent( archive, "ProductionLayout.xml" );
          // Entries are tried in a fixed order: ProductionLayout.xml, then layout.xml, then the
          // first entry with an .xml extension in archive order. The extension match ignores case.
          if ( layoutXml == null )
            layoutXml = TdpHelper.GetMemoryStreamForTdpContent( archive, "layout.xml" );
          if ( layoutXml == null )
          {
            // Try to find any xml entry.
            string xmlEntryName = (from a in archive.Entries
                                   where string.Compare( Path.GetExtension( a.Name ), ".xml", true ) == 0
                                   select a.Name).FirstOrDefault();
            if ( xmlEntryName != null )
              layoutXml = TdpHelper.GetMemoryStreamForTdpContent( archive, xmlEntryName );
          }

          if ( layoutXml != null )
          {
            try
            {
              // With XmlResolver set to null, the reader does not fetch external DTDs or entities
              // named in the package XML.
              using ( XmlReader reader = new XmlTextReader( layoutXml ) { XmlResolver = null } )
              {
                XmlSerializer serializerLatest = new XmlSerializer( typeof( Layout ) );
                // CanDeserialize checks only that the root element matches what the Layout
                // serializer expects. Any other root returns false without logging.
                if( serializerLatest.CanDeserialize(reader) )
                {
                  // Convert the TDP XML content to an ES Layout and return it.
                  layout = (Layout)serializerLatest.Deserialize(reader);
                  foundLayout = true;
                }
              }
            }
            catch( XmlException xe )
            {
              // Only XmlException is caught and logged here. Other exceptions from Deserialize
              // propagate to the caller after the finally block runs.
              foundLayout = false;
              UsageLogHelper.AddUsageLogEntry( "Experience", "ReadLayoutXmlFromExperienceFile", false, (int)LogSeverity.Error, null, string.Format("[{0}]: {1}", xe.GetType().Name, xe.Message) );
            }
            finally
            {
              // Disposing in finally releases the in-memory entry copy on every path, including
              // the XmlException path.
              layoutXml.Dispose();
            }
          }
        }
      }

      return foundLayout;
    }

    /// <summary>
    /// Brings the stored per-component counts for one layout experience in line with the given
    /// Layout. Ordinary components are keyed by GUID. Slice components are kept in a separate table
    /// keyed by GUID plus base model GUID. Rows are inserted or updated first, and stale rows are
    /// removed afterwards. A null Components list leaves both tables untouched.
    /// </summary>
    public static void UpdateLayoutComponentCounts( ApplicationDbContext context, string layoutExpId, Layout layout )
    {
      // If not component data in layout, then return.
      if( layout.Components == null)
        return;

      // Count each distinct component by its 'GUID'.
      IEnumerable<IGrouping<string, LayoutComponent>> comps = from a in layout.Components
                                                              where a.GetType() != typeof(LayoutComponentSliceFile)
                                                              group a by a.GUID.ToString() into g
                                                              select g;

      // Example: three components with GUID A and one with GUID B give rows A=3 and B=1. The name
      // is taken from the first occurrence in each group.
      foreach( IGrouping<string, LayoutComponent> g in comps )
      {
        string componentId = g.Key.ToString();
        string name = g.First().Name;
        int count = g.Count();

        // At most one row is expected per (LayoutExperienceId, ComponentId). FirstOrDefault
        // updates whichever row matches first.
        LayoutExperienceComponentCount dbRec = context.LayoutExperienceComponentCounts.Where( a => a.LayoutExperienceId == layoutExpId && a.ComponentId == componentId ).FirstOrDefault();
        if( dbRec == null )
        {
          dbRec = new LayoutExperienceComponentCount()
          {
            LayoutExperienceId = layoutExpId,
            ComponentId = componentId,
            ComponentName = name,
            Count = count
          };
          context.LayoutExperienceComponentCounts.Add( dbRec );
        }
        else
          dbRec.Count = count;

        // Saved once per group, so each insert or update is committed separately.
        context.SaveChanges();
      }

      // Remove/delete any existing entries for this Layout Experience that are no longer part of the layout content.
      List<LayoutExperienceComponentCount> delList = new List<LayoutExperienceComponentCount>();
      // comps is a deferred LINQ query over layout.Components. It is evaluated again here, so this
      // check uses the same grouping as the upsert loop above. Rows whose ComponentId no longer
      // appears in the layout are collected for removal.
      foreach( LayoutExperienceComponentCount lecc in context.LayoutExperienceComponentCounts.Where( a => a.LayoutExperienceId == layoutExpId ) )
      {
        // If we couldn't find an entry for this LayoutExpId and ComponentId...
        if( !comps.Where(a => a.Key == lecc.ComponentId).Any() )
          delList.Add( lecc );
      }
      // Removal is skipped when nothing is stale, which avoids an empty SaveChanges.
      if( delList.Count > 0 )
      {
        context.LayoutExperienceComponentCounts.RemoveRange( delList );
        context.SaveChanges();
      }

      // Count each distinct slice component by its 'GUID' and base model.
      var sliceComps = from a in layout.Components
                       where a.GetType() == typeof( LayoutComponentSliceFile )
                       select (LayoutComponentSliceFile)a into b
                       group b by new { Guid = b.GUID.ToString(), ModelId = b.BaseModelGUID.ToString() } into g
                       select g;
      // Example: GUID S used on base model M1 twice and on M2 once gives two rows, (S,M1)=2 and
      // (S,M2)=1.
      foreach( var g in sliceComps )
      {
        // This equals g.Key.Guid, because every member of the group shares that GUID.
        string componentId = g.First().GUID.ToString();
        string name = g.First().Name;
        string modelId = g.Key.ModelId.ToString();
        int count = g.Count();

        LayoutExperienceSliceComponentCount dbRec = context.LayoutExperienceSliceComponentCounts.Where( a => a.LayoutExperienceId == layoutExpId && a.ComponentId == componentId && a.BaseModelId == modelId ).FirstOrDefault();
        if( dbRec == null )
        {
          dbRec = new LayoutExperienceSliceComponentCount()
          {
            LayoutExperienceId = layoutExpId,
            ComponentId = componentId,
            ComponentName = name,
            BaseModelId = modelId,
            Count = count
          };
          context.LayoutExperienceSliceComponentCounts.Add( dbRec );
        }
        else
          dbRec.Count = count;

        context.SaveChanges();
      }

      // Remove/delete any existing entries for this Layout Experience that are no longer part of the layout content.
      List<LayoutExperienceSliceComponentCount> delSliceList = new List<LayoutExperienceSliceComponentCount>();
      // A stale slice row must match on both GUID and base model. A slice that moves to another
      // base model leaves a new row and removes the old one.
      foreach( LayoutExperienceSliceComponentCount lescc in context.LayoutExperienceSliceComponentCounts.Where( a => a.LayoutExperienceId == layoutExpId ) )
      {
        // If we couldn't find an entry for this LayoutExpId and ComponentId...
        if( !sliceComps.Where( a => a.Key.Guid == lescc.ComponentId && a.Key.ModelId == lescc.BaseModelId ).Any() )
          delSliceList.Add( lescc );
      }
      if( delSliceList.Count > 0 )
      {
        context.LayoutExperienceSliceComponentCounts.RemoveRange( delSliceList );
        context.SaveChanges();
      }
    }

    /// <summary>
    /// Builds one row per component across all layouts. Count is the number of layout rows that
    /// reference the component, and Sum is the total number of instances. Example: stored counts of
    /// 3 and 2 in two layouts give Count=2 and Sum=5.
    /// </summary>
    public static DataTable GetLayoutComponentCounts( ApplicationDbContext context )
    {
      DataTable dt = new DataTable("Components");
      dt.Columns.Add("Guid");
      dt.Columns.Add("Name");
      dt.Columns.Add("IsSlice", typeof( bool ) );
      dt.Columns.Add("Count", typeof( int ) );
      dt.Columns.Add("Sum", typeof( int ) );

      // Populate the 'standard' components.
      var comps = from a in context.LayoutExperienceComponentCounts group a by a.ComponentId into g select g;
      foreach( IGrouping<string, LayoutExperienceComponentCount> g in comps )
      {
        DataRow dr = dt.Rows.Add();
        dr["Guid"] = g.Key;
        dr["Name"] = g.First().ComponentName;
        dr["IsSlice"] = false;
        dr["Count"] = g.Count();
        dr["Sum"] = g.Sum( a => a.Count );
      }

      // Populate the 'slice' components.
      var sliceComps = from a in context.LayoutExperienceSliceComponentCounts group a by a.ComponentId into g select g;
      // Slice rows are grouped by ComponentId only, so the same slice on different base models
      // adds to one Count and Sum. The Name comes from the first row in each group.
      foreach( IGrouping<string, LayoutExperienceSliceComponentCount> g in sliceComps )
      {
        DataRow dr = dt.Rows.Add();
        dr["Guid"] = g.Key;
        dr["Name"] = g.First().ComponentName;
        dr["IsSlice"] = true;
        dr["Count"] = g.Count();
        dr["Sum"] = g.Sum( a => a.Count );
      }

      return dt;
    }

    /// <summary>
    /// Lists the layout experiences that use a component, newest modification first. Matching is by
    /// component name, not by GUID, so different components that share a name are returned
    /// together.
    /// </summary>
    public static DataTable GetLayoutComponentUsage( ApplicationDbContext context, string compName )
    {
      DataTable dt = new DataTable("ProductionLayoutExperiences");
      dt.Columns.Add("Id");
      dt.Columns.Add("Name");
      dt.Columns.Add("ModifiedDate", typeof( DateTime ) );
      dt.Columns.Add("CompCount", typeof( int ) );

      var results = from lecc in context.LayoutExperienceComponentCounts
                    from ef in context.ExperienceFiles
                    where lecc.ComponentName == compName && ef.Id == lecc.LayoutExperienceId
                    orderby ef.ModifiedDate descending
                    select new
                    {
                      ExperiendId = ef.Id,
                      ExperienceName = ef.Name,
                      ModifiedDate = ef.ModifiedDate,
                      Count = lecc.Count
                    };
      // Columns are filled by position: Id, Name, ModifiedDate, CompCount.
      foreach( var r in results )
        dt.Rows.Add( r.ExperiendId, r.ExperienceName, r.ModifiedDate, r.Count );

      return dt;
    }

    // Extract ProductionLayout.xml and return xmldocument. Note the following details.
    // 1) If .exp does not contain a ProductionLayout.xml, then will look for a layout.xml.
    // 2) If .exp does not contain either, will look for review.xml (if present).
    // 3) If the document does not have a 'Component' in the "//Component/Id" format, then this method
    //    will attempt to match this component name's to known model names.
    public static XmlDocument ExtractXmlPopulateIds( ApplicationDbContext context, string expFilePath, 
      string modelId, // optional
      bool compAxisRotToMatrix, // optional
      ref int componentModelIdAddedCount,
      ref int componentCount )
    {
      // Returns null when no XML entry exists or the entry fails to parse. In that case the ref
      // counters are left unchanged.
      XmlDocument doc = null;

      // Open the experience File.
      using( FileStream fs = new FileStream( expFilePath, FileMode.Open, FileAccess.Read, FileShare.Read ) )
      {
        // Decompress the zip archive.
        using( ZipArchive archive = new ZipArchive( fs, ZipArchiveMode.Read ) )
        {
          // Extract the contents of the ProductionLayout.xml or layout.xml entry.
          Stream layoutXml = TdpHelper.GetMemoryStreamForTdpContent( archive, "ProductionLayout.xml" );
          // This adds review.xml ahead of the generic .xml fallback, because design review
          // packages store their content under that name.
          if( layoutXml == null )
            layoutXml = TdpHelper.GetMemoryStreamForTdpContent( archive, "layout.xml" );
          if( layoutXml == null )
            layoutXml = TdpHelper.GetMemoryStreamForTdpContent( archive, "review.xml" );
          if( layoutXml == null )
          {
            // Try to find any xml entry.
            string xmlEntryName = (from a in archive.Entries
                                   where string.Compare( Path.GetExtension( a.Name ), ".xml", true ) == 0
                                   select a.Name).FirstOrDefault();
            if( xmlEntryName != null )
              layoutXml = TdpHelper.GetMemoryStreamForTdpContent( archive, xmlEntryName );
          }

          if( layoutXml != null )
          {
            try
            {
              doc = new XmlDocument() { XmlResolver = null };
              doc.Load( layoutXml );
            }
            catch( XmlException xe )
            {
              doc = null;
              UsageLogHelper.AddUsageLogEntry( "Experience", "ExtractXmlPopulateIds", false, (int)LogSeverity.Error, null, string.Format("[{0}]: {1}", xe.GetType().Name, xe.Message) );
            }
            finally
            {
              layoutXml.Dispose();
            }
          }
        }
      }

      // Each //Component element has a Name child or, as made here, a Name attribute. GUID is optional.
      if( doc != null)
      {
        foreach(XmlElement comp in doc.SelectNodes( "//Component" ))
        {
          // If present, get the 'GUID' element value.
          string compGuid = null;
          if( comp.SelectSingleNode("GUID") != null )
            compGuid = comp.SelectSingleNode("GUID").InnerText;

          // Extract the 'Name' element or attribute value.
          string compName = comp.SelectSingleNode( "Name" ) != null ? comp.SelectSingleNode( "Name" ).InnerText : comp.GetAttribute( "Name" );
            
          string compModelId = null;
          // Try to see if model id==compGuid. LPT's seem to use Guids for ids instead of their standard model ids.
          if (compGuid != null)
          {
            // A model id equal to the component GUID is preferred. Only when there is none does
            // the lookup fall back to the first model file with the same name.
            bool modelIdEqualsCompGuid = context.ModelFiles.Where( a => a.Id == compGuid ).Any();
            if (modelIdEqualsCompGuid)
              compModelId = compGuid;
          }

          // Name matching takes the first matching model file. If several models share a name,
          // which one is chosen depends on database order.
          if (compModelId == null)
            compModelId = context.ModelFiles.Where( a => a.Name == compName ).Select( a => a.Id ).FirstOrDefault();

          // If found a model id for this 'Name' component.
          if( compModelId != null )
          {
            // Add/Update the <Id> element.
            XmlElement idEle = doc.CreateElement( "Id" );
            idEle.InnerText = compModelId;
            // A new Id element is appended on every call. Any Id children already present are left
            // in place.
            comp.AppendChild( idEle );

            // Keep track of how many model ids we've added.
            componentModelIdAddedCount++;
          }

          // Keep track of how many components we've handled.
          componentCount++;

          // Orientation is written only when the caller asks for it and a model id was resolved.
          if (compAxisRotToMatrix && compModelId != null)
          {
            string matrixValStr = null;
            // Only the first 'Axis Rotation' value is used.
            string[] matrixValues = RendererRecommendationHelper.GetModelRendererRecommendationValues(context, compModelId, "Axis Rotation", true);
            if (matrixValues != null && matrixValues.Length > 0)
            {
              // Parse the 'Axis Rotation' as floats.
              float[] vec3 = new float[3];
              if (ParseAxisRotationPropertyValueAsFloats(matrixValues[0], ref vec3))
              {
                // rvt/ifc files designed in RH coordinate (y/z swapped), will have fwd imagine orientation.
                bool isLHS = false;

                // Calc the Rotation matrix from the PYR values.
                float[] matrix = CalcRotationMatrixFromAxisRotation(vec3, isLHS);

                // Write these 9 floats as a string.
                matrixValStr = string.Join(",", matrix.Select( a => a.ToString() ).ToArray() );
              }
            }

            if (matrixValStr != null)
            {
              // Add/Update the <ModelOrientation> element.
              XmlElement elem = doc.CreateElement("ModelOrientation");
              elem.InnerText = matrixValStr;
              comp.AppendChild(elem);
            }
          }
        }
      }

      return doc;
    }

    /// <summary>
    /// Returns true only when the string has exactly three comma-separated parts and each part
    /// parses as a float. Surrounding whitespace is trimmed, so "10, 20 ,30" gives [10,20,30]. On
    /// failure, vec3 may already be partly overwritten.
    /// </summary>
    public static bool ParseAxisRotationPropertyValueAsFloats(string axisRotStr, ref float[] vec3)
    {
      bool ok = true;

      // Extract the three floats.
      string[] ords = (from a in axisRotStr.Split(new char[] { ',' })
                       select a.Trim()).ToArray();

      // If have three floats and they're all valid floats...
      if (ords.Length == 3)
      {
        for (int i = 0; i < 3; i++)
        {
          // TryParse uses the current culture. On failure it writes 0 into the slot before the
          // loop stops.
          if (!float.TryParse(ords[i], out vec3[i]))
          {
            ok = false;
            break;
          }
        }
      }
      else
        ok = false;

      return ok;
    }

    /// <summary>
    /// vec3 holds x, y and z rotations in degrees. The result is the 3x3 rotation part of the
    /// matrix, flattened row by row. When lhs is true, the transpose is returned instead.
    /// </summary>
    public static float[] CalcRotationMatrixFromAxisRotation(float[] vec3, bool lhs)
    {
      // Calc the Rotation matrix from the PYR values.
      float pr = Convert.ToSingle(Math.PI / 180.0 * vec3[0]); // AxisRot.x is also called pitch (x-axis)
      // Degrees are converted to radians. Example: 90 becomes about 1.5708.
      float yr = Convert.ToSingle(Math.PI / 180.0 * vec3[1]); // AxisRot.y is also called yaw (y-axis)
      float rr = Convert.ToSingle(Math.PI / 180.0 * vec3[2]); // AxisRot.z is also called roll (z-axis)
      // CreateFromYawPitchRoll takes its arguments in yaw, pitch, roll order. That is why y is
      // passed first, then x, then z.
      Matrix4x4 matrix4x4 = Matrix4x4.CreateFromYawPitchRoll(yr, pr, rr);
      // Example: a rotation of 0,0,0 gives 1,0,0,0,1,0,0,0,1.
      float[] matrix = new float[] { matrix4x4.M11, matrix4x4.M12, matrix4x4.M13, matrix4x4.M21, matrix4x4.M22, matrix4x4.M23, matrix4x4.M31, matrix4x4.M32, matrix4x4.M33 };

      // If we have LHS coordinates, then use the transposed matrix.
      if (lhs)
        matrix = new float[] { matrix4x4.M11, matrix4x4.M21, matrix4x4.M31, matrix4x4.M12, matrix4x4.M22, matrix4x4.M32, matrix4x4.M13, matrix4x4.M23, matrix4x4.M33 };

      return matrix;
    }

    // Parse the specified layout.xml content to get a list of the components and their occurrences.
    public static bool GetComponentNameCountsFromXml( Stream layoutXml, ref Dictionary<string, Tuple<string, int>> dict )
    {
      // The dictionary is replaced even when parsing fails, so the caller always receives a
      // non-null, possibly empty, dictionary. Only XmlException leads to a false result; other
      // exceptions propagate.
      dict = new Dictionary<string, Tuple<string, int>>();
      bool ok = false;

      // Parse the xml to count the components.
      try
      {
        XmlDocument xDoc = new XmlDocument() { XmlResolver = null };
        xDoc.Load( layoutXml );
        dict = GetComponentNameCountsFromXml( xDoc );
        ok = true;
      }
      catch( XmlException )
      {
        ok = false;
      }

      return ok;
    }

    // Parse the specified layout.xml content to get a list of the components and their occurrences.
    public static Dictionary<string, Tuple<string, int>> GetComponentNameCountsFromXml( XmlDocument xDoc )
    {
      // Keys are component names. Each value holds the type and the number of occurrences.
      // Example: two "Pump" components give Pump -> (type, 2); the last one's type is kept.
      Dictionary<string, Tuple<string, int>> dict = new Dictionary<string, Tuple<string, int>>();

      foreach( XmlElement comp in xDoc.SelectNodes( "//Component" ) )
      {
        // Extract the 'Name' element value.
        string name = comp.SelectSingleNode( "Name" ).InnerText;

        // Determine the Qualified Type name.
        string type = comp.GetAttribute( "type", "http://www.w3.org/2001/XMLSchema-instance" );
        // The xsi:type attribute is checked first, then a plain type attribute. An empty result is
        // stored as null.
        if( string.IsNullOrEmpty( type ) )
          type = comp.GetAttribute( "type" );
        if( type == string.Empty )
          type = null;

        // Add/Update the cache.
        if( dict.ContainsKey( name ) )
        {
          dict[name] = new Tuple<string, int>( type, dict[name].Item2 + 1 );
        }
        else
          dict.Add( name, new Tuple<string, int>( type, 1 ) );
      }

      return dict;
    }

    /// <summary>
    /// Builds the populated layout XML for one experience and submits it for JT conversion. Returns
    /// the conversion job id. Returns -1 when the package is missing, the XML cannot be parsed, or
    /// submission fails.
    /// </summary>
    public static int SubmitProdOrDesRevExpForJtConversion( string expId, string baseUrl )
    {
      bool designReview = false;

      // Don't instantiate a single instance, so we can multi thread this call if required.
      string expType = null;
      // Each step uses its own short-lived context, so concurrent calls share no context.
      using ( var context = new ApplicationDbContext() )
        expType = context.ExperienceFiles.Where( a => a.Id == expId ).Select( a => a.Type ).FirstOrDefault();

      // Determine whether this is a design review experience.
      if( string.Compare( expType, "DesignReview", true ) == 0 )
      {
        designReview = true;
      }

      // Data area.
      string dataDir = ConfigurationManager.AppSettings["DataDir"];
      string outBaseDir = Path.Combine( dataDir, "OutputData", "ProductionLayout", "JT" );
      if( designReview )
        outBaseDir = Path.Combine( dataDir, "OutputData", "DesignReview", "JT" );

      // Create the temp exp data area.
      string tempId = Guid.NewGuid().ToString();
      string outId = tempId;
      string outDir = Path.Combine( outBaseDir, outId );
      if( !Directory.Exists( outDir ) )
        Directory.CreateDirectory( outDir );

      List<string> debugMessages = new List<string>();

      // Locate the input Snapshot .exp file by its id.
      VRData data = new VRData( Encoding.UTF8 );
      FileInfo expFileInfo = data.GetExperienceFile( expId );
      if( expFileInfo == null || !expFileInfo.Exists )
        return -1;
      string expFilePath = expFileInfo.FullName;

      // Extract the ProductionLayout.xml and populate its <Id> nodes.
      string modelRecord = null;
      string modelId = null;
      // Set to false, so this path never adds ModelOrientation elements to components.
      bool compAxisRotToMatrix = false;
      string prodOrDestLayoutXmlFilePath = Path.Combine( outDir, "ProductionLayout.xml" );
      if( designReview )
        prodOrDestLayoutXmlFilePath = Path.Combine( outDir, "DesignReview.xml" );
      using( ApplicationDbContext context = new ApplicationDbContext() )
      {
        // See if we have a model reference for the populated <Id> elements.
        modelId = context.ModelExperiences.Where( a => a.ExperienceId == expId ).Select( a => a.ModelId ).FirstOrDefault();
        int componentModelIdAddedCount = 0;
        int componentCount = 0;
        XmlDocument doc = ExtractXmlPopulateIds( context, expFilePath, modelId, compAxisRotToMatrix, ref componentModelIdAddedCount, ref componentCount );
        if( doc == null)
        {
          string errorMessage = string.Format( "Attempt to parse xml to add model ids failed for experience = {0}", expId );
          UsageLogHelper.AddUsageLogEntry("ExportExperienceAsJt", "ParseFail", false, (int)LogSeverity.Error, null, errorMessage);

          return -1;
        }

        // Example message: "Found 3 models for the 5 components".
        debugMessages.Add( string.Format( "Parse XML ok. Found {0} models for the {1} components", componentModelIdAddedCount, componentCount ) );

        // Write the modified XML file to the local file system.
        doc.Save( prodOrDestLayoutXmlFilePath );

        // The base model's name and orientation are passed as extra options only when the
        // experience is linked to a model that exists.
        if( modelId != null)
        {
          // Look for [Base]ModelName and [Base]ModelAxisRotation properties on the base model.
          ModelFile modelFile = context.ModelFiles.Where( a => a.Id == modelId ).FirstOrDefault();
          if( modelFile != null )
          {
            modelRecord = string.Format( "BaseModelId {0} BaseModelName \"{1}\"", modelFile.Id, modelFile.Name );

            string modelOrientation = null;
            string[] matrixValues = RendererRecommendationHelper.GetModelRendererRecommendationValues(context, modelFile.Id, "Axis Rotation", true);
            if (matrixValues != null && matrixValues.Length > 0)
            {
              // Parse the 'Axis Rotation' as floats.
              float[] vec3 = new float[3];
              if (ParseAxisRotationPropertyValueAsFloats(matrixValues[0], ref vec3))
              {
                // Only convert to LHS coordinates.
                bool isLHS = false;

                // Calc the Rotation matrix from the PYR values.
                float[] matrix = CalcRotationMatrixFromAxisRotation(vec3, isLHS);

                // Write these 9 floats as a string.
                modelOrientation = string.Join(",", matrix.Select( a => a.ToString() ).ToArray() );

                debugMessages.Add( string.Format( "Calculated (inverted) rotation matrix [{0}] from 'Axis Rotation' property '{1}'", modelOrientation, matrixValues[0] ) );
              }
              else
              {
                debugMessages.Add( string.Format( "Couldn't parse 'Axis Rotation' property value '{0}' found on base model {1} for experience {2}", matrixValues[0], modelFile.Id, expId ) );
              }
              // The raw property value is recorded even when it fails to parse.
              // BaseModelOrientation is added only when parsing succeeded.
              modelRecord += string.Format( " BaseModelAxisRotation \"{0}\"", matrixValues[0] );
            }
            else
            {
              debugMessages.Add( string.Format( "No 'Axis Rotation' property found on base model {0} for experience {1}", modelFile.Id, expId ) );
            }

            if (modelOrientation != null)
            {
              modelRecord += string.Format( " BaseModelOrientation \"{0}\"", modelOrientation );
            }
          }
        }
      } // End 'using'

      UsageLogHelper.AddUsageLogEntry( "ExportExperienceAsJt", "Parse", false, (int)LogSeverity.Error, null, string.Join( ". ", debugMessages ) );

      string outputGuid = null;
      // Use an additional db context to find an existing JT output id, or create a new one.
      using (var context = new ApplicationDbContext())
      {
          var eof = context.ExperienceOutputFiles.Where(a => a.ExperienceId == expId);
          // An existing JT output for this experience is reused, so reconversion targets the same
          // output id. Otherwise a new id is generated.
          var outputs = eof.SelectMany(eoq => context.OutputFiles.Where(ofq => ofq.Id == eoq.OutputId && ofq.Type == "JT"), (eoq, ofq) => ofq.Id);
          outputGuid = outputs.FirstOrDefault();
          if (outputGuid == null)
          {
              outputGuid = Guid.NewGuid().ToString();
          }
      }

      // Get the installation directory, which is used by the client code.
      string inst = ConfigurationManager.AppSettings["InstDir"];

      int jobId = -1;
      string tpmProcess = "ProductionLayoutExport";
      StringBuilder sb = new StringBuilder();
      sb.AppendFormat( "ServerUrl \"{0}\"", baseUrl );
      sb.AppendFormat( " ExperienceId {0}", expId );
      sb.AppendFormat( " ExperienceType {0}", expType );
      sb.AppendFormat( " OutputId {0}", outputGuid );
      // Trailing backslashes are removed because these paths are written inside quotes. Under
      // Windows command-line parsing, a backslash directly before a closing quote would escape it.
      inst = inst.TrimEnd( '\\' );
      dataDir = dataDir.TrimEnd( '\\' );
      sb.AppendFormat( " TesInstDir \"{0}\"", inst );
      sb.AppendFormat( " TesDataDir \"{0}\"", dataDir );
      if( modelRecord != null )
        sb.Append( " " + modelRecord );

      string tpmOptions = sb.ToString();
      // On failure jobId stays -1. The input record and conversion log are still written below.
      if( !FileConversionHelper.SubmitFileToTpm( prodOrDestLayoutXmlFilePath, tpmProcess, tpmOptions, null, out jobId ) )
      {
        UsageLogHelper.AddUsageLogEntry( "TpmJobSubmission", "Error", false, (int)LogSeverity.Error, null, string.Format("File {0} (Id={1})", Path.GetFileName(prodOrDestLayoutXmlFilePath), tempId) );
      }
      else
      {
        UsageLogHelper.AddUsageLogEntry( "TpmJobSubmission", "Success", false, (int)LogSeverity.Error, null, string.Format("File {0} (Id={1}) TPM JobId={2}, TPMProcess={3}, TPMOptions={4}", Path.GetFileName(prodOrDestLayoutXmlFilePath), tempId, jobId, tpmProcess, tpmOptions) );
      }

      string source = null;
      string tpmInputId = null;

      // Create the TPM input record for this conversion.
      using( ApplicationDbContext context = new ApplicationDbContext() )
      {
        TpmInputInfo tpmInputInfo = new TpmInputInfo()
        {
          Id = Guid.NewGuid().ToString(),
          Description = string.Format( "{0} \"{1}\" with ModelId \"{2}\"", designReview ? "Design Review" : "Production Layout", expId, modelId ),
          RequestDateTime = DateTime.Now
        };
        context.TpmInputInfo.Add( tpmInputInfo );
        context.SaveChanges();
        tpmInputId = tpmInputInfo.Id;
      }

      // Look up who should be notified by email.
      string email = null;
      using( ApplicationDbContext context = new ApplicationDbContext() )
      {
        StringBuilder emails = new StringBuilder();
        string settingValue = null;
        // The email stays empty when the setting is absent or null.
        if( TesSettingsHelper.GetValueByName( context, "EmailNotification_ProductionLayoutJt", ref settingValue ) && settingValue != null )
          emails.Append( settingValue );
        email = emails.ToString();
      }

      // Add database log entry.
      string input = null;
      // source and input are always null on this path.
      FileConversionHelper.CreateFileConversionLog( DateTime.Now, tpmInputId, outputGuid, jobId, tpmProcess, tpmOptions, source, input, email );

      return jobId;
    }

    /// <summary>
    /// Creates a factory layout package holding one layout.xml entry, registers it in the database,
    /// links the existing models to it, and returns the new id through expId. The method always
    /// returns true; failures surface as exceptions.
    /// </summary>
    public static bool CreateFactoryLayoutExperience( string name, string desc, string[] modelIds, bool addComponents, List<KeyValuePair<string, string>> properties, ref string expId )
    {
      // Get the data directory.
      string inst = ConfigurationManager.AppSettings["DataDir"];
      string extractDestFolder = Path.Combine(inst, "ExperienceData");

      string expType = "FactoryLayout";

      // A null name gets a timestamped default. Any name not already starting with "Factory
      // Layout" (case-insensitive) is prefixed with it.
      if( name == null )
        name = string.Format( "Factory Layout - {0}", DateTime.Now.ToString( "yyyyMMdd_HHmmss" ) );
      if( !name.StartsWith( "Factory Layout", StringComparison.InvariantCultureIgnoreCase ) )
        name = string.Format( "Factory Layout - {0}", name );

      // Keep generating Guids until we get one that doesn't already exist as a folder name.
      string id = null;
      string experienceDestFolder;
      // The GUID is retried until no folder with that name exists, so the folder name can serve as
      // the experience id.
      bool idExists = false;
      do
      {
        id = Guid.NewGuid().ToString();
        experienceDestFolder = Path.Combine( extractDestFolder, id );
        idExists = Directory.Exists( experienceDestFolder );
      }
      while( idExists );

      // Create this new folder.
      Directory.CreateDirectory( experienceDestFolder );

      // Create the document, but don't save it yet.
      XmlDocument doc = new XmlDocument();
      XmlElement root = doc.CreateElement("layout");
      doc.AppendChild(root);
      XmlNode nameNode = XmlHelper.CreateElement(doc, "name", name);
      XmlNode descNode = XmlHelper.CreateElement(doc, "description", desc);
      root.AppendChild(nameNode);
      root.AppendChild(descNode);

      if( addComponents )
      {
        using( ApplicationDbContext context = new ApplicationDbContext() )
        {
          // A null modelIds throws here when addComponents is true. Ids with no matching model
          // file produce no component.
          foreach( var modelId in modelIds )
          {
            // Add a non-nested 'new' component for each model.
            string compNameAttr = context.ModelFiles.Where( a => a.Id == modelId ).Select( a => a.Name ).FirstOrDefault();
            var q = from fc in context.FolderContents
                    from f in context.Folders
                    where fc.ContentId == modelId && f.Id == fc.FolderId
                    select f.Name;
            // The owner is the name of the first folder that contains the model. It is null when
            // the model is in no folder.
            string compOwnerAttr = q.FirstOrDefault();

            if( compNameAttr != null )
            {
              string nameAttr = compNameAttr;
              string typeAttr = "movable";
              string ownerAttr = compOwnerAttr;
              string positionAttr = "0,0,0";
              // The orientation attribute holds six values, all zero.
              string orientationAttr = "0.00000000,0.00000000,0.00000000,0.0000000000,-0.0000000000,0.0000000000";
              string statusAttr = "New";
              string stationAttr = "ABC123";

              XmlNode compNode = doc.CreateElement( "Component" );
              root.AppendChild( compNode );
              compNode.Attributes.Append( XmlHelper.CreateAttribute( doc, "Name", nameAttr ) );
              compNode.Attributes.Append( XmlHelper.CreateAttribute( doc, "Type", typeAttr ) );
              compNode.Attributes.Append( XmlHelper.CreateAttribute( doc, "Owner", ownerAttr ) );
              compNode.Attributes.Append( XmlHelper.CreateAttribute( doc, "Position", positionAttr ) );
              compNode.Attributes.Append( XmlHelper.CreateAttribute( doc, "Orientation", orientationAttr ) );
              compNode.Attributes.Append( XmlHelper.CreateAttribute( doc, "Status", statusAttr ) );
              compNode.Attributes.Append( XmlHelper.CreateAttribute( doc, "Station", stationAttr ) );
            }
          }
        }
      }

      // Write the file to this folder.
      string layoutXmlFilePath = Path.Combine( experienceDestFolder, "layout.xml" );
      string layoutXmlFileContent = XmlHelper.WriteXmlToString( doc, Encoding.UTF8 );
      // Saved as layout.xml so the package readers find it through their layout.xml fallback.
      File.WriteAllText( layoutXmlFilePath, layoutXmlFileContent, Encoding.UTF8 );

      // Create the experience zip archive, which should always end in .exp.
      // Call 'Close' or set 'leaveOpen to false when you're finished writing to the underlying stream.
      string expFilePath = Path.Combine( experienceDestFolder, "ProductionLayout.exp" );
      // The package ends up holding only the XML entry. The loose XML file is deleted afterwards,
      // so the folder keeps only the .exp file.
      using( FileStream fs = new FileStream( expFilePath, FileMode.Create, FileAccess.Write, FileShare.None ) )
      {
        using( ZipArchive archive = new ZipArchive( fs, ZipArchiveMode.Create ) )
        {
          archive.CreateEntryFromFile( layoutXmlFilePath, Path.GetFileName( layoutXmlFilePath ) );
        }
      }
      File.Delete( layoutXmlFilePath );

      // Create the database entry for this new 'Factory Layout' experience.
      using( ApplicationDbContext context = new ApplicationDbContext() )
      {
        // FileInfo is read after the archive stream has closed, so FileSize reflects the finished
        // zip.
        FileInfo efi = new FileInfo( expFilePath );
        ExperienceFile ef = new ExperienceFile()
        {
          Id = id,
          Name = name,
          Type = expType,
          Description = desc,
          CreatedDate = efi.CreationTime,
          ModifiedDate = efi.LastWriteTime,
          FileSize = efi.Length
        };
        // The ExperienceFile row is saved before the links are added. ModelExperience rows refer
        // to its id.
        context.ExperienceFiles.Add( ef );
        context.SaveChanges();

        // Unknown model ids are skipped without error; a null modelIds (the guide actions) links none.
        foreach( var modelId in modelIds ?? new string[0] )
        {
          // Make sure the model id exists.
          if( context.ModelFiles.Any( a => a.Id == modelId ) )
          {
            // Create an entry for all experiences created for this model.
            ModelExperience me = new ModelExperience()
            {
              ModelId = modelId,
              ExperienceId = ef.Id
            };
            context.ModelExperiences.Add( me );
          }
        }

        context.SaveChanges();

        // Store any additional properties supplied by the caller.
        RendererRecommendationHelper.UpdateExperienceRendererRecommendations( context, ef.Id, properties, true );
      }

      expId = id; // extract and return the 'id' created.

      return true;
    }

    /// <summary>
    /// Same steps as CreateFactoryLayoutExperience, but the name prefix is "Design Review" and the
    /// content is stored as review.xml. That entry name is what ExtractXmlPopulateIds and
    /// ReadComponentNamesCountsFromDesignReviewFile look for.
    /// </summary>
    public static bool CreateDesignReviewExperience( string name, string desc, string[] modelIds, bool addComponents, List<KeyValuePair<string, string>> properties, ref string expId )
    {
      // Get the data directory.
      string inst = ConfigurationManager.AppSettings["DataDir"];
      string extractDestFolder = Path.Combine(inst, "ExperienceData");

      string expType = "DesignReview";

      // A null name gets a timestamped default. Any name not already starting with "Design Review"
      // (case-insensitive) is prefixed with it.
      if( name == null )
        name = string.Format( "Design Review - {0}", DateTime.Now.ToString( "yyyyMMdd_HHmmss" ) );
      if( !name.StartsWith( "Design Review", StringComparison.InvariantCultureIgnoreCase ) )
        name = string.Format( "Design Review - {0}", name );

      // Keep generating Guids until we get one that doesn't already exist as a folder name.
      string id = null;
      string experienceDestFolder;
      bool idExists = false;
      do
      {
        id = Guid.NewGuid().ToString();
        experienceDestFolder = Path.Combine( extractDestFolder, id );
        idExists = Directory.Exists( experienceDestFolder );
      }
      while( idExists );

      // Create this new folder.
      Directory.CreateDirectory( experienceDestFolder );

      // Create the document, but don't save it yet.
      XmlDocument doc = new XmlDocument();
      XmlElement root = doc.CreateElement("layout");
      doc.AppendChild(root);
      XmlNode nameNode = XmlHelper.CreateElement(doc, "name", name);
      XmlNode descNode = XmlHelper.CreateElement(doc, "description", desc);
      root.AppendChild(nameNode);
      root.AppendChild(descNode);

      if( addComponents )
      {
        using( ApplicationDbContext context = new ApplicationDbContext() )
        {
          foreach( var modelId in modelIds )
          {
            // Add a non-nested 'new' component for each model.
            string compNameAttr = context.ModelFiles.Where( a => a.Id == modelId ).Select( a => a.Name ).FirstOrDefault();
            var q = from fc in context.FolderContents
                    from f in context.Folders
                    where fc.ContentId == modelId && f.Id == fc.FolderId
                    select f.Name;
            string compOwnerAttr = q.FirstOrDefault();

            if( compNameAttr != null )
            {
              string nameAttr = compNameAttr;
              string typeAttr = "movable";
              string ownerAttr = compOwnerAttr;
              string positionAttr = "0,0,0";
              string orientationAttr = "0.00000000,0.00000000,0.00000000,0.0000000000,-0.0000000000,0.0000000000";
              string statusAttr = "New";
              string stationAttr = "ABC123";

              XmlNode compNode = doc.CreateElement( "Component" );
              root.AppendChild( compNode );
              compNode.Attributes.Append( XmlHelper.CreateAttribute( doc, "Name", nameAttr ) );
              compNode.Attributes.Append( XmlHelper.CreateAttribute( doc, "Type", typeAttr ) );
              compNode.Attributes.Append( XmlHelper.CreateAttribute( doc, "Owner", ownerAttr ) );
              compNode.Attributes.Append( XmlHelper.CreateAttribute( doc, "Position", positionAttr ) );
              compNode.Attributes.Append( XmlHelper.CreateAttribute( doc, "Orientation", orientationAttr ) );
              compNode.Attributes.Append( XmlHelper.CreateAttribute( doc, "Status", statusAttr ) );
              compNode.Attributes.Append( XmlHelper.CreateAttribute( doc, "Station", stationAttr ) );
            }
          }
        }
      }

      // Write the file to this folder.
      string reviewXmlFilePath = Path.Combine( experienceDestFolder, "review.xml" );
      string reviewXmlFileContent = XmlHelper.WriteXmlToString( doc, Encoding.UTF8 );
      File.WriteAllText( reviewXmlFilePath, reviewXmlFileContent, Encoding.UTF8 );

      // Create the experience zip archive, which should always end in .exp.
      // Call 'Close' or set 'leaveOpen to false when you're finished writing to the underlying stream.
      string expFilePath = Path.Combine( experienceDestFolder, expType + ".exp" );
      using( FileStream fs = new FileStream( expFilePath, FileMode.Create, FileAccess.Write, FileShare.None ) )
      {
        using( ZipArchive archive = new ZipArchive( fs, ZipArchiveMode.Create) )
        {
          archive.CreateEntryFromFile( reviewXmlFilePath, Path.GetFileName( reviewXmlFilePath ) );
        }
      }
      File.Delete( reviewXmlFilePath );

      // Create the database entry for this new 'Design Review' experience.
      using( ApplicationDbContext context = new ApplicationDbContext() )
      {
        FileInfo efi = new FileInfo( expFilePath );
        ExperienceFile ef = new ExperienceFile()
        {
          Id = id,
          Name = name,
          Type = expType,
          Description = desc,
          CreatedDate = efi.CreationTime,
          ModifiedDate = efi.LastWriteTime,
          FileSize = efi.Length
        };
        context.ExperienceFiles.Add( ef );
        context.SaveChanges();

        foreach( var modelId in modelIds )
        {
          // Make sure the model id exists.
          if( context.ModelFiles.Any( a => a.Id == modelId ) )
          {
            // Create an entry for all experiences created for this model.
            ModelExperience me = new ModelExperience()
            {
              ModelId = modelId,
              ExperienceId = ef.Id
            };
            context.ModelExperiences.Add( me );
          }
        }

        context.SaveChanges();

        // Store any additional properties supplied by the caller.
        RendererRecommendationHelper.UpdateExperienceRendererRecommendations( context, ef.Id, properties, true );
      }

      expId = id; // extract and return the 'id' created.

      return true;
    }
    
    /// <summary>
    /// Creates a guide package holding a single Guide.xml with only a name and description. The
    /// name is not prefixed or defaulted. The new id is not returned to the caller.
    /// </summary>
    public static bool CreateGuideExperience( string name, string desc, string[] modelIds, List<KeyValuePair<string, string>> properties )
    {
      // Get the data directory.
      string inst = ConfigurationManager.AppSettings["DataDir"];
      string extractDestFolder = Path.Combine(inst, "ExperienceData");

      string expType = "Guide";

      // Keep generating Guids until we get one that doesn't already exist as a folder name.
      string id = null;
      string experienceDestFolder;
      bool idExists = false;
      do
      {
        id = Guid.NewGuid().ToString();
        experienceDestFolder = Path.Combine( extractDestFolder, id );
        idExists = Directory.Exists( experienceDestFolder );
      }
      while( idExists );

      // Create this new folder.
      Directory.CreateDirectory(experienceDestFolder);

      // Create the document, but don't save it yet.
      XmlDocument doc = new XmlDocument();
      // Element names here are capitalised (Guide, Name, Description), unlike the lowercase layout
      // and review documents.
      XmlElement root = doc.CreateElement("Guide");
      doc.AppendChild(root);
      XmlNode nameNode = XmlHelper.CreateElement(doc, "Name", name);
      XmlNode descNode = XmlHelper.CreateElement(doc, "Description", desc);
      root.AppendChild(nameNode);
      root.AppendChild(descNode);

      // Write the file to this folder.
      string guideXmlFilePath = Path.Combine( experienceDestFolder, "Guide.xml" );
      string guideXmlFileContent = XmlHelper.WriteXmlToString( doc, Encoding.UTF8 );
      File.WriteAllText( guideXmlFilePath, guideXmlFileContent, Encoding.UTF8 );

      // Create the experience zip archive, which should always end in .exp.
      // Call 'Close' or set 'leaveOpen to false when you're finished writing to the underlying stream.
      string expFilePath = Path.Combine( experienceDestFolder, expType + ".exp" );
      using ( FileStream fs = new FileStream(expFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
      {
        using ( ZipArchive archive = new ZipArchive(fs, ZipArchiveMode.Create) )
        {
          archive.CreateEntryFromFile( guideXmlFilePath, Path.GetFileName( guideXmlFilePath ) );
        }
      }
      File.Delete( guideXmlFilePath );

      // Create the database entry for this new 'Guide' experience.
      using( ApplicationDbContext context = new ApplicationDbContext() )
      {
        FileInfo efi = new FileInfo( expFilePath );
        ExperienceFile ef = new ExperienceFile()
        {
          Id = id,
          Name = name,
          Type = expType,
          Description = desc,
          CreatedDate = efi.CreationTime,
          ModifiedDate = efi.LastWriteTime,
          FileSize = efi.Length
        };
        context.ExperienceFiles.Add( ef );
        context.SaveChanges();

        foreach( var modelId in modelIds )
        {
          // Make sure the model id exists.
          if( context.ModelFiles.Any( a => a.Id == modelId ) )
          {
            // Create an entry for all experiences created for this model.
            ModelExperience me = new ModelExperience()
            {
              ModelId = modelId,
              ExperienceId = ef.Id
            };
            context.ModelExperiences.Add( me );
          }
        }

        context.SaveChanges();

        // Store any additional properties supplied by the caller.
        RendererRecommendationHelper.UpdateExperienceRendererRecommendations( context, ef.Id, properties, true );
      }

      return true;
    }
    
    /// <summary>
    /// Creates a checklist template under MultiUserSessionData/Templates in its own GUID folder,
    /// holding ChecklistTemplate.zip. Returns true; failures surface as exceptions.
    /// </summary>
    public static bool CreateChecklistTemplate( string name, string shortDesc, string fullDesc, string authorId, string authorName )
    {
      string expType = "Checklist";

      // Create the data area if need be.
      var dataDir = ConfigurationManager.AppSettings["DataDir"];
      var destFolder = Path.Combine(Path.Combine(dataDir, "MultiUserSessionData"), "Templates");
      // The Templates folder is created on first use.
      if( !Directory.Exists( destFolder ) )
        Directory.CreateDirectory( destFolder );

      // create unique GUID and check for existing file. try again if files exists.
      string id = null;
      string template_content_path = null;
      bool idExists = false;
      do
      {
        id = Guid.NewGuid().ToString();
        template_content_path = Path.Combine( destFolder, id );
        idExists = Directory.Exists( template_content_path );
      }
      while( idExists );

      // Create the checklist folder, which acts as a unique 'key'.
      Directory.CreateDirectory( template_content_path );

      // Create the xml file needed for this checklist template.
      XmlDocument doc = new XmlDocument();
      XmlElement root = doc.CreateElement( "ChecklistTemplate" );
      doc.AppendChild( root );
      XmlNode nameNode = XmlHelper.CreateElement( doc, "Name", name );
      XmlNode summaryNode = XmlHelper.CreateElement( doc, "Summary", shortDesc );
      // fullDesc is stored only inside the XML. The database row keeps shortDesc as its
      // Description.
      XmlNode descriptionNode = XmlHelper.CreateElement( doc, "Description", fullDesc );
      root.AppendChild( nameNode );
      root.AppendChild( summaryNode );
      root.AppendChild( descriptionNode );

      // Write the file to this folder, and write it to disk.
      var checklistXmlPath = Path.Combine(template_content_path, "ChecklistTemplate.xml");
      var xmlStr = XmlHelper.WriteXmlToString( doc, Encoding.UTF8 );
      File.WriteAllText( checklistXmlPath, xmlStr, Encoding.UTF8 );

      // Create the template zip archive.
      string checklistFilePath = Path.Combine( template_content_path, "ChecklistTemplate.zip" );
      using( FileStream fs = new FileStream( checklistFilePath, FileMode.Create, FileAccess.Write, FileShare.None ) )
      {
        using( ZipArchive archive = new ZipArchive( fs, ZipArchiveMode.Create ) )
        {
          archive.CreateEntryFromFile( checklistXmlPath, Path.GetFileName( checklistXmlPath ) );
        }
      }
      // The loose XML file is deleted after zipping, so only ChecklistTemplate.zip remains in the
      // folder.
      File.Delete( checklistXmlPath );

      // Create the database entry for this new 'Checklist' template.
      using( ApplicationDbContext context = new ApplicationDbContext() )
      {
        FileInfo cfi = new FileInfo(checklistFilePath);
        TemplateFile cf = new TemplateFile()
        {
          Id = id,
          Name = name,
          Type = expType,
          Description = shortDesc,
          CreatedDate = cfi.CreationTime,
          ModifiedDate = cfi.LastWriteTime,
          FileSize = cfi.Length,
          AuthorUserId = authorId,
          AuthorName = authorName
        };
        context.TemplateFiles.Add( cf );
        context.SaveChanges();
      }

      return true;
    }

    // Read the names of the components referenced in the specified Design Review .exp file.
    public static void ReadComponentNamesCountsFromDesignReviewFile( string expFilePath, out List<string> referencedModelNames )
    {
      // Distinct component names in document order. The list is empty when no XML entry is found
      // or parsing fails.
      referencedModelNames = new List<string>();

      // Open the experience File.
      using( FileStream fs = new FileStream( expFilePath, FileMode.Open, FileAccess.Read, FileShare.Read ) )
      {
        // Decompress the zip archive.
        using( ZipArchive archive = new ZipArchive( fs, ZipArchiveMode.Read ) )
        {
          // Extract the contents of the review.xml entry.
          Stream layoutXml = TdpHelper.GetMemoryStreamForTdpContent( archive, "review.xml" );
          // Only review.xml or the first .xml entry is tried. ProductionLayout.xml and layout.xml
          // are not looked up by name here.
          if( layoutXml == null )
          {
            // Try to find any xml entry.
            string xmlEntryName = (from a in archive.Entries
                                   where string.Compare( Path.GetExtension( a.Name ), ".xml", true ) == 0
                                   select a.Name).FirstOrDefault();
            if( xmlEntryName != null )
              layoutXml = TdpHelper.GetMemoryStreamForTdpContent( archive, xmlEntryName );
          }

          XmlDocument doc = null;
          if ( layoutXml != null )
          {
            try
            {
              doc = new XmlDocument() { XmlResolver = null };
              doc.Load( layoutXml );
            }
            catch( XmlException xe )
            {
              doc = null;
              UsageLogHelper.AddUsageLogEntry( "Experience", "ReadComponentNamesCountsFromDesignReviewFile", false, (int)LogSeverity.Error, null, string.Format("[{0}]: {1}", xe.GetType().Name, xe.Message) );
            }
            finally
            {
              layoutXml.Dispose();
            }
          }

          if( doc != null )
          {
            // Each Component has a Name child or a Name attribute. Duplicate names are kept only once.
            foreach( XmlElement comp in doc.SelectNodes( "//Component" ) )
            {
              // Extract the 'Name' element or attribute value.
              string value = comp.SelectSingleNode( "Name" ) != null ? comp.SelectSingleNode( "Name" ).InnerText : comp.GetAttribute( "Name" );

              // Add/Update the cache.
              if( !referencedModelNames.Contains( value ) )
                referencedModelNames.Add( value );
            }
          }
        }
      }
    }

    public static string[] GetExpectedExperienceTypeNames()
    {
        // These are display names with spaces. The Type values stored by the create methods, such
        // as "FactoryLayout" and "DesignReview", have none.
        var expTypes = new[]{"Snapshot", "Staged Build", "Animation", "PMI", "Factory Layout", "Design Review", "Ungroup", "Waypoints"};

        return expTypes;
    }
  }
}
