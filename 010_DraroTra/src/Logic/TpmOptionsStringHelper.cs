using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DraroTra.Logic
{
    public static class TpmOptionsStringHelper
    {

        public static string GenerateAccordionHtml(string elemId, string collapseId, string headerText, string bodyHtml)
        {
            var html = $@"
<div class='panel panel-default'>
  <div class='panel-heading' role='tab' id='heading_{collapseId}'>
    <h4 class='panel-title'>
      <a class='accordion-toggle2' data-toggle='collapse' data-parent='#{elemId}' href='#{collapseId}' aria-controls='{collapseId}'>{headerText}</a>
    </h4>
  </div>
  <div id='{collapseId}' class='panel-collapse collapse' role='tabpanel' aria-labelledby='heading_{collapseId}'>
    <div class='panel-body'>{bodyHtml}</div>
  </div>
</div>";

            // Remove spaces and newline chars to make HTML easier to examine and compare.
            return html.Replace("  ", "").Replace("> <", "><").Replace("\r\n", "").Replace("\n", "");
        }

        public static string GenerateDefaultProcHtmlAccordionHtmlMarkup(string elemId, string textAreaId)
        {
            StringBuilder sbOut = new StringBuilder();
            sbOut.Append($"<div class='panel-group' id='{elemId}' role='tablist' aria-multiselectable='true'>");

            // Should we use url suffixes for /ARWebServer/? (should always be true for on-prem servers)
            bool useArWebServerUrlSuffix = true;

            //==========================================
            //  optimize.assemblyGeo.optimizeQuads
            //==========================================

            // Get defaults for axis rotation settings
            float defaultAxisX = 90f;
            float defaultAxisY = 0f;
            float defaultAxisZ = 0f;
            using (EFContext.Application.ApplicationDbContext context = new EFContext.Application.ApplicationDbContext())
            {
                var settingValStr = context.DefaultRendererRecommendations.Where(a => a.Name.Equals("Axis Rotation"))
                                                                          .Select(a => a.Value)
                                                                          .FirstOrDefault();
                if (settingValStr != null)
                {
                    var settingValArr = settingValStr.Split(',');
                    if (settingValArr.Length == 3)
                    {
                        float.TryParse(settingValArr[0], out defaultAxisX);
                        float.TryParse(settingValArr[1], out defaultAxisY);
                        float.TryParse(settingValArr[2], out defaultAxisZ);
                    }
                }
            }

            var optAssyGeoOptQuadsHtml = $@"
<p>If 'Output as quads' is enabled then the data will be read to and written as quads where possible. All of the other settings in this section relate to quadding. This currently limits the type of optimizations that can be performed. Decimation and shrink-wrapping for instance won't be performed if this is enabled leading to 'larger' output files. Quadded data may be beneficial for FEA modelling</p>
<div class='form-group'>
  <label>Output as quads</label>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetOutputAsQuads'> Output as quads
    </label>
  </div>
</div>

<div class='form-group'>
  <label>Linear tolerance</label>
  <p>The maximum distance allowed between the original surface and that of the resultant faceted surface. A larger sphere for instance would have more facets than a smaller one. Setting a larger value can result in a coarser mesh and reduced size. If not set a default value (2.5mm) is used. To disable this (and rely on only angular tolerance etc) set value to -1.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetQuadsLinearTol'> Set linear tolerance (mm)
    </label>
  </div>
  <input id='optQuadsLinearTol' class='form-control' type='number' min='0.001' step='0.001' value='2.5' />
  <p>Allow the linear tolerance to scale with the edge length of the original BREP surface (linear tolerance = linear tolerance value * BREP edge length). Essentially this allows a higher number of smaller facets to be used to describe finer details of the original surface (and vice versa). If enabled consider reducing the (previously absolute) linear tolerance value by at least half as a starting point.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetQuadsLinearTolRelative' checked> Use relative values for linear tolerances
    </label>
  </div>
</div>

<div class='form-group'>
  <label>Angular tolerance</label>
  <p>The maximum angle allowed between the original surface and that of the resultant faceted surface. A larger sphere for instance would have the same number facets as a smaller one. Setting a larger value can result in a coarser mesh and reduced size. If not set a default value (26.5 degress) is used. To disable this (and rely on only linear tolerance etc) set value to -1.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetQuadsAngularTol'> Set angular tolerance (deg)
    </label>
  </div>
  <input id='optQuadsAngularTol' class='form-control' type='number' min='0.001' step='0.001' value='26.5' />
</div>

<div class='form-group'>
  <label>Minimum size</label>
  <p>The minimum edge length (where possible) for all facets in the resultant faceted surface. Setting a larger value can result in a coarser mesh and reduced size. If not set a default value (linearTol * 0.1) is used. For instance if we'd not changed the linear tolerance above from its default value of 2.5mm then the minimum size value used is 0.25mm. </p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetQuadsMinSize'> Set minimum size (mm)
    </label>
  </div>
  <input id='optQuadsMinSize' class='form-control' type='number' min='0.001' step='0.001' value='5' />
  <p>Allow the minimum size to scale with the edge length of the original BREP surface (min size = min size value * BREP edge length). Essentially this allows a higher number of smaller facets to describe finer details of the original surface (and vice versa). If enabled consider reducing the (previously absolute) minimum size value by at least half as a starting point.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetQuadsMinSizeRelative' checked> Use relative values for minimum size
    </label>
  </div>
</div>

<div class='form-group'>
  <label>UV mapping</label>
  <p>Generate UV values for texture mapping by projecting the 3D model's surface onto a 2D plane. The margin is the gap left between separate UV islands to allow for convenient selection of faces while applying textures.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetQuadsUvMargin'> Generate UVs
    </label>
  </div>
  <input id='optQuadsUvMargin' class='form-control' type='number' min='0.001' step='0.001' value='0.01' />
</div>";
            sbOut.Append(GenerateAccordionHtml(elemId, "collapse1", "Optimization - Quadding", optAssyGeoOptQuadsHtml));

            //===============================================
            //  optimize.assemblyGeo.optimizeDecimation
            //===============================================
            var optAssyGeoOptDecHtml = $@"
<p>Models are tessellated into triangles during processing. Reducing the number of triangles in models (decimation) improves the visualization performance.</p>
<div class='alert alert-warning' role='alert' data-show-warning-if='quads' style='display: none'>
  <strong>Warning!</strong> Decimation won't be used since 'OutputAsQuads' is enabled.
</div>


<div class='form-group'>
  <label>Decimation tolerance</label>
  <p>Value in millimenteres that the decimated mesh is allowed to deviate from the original by. Larger (looser) tolerance values allow more triangles to be removed at the expense of accuracy.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetTol' checked> Set decimation tolerance (mm)
    </label>
  </div>
  <input id='optTol' class='form-control' type='number' min='0.01' step='0.01' value='0.7'/>
</div>
<div class='form-group'>
  <label>Decimation tolerance by fraction</label>
  <p>Value is the fraction of bounding box length (between 0 and 1) that the decimated mesh is allowed to deviate from the original. Larger (looser) tolerance values allow more triangles to be removed at the expense of accuracy.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetTolFrac'> Set decimation tolerance fraction
    </label>
  </div>
  <input id='optTolFrac' class='form-control' type='number' min='0.001' max='0.999' step='0.01' value='0.01'/>
</div>
<div class='form-group'>
  <label>Decimation target</label>
  <p>Decimation target is the target percentage for remaining triangles. Setting this high can speed up processing time.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetDec' checked> Set target decimation percentage
    </label>
  </div>
  <input id='optDec' class='form-control' type='number' min='1' max='100' step='1' value='5' />
</div>
<div class='form-group'>
  <label>Triangle threshold for decimation</label>
  <p>Smaller models often don't require optimization, if a threshold is specified then only models with more triangles than the threshold will be optimized (unless other options force optimization to run anyway). Without a threshold set optimisation will be ran as per other optimization settings.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetTriangleThreshold' checked> Set triangle threshold for decimation
    </label>
  </div>
  <input id='optTriangleThreshold' class='form-control' type='number' min='1000' step='10000' value='500000' />
</div>";
            sbOut.Append(GenerateAccordionHtml(elemId, "collapse2", "Optimization - Decimation", optAssyGeoOptDecHtml));

            //===============================================
            //  optimize.assemblyGeo.optimizeRemeshing
            //===============================================
            var optAssyGeoOptRemesh = $@"
<p>Models are tessellated into triangles during processing. Repair and re-mesh those triangles if required.</p>
<div class='alert alert-warning' role='alert' data-show-warning-if='quads' style='display: none'>
  <strong>Warning!</strong> Repair and re-meshing won't be used since 'OutputAsQuads' is enabled.
</div>
<div class='form-group'>
  <label>Regenerate normals</label>
  <p>Regenerate the vertex normals for all faceted solids. Any adjacent facets whose plane normals differ by less than angle supplied (in degrees) will be considered to be part of the same surface.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetRegenNormalsAngle'> Set regen normals angle (degrees)
    </label>
  </div>
  <input id='optRegenNormalsAngle' class='form-control' type='number' min='-89.9' max='89.9' step='0.1' value='2'/>
</div>
<div class='form-group'>
  <label>Heal: Triangle orientations</label>
  <p>Attempt to fix orientation problems in solids. Triangles oriented incorrectly can appear invisible under single sided rendering.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetHealOrientations'> Fix triangle orientations
    </label>
  </div>
</div>
<div class='form-group'>
  <label>Heal: Self intersections</label>
  <p>Attempt to remove self intersections from solids. Using this option in addition to 'combine' with ignore colours and solids can merge a set of assembled parts/solids into single solids, removing the interfacing surfaces.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetHealSelfIntersections'> Fix self intersections
    </label>
  </div>
</div>
<div class='form-group'>
  <label>Heal: Close gaps</label>
  <p>Attempt to close gaps within solids. Be aware that this may add triangles across a large distance, resulting in unwanted artifacts depending on the source data. Note that this is similar but not identical to 'fill holes'.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetHealCloseGaps'> Close gaps
    </label>
  </div>
</div>
<div class='form-group'>
  <label>Fill holes</label>
  <p>Fill holes in geometry. This currently removes small holes as well as gaps caused by misalignment between edges and missing triangles. The settings are currently hardcoded which likely prevents the removal of all holes (as thought of in an engineering perspective) in general. Note that this is similar but not identical to 'heal close gaps'.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetFillHoles'> Fill holes
    </label>
  </div>
</div>
<label>Re-meshing</label>
<p>Re-mesh the solids so the triangles become equilateral where possible. This can useful for finite element analysis. Decimation should typically be avoided in combination with remeshing. Decimation if enabled is performed afterwards and will essentially undo the changes made by re-meshing.</p>
<div class='radio'>
  <label>
    <input type='radio' name='remeshModeRadios' value='' checked>
    Off
  </label>
</div>
<!--
<div class='radio'>
  <label>
    <input type='radio' name='remeshModeRadios' value='RemeshByTolerance'>
    Re-mesh by tolerance (mm)
  </label>
  <div id='divSetOptRemeshByTolerance' class='radioOptionHiddenChild'>
    <p>Specify the maximum deviation allowed from the original surface.</p>
    <input id='optRemeshByTolerance' class='form-control' type='number' min='0' step='0.001' value='0.7' />
  </div>
</div>
-->
<div class='radio'>
  <label>
    <input type='radio' name='remeshModeRadios' value='RemeshByAvgEdgeLength'>
    Re-mesh by average edge length (mm)
  </label>
  <div id='divSetOptRemeshByAvgEdgeLength' class='radioOptionHiddenChild'>
    <p>Specify the average edge length of the triangles in the new solids.</p>
    <input id='optRemeshByAvgEdgeLength' class='form-control' type='number' min='0' step='0.001' value='10' />
  </div>
</div>
<div class='radio'>
  <label>
    <input type='radio' name='remeshModeRadios' value='RemeshByTriangleCountFactor'>
    Remesh by triangle count factor
  </label>
  <div id='divSetOptRemeshByTriangleCountFactor' class='radioOptionHiddenChild'>
    <p>Specify the target factor. Resultant solids to contain this value times the original number of triangles after being re-meshed. As we're attempting to keep the original shape (and not introduce additional error) we inevitably increase the number of triangles. A larger value produces smaller triangles. The resultant factor will end up significantly higher than specified.</p>
    <input id='optRemeshByTriangleCountFactor' class='form-control' type='number' min='0' step='0.001' value='1' />
  </div>
</div>";
            sbOut.Append(GenerateAccordionHtml(elemId, "collapse3", "Repair - Tesselation", optAssyGeoOptRemesh));

            //======================================================
            //  optimize.assemblyGeo.optimizeAssemblyStructure
            //======================================================
            VRData vrData = new VRData(Encoding.UTF8);
            int totalMatching = 0;
            var collapseAdvProcFileList = vrData.GetAdvProcSettingFileListDataTable(null, -1, -1, "Name", "Asc", null, null,
                "CollapseFile", ref totalMatching);
            StringBuilder collapseAdvProcFileOptionMarkupBsb = new StringBuilder();
            foreach (System.Data.DataRow row in collapseAdvProcFileList.Rows)
            {
                string fileId = row["Id"] as string;
                string fileName = row["Name"] as string;
                if (fileId != null && fileName != null)
                {
                    collapseAdvProcFileOptionMarkupBsb.AppendFormat("<option value='{0}'>{1}</option>",
                        System.Web.HttpUtility.HtmlEncode(fileId), System.Web.HttpUtility.HtmlEncode(fileName));
                }
            }
            string collapseAdvProcFileOptionMarkup = collapseAdvProcFileOptionMarkupBsb.ToString();

            var optAssyGeoOptAsmStruct = $@"
<p>Visualization performance can be negatively impacted when the model contains a large number of objects. These settings alter the assembly structure and may boost performance when the source data has a complex assembly tree. However they may instead reduce performance due to duplication of part geometry and the increased size of objects.</p>
<p>Only one of 'Collapse', 'Collapse level', and 'Group by Material' may be enabled at a time. 'Combine' and 'Group by Material' cannot be used together.</p>
<div class='alert alert-warning' role='alert' data-show-warning-if='quads' style='display: none'>
  <strong>Warning!</strong> Assembly optimizations may not be applied as 'OutputAsQuads' is enabled.
</div>
<div class='form-group'>
  <label>Collapse level</label>
  <p>Setting the collapse level to 'n' causes sub-assemblies 'n' levels deep to be collapsed into a single parts.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetCollapseLevel'> Set collapse level
    </label>
  </div>
  <input id='optCollapseLevel' class='form-control' type='number' min='0' step='1' value='0' />
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optMakeUngroupExp'> Retain collapsed geometry as an 'Ungroup' experience
    </label>
  </div>
</div>
<div class='form-group'>
  <label>Collapse file</label>
  <p>Sub-assemblies can be collapsed based on a 'collapse file' that includes or excludes nodes from the collapse process by name.</p>
  <p>Collapse files can be uploaded in advance to the {(useArWebServerUrlSuffix ? "<a href='" + System.Web.VirtualPathUtility.ToAbsolute("~") + "ARWebServer/Manage/AdvProcSettingFiles' target='_blank'>Advanced Processing page</a>" : "Advanced Processing page")} and selected below. Alternatively include a file named 'collapse_file.txt' in the root of the uploaded TDP and this will be used.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetCollapseFileId'> Set collapse file id
    </label>
  </div>
  <select id='optCollapseFileId' class='form-control'>{collapseAdvProcFileOptionMarkup}
  </select>
</div>
<div class='form-group'>
  <label>Combine</label>
  <p>If a part consists of multiple solids combine those solids where possible. Solids with different colours or materials can't be combined without losing that information.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optCombine'> Combine solids within parts
    </label>
  </div>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optCombineIgnoreColour'> Ignore colour when combining solids
    </label>
  </div>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optCombineIgnoreMaterial'> Ignore material when combining solids
    </label>
  </div>
</div>
<div class='form-group'>
  <label>Group by material</label>
  <p>Restructure the assembly to group solids together based on their material.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optGroupByMaterial'> Group by material
    </label>
  </div>
</div>
<div class='form-group'>
  <label>Combine JT files</label>
  <p>Create a PLMXML assembly consisting of the all the JT files contained in the TDP upload. Using this as the input to produce a single model file.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optCombineJTS'> Combine JT files
    </label>
  </div>
</div>
<div class='form-group'>
  <label>Extract top level assemblies</label>
  <p>Extracts top level assemblies from the source data into separate model files. A 'Production Layout' experience is made to recreate the original data.</p>
  <p>The 'Axis Rotation' option is necessary to use this, else the production layout experience will have incorrectly rotated components.</p>
  <div class='checkbox'>
    <label>
      <input type ='checkbox' id='optExtractTopLevelAssy'> Extract top level assemblies
    </label>
  </div>
</div>
<div class='form-group'>
  <label>Axis rotation</label>
  <p>Rotate the assembly. The assembly is rotated clockwise on the z-axis, x-axis and then the y-axis by the values specified (Euler angles in degrees for a left-hand coordinate system).</p>
  <div class='checkbox'>
    <label>
      <input type ='checkbox' id='optSetAxisRotation'> Apply axis rotation
    </label>
  </div>
  <div class='form-inline'>
    <div class='form-group'>
      <label for='optAxisRotationX'>X axis</label>&nbsp;
      <input type='number' class='form-control' id='optAxisRotationX' placeholder='X' value='{defaultAxisX}'>
    </div>
&nbsp;
    <div class='form-group'>
      <label for='optAxisRotationY'>Y axis</label>&nbsp;
      <input type='number' class='form-control' id='optAxisRotationY' placeholder='Y' value='{defaultAxisY}'>
    </div>
&nbsp;
    <div class='form-group'>
      <label for='optAxisRotationZ'>Z axis</label>&nbsp;
      <input type='number' class='form-control' id='optAxisRotationZ' placeholder='Z' value='{defaultAxisZ}'>
    </div>
  </div>
</div>
";
            sbOut.Append(GenerateAccordionHtml(elemId, "collapse4", "Optimization - Assembly Structure", optAssyGeoOptAsmStruct));

            //=========================================
            //  optimize.assemblyGeo.optimizePartCuller
            //=========================================
            totalMatching = 0;
            var inclusionAdvProcFileList = vrData.GetAdvProcSettingFileListDataTable(null, -1, -1, "Name", "Asc", null, null,
                "InclusionFile", ref totalMatching);
            StringBuilder inclusionAdvProcFileOptionMarkupBsb = new StringBuilder();
            foreach (System.Data.DataRow row in inclusionAdvProcFileList.Rows)
            {
                string fileId = row["Id"] as string;
                string fileName = row["Name"] as string;
                if (fileId != null && fileName != null)
                {
                    inclusionAdvProcFileOptionMarkupBsb.AppendFormat("<option value='{0}'>{1}</option>",
                        System.Web.HttpUtility.HtmlEncode(fileId), System.Web.HttpUtility.HtmlEncode(fileName));
                }
            }
            string inclusionAdvProcFileOptionMarkup = inclusionAdvProcFileOptionMarkupBsb.ToString();

            var optAssyGeoPartCull = $@"
<p>Removing small parts can 'de-clutter' the model and reduce the triangle count. We have multiple options to decide which parts are small enough to be omitted.</p>
<div class='form-group'>
  <label>Bounding box fraction: Diagonal</label>
  <p>Take the largest diagonal of a part's bounding box and that for the entire assembly. If the part's value divided by the assembly's is less than the specified value then the part is removed.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetBBoxDiag'> Set bounding box diagonal fraction
    </label>
  </div>
  <input id='optBBoxDiag' class='form-control' type='number' min='0.001' max='0.999' step='0.001' value='0.01'/>
</div>
<div class='form-group'>
  <label>Bounding box fraction: Volume</label>
  <p>Take the volume of a part and divide it by the volume of it's bounding box. If the value is less than the specified value then the part is removed.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetBBoxVol'> Set bounding box volume fraction
    </label>
  </div>
  <input id='optBBoxVol' class='form-control' type='number' min='0.001' max='0.999' step='0.001' value='0.01' />
</div>
<div class='form-group'>
  <label>Bounding box tolerance: Length</label>
  <p>Take the largest side of a part's bounding box. If the value is less than the specified value then the part is removed.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetBBoxTol'> Set bounding box length tolerance (mm)
    </label>
  </div>
  <input id='optBBoxTol' class='form-control' type='number' min='0.001' step='0.01' value='0.01' />
</div>
<div class='form-group'>
  <label>Inclusion file</label>
  <p>List known parts or sub-assemblies to be included or excluded from the resultant model. This is applied during JT read only so will have no effect if the data doesn't pass through that format.</p>
  <p>Inclusion files can be uploaded in advance to the {(useArWebServerUrlSuffix ? "<a href='/ARWebServer/Manage/AdvProcSettingFiles' target='_blank'>Advanced Processing page</a>" : "Advanced Processing page")} and selected below. Alternatively include a file named 'inclusion_file.txt' in the root of the uploaded TDP and this will be used.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='optSetInclusionFileId'> Set inclusion file Id
    </label>
  </div>
  <select id='optInclusionFileId' class='form-control'>{inclusionAdvProcFileOptionMarkup}
  </select>
</div>";
            sbOut.Append(GenerateAccordionHtml(elemId, "collapse5", "Optimization - Part Culling", optAssyGeoPartCull));

            //=======================================
            //  optimize.assemblyGeo.shrinkWrap
            //=======================================
            var optAssyGeoShrinkWrap = $@"
<p>By 'ShrinkWrapping' the data we find the subset of part instances that are visible from the outside. By excluding interior parts we have fewer triangles to render. The visibility of part instances is determined by ray-casting between points around a bounding sphere.</p>
<div class='alert alert-warning' role='alert' data-show-warning-if='quads' style='display: none'>
  <strong>Warning!</strong> ShrinkWrapping by model won't be used since 'OutputAsQuads' is enabled.
</div>
<label>Mode</label>
<div class='radio'>
  <label>
    <input type='radio' name='swModeRadios' value='' checked>
    Off.
  </label>
</div>
<div class='radio'>
  <label>
    <input type='radio' name='swModeRadios' value='ShrinkWrap'>
    Model. Return a model that consists of only part instances that are visible from the outside.
  </label>
</div>
<div class='radio'>
  <label>
    <input type='radio' name='swModeRadios' value='ShrinkWrapExp'>
    Experience. Model is unchanged but an 'Experience file' is generated that lists only part instances that are visible from the outside.
  </label>
</div>
<div class='form-group'>
  <label>Transparency</label>
  <p>Allow rays to pass though transparent parts.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='swTransparency' checked> Allow transparency
    </label>
  </div>
</div>
<div class='form-group'>
  <label>Minimum gap size</label>
  <p>Gap size is the maximum distance between two rays. So if a part (or solid) is not ray-casted then one of it's dimensions must be smaller that this value. Using larger gap size will speed up processing time but may result in too many part instances being removed (parts not hit are assumed to be not visible from the outside). If not specified the default value of 3.333mm will be used.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='swSetGapSize'> Set gap size (mm)
    </label>
  </div>
  <input id='swGapSize' class='form-control' type='number' min='0.2' max='10' step='0.01' value='5' />
</div>
<div class='form-group'>
  <label>Keep small solids</label>
  <p>If enabled keep solids that have a volume less than the threshold even if they would otherwise not be deemed visible under the other settings.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='swSetKeepSmallSolidVol'> Set small solid volume threshold (mm<sup>3</sup>)
    </label>
  </div>
  <input id='swKeepSmallSolidVol' class='form-control' type='number' min='1' value='5' />
</div>
<div class='form-group'>
  <label>Floor culling height</label>
  <p>If enabled raycasting isn't performed below the floor level. I.E. parts that are only visible when viewed from underneath the floor are no longer deemed visible.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='swSetFloorCullingHeight'> Set Z offset value (m)
    </label>
  </div>
  <input id='swFloorCullingHeight' class='form-control' type='number' min='0' value='0' />
</div>";
            sbOut.Append(GenerateAccordionHtml(elemId, "collapse6", "Optimization - ShrinkWrapping", optAssyGeoShrinkWrap));

            //===========================
            //  read
            //===========================
            var readHtml = $@"
<div class='form-group'>
  <label>Material mapping</label>
  <p>For supported output formats replace named materials with the materials defined on the {(useArWebServerUrlSuffix ? "<a href='/ARWebServer/Manage/MaterialDefinitions.aspx' target='_blank'>material definitions page</a>" : "material definitions page")}. This could be used to ensure a more consistent colour pallet for models or to take advantage of high quality application specific materials.</p>
  <p>With material mapping enabled any part that doesn't have a material or the material is not listed in our material definitions will end up green. Hence this option is not recommended unless materials have been setup correctly in advance.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='readSetMatMap'>Use Material Mapping
    </label>
  </div>
</div>
<div class='form-group'>
  <label>De-featuring</label>
  <p>By 'De-featuring' the input data before it is tessellated we can reduce the amount of information in the resultant model and output files. This should result in smaller file sizes.</p>
  <p>This capability requires Converters v23.2 and above to be installed and for the source data to not already be tessellated (no FBX, GLTF or BIN etc).</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='readRemoveFeatures'>Remove Features
    </label>
  </div>
</div>
<div class='form-group'>
  <label>Extract metadata</label>
  <p>The source data may contain properties attached to nodes in the assembly structure. We can extract this information and make it available when viewing the model via a SpinFire XR app.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='readExtractMetadata'>Extract Metadata
    </label>
  </div>
  <p>Use this property mapping file instead of the one installed with the converters. The file must be accessible from the server that processes the data.</p>
  <div style='display: flex; align-items: center;'>
    <div class='checkbox' style='margin: 0 10px 0 0; white-space: nowrap;'>
      <label>
        <input type='checkbox' id='readSetCadPropMapFile' disabled>Use a property mapping file
      </label>
    </div>
    <input id='readCadPropMapFile' class='form-control' style='flex: 1;' placeholder='C:\PropertyMapping\jt_property_mapping.txt' disabled />
  </div>
</div>
<div class='form-group'>
  <label>Read PMI</label>
  <p>Read PMI data from the input. Extracts PMI as an experience file to be read by a Spinfire XR client application. This can increase processing time and show up on the model thumbnail.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='importReadPmi'>Read PMI
    </label>
  </div>
</div>
<div class='form-group'>
  <label>Read points</label>
  <p>Read point data from the input CAD data. If the input format is a known to contain only points ('.ply', '.pts' or '.xyz') then those points are read regardless.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='importReadPoints'>Read Points
    </label>
  </div>
</div>
<div class='form-group'>
  <label>(CATIA V5 CAA) Parting line face removal</label>
  <p>The 'parting line' is a set of line(s) such that all faces of the model are on either side of these lines. All faces are split into two groups based on which side of the lines they are. The 'draw direction' is a plane or sketch which determines which group of faces to keep (and which to discard). By discarding faces on the 'wrong' side of the line we remove geometry that is deemed uninteresting or blocked from view, improving rendering performance and reducing file sizes.</p>
  <p>The parting line and draw direction exist within the CATIA V5 data itself.</p>
  <p>Note: This requires a CATIAV5 -> JT Converter at version 25.3 (or newer) and is only applicable to CATIA V5 data.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='importSetCatiaV5PartingLine'>Remove faces by parting lines
    </label>
  </div>
  <table>
    <tr>
      <th><span>Parting line name:&nbsp;</span></th>
      <td style='width:300px;'><input id='importCatiaV5PartingLine' class='form-control' value='Parting Line - Core/Cavity' /></td>
    </tr>
    <tr>
      <th style='width:300px;'><span>Draw direction name:&nbsp;</span></th>
      <td><input id='importCatiaV5PartingLineDrawDir' class='form-control' value='Draw Dir - Core/Cavity' /></td>
    </tr>
  </table>
</div>
<div class='form-group'>
  <label>(JT Brep) Edge sewing</label>
  <p>Sew together edges (of faces) that are within the specified tolerance of one another. This can repair 'splits' in the geometry caused by floating point inaccuracies or aggressive optimizations.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='importSetJtEdgeSewingTol'>Sew edges within tolerance (mm)
    </label>
  </div>
  <input id='importJtEdgeSewingTol' class='form-control' type='number' min='0' step='0.01' value='0.01' />
</div>
<div class='form-group'>
  <label>Keep TPM job output</label>
  <p>Don't delete the intermediate data produced during file processing. This can allow an experienced user to examine the log files or retry individual translations in order to troubleshoot.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='importKeepTpmJobOutput'>Keep TPM job output
    </label>
  </div>
</div>
<div class='form-group'>
  <label>Create GLTF for the 'Command file viewer'</label>
  <p>Create a GLTF file (Draco encoded) from the tesselated source data before any optimization etc (but after read options). This is to be used as the 'before' view when creating a command file. Without this enabled the 'Create command file' page won't function but the processing time isn't increased unnecessarily by creating the GTLF file.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='createGltfFromSource'>Create GLTF for the 'Command file viewer' page
    </label>
  </div>
</div>
";
            sbOut.Append(GenerateAccordionHtml(elemId, "collapse7", "Import Settings", readHtml));
            //=============================
            //  output_formats_supported
            //=============================

            // Get a list of available VRED start files (to be used as the model for exported VRED files)
            totalMatching = 0;
            var vredStartFileList = vrData.GetAdvProcSettingFileListDataTable(null, -1, -1, "Name", "Asc", null, null,
                                                                        "VredStartFile", ref totalMatching);
            StringBuilder vredAdvProcFileOptionMarkupBsb = new StringBuilder();
            foreach (System.Data.DataRow row in vredStartFileList.Rows)
            {
                string fileId = row["Id"] as string;
                string fileName = row["Name"] as string;
                if (fileId != null && fileName != null)
                {
                    vredAdvProcFileOptionMarkupBsb.AppendFormat("<option value='{0}'>{1}</option>",
                        System.Web.HttpUtility.HtmlEncode(fileId), System.Web.HttpUtility.HtmlEncode(fileName));
                }
            }
            string vredAdvProcFileOptionMarkup = vredAdvProcFileOptionMarkupBsb.ToString();

            var outputFormatHtml = $@"
<p>Some output formats support additional settings. These settings will have no effect if the output is not requested.</p>
<div class='form-group'>
  <label>Ignore BIN file creation</label>
  <p>Enable to not create the 'BIN' file used by Spinfire XR client apps. This will reduce the overall time to get at the other 'additional output' formats but the model won't be viewable by Spinfire XR clients.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='ofsSetIgnoreBinCreation'> Set ignore bin creation
    </label>
  </div>
</div>
<div class='form-group'>
  <label>BIN file version</label>
  <p>The 'BIN' file is a proprietary format used by Spinfire XR client apps. Newer versions of this format were created to support additional functionality. Version 2 allows inclusion of textures and is supported by all existing clients. Version 3 allows for coloured scan data points.</p>
  <div class='radio'>
    <label>
      <input type='radio' name='binFileVersionRadios' value='1'>
      Version 1.
    </label>
  </div>
  <div class='radio'>
    <label>
      <input type='radio' name='binFileVersionRadios' value='2'>
      Version 2 (retain textures).
    </label>
  </div>
  <div class='radio'>
    <label>
      <input type='radio' name='binFileVersionRadios' value='3'  checked>
      Version 3 (coloured scan data points).
    </label>
  </div>
</div>
<div class='form-group'>
  <label>VRED: Start file</label>
  <p>Output VRED file will consist of this file with model geometry imported into it.</p>
  <p>VRED Start files can be uploaded in advance to the {(useArWebServerUrlSuffix ? "<a href='/ARWebServer/Manage/AdvProcSettingFiles' target='_blank'>Advanced Processing page</a>" : "Advanced Processing page")} and selected below.</p>
  <div class='checkbox'>
    <label>
      <input type='checkbox' id='ofsSetVredStartFileId'> Set start part
    </label>
  </div>
  <select id='ofsVredStartFileId' class='form-control'>{vredAdvProcFileOptionMarkup}
    </select>
</div>";
            sbOut.Append(GenerateAccordionHtml(elemId, "collapse8", "Visualization Pipeline Output Settings", outputFormatHtml));

            sbOut.Append("</div>");

            // Remove spaces and newline chars to make HTML easier to examine and compare.
            return sbOut.ToString().Replace("  ", "").Replace("> <", "><").Replace("\r\n", "").Replace("\n", "");
        }

        public static string GenerateDefaultProcHtmlAccordionHtmlScriptMarkup(string textAreaId)
        {
            StringBuilder sbOut = new StringBuilder();
            // Retain line feeds to ease readability of resultant HTML.
            sbOut.AppendLine("");

            //==========================================
            //  optimize.assemblyGeo.optimizeQuads
            //==========================================
            sbOut.AppendLine($"$('#optSetOutputAsQuads').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'OutputAsQuads', false, null, $(this).is(':checked'));}});");
            sbOut.AppendLine($"SetupSwitchedTextboxUpdater($('#{textAreaId}'), $('#optSetQuadsLinearTol'), $('#optQuadsLinearTol'), 'QuadsLinearTol');");
            sbOut.AppendLine($"SetupSwitchedTextboxUpdater($('#{textAreaId}'), $('#optSetQuadsAngularTol'), $('#optQuadsAngularTol'), 'QuadsAngularTol');");
            sbOut.AppendLine($"SetupSwitchedTextboxUpdater($('#{textAreaId}'), $('#optSetQuadsMinSize'), $('#optQuadsMinSize'), 'QuadsMinSize');");
            sbOut.AppendLine($"$('#optSetQuadsLinearTolRelative').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'QuadsLinearTolNotRelative', false, null, !$(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#optSetQuadsMinSizeRelative').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'QuadsMinSizeNotRelative', false, null, !$(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#optSetOutputAsQuads').change(function() {{if ($(this).is(':checked')) {{$('div[data-show-warning-if=\"quads\"]').show();}} else {{$('div[data-show-warning-if=\"quads\"]').hide();}}}});");
            sbOut.AppendLine($"SetupSwitchedTextboxUpdater($('#{textAreaId}'), $('#optSetQuadsUvMargin'), $('#optQuadsUvMargin'), 'QuadsUvMargin');");

            //===============================================
            //  optimize.assemblyGeo.optimizeDecimation
            //===============================================
            sbOut.AppendLine($"SetupSwitchedTextboxUpdater($('#{textAreaId}'), $('#optSetTol'), $('#optTol'), 'tol');");
            sbOut.AppendLine($"SetupSwitchedTextboxUpdater($('#{textAreaId}'), $('#optSetTolFrac'), $('#optTolFrac'), 'tolFrac');");
            sbOut.AppendLine($"SetupSwitchedTextboxUpdater($('#{textAreaId}'), $('#optSetDec'), $('#optDec'), 'dec');");
            sbOut.AppendLine($"SetupSwitchedTextboxUpdater($('#{textAreaId}'), $('#optSetTriangleThreshold'), $('#optTriangleThreshold'), 'optTriangleThreshold');");

            //======================================================
            //  optimize.assemblyGeo.optimizeAssemblyStructure
            //======================================================
            sbOut.AppendLine($"SetupSwitchedTextboxUpdater($('#{textAreaId}'), $('#optSetCollapseLevel'), $('#optCollapseLevel'), 'collapse_level');");
            sbOut.AppendLine($"$('#optSetCollapseFileId').change(function(){{ OnChangeUpdateText($('#{textAreaId}'), 'collapse_fileid', true, $('#optCollapseFileId').val(), $(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#optCollapseFileId').change(function(){{ OnChangeUpdateText($('#{textAreaId}'), 'collapse_fileid', true, $(this).val(), $('#optSetCollapseFileId').is(':checked'));}});");
            sbOut.AppendLine($"$('#optSetInclusionFileId').change(function(){{ OnChangeUpdateText($('#{textAreaId}'), 'inclusion_fileid', true, $('#optInclusionFileId').val(), $(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#optInclusionFileId').change(function(){{ OnChangeUpdateText($('#{textAreaId}'), 'inclusion_fileid', true, $(this).val(), $('#optSetInclusionFileId').is(':checked'));}});");
            sbOut.AppendLine($"$('#optCombine').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'combine', false, null, $(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#optCombineIgnoreColour').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'IgnoreColourOnCombine', false, null, $(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#optCombineIgnoreMaterial').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'IgnoreMaterialOnCombine', false, null, $(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#optGroupByMaterial').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'GroupByMaterial', false, null, $(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#optExtractTopLevelAssy').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'extract_top_level_assy', false, null, $(this).is(':checked'));}});");
            // axis rotation toggleable checkbox
            sbOut.AppendLine($@"
$('#optExtractTopLevelAssy').change(function() {{
    if ($(this).is(':checked')) {{
        $('#optSetAxisRotation').prop('checked', true);
        $('#optSetAxisRotation').trigger('change');
    }}
}});
$('#optSetAxisRotation').change(function() {{
    if (!$(this).is(':checked')) {{
        $('#optExtractTopLevelAssy').prop('checked', false);
        OnChangeUpdateText($('#{textAreaId}'), 'optAxisRotation', true, null, false);
    }} else {{
        UpdateAxisRotationOptStrOnCoordValueChange();
    }}
}});
function UpdateAxisRotationOptStrOnCoordValueChange() {{
    if ($('#optSetAxisRotation').is(':checked')) {{
        var a1 = [$('#optAxisRotationX').val(), $('#optAxisRotationY').val(), $('#optAxisRotationZ').val()];
        var a2 = a1.map(v => parseFloat(v));
        var a3 = a2.map(v => isNaN(v) ? 0 : v);
        var valStr = a3.map(v => v.toString().replace(',', '.')).join(',');
        OnChangeUpdateText($('#{textAreaId}'), 'optAxisRotation', true, valStr, true);
    }}
}}
$('#optAxisRotationX').change(UpdateAxisRotationOptStrOnCoordValueChange);
$('#optAxisRotationY').change(UpdateAxisRotationOptStrOnCoordValueChange);
$('#optAxisRotationZ').change(UpdateAxisRotationOptStrOnCoordValueChange);
");
            sbOut.AppendLine($"$('#optMakeUngroupExp').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'make_ungroup_exp', false, null, $(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#optCombineJTS').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'CombineJTs', false, null, $(this).is(':checked'));}});");

            //=========================================
            //  optimize.assemblyGeo.optimizePartCuller
            //=========================================
            sbOut.AppendLine($"SetupSwitchedTextboxUpdater($('#{textAreaId}'), $('#optSetBBoxDiag'), $('#optBBoxDiag'), 'bounding_box_frac');");
            sbOut.AppendLine($"SetupSwitchedTextboxUpdater($('#{textAreaId}'), $('#optSetBBoxVol'), $('#optBBoxVol'), 'bounding_box_vol_frac'); ");
            sbOut.AppendLine($"SetupSwitchedTextboxUpdater($('#{textAreaId}'), $('#optSetBBoxTol'), $('#optBBoxTol'), 'bounding_box_tol'); ");

            //=======================================
            //  optimize.assemblyGeo.shrinkWrap
            //=======================================
            sbOut.AppendLine($"$('input[name=\\'swModeRadios\\']').change(function(e) {{\r\n" +
                             $"    var radioVal = $(this).val();\r\n" +
                             $"    var allRadioValues = $('input[name=\\'swModeRadios\\']').map(function() {{\r\n" +
                             $"        return $(this).val();\r\n" +
                             $"    }}).get();\r\n" +
                             $"    for (v of allRadioValues) {{\r\n" +
                             $"        if (v !== null && v !== '') {{\r\n" +
                             $"            OnChangeUpdateText($('#{textAreaId}'), v, false, null, v === radioVal);\r\n" +
                             $"        }}\r\n" +
                             $"    }}\r\n" +
                             $"}});");
            sbOut.AppendLine($"SetupSwitchedTextboxUpdater($('#{textAreaId}'), $('#swSetGapSize'), $('#swGapSize'), 'swGapSize');");
            sbOut.AppendLine($"$('#swTransparency').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'swIgnoreTransparency', false, null, !$(this).is(':checked'));}});");
            sbOut.AppendLine($"SetupSwitchedTextboxUpdater($('#{textAreaId}'), $('#swSetKeepSmallSolidVol'), $('#swKeepSmallSolidVol'), 'swKeepSmallSolidVolume');");
            sbOut.AppendLine($"SetupSwitchedTextboxUpdater($('#{textAreaId}'), $('#swSetFloorCullingHeight'), $('#swFloorCullingHeight'), 'swFloorCullingHeight');");

            //===============================================
            //  optimize.assemblyGeo.optimizeRemeshing
            //===============================================
            sbOut.AppendLine($"SetupSwitchedTextboxUpdater($('#{textAreaId}'), $('#optSetRegenNormalsAngle'), $('#optRegenNormalsAngle'), 'RegenNormalsAngle');");
            sbOut.AppendLine($"$('#optSetHealOrientations').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'HealOrientations', false, null, $(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#optSetHealSelfIntersections').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'HealSelfIntersections', false, null, $(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#optSetHealCloseGaps').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'HealCloseGaps', false, null, $(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#optSetFillHoles').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'fill_holes', false, null, $(this).is(':checked'));}});");
            sbOut.AppendLine($"SetupRadioSwitchedHiddenTextboxUpdater($('#{textAreaId}'), $(':radio[name=remeshModeRadios][value=RemeshByTolerance]'), $('#divSetOptRemeshByTolerance'), $('#optRemeshByTolerance'), 'remesh_by_tol');");
            sbOut.AppendLine($"SetupRadioSwitchedHiddenTextboxUpdater($('#{textAreaId}'), $(':radio[name=remeshModeRadios][value=RemeshByAvgEdgeLength]'), $('#divSetOptRemeshByAvgEdgeLength'),$('#optRemeshByAvgEdgeLength'), 'remesh_by_edge_length');");
            sbOut.AppendLine($"SetupRadioSwitchedHiddenTextboxUpdater($('#{textAreaId}'), $(':radio[name=remeshModeRadios][value=RemeshByTriangleCountFactor]'), $('#divSetOptRemeshByTriangleCountFactor'),$('#optRemeshByTriangleCountFactor'), 'remesh_by_triangle_count');");

            //===========================
            //  read
            //===========================
            sbOut.AppendLine($"$('#importReadPmi').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'ReadPmi', false, null, $(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#importReadPoints').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'ReadPoints', false, null, $(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#readSetMatMap').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'MaterialMapping', true, 'True', $(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#readRemoveFeatures').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'RemoveFeatures', true, 'True', $(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#readExtractMetadata').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'ExtractMetadata', false, null, $(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#importSetJtEdgeSewingTol').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'JtRead_SewBrep', false, null, $(this).is(':checked'));}});");
            sbOut.AppendLine($"SetupSwitchedTextboxUpdater($('#{textAreaId}'), $('#importSetJtEdgeSewingTol'), $('#importJtEdgeSewingTol'), 'JtRead_SewBrepTol');");
            sbOut.AppendLine($@"$('#importSetCatiaV5PartingLine').change(function(e) {{
    OnChangeUpdateText($('#{textAreaId}'), 'CatiaV5Read_PartingLine', true, '""' + $('#importCatiaV5PartingLine').val().replaceAll('""', '') + '""', $(this).is(':checked'));
    OnChangeUpdateText($('#{textAreaId}'), 'CatiaV5Read_PartingLineDrawDir', true, '""' + $('#importCatiaV5PartingLineDrawDir').val().replaceAll('""', '') + '""', $(this).is(':checked'));
}});
$('#importCatiaV5PartingLine').change(function() {{
    OnChangeUpdateText($('#{textAreaId}'), 'CatiaV5Read_PartingLine', true, '""' + $(this).val().replace('""', '').replaceAll('""', '') + '""' , $('#importSetCatiaV5PartingLine').is(':checked'));
}});
$('#importCatiaV5PartingLineDrawDir').change(function() {{
    OnChangeUpdateText($('#{textAreaId}'), 'CatiaV5Read_PartingLineDrawDir', true, '""' + $(this).val().replace('""', '').replaceAll('""', '') + '""', $('#importSetCatiaV5PartingLine').is(':checked'));
}});
");
            sbOut.AppendLine($"$('#readExtractMetadata').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'ExtractMetadata', false, null, $(this).is(':checked'));}});");
            sbOut.AppendLine($@"function UpdateCadPropMapFileOptStr() {{
    var path = $('#readCadPropMapFile').val().replaceAll('""', '').trim();
    var active = $('#readSetCadPropMapFile').is(':checked') && path !== '';
    OnChangeUpdateText($('#{textAreaId}'), 'CadPropMapFile', true, '""' + path + '""', active);
}}
$('#readSetCadPropMapFile').change(function() {{
    $('#readCadPropMapFile').prop('disabled', !$(this).is(':checked'));
    UpdateCadPropMapFileOptStr();
}});
$('#readCadPropMapFile').change(UpdateCadPropMapFileOptStr);
// The property mapping file only matters when extracting metadata, so only allow it to be set when that is enabled.
// Unticking 'Extract Metadata' also unticks the property mapping file which removes it from the options string.
$('#readExtractMetadata').change(function() {{
    var extractMetadata = $(this).is(':checked');
    $('#readSetCadPropMapFile').prop('disabled', !extractMetadata);
    if (!extractMetadata && $('#readSetCadPropMapFile').is(':checked')) {{
        $('#readSetCadPropMapFile').prop('checked', false);
        $('#readSetCadPropMapFile').trigger('change');
    }}
}});");
            sbOut.AppendLine($"$('#importKeepTpmJobOutput').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'KeepTpmJobOutput', false, null, $(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#createGltfFromSource').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'CreateGltfFromSource', false, null, $(this).is(':checked'));}});");

            //=============================
            //  output_formats_supported
            //=============================
            sbOut.AppendLine($"$('#ofsSetIgnoreBinCreation').change(function() {{ OnChangeUpdateText($('#{textAreaId}'), 'IgnoreBinCreation', false, null, $(this).is(':checked'));}});");
            sbOut.AppendLine($@"$('input[name=\'binFileVersionRadios\']').change(function(e) {{
    var radioVal = $(this).val();
    var allRadioValues = $('input[name=\'binFileVersionRadios\']').map(function() {{
        return $(this).val();
    }}).get();
    for (v of allRadioValues) {{
        if (v !== '3' && v == radioVal) {{
            OnChangeUpdateText($('#{textAreaId}'), 'BinFileVersion', true, v, true);
        }} else if (v == '3' && v == radioVal) {{
            OnChangeUpdateText($('#{textAreaId}'), 'BinFileVersion', true, v, false);
        }}
    }}
}});");
            sbOut.AppendLine($"$('#ofsSetVredStartFileId').change(function(){{ OnChangeUpdateText($('#{textAreaId}'), 'VredStartFile_Id', true, $('#ofsVredStartFileId').val(), $(this).is(':checked'));}});");
            sbOut.AppendLine($"$('#ofsVredStartFileId').change(function(){{ OnChangeUpdateText($('#{textAreaId}'), 'VredStartFile_Id', true, $(this).val(), $('#ofsSetVredStartFileId').is(':checked'));}});");

            return sbOut.ToString();
        }

        /// <summary>
        /// Generate the markup for an HTML select list or radio element list. 
        /// Optionally insert a 'not valid'/None choice as the first choice.
        /// Preselect a choice if one matches the supplied selected string.
        /// </summary>
        /// <param name="choices"></param>
        /// <param name="selected"></param>
        /// <returns></returns>
        private static string MakeHtmlChoiceMarkup(string[] choices, string selected)
        {
            StringBuilder optMarkupBsb = new StringBuilder();

            // If the given option list doesn't allow for a null selection value we'll add a 
            // stub entry at the start of the list to allow for this.
            optMarkupBsb.AppendFormat("<option value='{1}'>{0}</option>", "--- Not Specified ---", "");

            // Generate the other choices.
            if (choices != null)
            {
                foreach (string choice in choices)
                {
                    string htmlEncoded = System.Web.HttpUtility.HtmlEncode(choice);
                    bool hasDefaultVal = selected != null && string.Compare(choice, selected) == 0;
                    optMarkupBsb.AppendFormat("<option value='{1}'{2}>{0}</option>",
                        htmlEncoded, htmlEncoded.Replace(" ", ""), hasDefaultVal ? " selected" : null);
                }
            }

            return optMarkupBsb.ToString();
        }
    }
}
