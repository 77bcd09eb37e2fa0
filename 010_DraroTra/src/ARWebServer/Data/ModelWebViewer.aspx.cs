/*
 * Requires a non-blank id query value and redirects to the Models page otherwise. It then sets the
 * viewer colour fields read by the page markup from app settings that pass a hex-colour check,
 * keeping the defaults for settings that are missing or malformed.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Web.UI;

namespace DraroTra.ARWebServer.Data {
  public partial class ModelWebViewer : System.Web.UI.Page {
    public string urlPrefix;

    public string viewerBackgroundColour1 = "#e3e3e3";
    public string viewerBackgroundColour2 = "#696969";
    public string viewerFacetEdgesColour = "#363636";
    public string viewerSelectionColour = "#ffff00";

    protected void Page_Load( object sender, EventArgs e ) {
      urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd( '/' );

      var newNvc = System.Web.HttpUtility.ParseQueryString(ClientQueryString);
      // The key must be exactly "id" in lower case, and only the first value is tested, so "?id="
      // or "?id=%20" redirect just as a missing key does.
      if (string.IsNullOrWhiteSpace(newNvc.AllKeys.Where(a => a == "id").Any() ? newNvc.GetValues("id").FirstOrDefault() : null)) {
        Response.Redirect("~/ARWebServer/Data/Models", true);
      }

      string viewerBackgroundColour1Override = System.Configuration.ConfigurationManager.AppSettings["ModelViewer_BackgroundColour1"];
      string viewerBackgroundColour2Override = System.Configuration.ConfigurationManager.AppSettings["ModelViewer_BackgroundColour2"];
      string viewerFacetEdgesColourOverride = System.Configuration.ConfigurationManager.AppSettings["ModelViewer_FacetEdgesColour"];
      string viewerSelectionColourOverride = System.Configuration.ConfigurationManager.AppSettings["ModelViewer_SelectionColour"];

      // Matches "#" plus six or three hex digits, e.g. "#363636" or "#fff"; any other value,
      // including null from an absent key, leaves the default.
      System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(@"^#([A-Fa-f0-9]{6}|[A-Fa-f0-9]{3})$");
      if( !string.IsNullOrWhiteSpace( viewerBackgroundColour1Override ) && reg.IsMatch( viewerBackgroundColour1Override ) ) {
        viewerBackgroundColour1 = viewerBackgroundColour1Override;
      }
      if( !string.IsNullOrWhiteSpace( viewerBackgroundColour2Override ) && reg.IsMatch( viewerBackgroundColour2Override ) ) {
        viewerBackgroundColour2 = viewerBackgroundColour2Override;
      }
      if( !string.IsNullOrWhiteSpace( viewerFacetEdgesColourOverride ) && reg.IsMatch( viewerFacetEdgesColourOverride ) ) {
        viewerFacetEdgesColour = viewerFacetEdgesColourOverride;
      }
      if( !string.IsNullOrWhiteSpace( viewerSelectionColourOverride ) && reg.IsMatch( viewerSelectionColourOverride ) ) {
        viewerSelectionColour = viewerSelectionColourOverride;
      }

    }
  }
}
