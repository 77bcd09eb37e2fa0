/*
 * Validates that the request carries an id query parameter, and sends the user back to the Models
 * page when it does not. It then sets the public colour fields that the page markup reads for the
 * model viewer. Each colour starts from a hard-coded default and is replaced only by an app
 * setting that is a well-formed hex colour, so a missing or malformed setting leaves the default
 * in place.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Web.UI;

namespace DraroTra.ARWebServer.Data {
  public partial class CreateCommandFile : System.Web.UI.Page {
    public string urlPrefix;

    public string viewerBackgroundColour1 = "#e3e3e3";
    public string viewerBackgroundColour2 = "#696969";
    public string viewerFacetEdgesColour = "#363636";
    public string viewerSelectionColour = "#ffff00";
    public string viewerSelectionColour2 = "#00ffff";

    public string[] outputTypes = Global.AvailableOutputs;

    protected void Page_Load( object sender, EventArgs e ) {
      // App-root URL as resolved for the client, with any trailing slash removed.
      urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd( '/' );

      // The key is matched case-insensitively, so "ID" or "Id" also counts; with no such key idKey
      // is null.
      var idKey = Request.QueryString.AllKeys.Where( a => string.Compare(a, "id", true) == 0 ).FirstOrDefault();
      bool badConfig = false;
      if( idKey == null ) {
        badConfig = true;
      }
      else {
        var idVals = Request.QueryString.GetValues( idKey );
        if( idVals == null || idVals.Length == 0 ) {
          badConfig = true;
        }
      }
      // Redirect with endResponse true stops the rest of Page_Load, so the colour code below runs
      // only for requests that passed the id check.
      if( badConfig ) {
        Response.Redirect( "~/ARWebServer/Data/Models", true );
      }

      var newNvc = System.Web.HttpUtility.ParseQueryString( ClientQueryString );
      if( newNvc.AllKeys.Where( a => a == "id" ).Any() ) {
        var modelIdIn = newNvc.GetValues( "id" ).FirstOrDefault();
      }

      string viewerBackgroundColour1Override = System.Configuration.ConfigurationManager.AppSettings["ModelViewer_BackgroundColour1"];
      string viewerBackgroundColour2Override = System.Configuration.ConfigurationManager.AppSettings["ModelViewer_BackgroundColour2"];
      string viewerFacetEdgesColourOverride = System.Configuration.ConfigurationManager.AppSettings["ModelViewer_FacetEdgesColour"];
      string viewerSelectionColourOverride = System.Configuration.ConfigurationManager.AppSettings["ModelViewer_SelectionColour"];
      string viewerSelectionColour2Override = System.Configuration.ConfigurationManager.AppSettings["ModelViewer_SelectionColour2"];

      // Accepts "#" followed by exactly six or three hex digits: "#A1B2C3" and "#abc" pass, while
      // "abc", "#abcd" or "red" fail and keep the default.
      System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex(@"^#([A-Fa-f0-9]{6}|[A-Fa-f0-9]{3})$");
      // AppSettings yields null for an absent key, which IsNullOrWhiteSpace rejects before the
      // regex runs.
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
      if( !string.IsNullOrWhiteSpace( viewerSelectionColour2Override ) && reg.IsMatch( viewerSelectionColour2Override ) ) {
        viewerSelectionColour2 = viewerSelectionColour2Override;
      }
    }

    
  }
}
