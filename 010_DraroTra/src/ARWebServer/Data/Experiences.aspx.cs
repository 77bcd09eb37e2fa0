using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Web;
using System.Web.UI;
using DraroTra.Logic;

namespace DraroTra.ARWebServer.Data {
  public partial class Experiences : System.Web.UI.Page {
    public string urlPrefix;

    public bool canEditDelete;
    public bool canDownload;
    public bool canDownloadAs;

    public string ExperienceTypeChoicesHtml;
    public string predefinedPropertyJson;

    protected void Page_Load( object sender, EventArgs e ) {
      urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd( '/' );

      // Edit/delete and download share the same role set; download-as is open to every user who
      // reaches the page.
      canEditDelete = User.IsInRole("Admin") || User.IsInRole("SubAdmin") || User.IsInRole("ProgramManager") || User.IsInRole("CadFileUploader") || User.IsInRole("MetadataUploader");
      canDownload = User.IsInRole("Admin") || User.IsInRole("SubAdmin") || User.IsInRole("ProgramManager") || User.IsInRole("CadFileUploader") || User.IsInRole("MetadataUploader");
      canDownloadAs = true;

      ExperienceTypeChoicesHtml = this.MakeHtmlTypeChoiceMarkup();

      //For LibraryUploaders, The "BinContent" property is only available if they upload CAD or zip to a project folder that also has the no-update location tags, which are added
      // after the upload.  Just for "now", I don't want these to show up in the Experiences page at all anyway...
      if (User.IsInRole("LibraryUploader")) {
        // LibraryUploaders get every predefined property; all other users get the list without
        // "BinContent".
        predefinedPropertyJson = PredefinedProperties.GetJson();
      }
      else {
        predefinedPropertyJson = PredefinedProperties.GetJson(new string[] { "BinContent" });
      }
    }

    /// <summary>
    /// Builds the &lt;option&gt; list for the experience-type select. The first option has an empty
    /// value to mean no type. Each value is the name with spaces removed, e.g. "Work Instruction"
    /// gives value "WorkInstruction", so two names differing only in spaces share a value. Both
    /// text and value are HTML-encoded because the names come from the database.
    /// </summary>
    private string MakeHtmlTypeChoiceMarkup() {
      var choicesFromDb = ExperienceDataHelper.GetExpectedExperienceTypeNames();
      StringBuilder sb = new StringBuilder();

      sb.AppendFormat("<option value='{1}'>{0}</option>", "--- Not Specified ---", "" );
      foreach (var item in choicesFromDb) {
        sb.AppendFormat("<option value='{1}'>{0}</option>", HttpUtility.HtmlEncode( item ), HttpUtility.HtmlEncode( item.Replace(" ", "") ) );
      }

      return sb.ToString();
    }
  }
}
